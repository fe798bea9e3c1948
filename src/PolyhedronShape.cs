/*
 * Describes a convex polyhedron as the set of points x with n·x ≤ 1 for every unit face normal n,
 * so every face touches the unit sphere. Create builds and rotates the normals, rejects open
 * layouts with IsBounded and finds the corners and circumradius with ComputeCorners. Field is the
 * solid's gauge, its largest n·x, optionally softened into a p-norm over the positive projections.
 * UnitRadius is the reciprocal of Field and Normal is its direction of steepest rise. Extreme and
 * Refine search the softened surface numerically for its largest and smallest radius, which
 * callers use for fitting and bounds.
 */
using System;
using System.Collections.Generic;

namespace PolyhedronPQS
{
    public sealed class PolyhedronShape : IShape
    {
        public const int MinFaces = 4;
        public const int MaxFaces = 30;

        public const double SharpBelow = 0.002;
        public const double MaxSmoothing = 0.5;

        private const double Deg = Math.PI / 180.0;

        public readonly int Faces;
        public readonly double CircumRadius;

        /// <summary>
        /// Unit face normals after rotation, one entry per face; each face plane is n·x = 1.
        /// </summary>
        private readonly double[] nx;
        private readonly double[] ny;
        private readonly double[] nz;

        /// <summary>
        /// Unit directions from the centre to each distinct corner, used as seeds when searching
        /// for the maximum radius.
        /// </summary>
        private readonly double[] cx;
        private readonly double[] cy;
        private readonly double[] cz;

        private PolyhedronShape(int faces, double[] nx, double[] ny, double[] nz,
            double circumRadius, List<double[]> corners)
        {
            Faces = faces;
            this.nx = nx;
            this.ny = ny;
            this.nz = nz;
            CircumRadius = circumRadius;

            cx = new double[corners.Count];
            cy = new double[corners.Count];
            cz = new double[corners.Count];
            for (int i = 0; i < corners.Count; i++)
            {
                cx[i] = corners[i][0];
                cy[i] = corners[i][1];
                cz[i] = corners[i][2];
            }
        }

        /// <summary>
        /// Maps smoothing to the softening exponent as its reciprocal, capped so a nonzero exponent
        /// is never below 2: smoothing 0.1 gives 10, and 0.5 or more gives 2. Smoothing of 0.002 or
        /// less, or NaN, gives 0, which every caller treats as sharp.
        /// </summary>
        public static double ExponentFor(double smoothing)
        {
            if (!(smoothing > SharpBelow))
                return 0;

            if (smoothing > MaxSmoothing)
                smoothing = MaxSmoothing;

            return 1.0 / smoothing;
        }

        /// <summary>
        /// Returns null for a face count outside 4 to 30, for normals that leave the solid open, or
        /// for a circumradius that is not a positive finite number; rotation angles are in degrees.
        /// </summary>
        public static PolyhedronShape Create(int faces, PolyhedronLayout layout, double rotX, double rotY, double rotZ)
        {
            if (faces < MinFaces || faces > MaxFaces)
                return null;

            List<double[]> unrotated = BuildNormals(faces, layout);

            double[] nx = new double[faces];
            double[] ny = new double[faces];
            double[] nz = new double[faces];

            for (int i = 0; i < faces; i++)
            {
                double[] rotated = Rotate(unrotated[i], rotX, rotY, rotZ);
                nx[i] = rotated[0];
                ny[i] = rotated[1];
                nz[i] = rotated[2];
            }

            if (!IsBounded(nx, ny, nz))
                return null;

            List<double[]> corners = new List<double[]>();
            // Fills corners and returns the distance to the farthest one; a sharp cube gives
            // corners (±1, ±1, ±1) and circumradius √3.
            double circumRadius = ComputeCorners(nx, ny, nz, corners);

            if (!(circumRadius > 0.0) || double.IsInfinity(circumRadius) ||
                double.IsNaN(circumRadius) || corners.Count == 0)
                return null;

            return new PolyhedronShape(faces, nx, ny, nz, circumRadius, corners);
        }

