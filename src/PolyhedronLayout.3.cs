namespace PolyhedronPQS
{
    /// <summary>How the faces are arranged.</summary>
    public enum PolyhedronLayout
    {
        /// <summary>
        /// Auto is the value 0, so an unset layout uses Auto.
        /// </summary>
        Auto = 0,
        Prism = 1,
        Spread = 2
    }
}
