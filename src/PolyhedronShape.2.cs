/*
 * Models a convex polyhedron as unit face normals whose planes sit at distance 1 from the origin,
 * so the solid is every point p with n·p ≤ 1 for all faces. Create builds normals from a layout,
 * rotates them, rejects sets that leave the solid open, and finds the corners, whose farthest
 * distance becomes CircumRadius. Field gauges a direction: its plain maximum gives the sharp
 * solid, and a p-norm of the positive dot products gives a rounded solid inside it. UnitRadius,
 * Normal and the radius extremes all derive from that field.
 */
using System;
using System.Collections.Generic;

namespace PolyhedronPQS {
    public sealed class PolyhedronShape : IShape {
        /// <summary>
        /// Create returns null for counts outside this range.
        /// </summary>
        public const int MinFaces = 4;
        public const int MaxFaces = 30;

        /// <summary>
        /// ExponentFor treats smoothing at or below this as sharp and returns exponent 0.
        /// </summary>
        public const double SharpBelow = 0.002;

        public const double MaxSmoothing = 0.5;

        private const double Deg2Rad = Math.PI / 180;
        /// <summary>
        /// L1 distance under which two unit corner directions count as one.
        /// </summary>
        private const double CornerEpsilon = 1e-6;

        public readonly int Faces;
        public readonly double CircumRadius;

        /// <summary>
        /// Unit face normals after rotation; face i lies on the plane where the dot product with
        /// its normal equals 1.
        /// </summary>
        private readonly double[] nx;
        private readonly double[] ny;
        private readonly double[] nz;
        /// <summary>
        /// Unit directions to each distinct corner, the seeds for the MaxRadius search.
        /// </summary>
        private readonly double[] cx;
        private readonly double[] cy;
        private readonly double[] cz;

        /// <summary>
        /// Only Create calls this, after the normals passed IsBounded and corners were found; the
        /// corner list is spread into three parallel arrays.
        /// </summary>
        private PolyhedronShape(int faces, double[] nx, double[] ny, double[] nz,
                                double circumRadius, List<double[]> corners) {
            Faces = faces;
            this.nx = nx;
            this.ny = ny;
            this.nz = nz;
            CircumRadius = circumRadius;

            cx = new double[corners.Count];
            cy = new double[corners.Count];
            cz = new double[corners.Count];
            for (int i = 0; i < corners.Count; i++) {
                cx[i] = corners[i][0];
                cy[i] = corners[i][1];
                cz[i] = corners[i][2];
            }
        }

        /// <summary>
        /// The negated comparison also maps NaN to 0. Smoothing 0.1 gives exponent 10, 0.8 is
        /// clamped to 0.5 and gives 2, and 0.001 gives 0.
        /// </summary>
        public static double ExponentFor(double smoothing) {
            if (!(smoothing > SharpBelow)) return 0;
            if (smoothing > MaxSmoothing) smoothing = MaxSmoothing;
            return 1 / smoothing;
        }

        /// <summary>
        /// Angles are in degrees. Null means a face count out of range, an open normal set, or a
        /// corner search with no finite positive radius.
        /// </summary>
        public static PolyhedronShape Create(int faces, PolyhedronLayout layout,
                                              double rotX, double rotY, double rotZ) {
            if (faces < MinFaces || faces > MaxFaces) return null;

            List<double[]> normals = BuildNormals(faces, layout);

            double[] nx = new double[faces];
            double[] ny = new double[faces];
            double[] nz = new double[faces];
            for (int i = 0; i < faces; i++) {
                double[] r = Rotate(normals[i], rotX, rotY, rotZ);
                nx[i] = r[0];
                ny[i] = r[1];
                nz[i] = r[2];
            }

            if (!IsBounded(nx, ny, nz)) return null;

            List<double[]> corners = new List<double[]>();
            double circumRadius = ComputeCorners(nx, ny, nz, corners);
            if (!(circumRadius > 0) || double.IsInfinity(circumRadius)
                                    || double.IsNaN(circumRadius) || corners.Count == 0)
                return null;

            return new PolyhedronShape(faces, nx, ny, nz, circumRadius, corners);
        }