        /// <summary>
        /// Returns the gauge of direction (x, y, z): the largest projection on any normal, so along
        /// a unit direction the flat surface lies at 1/Field. With p above 0 the positive
        /// projections are combined as max·(Σ(v/max)^p)^(1/p). The largest term contributes 1, so
        /// the sum is at least 1, and softening never lowers the field; it only pulls corners
        /// inward. For a cube along (1,1,1)/√3 the sharp field is 1/√3; with p = 2 the sum is 3 and
        /// the field becomes 1.
        /// </summary>
        public double Field(double x, double y, double z, double p)
        {
            double max = double.NegativeInfinity;

            for (int i = 0; i < nx.Length; i++)
            {
                double v = nx[i] * x + ny[i] * y + nz[i] * z;
                if (v > max)
                    max = v;
            }

            // A zero direction, or one that no normal points toward, has no field; 0 is returned
            // and UnitRadius then falls back to the circumradius.
            if (!(max > 1e-12))
                return 0.0;

            if (p <= 0.0)
                return max;

            // Dividing by max before raising to p keeps every term at most 1, so large exponents
            // cannot overflow.
            double sum = 0.0;
            for (int i = 0; i < nx.Length; i++)
            {
                double v = nx[i] * x + ny[i] * y + nz[i] * z;
                if (v > 0)
                    sum += Math.Pow(v / max, p);
            }

            return max * Math.Pow(sum, 1.0 / p);
        }

        /// <summary>
        /// Distance from the centre to the surface along a unit direction, in units where the
        /// inradius is 1. A sharp cube gives 1 at a face centre and √3 at a corner; with p = 2 the
        /// corner also gives 1.
        /// </summary>
        public double UnitRadius(double x, double y, double z, double p)
        {
            double f = Field(x, y, z, p);
            return f > 1e-12 ? 1.0 / f : CircumRadius;
        }

        /// <summary>
        /// Gives the outward unit normal of the surface for direction (x, y, z). When sharp it is
        /// the normal of the face with the largest projection. When softened it is the gradient of
        /// Field: the normals weighted by (v/max)^(p−1) over positive projections, so near an edge
        /// the two adjacent faces share the weight. Degenerate cases fall back to the owning face,
        /// or to +Y when no face points toward the direction.
        /// </summary>
        public void Normal(double x, double y, double z, double p, out double ox, out double oy, out double oz)
        {
            double max = double.NegativeInfinity;
            int owner = -1;

            for (int i = 0; i < nx.Length; i++)
            {
                double v = nx[i] * x + ny[i] * y + nz[i] * z;
                if (v > max)
                {
                    max = v;
                    owner = i;
                }
            }

            if (owner < 0 || !(max > 1e-12))
            {
                ox = 0;
                oy = 1;
                oz = 0;
                return;
            }

            if (p <= 0.0)
            {
                ox = nx[owner];
                oy = ny[owner];
                oz = nz[owner];
                return;
            }

            double sumX = 0.0;
            double sumY = 0.0;
            double sumZ = 0.0;
            double weightExponent = p - 1.0;

            for (int i = 0; i < nx.Length; i++)
            {
                double v = nx[i] * x + ny[i] * y + nz[i] * z;
                if (v > 0)
                {
                    double w = Math.Pow(v / max, weightExponent);
                    sumX += w * nx[i];
                    sumY += w * ny[i];
                    sumZ += w * nz[i];
                }
            }

            double mag = Math.Sqrt(sumX * sumX + sumY * sumY + sumZ * sumZ);
            if (mag < 1e-12)
            {
                ox = nx[owner];
                oy = ny[owner];
                oz = nz[owner];
                return;
            }

            ox = sumX / mag;
            oy = sumY / mag;
            oz = sumZ / mag;
        }

        /// <summary>
        /// The circumradius of the flat polyhedron, whatever the exponent.
        /// </summary>
        public double Bound(double p)
        {
            // Softening never lowers Field, so no softened surface reaches past the sharp corners.
            return CircumRadius;
        }

        /// <summary>
        /// The greatest radius of the surface for this exponent, searched from the corners and from
        /// a set of sampled seeds.
        /// </summary>
        public double MaxRadius(double p)
        {
            return Extreme(p, true);
        }

