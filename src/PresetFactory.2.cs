using System;
using System.Collections.Generic;

namespace PolyhedronPQS
{
	/// <summary>
	/// Makes a body's <see cref="IShape"/> out of the chosen <see cref="GeometricPreset"/> and its <see cref="CylinderSettings"/>, <see cref="HemisphereSettings"/> or <see cref="MacaroniSettings"/>, turned by any rotation given.
	/// </summary>
	public static class PresetFactory
	{
		/// <summary>The body's shape the preset and settings ask for, turned by the rotation if any angle is not zero, or null for a preset that has no shape. Values that cannot be built are clamped and noted back as <paramref name="notes"/>, or null for none.</summary>
		public static IShape Create(GeometricPreset preset, CylinderSettings cylinder, HemisphereSettings hemisphere, MacaroniSettings macaroni, double rotX, double rotY, double rotZ, out string notes)
		{
			List<string> found = new List<string>();
			IShape shape = null;
			switch (preset)
			{
				case GeometricPreset.Cylinder:
					// Missing settings build the shape at its defaults.
					CylinderSettings c = cylinder != null ? cylinder : new CylinderSettings();
					shape = new CylinderShape(Clamp(c.verticalRadius, 0.02, 50.0, 1.0, "Cylinder.verticalRadius", found), CleanSteps(c.steps, "Cylinder.steps", found));
					break;
				case GeometricPreset.Hemisphere:
					HemisphereSettings h = hemisphere != null ? hemisphere : new HemisphereSettings();
					shape = new HemisphereShape(Clamp(h.verticalRadius, 0.05, 50.0, 1.0, "Hemisphere.verticalRadius", found), Clamp(h.baseDepth, 0.01, 50.0, 0.1, "Hemisphere.baseDepth", found), CleanSteps(h.steps, "Hemisphere.steps", found));
					break;
				case GeometricPreset.Macaroni:
					MacaroniSettings m = macaroni != null ? macaroni : new MacaroniSettings();
					double length = Clamp(m.length, 0.5, 40.0, 6.0, "Macaroni.length", found);
					double thickness = Clamp(m.verticalRadius, 0.2, 5.0, 1.0, "Macaroni.verticalRadius", found);
					double bend = Clamp(m.angle, 0.0, 180.0, 90.0, "Macaroni.angle", found);
					// The limit uses the clamped length and thickness, because it depends on both.
					// A shorter or thicker tube allows more bend.
					double biggest = MacaroniShape.MaxAngle(length, thickness);
					if (bend > biggest)
					{
						// Flooring to one decimal means the printed angle never exceeds the one
						// used.
						found.Add("Macaroni.angle = " + bend + " bends a tube of length " + length + " too far for it to stay visible from the body's center. Using " + Math.Floor(biggest * 10.0) / 10.0 + " (a shorter or thicker tube can bend further)");
						bend = biggest;
					}
					shape = new MacaroniShape(length, bend, thickness, CleanSteps(m.steps, "Macaroni.steps", found), m.roundEnds);
					break;
			}
			// Rotation is added only when some angle is non-zero. A preset with no shape stays
			// null and is not rotated.
			if (shape != null && (rotX != 0.0 || rotY != 0.0 || rotZ != 0.0)) shape = new RotatedShape(shape, rotX, rotY, rotZ);
			// Notes are joined by "; ", or left null when there are none.
			notes = found.Count > 0 ? String.Join("; ", found.ToArray()) : null;
			return shape;
		}

		/// <summary>A number, checked against the range that still builds: anything outside comes back as the nearest bound, anything not a number as its default, and is recorded.</summary>
		private static double Clamp(double value, double min, double max, double fallback, string name, List<string> notes)
		{
			// NaN and infinities take the default, not a bound.
			if (Double.IsNaN(value) || Double.IsInfinity(value))
			{
				notes.Add(name + " is not a number, using " + fallback);
				return fallback;
			}
			if (value < min)
			{
				notes.Add(name + " = " + value + " is below the minimum of " + min + ", using " + min);
				return min;
			}
			if (value > max)
			{
				notes.Add(name + " = " + value + " is above the maximum of " + max + ", using " + max);
				return max;
			}
			return value;
		}

		/// <summary>How many sides a cross-section is built from: 0 is round, 3 to <see cref="PresetShape.MaxSteps"/> means that many, anything else comes back as round, and is recorded.</summary>
		private static int CleanSteps(int steps, string name, List<string> notes)
		{
			// Negatives, 1 and 2 all fail the next test and come back round with a note.
			if (steps == 0) return 0;
			if (steps < 3)
			{
				notes.Add(name + " = " + steps + " cannot make a closed shape (use 0 for round, or 3 to " + PresetShape.MaxSteps + "). Using round");
				return 0;
			}
			if (steps > PresetShape.MaxSteps)
			{
				notes.Add(name + " = " + steps + " is above the limit of " + PresetShape.MaxSteps + ". Using round");
				return 0;
			}
			return steps;
		}
	}
}
