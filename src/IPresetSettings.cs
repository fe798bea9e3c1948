/*
 * Lets a preset's settings take a named value as text, passing back any problem.
 */
namespace PolyhedronPQS
{
    /// <summary>
    /// A settings object a preset reads its shape from.
    /// </summary>
    public interface IPresetSettings
    {
        bool Set(string name, string text, out string problem);
    }
}