        /// <summary>
        /// The smallest radius of the surface for this exponent, searched from the face centres and
        /// from a set of sampled seeds.
        /// </summary>
        public double MinRadius(double p)
        {
            return Extreme(p, false);
        }

        /// <summary>
        /// Finds the largest radius when wantMax is true and the smallest otherwise. Sharp surfaces
        /// are answered exactly: the maximum lies at a corner, and the minimum lies at a face
        /// centre, where unit normals make the radius exactly 1. Softened surfaces are searched by
        /// maximising sign·UnitRadius, which turns the minimum into a maximum of the negated
        /// radius; the sign is removed again on return.
        /// </summary>
        private double Extreme(double p, bool wantMax)
        {
            double[] ax = wantMax ? cx : nx;
            double[] ay = wantMax ? cy : ny;
            double[] az = wantMax ? cz : nz;

            if (p <= 0.0)
            {
                double exact = wantMax ? 0.0 : double.PositiveInfinity;
                for (int i = 0; i < ax.Length; i++)
                {
                    double r = UnitRadius(ax[i], ay[i], az[i], 0.0);
                    exact = wantMax ? Math.Max(exact, r) : Math.Min(exact, r);
                }
                return exact;
            }

            double sign = wantMax ? 1.0 : -1.0;
            double best = double.NegativeInfinity;

            // Climb from every corner (for the maximum) or every face centre (for the minimum).
            for (int i = 0; i < ax.Length; i++)
                best = Math.Max(best, Refine(ax[i], ay[i], az[i], p, sign));

            // Further seeds: the best few samples on a Fibonacci sphere.
            const int hillClimbers = 8;
            // Keeps the eight strongest samples of the sweep; a new sample replaces the weakest
            // kept one only when it beats it, so no sorting is needed.
            double[] seedStrength = new double[hillClimbers];
            double[] seedX = new double[hillClimbers];
            double[] seedY = new double[hillClimbers];
            double[] seedZ = new double[hillClimbers];
            for (int i = 0; i < hillClimbers; i++)
                seedStrength[i] = double.NegativeInfinity;

            const int samples = 2000;
            // The golden angle, about 2.4 radians, spreads the 2000 samples evenly in longitude
            // while u steps evenly from just under 1 to just above −1.
            double golden = Math.PI * (3.0 - Math.Sqrt(5.0));
            for (int i = 0; i < samples; i++)
            {
                double u = 1.0 - 2.0 * (i + 0.5) / samples;
                double r = Math.Sqrt(Math.Max(0.0, 1.0 - u * u));
                double angle = i * golden;
                double tx = r * Math.Cos(angle);
                double tz = r * Math.Sin(angle);

                double v = sign * UnitRadius(tx, u, tz, p);

                int weakest = 0;
                for (int j = 1; j < hillClimbers; j++)
                    if (seedStrength[j] < seedStrength[weakest])
                        weakest = j;

                if (v > seedStrength[weakest])
                {
                    seedStrength[weakest] = v;
                    seedX[weakest] = tx;
                    seedY[weakest] = u;
                    seedZ[weakest] = tz;
                }
            }

            // Slots still at negative infinity were never filled and are skipped.
            for (int i = 0; i < hillClimbers; i++)
                if (seedStrength[i] > double.NegativeInfinity)
                    best = Math.Max(best, Refine(seedX[i], seedY[i], seedZ[i], p, sign));

            return sign * best;
        }

