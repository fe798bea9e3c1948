/*
 * Shapes that map a direction from the body's center to the multiplier that puts that vector on
 * the surface, so a unit direction gets the surface radius itself. MacaroniShape finds the radius
 * by marching a signed distance field inward along the ray and then refining the crossing.
 * EllipsoidShape has it in closed form, with optional noise near the tips. BlendedShape and
 * RotatedShape wrap another IShape: the first mixes its radius with a sphere's, the second turns
 * the query into the wrapped shape's frame, and both pass on the extents to match.
 */
using System;
using System.Collections.Generic;

namespace PolyhedronPQS
{
    /// <summary>A tube of circular cross-section. The middle line is a circular arc, or a straight line when the bend angle is zero.</summary>
    public sealed class MacaroniShape : PresetShape
    {
        /// <summary>
        /// theta is the bend in radians; squash is the vertical radius, by which Distance divides
        /// y.
        /// </summary>
        private readonly double theta, squash;
        private readonly bool roundEnds, straight;
        /// <summary>
        /// Only set for a bent tube: the arc's circle radius and centroid offset, plus the sine and
        /// cosine of half the bend used for the end planes.
        /// </summary>
        private readonly double ring, shift, sinHalf, cosHalf, half;
        /// <summary>
        /// Set once here for UnitRadius: the radius the march starts from, the fraction of the
        /// field value taken per step, and the smallest step.
        /// </summary>
        private readonly double outer, lipschitz, minStep;

        public MacaroniShape(double length, double angleDegrees, double verticalRadius, int steps, bool roundEnds)
            : base(steps)
        {
            theta = angleDegrees * Math.PI / 180.0;
            squash = verticalRadius;
            this.roundEnds = roundEnds;
            // Below 1e-3 radians the arc radius length / theta grows without bound, so the tube is
            // taken as straight along z instead.
            straight = theta < 1e-3;
            half = 0.5 * length;
            if (!straight)
            {
                double halfAngle = 0.5 * theta;
                ring = length / theta;
                // ring makes the arc as long as length; shift is the distance of the arc's
                // centroid from its circle's center. Example: length 6 at 90 degrees gives ring ≈
                // 3.820 and shift ≈ 3.439.
                shift = ring * Math.Sin(halfAngle) / halfAngle;
                sinHalf = Math.Sin(halfAngle);
                cosHalf = Math.Cos(halfAngle);
            }

            // Samples 201 even points of the middle line for the farthest one from the origin,
            // then pads it by a margin scaled by cornerFactor and the vertical radius, 1 more for
            // round ends, and 0.1, so the march starts outside the tube.
            double r = 0.0;
            for (int i = 0; i <= 200; i++)
            {
                double x, z;
                Center(-1.0 + 2.0 * i / 200, out x, out z);
                r = Math.Max(r, Math.Sqrt(x * x + z * z));
            }
            outer = r + cornerFactor * Math.Max(1.0, squash) * 1.6 + (roundEnds ? 1.0 : 0.0) + 0.1;
            // Each march step takes this fraction of the field value, and less when the vertical
            // radius is under 1, where dividing y by squash stretches the field.
            lipschitz = 0.8 * Math.Min(1.0, squash);
            // Keeps the march moving when the field value is tiny near the surface.
            minStep = 1e-4 * Math.Min(1.0, squash);
        }

        /// <summary>Parameter along the middle line: -1 is one end, 1 the other.</summary>
        private void Center(double s, out double cx, out double cz)
        {
            if (straight)
            {
                cx = 0.0;
                cz = s * half;
                return;
            }
            // phi runs from -theta/2 to theta/2, and subtracting shift puts the arc's centroid at
            // x = 0. With length 6 at 90 degrees, s = 0 gives (0.381, 0) and s = ±1 gives (-0.738,
            // ±2.701).
            double phi = s * 0.5 * theta;
            cx = ring * Math.Cos(phi) - shift;
            cz = ring * Math.Sin(phi);
        }

