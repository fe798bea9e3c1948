namespace PolyhedronPQS
{
    /// <summary>Which point of the shape sits at the sphere's radius.</summary>
    public enum PolyhedronFit
    {
        /// <summary>
        /// Circumradius is the default 0, so by default terrain never rises above the sphere.
        /// </summary>
        Circumradius = 0,
        Inradius = 1
    }
}
