namespace PolyhedronPQS
{
	/// <summary>
	/// Settings for the hemisphere shape: a dome over a shallow base.
	/// </summary>
	public sealed class HemisphereSettings : IPresetSettings
	{
		/// <summary>Height of the shape's top above its middle, in planet radii (>= 0.05).</summary>
		public double verticalRadius = 1.0;

		/// <summary>Depth of the shape's base below its middle, in planet radii (>= 0.01).</summary>
		public double baseDepth = 0.1;

		/// <summary>Number of sides the shape is built from. 0 = round.</summary>
		public int steps;

		public HemisphereSettings() { }

		/// <summary>Set one setting by name (see <see cref="PresetText.Apply"/>). False and a note if not understood.</summary>
		public bool Set(string name, string text, out string problem)
		{
			// Names are compared through PresetText.Key, so "BaseDepth" and "base_depth" reach the
			// same case.
			switch (PresetText.Key(name) ?? "")
			{
				// No range check here. PresetFactory clamps verticalRadius to 0.05..50 and
				// baseDepth to 0.01..50 when it builds the shape.
				case "verticalradius": return PresetText.ToDouble(name, text, ref verticalRadius, out problem);
				case "basedepth": return PresetText.ToDouble(name, text, ref baseDepth, out problem);
				case "steps": return PresetText.ToInt(name, text, ref steps, out problem);
				default: return PresetText.Unknown(name, "verticalRadius, baseDepth, steps", out problem);
			}
		}
	}
}
