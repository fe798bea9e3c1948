using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PolyhedronPQS
{
    /// <summary>Settings of the capped cylinder preset.</summary>
    [Serializable]
    public sealed class CylinderSettings : IPresetSettings
    {
        /// <summary>Vertical radius as a multiple of the equatorial one.</summary>
        public double verticalRadius = 1.0;

        /// <summary>Number of sides of the cross section; 0 = round.</summary>
        public int steps;

        /// <summary>Sets one value by name; false, with the problem described, if the name or the value is not understood.</summary>
        public bool Set(string name, string text, out string problem)
        {
            // Key ignores case, outer spaces and underscores, so vertical_radius and
            // VerticalRadius both match.
            switch (PresetText.Key(name))
            {
                case "verticalradius":
                    // A value that is not a number leaves verticalRadius unchanged.
                    return PresetText.ToDouble(name, text, ref verticalRadius, out problem);
                case "steps":
                    // Any whole number up to a million in size is stored. PresetShape treats
                    // values outside 3 to MaxSteps as a round section.
                    return PresetText.ToInt(name, text, ref steps, out problem);
                default:
                    // Always false, with the accepted names in the message.
                    return PresetText.Unknown(name, "verticalRadius, steps", out problem);
            }
        }
    }

    /// <summary>Settings of the hemisphere preset.</summary>
    [Serializable]
    public sealed class HemisphereSettings : IPresetSettings
    {
        /// <summary>Vertical radius as a multiple of the equatorial one.</summary>
        public double verticalRadius = 1.0;

        /// <summary>Depth of the flat base below the equator.</summary>
        public double baseDepth = 0.1;

        /// <summary>0 = smooth rim.</summary>
        public int steps;

        public bool Set(string name, string text, out string problem)
        {
            switch (PresetText.Key(name))
            {
                case "verticalradius":
                    return PresetText.ToDouble(name, text, ref verticalRadius, out problem);
                case "basedepth":
                    return PresetText.ToDouble(name, text, ref baseDepth, out problem);
                case "steps":
                    return PresetText.ToInt(name, text, ref steps, out problem);
                default:
                    return PresetText.Unknown(name, "verticalRadius, baseDepth, steps", out problem);
            }
        }
    }

    /// <summary>Settings of the macaroni preset.</summary>
    [Serializable]
    public sealed class MacaroniSettings : IPresetSettings
    {
        public double angle = 90.0;

        public double length = 6.0;

        public double verticalRadius = 1.0;

        public int steps;

        public bool roundEnds;

        public bool Set(string name, string text, out string problem)
        {
            switch (PresetText.Key(name))
            {
                case "angle":
                    return PresetText.ToDouble(name, text, ref angle, out problem);
                case "length":
                    return PresetText.ToDouble(name, text, ref length, out problem);
                case "verticalradius":
                    return PresetText.ToDouble(name, text, ref verticalRadius, out problem);
                case "steps":
                    return PresetText.ToInt(name, text, ref steps, out problem);
                case "roundends":
                    // Accepts true, yes, 1, on and false, no, 0, off in any case.
                    return PresetText.ToBool(name, text, ref roundEnds, out problem);
                default:
                    return PresetText.Unknown(name, "angle, length, verticalRadius, steps, roundEnds", out problem);
            }
        }
    }

    /// <summary>Settings of the ellipsoid preset.</summary>
    [Serializable]
    public sealed class EllipsoidSettings : IPresetSettings
    {
        public double radiusX = 1.0;

        public double radiusY = 1.0;

        public double radiusZ = 1.0;

        public double endNoiseFrequency = 6;

        public double endNoise;

        public double endNoiseStart = 0.35;

        public int seed;

        public bool Set(string name, string text, out string problem)
        {
            switch (PresetText.Key(name))
            {
                case "radiusx":
                    return PresetText.ToDouble(name, text, ref radiusX, out problem);
                case "radiusy":
                    return PresetText.ToDouble(name, text, ref radiusY, out problem);
                case "radiusz":
                    return PresetText.ToDouble(name, text, ref radiusZ, out problem);
                case "endnoise":
                    return PresetText.ToDouble(name, text, ref endNoise, out problem);
                case "endnoisefrequency":
                    return PresetText.ToDouble(name, text, ref endNoiseFrequency, out problem);
                case "endnoisestart":
                    return PresetText.ToDouble(name, text, ref endNoiseStart, out problem);
                case "seed":
                    return PresetText.ToInt(name, text, ref seed, out problem);
                default:
                    return PresetText.Unknown(name, "radiusX, radiusY, radiusZ, endNoise, endNoiseFrequency, endNoiseStart, seed", out problem);
            }
        }
    }

    /// <summary>
    /// Applies config values to a settings object: `name = value` pairs, one
    /// per line or several on a line, with the problems found returned as text.
    /// </summary>
    public static class PresetText
    {
        /// <summary>Applies one name = value pair, plus any number of further pairs in the same string.</summary>
        public static List<string> Apply(IPresetSettings settings, string name, string raw)
        {
            // A null value sets nothing and reports nothing.
            List<string> problems = new List<string>();
            if (raw is null)
            {
                return problems;
            }

            // Cut `//` comments.
            int comment = raw.IndexOf("//", StringComparison.Ordinal);
            // Everything from the first // on is dropped, including pairs after it.
            if (comment >= 0)
            {
                raw = raw.Substring(0, comment);
            }

            // Allow one-liners: `Macaroni { angle = 90 length = 6 }` with the
            // braces riding along on a long line. Semicolons, and commas that do not stand
            // between two digits, separate pairs, so "length = 6,steps = 8; angle=45" sets all
            // three while "1,5" stays one number.
            raw = Regex.Replace(raw.Replace("{", " ").Replace("}", " "), @";|(?<!\d),|,(?!\d)", " ").Trim();

            // The first word is the value of the given name; whatever follows
            // it is read as further name = value pairs.
            int split = raw.Length;
            // The string is split at the first whitespace or '='. For example, if "90 length = 6
            // roundEnds=yes" is given for angle, "90" goes to angle and "length = 6 roundEnds=yes"
            // is read as pairs.
            for (int i = 0; i < raw.Length; i++)
            {
                if (char.IsWhiteSpace(raw[i]) || raw[i] == '=')
                {
                    split = i;
                    break;
                }
            }
            string setName = raw.Substring(0, split);
            string rest = raw.Substring(split).Trim();

            // An empty first word is still passed on and is reported by the setting's parser, for
            // example when the value held only a comment. A failure here does not stop the pairs
            // that follow.
            if (!settings.Set(name, setName, out string problem))
            {
                problems.Add(problem);
            }

            if (rest.Length > 0)
            {
                // `=` on its own counts as whitespace, so `name = value` and `name=value` both split cleanly.
                string[] parts = rest.Replace("=", " = ").Split(new[] { ' ', '\t' },
                                         StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parts.Length;)
                {
                    // A word not followed by '=' and a value is reported and skipped alone, so
                    // later pairs still line up: [foo, length, =, 6] reports foo and sets length.
                    // A trailing "length =" reports both words.
                    if (i + 2 < parts.Length && parts[i + 1] == "=")
                    {
                        if (!settings.Set(parts[i], parts[i + 2], out problem))
                        {
                            problems.Add(problem);
                        }
                        i += 3;
                    }
                    else
                    {
                        problems.Add("could not understand \"" + parts[i] + "\" after the value of " + name +
                                     " (put each setting on its own line: name = value)");
                        i++;
                    }
                }
            }

            return problems;
        }

        /// <summary>
        /// Null becomes ""; " Radius_X " becomes "radiusx".
        /// </summary>
        public static string Key(string name)
        {
            return name is null ? "" : name.Trim().Replace("_", "").ToLowerInvariant();
        }

        /// <summary>Parses a number into target; on failure target keeps its value and the problem is described.</summary>
        public static bool ToDouble(string name, string text, ref double target, out string problem)
        {
            // target is written only on success.
            if (!TryNumber(text, out double value))
            {
                problem = name + " = \"" + text + "\" is not a number";
                return false;
            }
            target = value;
            problem = null;
            return true;
        }

        /// <summary>Like ToDouble, but a whole number; a fraction is not the step count it would truncate to.</summary>
        public static bool ToInt(string name, string text, ref int target, out string problem)
        {
            // Accepts values within 1e-9 of a whole number and at most a million in size, which
            // keeps the cast inside int. "8", "8.0" and "8f" give 8, while "8.5" and "2e6" are
            // rejected.
            if (!TryNumber(text, out double d) || Math.Abs(d - Math.Round(d)) > 1e-9 || Math.Abs(d) > 1e6)
            {
                problem = name + " = \"" + text + "\" is not a whole number";
                return false;
            }
            target = (int)Math.Round(d);
            problem = null;
            return true;
        }

        public static bool ToBool(string name, string text, ref bool target, out string problem)
        {
            // Key makes this case-blind and ignores underscores and outer spaces; anything else
            // leaves target unchanged.
            string key = Key(text);
            if (key == "true" || key == "yes" || key == "1" || key == "on")
            {
                target = true;
                problem = null;
                return true;
            }
            if (key == "false" || key == "no" || key == "0" || key == "off")
            {
                target = false;
                problem = null;
                return true;
            }
            problem = name + " = \"" + text + "\" is not true or false";
            return false;
        }

        /// <summary>A name that is not one of the shape's settings, with the settings it has.</summary>
        public static bool Unknown(string name, string known, out string problem)
        {
            problem = "\"" + name + "\" is not a setting of this shape (its settings are " + known + ")";
            return false;
        }

        private static bool TryNumber(string text, out double value)
        {
            value = 0.0;
            if (text is null)
            {
                return false;
            }
            text = text.Trim();
            // Allow a trailing f suffix.
            if (text.Length > 1 && (text[text.Length - 1] == 'f' || text[text.Length - 1] == 'F'))
            {
                // A lone "f" is kept as it is and then fails to parse.
                text = text.Substring(0, text.Length - 1);
            }
            // A comma is a decimal separator when there is no dot.
            if (text.IndexOf('.') < 0 && text.IndexOf(',') >= 0)
            {
                // "1,5" reads as 1.5. With a dot present the comma is kept, so "1,000.5" fails,
                // since NumberStyles.Float admits no group separators.
                text = text.Replace(',', '.');
            }
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return false;
            }
            // NaN and infinities are refused even when the text parses to them.
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>Reads a preset name. Empty, "none" and "off" are no preset; an unknown name is no preset too, but returns false.</summary>
        public static bool TryPreset(string text, out GeometricPreset preset)
        {
            // Null returns false, so the Preset setter warns; the result is still None.
            preset = GeometricPreset.None;
            if (text is null)
            {
                return false;
            }
            string key = Key(text);
            if (key.Length == 0 || key == "none" || key == "off")
            {
                return true;
            }
            // Enum names are compared through Key, so "CYLINDER" and "cylinder" both match. None
            // is skipped because it is handled above.
            foreach (GeometricPreset candidate in Enum.GetValues(typeof(GeometricPreset)))
            {
                if (candidate != GeometricPreset.None && Key(candidate.ToString()) == key)
                {
                    preset = candidate;
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>Common machinery of the presets: the regular polygon cross section, a numeric normal and the search for the extreme radii.</summary>
    public abstract class PresetShape : IShape
    {
        /// <summary>
        /// Side counts above this, or below 3, give a round section.
        /// </summary>
        public const int MaxSteps = 64;

        protected readonly int steps;
        private readonly double[] sideCos;
        private readonly double[] sideSin;
        /// <summary>
        /// 1 / cos(π / steps): 4 sides give √2 ≈ 1.414 and 6 give about 1.155. A round section
        /// gives 1.
        /// </summary>
        protected readonly double cornerFactor;

        protected PresetShape(int steps)
        {
            // Fewer than 3 sides make no polygon. A round section leaves the side tables null, and
            // Rho returns before reading them.
            if (steps >= 3 && steps <= MaxSteps)
            {
                this.steps = steps;
                sideCos = new double[steps];
                sideSin = new double[steps];
                for (int j = 0; j < steps; j++)
                {
                    // Side j faces outward at angle 2πj/steps in the x-z plane, with its middle at
                    // distance 1.
                    double a = 2.0 * Math.PI * j / steps;
                    sideCos[j] = Math.Cos(a);
                    sideSin[j] = Math.Sin(a);
                }
                // How much further a corner of the polygon is from the centre
                // than the middle of a side.
                cornerFactor = 1.0 / Math.Cos(Math.PI / steps);
            }
            else
            {
                this.steps = 0;
                cornerFactor = 1.0;
            }
        }

        /// <summary>The radius of the shape's surface in the direction (x, y, z), with y vertical.</summary>
        public abstract double UnitRadius(double x, double y, double z, double p);

        public abstract double Bound(double p);

        /// <summary>
        /// The horizontal norm of (x, z): Euclidean without sides, otherwise the
        /// largest projection on a side's outward direction, rounded towards the
        /// p-norm of all positive projections when p is positive.
        /// </summary>
        protected double Rho(double x, double z, double p)
        {
            if (steps == 0)
            {
                // Round section: (0.6, 0.8) gives 1.
                return Math.Sqrt(x * x + z * z);
            }

            // The largest projection is the polygon's own norm. It is exactly 1 on the boundary of
            // the polygon whose sides lie at distance 1.
            double reference = double.NegativeInfinity;
            for (int j = 0; j < steps; j++)
            {
                double projection = x * sideCos[j] + z * sideSin[j];
                if (projection > reference)
                {
                    reference = projection;
                }
            }
            // For 3 or more sides the largest projection of a non-zero (x, z) is positive, so 0
            // comes back only near the vertical axis. The negated test also catches NaN.
            if (!(reference > 1e-12))
            {
                return 0.0;
            }
            if (p <= 0.0)
            {
                return reference;
            }
            // Ratios are at most 1, so a large p does not overflow. The result is never below
            // reference, which pulls the surface in near corners. With 4 sides and p = 2, only x
            // and z are positive in the first quadrant, so the norm is exactly √(x² + z²) and the
            // square becomes a circle. Larger p comes closer to the square.
            double sum = 0.0;
            for (int j = 0; j < steps; j++)
            {
                double projection = x * sideCos[j] + z * sideSin[j];
                if (projection > 0.0)
                {
                    sum += Math.Pow(projection / reference, p);
                }
            }
            return reference * Math.Pow(sum, 1.0 / p);
        }

        /// <summary>
        /// p-norm of the positive ones of two values, scaled by the larger of
        /// them; a non-positive p gives the larger value alone.
        /// </summary>
        protected static double Lp(double p, double a, double b)
        {
            // Lp(2, 3, 4) = 4·√(0.5625 + 1) = 5; Lp(2, 3, -1) = 3; Lp(0, 3, 4) = 4. Values that
            // are both at or below 1e-12 give 0.
            double reference = Math.Max(a, b);
            if (!(reference > 1e-12))
            {
                return 0.0;
            }
            if (p <= 0.0)
            {
                return reference;
            }
            double sum = 0.0;
            if (a > 0.0)
            {
                sum += Math.Pow(a / reference, p);
            }
            if (b > 0.0)
            {
                sum += Math.Pow(b / reference, p);
            }
            return reference * Math.Pow(sum, 1.0 / p);
        }

        /// <summary>The unit surface normal in the direction (x, y, z).</summary>
        public virtual void Normal(double x, double y, double z, double p, out double nx, out double ny, out double nz)
        {
            // Subclasses may override this with a closed form; the shapes here use the numeric
            // one.
            NumericNormal(this, x, y, z, p, out nx, out ny, out nz);
        }

        /// <summary>The surface normal from the radius and its angular derivatives along two tangents, taken by central differences.</summary>
        public static void NumericNormal(IShape shape, double x, double y, double z, double p, out double nx, out double ny, out double nz)
        {
            double len = Math.Sqrt(x * x + y * y + z * z);
            // A zero or NaN direction gets straight up.
            if (!(len > 1e-12))
            {
                nx = 0.0; ny = 1.0; nz = 0.0;
                return;
            }
            x /= len; y /= len; z /= len;

            // Tangent basis, from whichever axis is not nearly parallel to the direction.
            double axisX = Math.Abs(x) < 0.9 ? 1.0 : 0.0;
            // t1 = direction × axis and t2 = direction × t1. Switching the axis at |x| = 0.9 keeps
            // t1 away from zero length. t2 needs no normalising because its factors are unit
            // length and perpendicular.
            double axisY = Math.Abs(x) < 0.9 ? 0.0 : 1.0;
            double t1x = -z * axisY;
            double t1y = z * axisX;
            double t1z = x * axisY - y * axisX;
            double t1Len = Math.Sqrt(t1x * t1x + t1y * t1y + t1z * t1z);
            t1x /= t1Len; t1y /= t1Len; t1z /= t1Len;
            double t2x = y * t1z - z * t1y;
            double t2y = z * t1x - x * t1z;
            double t2z = x * t1y - y * t1x;

            // The probes move 1e-5 rad along each tangent and stay on the unit sphere, since cos²
            // + sin² = 1.
            const double angle = 1e-5;
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            double radius = shape.UnitRadius(x, y, z, p);
            double slope1 = (shape.UnitRadius(x * cos + t1x * sin, y * cos + t1y * sin, z * cos + t1z * sin, p)
                             - shape.UnitRadius(x * cos - t1x * sin, y * cos - t1y * sin, z * cos - t1z * sin, p)) / (2.0 * angle);
            double slope2 = (shape.UnitRadius(x * cos + t2x * sin, y * cos + t2y * sin, z * cos + t2z * sin, p)
                             - shape.UnitRadius(x * cos - t2x * sin, y * cos - t2y * sin, z * cos - t2z * sin, p)) / (2.0 * angle);

            // For a surface at distance r(u) along unit direction u, the normal is parallel to r·u
            // minus the tangential gradient of r. A constant radius gives u itself.
            double gx = radius * x - slope1 * t1x - slope2 * t2x;
            double gy = radius * y - slope1 * t1y - slope2 * t2y;
            double gz = radius * z - slope1 * t1z - slope2 * t2z;
            double gLen = Math.Sqrt(gx * gx + gy * gy + gz * gz);
            // A degenerate gradient falls back to the direction.
            if (!(gLen > 1e-12))
            {
                nx = x; ny = y; nz = z;
                return;
            }
            nx = gx / gLen;
            ny = gy / gLen;
            nz = gz / gLen;
        }

        /// <summary>
        /// Radial extreme: from each seed direction, climb to the best nearby
        /// direction.
        /// </summary>
        public double MaxRadius(double p)
        {
            // An estimate: the result is the best radius found, not a proven extreme.
            return Extreme(p, true);
        }

        public double MinRadius(double p)
        {
            return Extreme(p, false);
        }

        /// <summary>Extra start directions a shape may add.</summary>
        protected virtual void AddSeeds(List<double[]> list)
        {
        }

        private List<double[]> Seeds()
        {
            List<double[]> list = new List<double[]>();
            // The 26 face, edge and corner directions of a cube, normalised.
            for (int a = -1; a <= 1; a++)
                for (int b = -1; b <= 1; b++)
                    for (int c = -1; c <= 1; c++)
                    {
                        if (a == 0 && b == 0 && c == 0)
                        {
                            continue;
                        }
                        double d = Math.Sqrt(a * a + b * b + c * c);
                        list.Add(new[] { a / d, b / d, c / d });
                    }
            // Each side's direction and the direction halfway to the next one.
            for (int j = 0; j < steps; j++)
            {
                // Nothing is added for a round section, where steps is 0.
                double a = 2.0 * Math.PI * j / steps;
                double b = a + Math.PI / steps;
                list.Add(new[] { Math.Cos(a), 0.0, Math.Sin(a) });
                list.Add(new[] { Math.Cos(b), 0.0, Math.Sin(b) });
            }
            AddSeeds(list);
            return list;
        }

        private double Extreme(double p, bool wantMax)
        {
            // The minimum is found as the maximum of the negated radius, and the sign is undone on
            // return.
            double sign = wantMax ? 1.0 : -1.0;
            double best = double.NegativeInfinity;
            foreach (double[] seed in Seeds())
            {
                best = Math.Max(best, Refine(seed[0], seed[1], seed[2], p, sign));
            }
            // Evenly spread directions; the best eight are refined as well.
            const int N = 2000;
            double[] keepValue = new double[8];
            double[] keepX = new double[8], keepY = new double[8], keepZ = new double[8];
            for (int i = 0; i < 8; i++)
            {
                keepValue[i] = double.NegativeInfinity;
            }
            // The golden angle, about 2.39996 rad or 137.5°.
            double golden = Math.PI * (3.0 - Math.Sqrt(5.0));
            for (int i = 0; i < N; i++)
            {
                // Heights run evenly from 1 − 1/N to −1 + 1/N. Equal height bands on a sphere have
                // equal area, so the 2000 points cover it evenly.
                double h = 1.0 - 2.0 * (i + 0.5) / N;
                double r = Math.Sqrt(Math.Max(0.0, 1.0 - h * h));
                double a = i * golden;
                double x = r * Math.Cos(a), z = r * Math.Sin(a);
                double v = sign * UnitRadius(x, h, z, p);
                // When the new sample is better, it replaces the worst of the eight kept ones,
                // taking the first found on ties.
                int worst = 0;
                for (int j = 1; j < 8; j++)
                {
                    if (keepValue[j] < keepValue[worst])
                    {
                        worst = j;
                    }
                }
                if (v > keepValue[worst])
                {
                    keepValue[worst] = v; keepX[worst] = x; keepY[worst] = h; keepZ[worst] = z;
                }
            }
            for (int i = 0; i < 8; i++)
            {
                // A slot stays empty only if no sample beat it, for example when every value is
                // NaN.
                if (keepValue[i] > double.NegativeInfinity)
                {
                    best = Math.Max(best, Refine(keepX[i], keepY[i], keepZ[i], p, sign));
                }
            }
            return sign * best;
        }

        /// <summary>Hill climb over a lattice of directions around the current one, halving the step each round.</summary>
        private double Refine(double x, double y, double z, double p, double sign)
        {
            double len = Math.Sqrt(x * x + y * y + z * z);
            x /= len; y /= len; z /= len;
            double best = sign * UnitRadius(x, y, z, p);
            // The step goes 0.05, 0.025, … and stops below 1e-9: 26 rounds of 24 neighbours each.
            for (double step = 0.05; step > 1e-9; step *= 0.5)
            {
                // The tangent basis is rebuilt each round because the direction has moved.
                double axisX = Math.Abs(x) < 0.9 ? 1.0 : 0.0;
                double axisY = Math.Abs(x) < 0.9 ? 0.0 : 1.0;
                double t1x = -z * axisY;
                double t1y = z * axisX;
                double t1z = x * axisY - y * axisX;
                double l1 = Math.Sqrt(t1x * t1x + t1y * t1y + t1z * t1z);
                t1x /= l1; t1y /= l1; t1z /= l1;
                double t2x = y * t1z - z * t1y;
                double t2y = z * t1x - x * t1z;
                double t2z = x * t1y - y * t1x;
                // All lattice neighbours along the two tangents, so a walk along
                // a kink climbs the valley instead of stalling.
                double bx = x, by = y, bz = z;
                for (int a = -2; a <= 2; a++)
                {
                    for (int b = -2; b <= 2; b++)
                    {
                        if (a == 0 && b == 0)
                        {
                            continue;
                        }
                        double nx = x + step * (a * t1x + b * t2x);
                        double ny = y + step * (a * t1y + b * t2y);
                        double nz = z + step * (a * t1z + b * t2z);
                        double l = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                        nx /= l; ny /= l; nz /= l;
                        double v = sign * UnitRadius(nx, ny, nz, p);
                        // Only a strictly better neighbour is taken, so on ties the walk stays
                        // put. The step halves whether or not it moved.
                        if (v > best)
                        {
                            best = v;
                            bx = nx; by = ny; bz = nz;
                        }
                    }
                }
                x = bx; y = by; z = bz;
            }
            return best;
        }
    }

    /// <summary>The capped cylinder.</summary>
    public sealed class CylinderShape : PresetShape
    {
        /// <summary>
        /// Half the height, in units of the equatorial radius.
        /// </summary>
        private readonly double halfHeight;

        public CylinderShape(double verticalRadius, int steps) : base(steps)
        {
            halfHeight = verticalRadius;
        }

        public override double UnitRadius(double x, double y, double z, double p)
        {
            // The surface lies where the combined norm reaches 1, so the radius is 1/rho. With a
            // round section, p ≤ 0 and verticalRadius 1.5, straight up gives rho = 1/1.5 and
            // radius 1.5, while horizontal gives 1.
            double rho = Lp(p, Rho(x, z, p), Math.Abs(y) / halfHeight);
            // The negated test also sends NaN to Bound.
            return !(rho > 1e-12) ? Bound(p) : 1.0 / rho;
        }

        /// <summary>The radius of the prism's corner at the top of its side.</summary>
        public override double Bound(double p)
        {
            // 4 sides with verticalRadius 1.5 give √(2 + 2.25) ≈ 2.06; a round section gives √(1 +
            // 2.25) ≈ 1.80.
            return Math.Sqrt(cornerFactor * cornerFactor + halfHeight * halfHeight);
        }
    }

    /// <summary>The hemisphere on a flat base.</summary>
    public sealed class HemisphereShape : PresetShape
    {
        private readonly double halfHeight;
        private readonly double bottom;

        public HemisphereShape(double verticalRadius, double baseDepth, int steps) : base(steps)
        {
            this.halfHeight = verticalRadius;
            this.bottom = baseDepth;
        }

        public override double UnitRadius(double x, double y, double z, double p)
        {
            double horizontal = Rho(x, z, p);
            double vertical = y / halfHeight;
            // The dome combines the horizontal and vertical parts Euclideanly whatever p is.
            double dome = Math.Sqrt(horizontal * horizontal + vertical * vertical);
            // Below the equator the flat base cuts in.
            double below = y < 0.0 ? -y / bottom : 0.0;
            // below reaches 1 on the plane y = −baseDepth. With baseDepth 0.1, straight down and p
            // ≤ 0, rho = max(1/verticalRadius, 10), so the radius is 0.1 for any verticalRadius
            // above 0.1.
            double rho = Lp(p, dome, below);
            return !(rho > 1e-12) ? Bound(p) : 1.0 / rho;
        }

        public override double Bound(double p)
        {
            // The larger of the rim's corner distance and the dome's height.
            return Math.Max(cornerFactor, halfHeight);
        }
    }
}
