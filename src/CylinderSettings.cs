using System;

namespace PolyhedronPQS
{
	/// <summary>
	/// Settings for the cylinder shape: a tube with flat ends.
	/// </summary>
	public sealed class CylinderSettings : IPresetSettings
	{
		/// <summary>Half thickness of the tube, in planet radii (>= 0.02).</summary>
		public double verticalRadius = 1.0;

		/// <summary>Number of sides the tube's wall and ends get. 0 = round.</summary>
		public int steps;

		public CylinderSettings() { }

		/// <summary>Set one setting by name (see <see cref="PresetText.Apply"/>). False and a note if not understood.</summary>
		public bool Set(string name, string text, out string problem)
		{
			// Names go through PresetText.Key, so case and underscores don't matter. A null name
			// becomes empty and falls to the default branch, which returns false with a note.
			switch (PresetText.Key(name) ?? "")
			{
				case "verticalradius": return PresetText.ToDouble(name, text, ref verticalRadius, out problem);
				case "steps": return PresetText.ToInt(name, text, ref steps, out problem);
				default: return PresetText.Unknown(name, "verticalRadius, steps", out problem);
			}
		}
	}
}