        /// <summary>
        /// Field scales linearly with the length of (x,y,z), so the surface is Field = 1 and a
        /// direction's radius is 1/Field. With p ≤ 0 it is the largest dot product: for the cube
        /// along (1,1,1)/√3 that is 1/√3, radius √3.
        /// </summary>
        public double Field(double x, double y, double z, double p) {
            double max = double.NegativeInfinity;
            for (int i = 0; i < nx.Length; i++) {
                double d = nx[i] * x + ny[i] * y + nz[i] * z;
                if (d > max) max = d;
            }
            // A zero vector or NaN input lands here and returns 0, which UnitRadius maps to
            // CircumRadius.
            if (!(max > 1e-12)) return 0;
            if (p <= 0) return max;

            // Dividing by max keeps Math.Pow from overflowing. The winning face adds 1 to sum, so
            // the result is at least max and the rounded solid lies inside the sharp one; where
            // two faces tie, sum is 2 and with p = 2 the radius shrinks by 1/√2.
            double sum = 0;
            for (int i = 0; i < nx.Length; i++) {
                double d = nx[i] * x + ny[i] * y + nz[i] * z;
                if (d > 0) sum += Math.Pow(d / max, p);
            }
            return max * Math.Pow(sum, 1 / p);
        }

        public double UnitRadius(double x, double y, double z, double p) {
            double field = Field(x, y, z, p);
            return field > 1e-12 ? 1 / field : CircumRadius;
        }

        /// <summary>
        /// Gives the winning face normal for the sharp solid, otherwise the direction of Field's
        /// gradient, which is the same at every point along the ray; degenerate directions get
        /// (0,1,0).
        /// </summary>
        public void Normal(double x, double y, double z, double p,
                           out double ox, out double oy, out double oz) {
            double max = double.NegativeInfinity;
            int winner = -1;
            for (int i = 0; i < nx.Length; i++) {
                double d = nx[i] * x + ny[i] * y + nz[i] * z;
                if (d > max) {
                    max = d;
                    winner = i;
                }
            }

            if (winner < 0 || !(max > 1e-12)) {
                ox = 0;
                oy = 1;
                oz = 0;
                return;
            }

            if (p <= 0) {
                ox = nx[winner];
                oy = ny[winner];
                oz = nz[winner];
                return;
            }

            // The p-norm's gradient is proportional to the sum of each normal weighted by
            // (d/max)^(p-1), so only the weights are computed and the sum is normalised
            // afterwards.
            double gx = 0, gy = 0, gz = 0;
            double weightExponent = p - 1;
            for (int i = 0; i < nx.Length; i++) {
                double d = nx[i] * x + ny[i] * y + nz[i] * z;
                if (!(d > 0)) continue;
                double w = Math.Pow(d / max, weightExponent);
                gx += w * nx[i];
                gy += w * ny[i];
                gz += w * nz[i];
            }

            double length = Math.Sqrt(gx * gx + gy * gy + gz * gz);
            if (length < 1e-12) {
                ox = nx[winner];
                oy = ny[winner];
                oz = nz[winner];
                return;
            }
            ox = gx / length;
            oy = gy / length;
            oz = gz / length;
        }

        /// <summary>
        /// The rounded solid lies inside the sharp one, so the sharp circumradius bounds it for
        /// every exponent.
        /// </summary>
        public double Bound(double p) {
            return CircumRadius;
        }

        public double MaxRadius(double p) {
            return Extreme(p, true);
        }

        public double MinRadius(double p) {
            return Extreme(p, false);
        }

        /// <summary>
        /// The sharp radius peaks at corners and is smallest at face centres, where Field is 1 and
        /// the radius is 1, so those are the seeds; for p ≤ 0 they give the answer directly.
        /// Otherwise each seed is refined, and sign lets one maximiser serve both cases by
        /// maximising -radius for the minimum.
        /// </summary>
        private double Extreme(double p, bool wantMax) {
            double[] seedX = wantMax ? cx : nx;
            double[] seedY = wantMax ? cy : ny;
            double[] seedZ = wantMax ? cz : nz;

            if (p <= 0) {
                double radius = wantMax ? 0.0 : double.PositiveInfinity;
                for (int i = 0; i < seedX.Length; i++) {
                    double r = UnitRadius(seedX[i], seedY[i], seedZ[i], 0);
                    radius = wantMax ? Math.Max(radius, r) : Math.Min(radius, r);
                }
                return radius;
            }

            double sign = wantMax ? 1 : -1;
            double best = double.NegativeInfinity;

            for (int i = 0; i < seedX.Length; i++)
                best = Math.Max(best, Refine(seedX[i], seedY[i], seedZ[i], p, sign));

            // A Fibonacci sample of 2000 directions catches extremes the seeds miss; only the 8
            // best sign-adjusted values are kept and refined.
            int keep = 8;
            double[] gx = new double[keep];
            double[] gy = new double[keep];
            double[] gz = new double[keep];
            double[] score = new double[keep];
            for (int i = 0; i < keep; i++) score[i] = double.NegativeInfinity;

            double golden = Math.PI * (3 - Math.Sqrt(5));
            const int sphere = 2000;
            for (int i = 0; i < sphere; i++) {
                double y = 1 - 2 * (i + 0.5) / sphere;
                double r = Math.Sqrt(Math.Max(0, 1 - y * y));
                double a = i * golden;
                double x = r * Math.Cos(a);
                double z = r * Math.Sin(a);

                double value = sign * UnitRadius(x, y, z, p);
                // The slot holding the lowest score is replaced when the new sample beats it, so
                // score holds the 8 best seen so far.
                int low = 0;
                for (int k = 1; k < keep; k++)
                    if (score[k] < score[low]) low = k;
                if (value > score[low]) {
                    score[low] = value;
                    gx[low] = x;
                    gy[low] = y;
                    gz[low] = z;
                }
            }

            for (int i = 0; i < keep; i++)
                if (score[i] > double.NegativeInfinity)
                    best = Math.Max(best, Refine(gx[i], gy[i], gz[i], p, sign));

            return sign * best;
        }

