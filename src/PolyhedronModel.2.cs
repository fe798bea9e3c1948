/*
 * Bundles a shape with two exponents and caches the radii derived from the geometry exponent at
 * construction, so later reads do not recompute them; IsValid reports whether those cached numbers
 * are usable.
 */
using System;

namespace PolyhedronPQS {
    internal sealed class PolyhedronModel {
        public readonly IShape Shape;
        public readonly double GeometryExponent;
        public readonly double GravityExponent;
        public readonly double MaxRadius;
        public readonly double MinRadius;
        public readonly double Bound;

        public PolyhedronModel(IShape shape,
                               double geometryExponent, double gravityExponent) {
            Shape = shape;
            GeometryExponent = geometryExponent;
            GravityExponent = gravityExponent;
            MaxRadius = shape.MaxRadius(geometryExponent);
            MinRadius = shape.MinRadius(geometryExponent);
            // Bound is never smaller than MaxRadius, even when the shape reports a tighter bound.
            Bound = Math.Max(shape.Bound(geometryExponent), MaxRadius);
        }

        /// <summary>
        /// True only when all three cached values are positive and finite.
        /// </summary>
        public bool IsValid {
            get {
                return MaxRadius > 0
                    && MinRadius > 0
                    && Bound > 0
                    && !double.IsNaN(MaxRadius) && !double.IsInfinity(MaxRadius)
                    && !double.IsNaN(MinRadius) && !double.IsInfinity(MinRadius)
                    && !double.IsNaN(Bound) && !double.IsInfinity(Bound);
            }
        }
    }
}