        /// <summary>Signed distance from a point to the macaroni, with the vertical axis scaled by the vertical radius.</summary>
        private double Distance(double x, double y, double z, double p)
        {
            // Dividing y by the vertical radius lets a field of horizontal radius 1 describe a
            // tube squashed or stretched to that height.
            double y2 = y / squash;
            double u, v;
            if (straight)
            {
                u = x;
                v = Math.Abs(z) - half;
            }
            else
            {
                // u is the horizontal offset from the arc's circle. v is the signed overrun past
                // the nearer end plane: zero on the plane and negative within the bend's wedge,
                // since at the end angle -ring cos·sin + ring sin·cos = 0.
                double dx = x + shift;
                double dz = z;
                u = Math.Sqrt(dx * dx + dz * dz) - ring;
                v = -dx * sinHalf + Math.Abs(dz) * cosHalf;
            }
            double d = Rho(u, y2, p);
            if (roundEnds)
            {
                // Past an end plane the cross-section value d and the overrun v combine like the
                // two sides of a right angle, which rounds each end into a cap.
                return v <= 0.0 ? d - 1.0 : Math.Sqrt(d * d + v * v) - 1.0;
            }

            // Flat ends. The corner between barrel and cap is rounded off over a width rr, which
            // is zero at p = 0, where the corner stays sharp.
            double side = d - 1.0;
            double end = v;
            // rr is 0.5 for p up to 2 and shrinks as 1 / p above, so p = 4 gives 0.25.
            double rr = p > 0.0 ? Math.Min(0.5, 1.0 / p) : 0.0;
            if (rr <= 0.0)
            {
                // The larger of the two values keeps only the part of the tube lying between the
                // end planes.
                return Math.Max(side, end);
            }
            // t is 1 where side equals end and 0 once they differ by rr or more, so only the
            // corner changes. Example: with rr = 0.25, the exact corner side = end = 0 gets 0.0625
            // and falls outside the shape.
            double t = Math.Max(rr - Math.Abs(side - end), 0.0) / rr;
            return Math.Max(side, end) + t * t * rr * 0.25;
        }

        public override double UnitRadius(double x, double y, double z, double p)
        {
            // A zero vector has no direction, so outer is returned without dividing.
            double l = Math.Sqrt(x * x + y * y + z * z);
            if (!(l > 1e-12))
            {
                return outer;
            }
            double ux = x / l, uy = y / l, uz = z / l;

            // March from outer towards the center; rOut keeps the last radius that was still
            // outside, so the crossing is bracketed between rOut and r.
            double r = outer, rOut = outer;
            double fv = Distance(ux * r, uy * r, uz * r, p);
            int i = 0;
            // Stops once the field is at or below 1e-12, or after 2000 steps.
            while (fv > 1e-12 && i < 2000)
            {
                rOut = r;
                r -= Math.Max(fv * lipschitz, minStep);
                // The ray reached the center without finding an inside point, so the last outside
                // radius is returned.
                if (r <= 0.0)
                {
                    return rOut / l;
                }
                fv = Distance(ux * r, uy * r, uz * r, p);
                i++;
            }
            // fv > 0 means the step cap was hit or the value is within 1e-12; rOut <= r means the
            // first sample at outer was already inside. Both return r with no refinement.
            if (fv > 0.0 || rOut <= r)
            {
                return r / l;
            }

            // Regula falsi between the last radius outside and the first inside, halving the
            // value at an end that stays put twice in a row.
            double lo = r, fLo = fv;
            double hi = rOut, fHi = Distance(ux * hi, uy * hi, uz * hi, p);
            int sideMoved = 0;
            // Runs at most 80 passes, or until the bracket is narrower than 1e-13 of outer.
            for (int k = 0; k < 80 && hi - lo > 1e-13 * outer; k++)
            {
                // The secant root through both bracket ends. If it falls outside (lo, hi), or is
                // infinite or NaN when fHi equals fLo, bisection is used instead.
                double mid = (lo * fHi - hi * fLo) / (fHi - fLo);
                if (!(mid > lo) || !(mid < hi))
                {
                    mid = 0.5 * (lo + hi);
                }
                double fm = Distance(ux * mid, uy * mid, uz * mid, p);
                if (fm > 0.0)
                {
                    hi = mid;
                    fHi = fm;
                    if (sideMoved == 1)
                    {
                        fLo *= 0.5;
                    }
                    sideMoved = 1;
                }
                else
                {
                    lo = mid;
                    fLo = fm;
                    if (sideMoved == -1)
                    {
                        fHi *= 0.5;
                    }
                    sideMoved = -1;
                }
            }
            // The middle of the final bracket, turned back into a multiplier.
            return 0.5 * (lo + hi) / l;
        }

