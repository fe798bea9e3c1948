namespace PolyhedronPQS
{
	/// <summary>
	/// Settings for the macaroni shape: a tube that is straight or bent around an arc.
	/// </summary>
	public sealed class MacaroniSettings : IPresetSettings
	{
		/// <summary>How far the tube bends around, in degrees, from 0 (straight) to 180. A bend past <see cref="MacaroniShape.MaxAngle"/> is reduced so the tube stays visible from the body's center.</summary>
		public double angle = 90;

		/// <summary>Length of the tube, in planet radii (0.5 to 40).</summary>
		public double length = 6;

		/// <summary>Radius of the tube, in planet radii (0.2 to 5).</summary>
		public double verticalRadius = 1.0;

		/// <summary>Number of sides the tube and its ends are built from. 0 = round.</summary>
		public int steps;

		/// <summary>Whether the tube's ends are rounded (true) or square and flat (false).</summary>
		public bool roundEnds;

		public MacaroniSettings() { }

		/// <summary>Set one setting by name (see <see cref="PresetText.Apply"/>). False and a note if not understood.</summary>
		public bool Set(string name, string text, out string problem)
		{
			// A null name becomes empty and falls to the default branch with a note.
			switch (PresetText.Key(name) ?? "")
			{
				// Stored as written. PresetFactory clamps it to 0..180, then lowers it to
				// MacaroniShape.MaxAngle for the clamped length and radius and adds a note.
				case "angle": return PresetText.ToDouble(name, text, ref angle, out problem);
				case "length": return PresetText.ToDouble(name, text, ref length, out problem);
				case "verticalradius": return PresetText.ToDouble(name, text, ref verticalRadius, out problem);
				case "steps": return PresetText.ToInt(name, text, ref steps, out problem);
				// Accepts true/yes/on/1 and false/no/off/0 in any case. Anything else leaves
				// roundEnds unchanged and returns a note.
				case "roundends": return PresetText.ToBool(name, text, ref roundEnds, out problem);
				default: return PresetText.Unknown(name, "angle, length, verticalRadius, steps, roundEnds", out problem);
			}
		}
	}
}
