namespace PolyhedronPQS
{
    /// <summary>A shape around the body's center, for a given corner exponent.</summary>
    public interface IShape
    {
        /// <summary>
        /// p is a corner exponent from PolyhedronShape.ExponentFor. The results are unit-scale and
        /// are scaled later by the mod's fit.
        /// </summary>
        double UnitRadius(double x, double y, double z, double p);
        void Normal(double x, double y, double z, double p, out double ox, out double oy, out double oz);
        double MaxRadius(double p);
        double MinRadius(double p);
        double Bound(double p);
    }
}
