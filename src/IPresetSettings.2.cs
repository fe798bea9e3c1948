namespace PolyhedronPQS
{
    /// <summary>Settings of a preset, set one named value at a time.</summary>
    public interface IPresetSettings
    {
        /// <summary>
        /// Sets one named value from its config text; problem carries a message for the log.
        /// </summary>
        bool Set(string name, string text, out string problem);
    }
}