        /// <summary>
        /// The same outer radius serves every p.
        /// </summary>
        public override double Bound(double p)
        {
            return outer;
        }

        protected override void AddSeeds(List<double[]> list)
        {
            // Seeds at the ends and the middle of the middle line: three rings of 24 points each.
            // A ring lies in the plane of the vertical and the arc's outward direction at that
            // point, with x used for a straight tube. Its points sit cornerFactor from the middle
            // line, the vertical part scaled by squash, and are then normalized to directions.
            for (int i = -1; i <= 1; i++)
            {
                double cx, cz;
                Center(i, out cx, out cz);
                double tx, tz;
                if (straight)
                {
                    tx = 1.0;
                    tz = 0.0;
                }
                else
                {
                    // The outward direction from the arc's circle center through this point of the
                    // middle line.
                    double dx = cx + shift;
                    double n = Math.Sqrt(dx * dx + cz * cz);
                    tx = dx / n;
                    tz = cz / n;
                }
                for (int j = 0; j < 24; j++)
                {
                    double a = 2.0 * Math.PI * j / 24.0;
                    double x = cx + tx * Math.Cos(a) * cornerFactor;
                    double y = squash * Math.Sin(a) * cornerFactor;
                    double z = cz + tz * Math.Cos(a) * cornerFactor;
                    double l = Math.Sqrt(x * x + y * y + z * z);
                    // A point at the origin has no direction and is skipped.
                    if (l > 1e-9)
                    {
                        list.Add(new[] { x / l, y / l, z / l });
                    }
                }
            }
        }

        /// <summary>
        /// The largest bend angle, in degrees, for which the line from the body's center to every
        /// point of the middle line stays within seventy percent of the vertical radius of that
        /// middle line, so the tube stays visible from the center.
        /// </summary>
        public static double MaxAngle(double length, double verticalRadius)
        {
            // If 180 degrees passes, no search is needed.
            if (Visible(length, Math.PI, verticalRadius))
            {
                return 180.0;
            }
            double lo = 0.0, hi = Math.PI;
            // Forty halvings of [0, π] leave a bracket of about 2.9e-12 radians. lo only ever
            // moves to passing angles, starting from 0, which passes as a straight tube.
            for (int i = 0; i < 40; i++)
            {
                double mid = 0.5 * (lo + hi);
                if (Visible(length, mid, verticalRadius))
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }
            return lo * 180.0 / Math.PI;
        }

