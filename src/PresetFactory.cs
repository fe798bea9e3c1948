/*
 * Turns the chosen preset and its settings object into one shape. Create takes only the settings
 * of the selected preset and passes each number through Clamp and each step count through
 * CleanSteps. Both record every change they make as a note in one shared list. Once the shape is
 * built, nonzero angles wrap it in a RotatedShape. The notes are returned joined with "; ", or as
 * null when nothing had to change.
 */
using System;
using System.Collections.Generic;

namespace PolyhedronPQS
{
    /// <summary>
    /// Builds the shape of the chosen preset from its settings, with the rotation around its own
    /// center applied last so it does not count against the limits.
    /// </summary>
    public static class PresetFactory
    {
        public static IShape Create(GeometricPreset preset, CylinderSettings cylinder,
            HemisphereSettings hemisphere, MacaroniSettings macaroni, EllipsoidSettings ellipsoid,
            double rotX, double rotY, double rotZ, out string notes)
        {
            // Every Clamp and CleanSteps call below appends its message to this list, and the list
            // becomes notes at the end.
            List<string> n = new List<string>();
            IShape shape = null;
            // A preset value with no case here leaves shape null, and null is returned with no
            // notes.
            switch (preset)
            {
                case GeometricPreset.Cylinder:
                    {
                        // A null settings object is replaced by a default one, whose values then
                        // go through the same checks as given ones.
                        CylinderSettings s = cylinder ?? new CylinderSettings();
                        shape = new CylinderShape(
                            Clamp(s.verticalRadius, 0.02, 50.0, 1.0, "Cylinder.verticalRadius", n),
                            CleanSteps(s.steps, "Cylinder.steps", n));
                        break;
                    }
                case GeometricPreset.Hemisphere:
                    {
                        HemisphereSettings s = hemisphere ?? new HemisphereSettings();
                        shape = new HemisphereShape(
                            Clamp(s.verticalRadius, 0.05, 50.0, 1.0, "Hemisphere.verticalRadius", n),
                            Clamp(s.baseDepth, 0.01, 50.0, 0.1, "Hemisphere.baseDepth", n),
                            CleanSteps(s.steps, "Hemisphere.steps", n));
                        break;
                    }
                case GeometricPreset.Macaroni:
                    {
                        MacaroniSettings s = macaroni ?? new MacaroniSettings();
                        double length = Clamp(s.length, 0.5, 40.0, 6.0, "Macaroni.length", n);
                        double radius = Clamp(s.verticalRadius, 0.2, 5.0, 1.0, "Macaroni.verticalRadius", n);
                        double angle = Clamp(s.angle, 0.0, 180.0, 90.0, "Macaroni.angle", n);
                        // The bend limit depends on the length and vertical radius after clamping,
                        // so it is computed after both.
                        double limit = MacaroniShape.MaxAngle(length, radius);
                        if (angle > limit)
                        {
                            // The reported limit is floored to one decimal, so 47.38 shows as
                            // 47.3, while angle itself takes the unrounded limit.
                            n.Add("Macaroni.angle = " + angle + " bends a tube of length " + length +
                                " too far for it to stay visible from the body's center. Using " +
                                (Math.Floor(limit * 10.0) / 10.0) +
                                " (a shorter or thicker tube can bend further)");
                            angle = limit;
                        }
                        shape = new MacaroniShape(length, angle, radius, CleanSteps(s.steps, "Macaroni.steps", n),
                            s.roundEnds);
                        break;
                    }
                case GeometricPreset.Ellipsoid:
                    {
                        // The seed is passed on as given; it has no range to check.
                        EllipsoidSettings s = ellipsoid ?? new EllipsoidSettings();
                        shape = new EllipsoidShape(
                            Clamp(s.radiusX, 0.02, 100.0, 1.0, "Ellipsoid.radiusX", n),
                            Clamp(s.radiusY, 0.02, 100.0, 1.0, "Ellipsoid.radiusY", n),
                            Clamp(s.radiusZ, 0.02, 100.0, 1.0, "Ellipsoid.radiusZ", n),
                            Clamp(s.endNoise, 0.0, 0.5, 0.0, "Ellipsoid.endNoise", n),
                            Clamp(s.endNoiseFrequency, 0.1, 200.0, 6.0, "Ellipsoid.endNoiseFrequency", n),
                            Clamp(s.endNoiseStart, 0.0, 0.95, 0.35, "Ellipsoid.endNoiseStart", n),
                            s.seed);
                        break;
                    }
            }

            // The angles are not clamped, and any one of them being nonzero is enough to wrap the
            // shape.
            if (shape != null && (rotX != 0.0 || rotY != 0.0 || rotZ != 0.0))
            {
                shape = new RotatedShape(shape, rotX, rotY, rotZ);
            }
            notes = n.Count > 0 ? string.Join("; ", n) : null;
            return shape;
        }

        private static double Clamp(double value, double min, double max, double fallback, string name,
            List<string> notes)
        {
            // NaN must be caught here: it fails both comparisons below and would otherwise come
            // back unchanged. Infinities also get the fallback, not a bound.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                notes.Add(name + " is not a number, using " + fallback);
                return fallback;
            }
            if (value < min)
            {
                notes.Add(name + " = " + value + " is below the minimum of " + min + ", using " + min);
                return min;
            }
            // Example: Cylinder.verticalRadius = 60 returns 50 and adds the note "... is above the
            // maximum of 50, using 50".
            if (value > max)
            {
                notes.Add(name + " = " + value + " is above the maximum of " + max + ", using " + max);
                return max;
            }
            return value;
        }

        private static int CleanSteps(int steps, string name, List<string> notes)
        {
            // Zero asks for a round shape and passes with no note.
            if (steps == 0)
            {
                return 0;
            }
            // Negative counts also land here and become round, with a note.
            if (steps < 3)
            {
                notes.Add(name + " = " + steps + " cannot make a closed shape (use 0 for round, or 3 to " +
                    PresetShape.MaxSteps + "). Using round");
                return 0;
            }
            // Any count from 3 to MaxSteps is kept as given.
            if (steps > PresetShape.MaxSteps)
            {
                // A count above MaxSteps becomes round, not MaxSteps.
                notes.Add(name + " = " + steps + " is above the limit of " + PresetShape.MaxSteps +
                    ". Using round");
                return 0;
            }
            return steps;
        }
    }
}