        /// <summary>
        /// Hill climbing on the unit sphere, returning the best sign-adjusted radius reached. The
        /// step starts at 0.05 and halves while above 1e-9, giving 26 rounds of 24 neighbours.
        /// </summary>
        private double Refine(double x, double y, double z, double p, double sign) {
            double length = Math.Sqrt(x * x + y * y + z * z);
            x /= length;
            y /= length;
            z /= length;

            double best = sign * UnitRadius(x, y, z, p);
            for (double step = 0.05; step > 1e-9; step *= 0.5) {
                // The helper axis is (1,0,0) unless |x| ≥ 0.9, when it is (0,1,0), so v × helper
                // has length at least about 0.44 and never vanishes; b = v × a completes the
                // tangent frame.
                double tx = Math.Abs(x) < 0.9 ? 1 : 0;
                double ty = Math.Abs(x) < 0.9 ? 0 : 1;
                double ax = 0 * z - z * ty;
                double ay = z * tx - x * 0;
                double az = x * ty - y * tx;
                length = Math.Sqrt(ax * ax + ay * ay + az * az);
                ax /= length;
                ay /= length;
                az /= length;
                double bx = y * az - z * ay;
                double by = z * ax - x * az;
                double bz = x * ay - y * ax;

                double bestX = x, bestY = y, bestZ = z;
                // Tries a 5 by 5 grid of tangent offsets, skipping the centre, projects each back
                // onto the sphere, and moves only when a neighbour improves on best.
                for (int i = -2; i <= 2; i++) {
                    for (int j = -2; j <= 2; j++) {
                        if (i == 0 && j == 0) continue;
                        double dx = x + step * (i * ax + j * bx);
                        double dy = y + step * (i * ay + j * by);
                        double dz = z + step * (i * az + j * bz);

                        length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                        dx /= length;
                        dy /= length;
                        dz /= length;

                        double value = sign * UnitRadius(dx, dy, dz, p);
                        if (value > best) {
                            best = value;
                            bestX = dx;
                            bestY = dy;
                            bestZ = dz;
                        }
                    }
                }
                x = bestX;
                y = bestY;
                z = bestZ;
            }
            return best;
        }

        /// <summary>
        /// The Platonic layout falls back to a prism for counts with no Platonic solid, such as 5;
        /// any layout except Spread ends up as a prism.
        /// </summary>
        private static List<double[]> BuildNormals(int n, PolyhedronLayout layout) {
            if (layout == PolyhedronLayout.Platonic) {
                List<double[]> platonic = PlatonicNormals(n);
                if (platonic != null) return platonic;
                layout = PolyhedronLayout.Prism;
            }
            return layout == PolyhedronLayout.Spread ? SpreadNormals(n) : PrismNormals(n);
        }

        private static List<double[]> PlatonicNormals(int n) {
            switch (n) {
                case 4: return Tetrahedron();
                case 6: return Cube();
                case 8: return Octahedron();
                case 12: return Dodecahedron();
                case 20: return Icosahedron();
                default: return null;
            }
        }

        private static void AddNormalized(List<double[]> list,
                                          double x, double y, double z) {
            double length = Math.Sqrt(x * x + y * y + z * z);
            list.Add(new[] { x / length, y / length, z / length });
        }