        /// <summary>
        /// A local climb over the sphere of directions: a 5 by 5 grid of steps around the current
        /// best point, the step halving each round.
        /// </summary>
        private double Refine(double x, double y, double z, double p, double sign)
        {
            // Starts from the normalised seed and returns the best sign·UnitRadius reached, not
            // the point. The step starts at 0.05 and halves while it stays above 1e-9, giving 26
            // rounds of 24 neighbours each.
            double len = Math.Sqrt(x * x + y * y + z * z);
            x /= len;
            y /= len;
            z /= len;

            double best = sign * UnitRadius(x, y, z, p);

            for (double step = 0.05; step > 1e-9; step *= 0.5)
            {
                // Picks a helper axis away from the current point (X unless |x| is 0.9 or more),
                // so the cross product giving tangent t never collapses. The product b = point × t
                // then completes an orthonormal frame on the tangent plane.
                double ax = Math.Abs(x) < 0.9 ? 1.0 : 0.0;
                double ay = Math.Abs(x) < 0.9 ? 0.0 : 1.0;
                double tx = -z * ay;
                double ty = z * ax;
                double tz = x * ay - y * ax;
                double tl = Math.Sqrt(tx * tx + ty * ty + tz * tz);
                tx /= tl;
                ty /= tl;
                tz /= tl;

                double bx = y * tz - z * ty;
                double by = z * tx - x * tz;
                double bz = x * ty - y * tx;

                double bestX = x;
                double bestY = y;
                double bestZ = z;

                for (int i = -2; i <= 2; i++)
                {
                    for (int j = -2; j <= 2; j++)
                    {
                        if (i == 0 && j == 0)
                            continue;

                        // Each candidate is the point moved i and j steps along t and b, then
                        // projected back onto the sphere.
                        double qx = x + step * (i * tx + j * bx);
                        double qy = y + step * (i * ty + j * by);
                        double qz = z + step * (i * tz + j * bz);

                        double ql = Math.Sqrt(qx * qx + qy * qy + qz * qz);
                        qx /= ql;
                        qy /= ql;
                        qz /= ql;

                        double v = sign * UnitRadius(qx, qy, qz, p);
                        if (v > best)
                        {
                            best = v;
                            bestX = qx;
                            bestY = qy;
                            bestZ = qz;
                        }
                    }
                }

                // Moves to the best neighbour found, or stays put when none improved, before the
                // step halves.
                x = bestX;
                y = bestY;
                z = bestZ;
            }

            return best;
        }

        private static List<double[]> BuildNormals(int n, PolyhedronLayout layout)
        {
            // Platonic counts other than 4, 6, 8, 12 and 20 fall back to the prism layout, so
            // Platonic with 10 faces gives an octagonal prism.
            if (layout == PolyhedronLayout.Platonic)
            {
                List<double[]> platonic = PlatonicNormals(n);
                if (platonic != null)
                    return platonic;

                layout = PolyhedronLayout.Prism;
            }

            return layout == PolyhedronLayout.Spread ? SpreadNormals(n) : PrismNormals(n);
        }

        private static List<double[]> PlatonicNormals(int n)
        {
            switch (n)
            {
                case 4: return Tetrahedron();
                case 6: return Cube();
                case 8: return Octahedron();
                case 12: return Dodecahedron();
                case 20: return Icosahedron();
            }

            return null;
        }

        /// <summary>
        /// Scales to unit length so the face plane n·x = 1 touches the unit sphere.
        /// </summary>
        private static void AddNormalized(List<double[]> list, double x, double y, double z)
        {
            double m = Math.Sqrt(x * x + y * y + z * z);
            list.Add(new[] { x / m, y / m, z / m });
        }

        /// <summary>
        /// Regular tetrahedron normals: one pointing down and three tilted up to y = 1/3, each with
        /// horizontal length √8/3 so all four have unit length.
        /// </summary>
        private static List<double[]> Tetrahedron()
        {
            double r = Math.Sqrt(8.0) / 3.0;
            List<double[]> normals = new List<double[]> { new[] { 0.0, -1.0, 0.0 } };
            for (int i = 0; i < 3; i++)
            {
                double a = 2.0 * Math.PI * i / 3.0;
                normals.Add(new[] { r * Math.Cos(a), 1.0 / 3.0, r * Math.Sin(a) });
            }
            return normals;
        }

        private static List<double[]> Cube()
        {
            return new List<double[]>
            {
                new[] { 1.0, 0.0, 0.0 }, new[] { -1.0, 0.0, 0.0 },
                new[] { 0.0, 1.0, 0.0 }, new[] { 0.0, -1.0, 0.0 },
                new[] { 0.0, 0.0, 1.0 }, new[] { 0.0, 0.0, -1.0 }
            };
        }

