namespace PolyhedronPQS
{
    /// <summary>
    /// The easy presets. None builds the shape from faces and layout instead.
    /// </summary>
    public enum GeometricPreset
    {
        /// <summary>
        /// None is the value 0, so an unset preset uses faces and layout.
        /// </summary>
        None,
        Cylinder,
        Hemisphere,
        Macaroni
    }
}
