/*
 * Blends an inner shape toward a sphere of radius limit: each unit radius becomes keep·limit + (1
 * − keep)·inner, with keep = 1 − uniformity, while the normals stay those of the inner shape. A
 * blend of 0.5 on a sharp cube fitted by circumradius gives √3 at the corners and about 1.37 at
 * the face centres.
 */
using System;

namespace PolyhedronPQS
{
    public sealed class BlendedShape : IShape
    {
        private readonly IShape inner;
        private readonly double keep;
        private readonly double limit;
        private readonly double innerMax;
        private readonly double innerMin;
        private readonly double bound;

        public BlendedShape(IShape inner, double uniformity, double limit,
            double innerMax, double innerMin, double innerBound)
        {
            this.inner = inner;
            keep = 1.0 - uniformity;
            this.limit = limit;
            this.innerMax = innerMax;
            this.innerMin = innerMin;

            double lo = keep * limit + uniformity * innerMin;
            double hi = keep * limit + uniformity * innerMax;
            // The bound covers both ends of the blended range and the limit itself.
            bound = Math.Max(Math.Max(Math.Abs(lo), Math.Abs(hi)), limit);
        }

        public double UnitRadius(double x, double y, double z, double p)
        {
            double shaped = inner.UnitRadius(x, y, z, p);
            double u = keep * limit + (1.0 - keep) * shaped;
            // Radii are floored at 1e-6 so later divisions by a radius never meet zero.
            return u < 1e-6 ? 1e-6 : u;
        }

        public void Normal(double x, double y, double z, double p, out double nx, out double ny, out double nz)
        {
            inner.Normal(x, y, z, p, out nx, out ny, out nz);
        }

        public double MaxRadius(double p)
        {
            return keep * limit + (1.0 - keep) * inner.MaxRadius(p);
        }

        public double MinRadius(double p)
        {
            double u = keep * limit + (1.0 - keep) * inner.MinRadius(p);
            return u < 1e-6 ? 1e-6 : u;
        }

        public double Bound(double p)
        {
            return bound;
        }
    }
}
