/*
 * Holds a shape with its geometry and gravity exponents and caches its radius extremes and outer
 * bound. These are costly to search, so they are computed once at construction. IsValid accepts
 * only positive finite values, and callers fall back to a plain sphere otherwise.
 */
using System;

namespace PolyhedronPQS
{
    internal sealed class PolyhedronModel
    {
        public readonly IShape Shape;
        public readonly double GeometryExponent;
        public readonly double GravityExponent;
        public readonly double MaxRadius;
        public readonly double MinRadius;
        public readonly double Bound;

        public PolyhedronModel(IShape shape, double geometryExponent, double gravityExponent)
        {
            Shape = shape;
            GeometryExponent = geometryExponent;
            GravityExponent = gravityExponent;
            MaxRadius = shape.MaxRadius(geometryExponent);
            MinRadius = shape.MinRadius(geometryExponent);
            // The bound always covers the largest radius, even when the shape's own bound is
            // smaller.
            Bound = Math.Max(shape.Bound(geometryExponent), MaxRadius);
        }

        public bool IsValid
        {
            get
            {
                return MaxRadius > 0.0 &&
                    MinRadius > 0.0 &&
                    Bound > 0.0 &&
                    !double.IsNaN(MaxRadius) && !double.IsInfinity(MaxRadius) &&
                    !double.IsNaN(MinRadius) && !double.IsInfinity(MinRadius) &&
                    !double.IsNaN(Bound) && !double.IsInfinity(Bound);
            }
        }
    }
}