        /// <summary>
        /// The eight normals (±1, ±1, ±1)/√3, one per octahedron face.
        /// </summary>
        private static List<double[]> Octahedron()
        {
            double[] a = { -1.0, 1.0 };
            List<double[]> normals = new List<double[]>();
            foreach (double x in a)
                foreach (double y in a)
                    foreach (double z in a)
                        AddNormalized(normals, x, y, z);
            return normals;
        }

        /// <summary>
        /// Twelve normals along the cyclic permutations of (0, ±1, ±g), with g the golden ratio,
        /// normalised.
        /// </summary>
        private static List<double[]> Dodecahedron()
        {
            double g = (1.0 + Math.Sqrt(5.0)) / 2.0;
            double[] a = { -1.0, 1.0 };
            List<double[]> normals = new List<double[]>();
            foreach (double x in a)
                foreach (double y in a)
                {
                    AddNormalized(normals, 0.0, x, y * g);
                    AddNormalized(normals, x, y * g, 0.0);
                    AddNormalized(normals, y * g, 0.0, x);
                }
            return normals;
        }

        /// <summary>
        /// Twenty normals: the eight (±1, ±1, ±1) plus the cyclic permutations of (0, ±1/g, ±g),
        /// all normalised.
        /// </summary>
        private static List<double[]> Icosahedron()
        {
            double g = (1.0 + Math.Sqrt(5.0)) / 2.0;
            double h = 1.0 / g;
            double[] a = { -1.0, 1.0 };
            List<double[]> normals = new List<double[]>();
            foreach (double x in a)
                foreach (double y in a)
                {
                    foreach (double z in a)
                        AddNormalized(normals, x, y, z);
                    AddNormalized(normals, 0.0, x * h, y * g);
                    AddNormalized(normals, x * h, y * g, 0.0);
                    AddNormalized(normals, y * g, 0.0, x * h);
                }
            return normals;
        }

        /// <summary>
        /// Caps at ±Y plus n − 2 side normals evenly around the equator, so 5 faces give a
        /// triangular prism. With 4 faces there are only two opposite sides, an open slab that
        /// IsBounded rejects.
        /// </summary>
        private static List<double[]> PrismNormals(int n)
        {
            int sides = n - 2;

            List<double[]> normals = new List<double[]>();
            normals.Add(new[] { 0.0, 1.0, 0.0 });
            normals.Add(new[] { 0.0, -1.0, 0.0 });

            for (int i = 0; i < sides; i++)
            {
                double a = 2.0 * Math.PI * i / sides;
                normals.Add(new[] { Math.Cos(a), 0.0, Math.Sin(a) });
            }

            return normals;
        }

        /// <summary>
        /// Spreads n normals over a Fibonacci sphere, with y stepping evenly from near +1 to near
        /// −1 and the longitude turning by the golden angle each step.
        /// </summary>
        private static List<double[]> SpreadNormals(int n)
        {
            double golden = Math.PI * (3.0 - Math.Sqrt(5.0));

            List<double[]> normals = new List<double[]>();
            for (int i = 0; i < n; i++)
            {
                double y = 1.0 - 2.0 * (i + 0.5) / n;
                double r = Math.Sqrt(Math.Max(0.0, 1.0 - y * y));
                double a = i * golden;
                normals.Add(new[] { r * Math.Cos(a), y, r * Math.Sin(a) });
            }

            return normals;
        }

        /// <summary>
        /// Rotates by angles in degrees about Z first, then X, then Y; a zero angle skips its turn,
        /// and the result is always a new array.
        /// </summary>
        private static double[] Rotate(double[] v, double rx, double ry, double rz)
        {
            double x = v[0];
            double y = v[1];
            double z = v[2];

            double c;
            double s;

            if (rz != 0)
            {
                c = Math.Cos(rz * Deg);
                s = Math.Sin(rz * Deg);
                double nx = x * c - y * s;
                y = x * s + y * c;
                x = nx;
            }

            if (rx != 0)
            {
                c = Math.Cos(rx * Deg);
                s = Math.Sin(rx * Deg);
                double ny = y * c - z * s;
                z = y * s + z * c;
                y = ny;
            }

            if (ry != 0)
            {
                c = Math.Cos(ry * Deg);
                s = Math.Sin(ry * Deg);
                double nx = x * c + z * s;
                z = -x * s + z * c;
                x = nx;
            }

            return new[] { x, y, z };
        }