        private static bool Visible(double length, double theta, double verticalRadius)
        {
            if (theta < 1e-3)
            {
                return true;
            }
            // The limits below use the vertical radius capped at 1, so anything above 1 tests as
            // 1.
            double squash = Math.Min(1.0, verticalRadius);
            double halfTheta = 0.5 * theta;
            double ring = length / theta;
            double shift = ring * Math.Sin(halfTheta) / halfTheta;
            // ring - shift is the distance of the middle line's midpoint from the center; past
            // half the capped radius the angle fails at once. Length 6 at 90 degrees gives about
            // 0.381, under the 0.5 allowed for a vertical radius of 1.
            if (ring - shift > 0.5 * squash)
            {
                return false;
            }
            // By symmetry in z only one half of the arc is checked: 24 points out to its end, and
            // 15 points strictly between the center and each of them.
            for (int i = 1; i <= 24; i++)
            {
                double phi = halfTheta * i / 24.0;
                double cx = ring * Math.Cos(phi) - shift;
                double cz = ring * Math.Sin(phi);
                for (int j = 1; j < 16; j++)
                {
                    double f = j / 16.0;
                    // The sample is taken along the line from the origin, then moved into the
                    // frame of the arc's circle by adding shift.
                    double x = cx * f + shift;
                    double z = cz * f;
                    double dist;
                    // Within the arc's wedge the nearest point of the middle line lies on the
                    // circle, so the distance is the gap to the ring radius.
                    if (Math.Abs(Math.Atan2(z, x)) <= halfTheta)
                    {
                        dist = Math.Abs(Math.Sqrt(x * x + z * z) - ring);
                    }
                    else
                    {
                        // Past an end: the distance to that end of the middle line.
                        double px = ring * Math.Cos(halfTheta) - x;
                        double pz = ring * Math.Sin(halfTheta) * Math.Sign(z) - z;
                        dist = Math.Sqrt(px * px + pz * pz);
                    }
                    // Any sample farther than 0.7 of the capped vertical radius fails this angle.
                    if (dist > 0.7 * squash)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }

    /// <summary>Another shape shrunk or grown towards a sphere by an amount. Amount 1 is the other shape unchanged, amount 0 is a sphere of the base radius.</summary>
    public sealed class BlendedShape : IShape
    {
        private readonly IShape inner;
        private readonly double amount;
        private readonly double baseRadius;
        /// <summary>
        /// The inner shape's extremes and bound, supplied by the caller; this shape only rescales
        /// them and does not use p for them.
        /// </summary>
        private readonly double innerMax, innerMin, innerBound;

        public BlendedShape(IShape inner, double amount, double baseRadius, double innerMax, double innerMin, double innerBound)
        {
            this.inner = inner;
            this.amount = amount;
            this.baseRadius = baseRadius;
            this.innerMax = innerMax;
            this.innerMin = innerMin;
            this.innerBound = innerBound;
        }

        public double UnitRadius(double x, double y, double z, double p)
        {
            double l = Math.Sqrt(x * x + y * y + z * z);
            if (!(l > 1e-12))
            {
                return baseRadius;
            }
            // The inner shape is asked with a unit direction, so it returns a radius; the blend is
            // then divided by l to give a multiplier. Example: base radius 1, amount 0.5, inner
            // radius 3 gives 2.
            double r = inner.UnitRadius(x / l, y / l, z / l, p);
            return (baseRadius + amount * (r - baseRadius)) / l;
        }

        public void Normal(double x, double y, double z, double p, out double ox, out double oy, out double oz)
        {
            // No closed form here: the normal comes from NumericNormal applied to this blended
            // radius.
            PresetShape.NumericNormal(this, x, y, z, p, out ox, out oy, out oz);
        }

        public double MaxRadius(double p)
        {
            // The same linear blend applied to the stored inner extremes.
            return baseRadius + amount * (innerMax - baseRadius);
        }

        public double MinRadius(double p)
        {
            return baseRadius + amount * (innerMin - baseRadius);
        }

        public double Bound(double p)
        {
            // Never below the base radius, which is the radius the blend has at amount 0.
            return Math.Max(baseRadius, baseRadius + amount * (innerBound - baseRadius));
        }
    }

    /// <summary>A shape turned about its own center before it is at its place on the body.</summary>
    public sealed class RotatedShape : IShape
    {
        private readonly IShape inner;
        /// <summary>
        /// Angles in degrees about x, y and z.
        /// </summary>
        private readonly double rx, ry, rz;

        public RotatedShape(IShape inner, double rotX, double rotY, double rotZ)
        {
            this.inner = inner;
            rx = rotX;
            ry = rotY;
            rz = rotZ;
        }

        public double UnitRadius(double x, double y, double z, double p)
        {
            // The direction is turned into the inner shape's frame; turning keeps its length, so
            // the inner multiplier carries over unchanged.
            double lx, ly, lz;
            ToLocal(x, y, z, out lx, out ly, out lz);
            return inner.UnitRadius(lx, ly, lz, p);
        }

        public void Normal(double x, double y, double z, double p, out double ox, out double oy, out double oz)
        {
            double lx, ly, lz;
            ToLocal(x, y, z, out lx, out ly, out lz);
            double nx, ny, nz;
            inner.Normal(lx, ly, lz, p, out nx, out ny, out nz);
            // The normal is found in the inner frame and turned back, so it belongs to the world
            // direction that was passed in.
            ToWorld(nx, ny, nz, out ox, out oy, out oz);
        }

        /// <summary>
        /// Turning keeps every distance from the center, so the extents are those of the inner
        /// shape.
        /// </summary>
        public double MaxRadius(double p)
        {
            return inner.MaxRadius(p);
        }

        public double MinRadius(double p)
        {
            return inner.MinRadius(p);
        }

        public double Bound(double p)
        {
            return inner.Bound(p);
        }

        private void ToLocal(double x, double y, double z, out double ox, out double oy, out double oz)
        {
            // ToWorld turns about z, then x, then y; this applies the opposite angles in the
            // reverse order, so one exactly undoes the other. Changing one order without the other
            // would put Normal in the wrong frame.
            Turn(ref x, ref y, ref z, 1, -ry);
            Turn(ref x, ref y, ref z, 0, -rx);
            Turn(ref x, ref y, ref z, 2, -rz);
            ox = x; oy = y; oz = z;
        }

        private void ToWorld(double x, double y, double z, out double ox, out double oy, out double oz)
        {
            Turn(ref x, ref y, ref z, 2, rz);
            Turn(ref x, ref y, ref z, 0, rx);
            Turn(ref x, ref y, ref z, 1, ry);
            ox = x; oy = y; oz = z;
        }

        private static void Turn(ref double x, ref double y, ref double z, int axis, double degrees)
        {
            // A zero angle skips the trigonometry and leaves the vector exactly as it was.
            if (degrees == 0.0)
            {
                return;
            }
            double a = Math.Cos(degrees * Math.PI / 180.0);
            double s = Math.Sin(degrees * Math.PI / 180.0);
            // Axis 2 turns about z: 90 degrees takes (1, 0, 0) to (0, 1, 0).
            if (axis == 2)
            {
                double t = x * a - y * s;
                y = x * s + y * a;
                x = t;
                return;
            }
            // Axis 0 turns about x: 90 degrees takes (0, 1, 0) to (0, 0, 1).
            if (axis == 0)
            {
                double t = y * a - z * s;
                z = y * s + z * a;
                y = t;
                return;
            }
            // Any other axis value turns about y: 90 degrees takes (0, 0, 1) to (1, 0, 0).
            double u = x * a + z * s;
            z = -x * s + z * a;
            x = u;
        }
    }

    /// <summary>
    /// An ellipsoid with optional fractal noise at the two ends of its longest axis. Without noise
    /// the surface radius is a single square root.
    /// </summary>
    public sealed class EllipsoidShape : PresetShape
    {
        /// <summary>
        /// a, b and c are the radii along x, y and z; amp, freq and start are the end noise's
        /// height, its frequency, and the fraction of the long axis where it begins.
        /// </summary>
        private readonly double a, b, c, amp, freq, start;
        private readonly int longAxis;
        private readonly double longR;
        private readonly int[] perm = new int[512];

        public EllipsoidShape(double radiusX, double radiusY, double radiusZ, double endNoise,
            double endNoiseFrequency, double endNoiseStart, int seed) : base(0)
        {
            a = radiusX; b = radiusY; c = radiusZ;
            amp = endNoise;
            freq = endNoiseFrequency;
            start = endNoiseStart;
            // Ties go to the earlier axis, so a = b = 2 with c = 1 picks x.
            longAxis = (a >= b && a >= c) ? 0 : (b >= c ? 1 : 2);
            longR = Math.Max(a, Math.Max(b, c));
            int[] p = new int[256];
            for (int i = 0; i < 256; i++)
            {
                p[i] = i;
            }
            // A Fisher–Yates shuffle of 0..255 driven by a seeded Random, so the same seed gives
            // the same table from the same Random.
            Random random = new Random(seed * 7919 + 17);
            for (int i = 255; i > 0; i--)
            {
                int j = random.Next(i + 1);
                int t = p[i]; p[i] = p[j]; p[j] = t;
            }
            // The table is repeated to 512 entries, so lookups such as perm[a + 1] with a up to
            // 510 need no wrap.
            for (int i = 0; i < 512; i++)
            {
                perm[i] = p[i & 255];
            }
        }

        private double Smooth(double x, double y, double z)
        {
            // (x, y, z) / sqrt(t) lies on the ellipsoid, so the result is the multiplier for any
            // input length. Example: a = 2, b = c = 1 and direction (1, 0, 0) give t = 0.25 and 2.
            double t = x / a * (x / a) + y / b * (y / b) + z / c * (z / c);
            // A zero or tiny vector, or NaN, gets the longest radius instead of a division by
            // zero.
            return !(t > 1e-24) ? longR : 1.0 / Math.Sqrt(t);
        }

        public override double UnitRadius(double x, double y, double z, double p)
        {
            double r = Smooth(x, y, z);
            if (amp <= 0.0)
            {
                return r;
            }
            // f is the surface point's distance along the long axis as a fraction of longR: 0 at
            // the middle, 1 at a tip.
            double f = Math.Abs((longAxis == 0 ? x : (longAxis == 1 ? y : z)) * r) / longR;
            // Example: start 0.35 and f = 0.675 give t = 0.5, which the smoothstep below keeps at
            // 0.5. At or below start the radius stays smooth.
            double t = (f - start) / (1.0 - start);
            if (t <= 0.0)
            {
                return r;
            }
            if (t > 1.0)
            {
                t = 1.0;
            }
            // Smoothstep 3t² − 2t³, so the noise fades in with zero slope at both ends of its
            // band.
            t = t * t * (3.0 - 2.0 * t);

            // How much the surface faces outward along the direction.
            double gx = x / (a * a), gy = y / (b * b), gz = z / (c * c);
            double g = Math.Sqrt(gx * gx + gy * gy + gz * gz);
            // For a unit direction this is the cosine between the direction and the ellipsoid's
            // normal. Raised to 1.5 it damps the noise where the surface slants away from the ray;
            // if the gradient vanishes it falls back to 1.
            double rad = g > 1e-24 ? Math.Abs(gx * x + gy * y + gz * z) / g : 1.0;
            rad = Math.Pow(Math.Min(rad, 1.0), 1.5);

            // Noise is sampled at the smooth surface point divided by longR, so the pattern scales
            // with the shape and freq sets how dense it is.
            double px = x * r / longR * freq;
            double py = y * r / longR * freq;
            double pz = z * r / longR * freq;
            double n = 0.0, am = 1.0, norm = 0.0, fr = 1.0;
            // Four octaves, each with half the amplitude and twice the frequency; dividing by
            // their sum 1.875 keeps n on the scale of one octave.
            for (int octave = 0; octave < 4; octave++)
            {
                n += am * Gradient(px * fr, py * fr, pz * fr);
                norm += am;
                am *= 0.5;
                fr *= 2.0;
            }
            n /= norm;
            return r * (1.0 + amp * t * rad * n * 2.0);
        }

        /// <summary>The normal of the smooth ellipsoid in this direction; the end noise is left out.</summary>
        public override void Normal(double x, double y, double z, double p,
            out double ox, out double oy, out double oz)
        {
            // The gradient of the quadratic form at the surface point q, with each axis divided by
            // its squared radius, points along the outward normal.
            double r = Smooth(x, y, z);
            double qx = x * r, qy = y * r, qz = z * r;
            double gx = qx / (a * a), gy = qy / (b * b), gz = qz / (c * c);
            double g = Math.Sqrt(gx * gx + gy * gy + gz * gz);
            if (!(g > 1e-24))
            {
                // A degenerate gradient falls back to the input direction, not normalized.
                ox = x; oy = y; oz = z;
                return;
            }
            ox = gx / g;
            oy = gy / g;
            oz = gz / g;
        }

        public override double Bound(double p)
        {
            // The largest radius the formula in UnitRadius gives when t, rad and |n| are all 1.
            return longR * (1.0 + amp * 2.0);
        }

        protected override void AddSeeds(List<double[]> list)
        {
            // The six tips of the three radii.
            list.Add(new[] { 1.0, 0.0, 0.0 });
            list.Add(new[] { -1.0, 0.0, 0.0 });
            list.Add(new[] { 0.0, 1.0, 0.0 });
            list.Add(new[] { 0.0, -1.0, 0.0 });
            list.Add(new[] { 0.0, 0.0, 1.0 });
            list.Add(new[] { 0.0, 0.0, -1.0 });
        }

        // Perlin's improved gradient noise in three dimensions.

        private static double Fade(double t)
        {
            // 6t⁵ − 15t⁴ + 10t³ goes from 0 to 1 with zero first and second derivatives at both
            // ends, so cell borders leave no creases.
            return t * t * t * (t * (t * 6.0 - 15.0) + 10.0);
        }

        private static double Lerp(double t, double a, double b)
        {
            return a + t * (b - a);
        }

        private static double Grad(int hash, double x, double y, double z)
        {
            // The low four bits select one of twelve cube-edge gradients, four of them repeated to
            // fill sixteen, and dot it with the offset.
            int h = hash & 15;
            double u = h < 8 ? x : y;
            double v = h < 4 ? y : (h == 12 || h == 14 ? x : z);
            return ((h & 1) == 0 ? u : -u) + ((h & 2) == 0 ? v : -v);
        }

        private double Gradient(double x, double y, double z)
        {
            double fx = Math.Floor(x), fy = Math.Floor(y), fz = Math.Floor(z);
            // Cell indices are masked to 0..255, so the noise repeats every 256 units; negative
            // cells wrap as well, since -1 & 255 is 255.
            int xu = (int)fx & 255, yu = (int)fy & 255, zu = (int)fz & 255;
            x -= fx; y -= fy; z -= fz;
            double u = Fade(x), v = Fade(y), w = Fade(z);
            // Each corner's hash mixes x, then y, then z through the table.
            int a = perm[xu] + yu;
            int aa = perm[a] + zu;
            int ab = perm[a + 1] + zu;
            int b = perm[xu + 1] + yu;
            int ba = perm[b] + zu;
            int bb = perm[b + 1] + zu;
            // A trilinear blend of the eight corner contributions, with the faded weights u, v and
            // w for x, y and z.
            return Lerp(w,
                Lerp(v, Lerp(u, Grad(perm[aa], x, y, z), Grad(perm[ba], x - 1, y, z)),
                    Lerp(u, Grad(perm[ab], x, y - 1, z), Grad(perm[bb], x - 1, y - 1, z))),
                Lerp(v, Lerp(u, Grad(perm[aa + 1], x, y, z - 1), Grad(perm[ba + 1], x - 1, y, z - 1)),
                    Lerp(u, Grad(perm[ab + 1], x, y - 1, z - 1), Grad(perm[bb + 1], x - 1, y - 1, z - 1))));
        }
    }
}