        /// <summary>
        /// One normal points straight down and three sit at height 1/3; a ring radius of √8/3 keeps
        /// them unit length, and each has dot product -1/3 with the bottom one.
        /// </summary>
        private static List<double[]> Tetrahedron() {
            double ring = Math.Sqrt(8) / 3;
            const double level = 1.0 / 3.0;
            List<double[]> r = new List<double[]>();
            r.Add(new[] { 0.0, -1.0, 0.0 });
            for (int i = 0; i < 3; i++) {
                double a = 2 * Math.PI * i / 3;
                r.Add(new[] { ring * Math.Cos(a), level, ring * Math.Sin(a) });
            }
            return r;
        }

        private static List<double[]> Cube() {
            return new List<double[]> {
                new[] { 1.0, 0.0, 0.0 }, new[] { -1.0, 0.0, 0.0 },
                new[] { 0.0, 1.0, 0.0 }, new[] { 0.0, -1.0, 0.0 },
                new[] { 0.0, 0.0, 1.0 }, new[] { 0.0, 0.0, -1.0 }
            };
        }

        private static List<double[]> Octahedron() {
            double[] signs = { -1.0, 1.0 };
            List<double[]> r = new List<double[]>();
            foreach (double sx in signs)
                foreach (double sy in signs)
                    foreach (double sz in signs)
                        AddNormalized(r, sx, sy, sz);
            return r;
        }

        /// <summary>
        /// Twelve normals, the cyclic permutations of (0,±1,±φ), normalised.
        /// </summary>
        private static List<double[]> Dodecahedron() {
            double phi = (1 + Math.Sqrt(5)) / 2;
            double[] signs = { -1.0, 1.0 };
            List<double[]> r = new List<double[]>();
            foreach (double s1 in signs)
                foreach (double s2 in signs) {
                    AddNormalized(r, 0, s1, s2 * phi);
                    AddNormalized(r, s1, s2 * phi, 0);
                    AddNormalized(r, s2 * phi, 0, s1);
                }
            return r;
        }

        /// <summary>
        /// Twenty normals, the eight (±1,±1,±1) plus the cyclic permutations of (0,±1/φ,±φ),
        /// normalised; each sx,sy pass adds five.
        /// </summary>
        private static List<double[]> Icosahedron() {
            double phi = (1 + Math.Sqrt(5)) / 2;
            double invPhi = 1 / phi;
            double[] signs = { -1.0, 1.0 };
            List<double[]> r = new List<double[]>();
            foreach (double sx in signs)
                foreach (double sy in signs) {
                    foreach (double sz in signs)
                        AddNormalized(r, sx, sy, sz);
                    AddNormalized(r, 0, sx * invPhi, sy * phi);
                    AddNormalized(r, sx * invPhi, sy * phi, 0);
                    AddNormalized(r, sy * phi, 0, sx * invPhi);
                }
            return r;
        }

        /// <summary>
        /// Top and bottom caps plus n-2 evenly spaced side normals around the y axis. With 4 faces
        /// the two opposite sides leave the solid open along z, so IsBounded fails and Create
        /// returns null.
        /// </summary>
        private static List<double[]> PrismNormals(int n) {
            int sides = n - 2;
            List<double[]> r = new List<double[]>();
            r.Add(new[] { 0.0, 1.0, 0.0 });
            r.Add(new[] { 0.0, -1.0, 0.0 });
            for (int i = 0; i < sides; i++) {
                double a = 2 * Math.PI * i / sides;
                r.Add(new[] { Math.Cos(a), 0.0, Math.Sin(a) });
            }
            return r;
        }

        /// <summary>
        /// Spreads n directions with evenly stepped heights and longitude advanced by the golden
        /// angle.
        /// </summary>
        private static List<double[]> SpreadNormals(int n) {
            double golden = Math.PI * (3 - Math.Sqrt(5));
            List<double[]> r = new List<double[]>();
            for (int i = 0; i < n; i++) {
                double y = 1 - 2 * (i + 0.5) / n;
                double s = Math.Sqrt(Math.Max(0, 1 - y * y));
                double a = i * golden;
                r.Add(new[] { s * Math.Cos(a), y, s * Math.Sin(a) });
            }
            return r;
        }

        /// <summary>
        /// Rotates about z, then x, then y, each angle in degrees, skipping zero angles; the order
        /// matters because rotations do not commute.
        /// </summary>
        private static double[] Rotate(double[] v, double rx, double ry, double rz) {
            double x = v[0], y = v[1], z = v[2];
            double c, s, t;

            if (rz != 0) {
                c = Math.Cos(rz * Deg2Rad);
                s = Math.Sin(rz * Deg2Rad);
                t = x * c - y * s;
                y = x * s + y * c;
                x = t;
            }
            if (rx != 0) {
                c = Math.Cos(rx * Deg2Rad);
                s = Math.Sin(rx * Deg2Rad);
                t = y * c - z * s;
                z = y * s + z * c;
                y = t;
            }
            if (ry != 0) {
                c = Math.Cos(ry * Deg2Rad);
                s = Math.Sin(ry * Deg2Rad);
                t = x * c + z * s;
                z = -x * s + z * c;
                x = t;
            }
            return new[] { x, y, z };
        }