        /// <summary>
        /// Reports false when the solid is open. Each pair of non-parallel normals gives an edge
        /// direction along their cross product. If no normal has a positive projection on that
        /// direction, or on its opposite, the solid runs to infinity that way. Parallel pairs are
        /// skipped.
        /// </summary>
        private static bool IsBounded(double[] nx, double[] ny, double[] nz)
        {
            int faces = nx.Length;

            for (int i = 0; i < faces; i++)
            {
                for (int j = i + 1; j < faces; j++)
                {
                    double px = ny[i] * nz[j] - nz[i] * ny[j];
                    double py = nz[i] * nx[j] - nx[i] * nz[j];
                    double pz = nx[i] * ny[j] - ny[i] * nx[j];
                    double plen = Math.Sqrt(px * px + py * py + pz * pz);

                    if (plen < 1e-9)
                        continue;

                    px /= plen;
                    py /= plen;
                    pz /= plen;

                    for (int s = -1; s <= 1; s += 2)
                    {
                        bool allBelow = true;
                        for (int k = 0; k < faces && allBelow; k++)
                        {
                            double d = s * (nx[k] * px + ny[k] * py + nz[k] * pz);
                            if (d > 1e-9)
                                allBelow = false;
                        }

                        if (allBelow)
                            return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Skips a direction within 1e-6 in summed absolute difference of one already kept, so
        /// corners where more than three faces meet, such as the octahedron's, are stored once.
        /// </summary>
        private static void AddCorner(List<double[]> list, double x, double y, double z)
        {
            for (int i = 0; i < list.Count; i++)
            {
                double[] q = list[i];
                if (Math.Abs(q[0] - x) + Math.Abs(q[1] - y) + Math.Abs(q[2] - z) < 1e-6)
                    return;
            }

            list.Add(new[] { x, y, z });
        }

        /// <summary>
        /// Each triple of faces meets at the point solving n·v = 1 for all three, found as (nj×nk +
        /// nk×ni + ni×nj) divided by the triple product ni·(nj×nk); near-singular triples are
        /// skipped. A point outside any other face plane, beyond a 1e-7 tolerance, is not a corner.
        /// The largest corner length is returned as the circumradius.
        /// </summary>
        private static double ComputeCorners(double[] nx, double[] ny, double[] nz, List<double[]> corners)
        {
            int faces = nx.Length;
            double circumRadius = 0.0;

            for (int i = 0; i < faces; i++)
            {
                for (int j = i + 1; j < faces; j++)
                {
                    for (int k = j + 1; k < faces; k++)
                    {
                        double ax = ny[j] * nz[k] - nz[j] * ny[k];
                        double ay = nz[j] * nx[k] - nx[j] * nz[k];
                        double az = nx[j] * ny[k] - ny[j] * nx[k];

                        double bx = ny[k] * nz[i] - nz[k] * ny[i];
                        double by = nz[k] * nx[i] - nx[k] * nz[i];
                        double bz = nx[k] * ny[i] - ny[k] * nx[i];

                        double cx = ny[i] * nz[j] - nz[i] * ny[j];
                        double cy = nz[i] * nx[j] - nx[i] * nz[j];
                        double cz = nx[i] * ny[j] - ny[i] * nx[j];

                        double det = nx[i] * ax + ny[i] * ay + nz[i] * az;
                        if (Math.Abs(det) < 1e-9)
                            continue;

                        double vx = (ax + bx + cx) / det;
                        double vy = (ay + by + cy) / det;
                        double vz = (az + bz + cz) / det;

                        bool inside = true;
                        for (int m = 0; m < faces && inside; m++)
                        {
                            if (nx[m] * vx + ny[m] * vy + nz[m] * vz > 1.0 + 1e-7)
                                inside = false;
                        }

                        if (!inside)
                            continue;

                        double len = Math.Sqrt(vx * vx + vy * vy + vz * vz);
                        if (len > circumRadius)
                            circumRadius = len;

                        if (len > 1e-9)
                            AddCorner(corners, vx / len, vy / len, vz / len);
                    }
                }
            }

            return circumRadius;
        }
    }
}
