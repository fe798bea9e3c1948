namespace PolyhedronPQS
{
    /// <summary>
    /// Three layout choices; Auto is first, so it is the default value.
    /// </summary>
    public enum PolyhedronLayout
    {
        Auto,
        Prism,
        Spread
    }
}