        /// <summary>
        /// For each non-parallel pair, tests the direction along their cross product and its
        /// opposite; if no normal has a positive component there, nothing stops the solid that way
        /// and the set is rejected. Normals ±x and ±y alone fail on the z axis.
        /// </summary>
        private static bool IsBounded(double[] nx, double[] ny, double[] nz) {
            int n = nx.Length;
            for (int a = 0; a < n; a++) {
                for (int b = a + 1; b < n; b++) {
                    double cxAxis = ny[a] * nz[b] - nz[a] * ny[b];
                    double cyAxis = nz[a] * nx[b] - nx[a] * nz[b];
                    double czAxis = nx[a] * ny[b] - ny[a] * nx[b];
                    double length = Math.Sqrt(cxAxis * cxAxis + cyAxis * cyAxis + czAxis * czAxis);
                    if (length < 1e-9) continue;
                    cxAxis /= length;
                    cyAxis /= length;
                    czAxis /= length;

                    for (int sign = -1; sign <= 1; sign += 2) {
                        bool allInside = true;
                        for (int c = 0; c < n && allInside; c++)
                            if (sign * (nx[c] * cxAxis + ny[c] * cyAxis + nz[c] * czAxis) > 1e-9)
                                allInside = false;
                        if (allInside) return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A corner where more than three faces meet is found by several triples, so directions
        /// within CornerEpsilon of a stored one are skipped.
        /// </summary>
        private static void AddCorner(List<double[]> list,
                                      double x, double y, double z) {
            for (int i = 0; i < list.Count; i++) {
                double[] c = list[i];
                if (Math.Abs(c[0] - x) + Math.Abs(c[1] - y) + Math.Abs(c[2] - z) < CornerEpsilon)
                    return;
            }
            list.Add(new[] { x, y, z });
        }

        /// <summary>
        /// Intersects each triple of planes n·p = 1 by Cramer's rule, p = (nb×nc + nc×na + na×nb) /
        /// (na·(nb×nc)), skipping near-zero determinants. For cube faces +x, +y and +z the crosses
        /// are x, y and z, det is 1, and p = (1,1,1) at distance √3.
        /// </summary>
        private static double ComputeCorners(double[] nx, double[] ny, double[] nz,
                                             List<double[]> corners) {
            int n = nx.Length;
            double maxRadius = 0;

            for (int a = 0; a < n; a++) {
                for (int b = a + 1; b < n; b++) {
                    for (int c = b + 1; c < n; c++) {
                        double n2x = ny[b] * nz[c] - nz[b] * ny[c];
                        double n2y = nz[b] * nx[c] - nx[b] * nz[c];
                        double n2z = nx[b] * ny[c] - ny[b] * nx[c];
                        double n3x = ny[c] * nz[a] - nz[c] * ny[a];
                        double n3y = nz[c] * nx[a] - nx[c] * nz[a];
                        double n3z = nx[c] * ny[a] - ny[c] * nx[a];
                        double n1x = ny[a] * nz[b] - nz[a] * ny[b];
                        double n1y = nz[a] * nx[b] - nx[a] * nz[b];
                        double n1z = nx[a] * ny[b] - ny[a] * nx[b];

                        double det = nx[a] * n2x + ny[a] * n2y + nz[a] * n2z;
                        if (Math.Abs(det) < 1e-9) continue;
                        double px = (n2x + n3x + n1x) / det;
                        double py = (n2y + n3y + n1y) / det;
                        double pz = (n2z + n3z + n1z) / det;

                        // A point counts as a corner only if no other face plane cuts it off,
                        // within a 1e-7 tolerance.
                        bool feasible = true;
                        for (int d = 0; d < n && feasible; d++)
                            if (nx[d] * px + ny[d] * py + nz[d] * pz > 1.0000001)
                                feasible = false;
                        if (!feasible) continue;

                        // The largest corner distance is returned as the circumradius; each corner
                        // is stored as its unit direction.
                        double magnitude = Math.Sqrt(px * px + py * py + pz * pz);
                        if (magnitude > maxRadius) maxRadius = magnitude;
                        if (magnitude > 1e-9)
                            AddCorner(corners, px / magnitude, py / magnitude, pz / magnitude);
                    }
                }
            }
            return maxRadius;
        }
    }
}
