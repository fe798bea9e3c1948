/*
 * Shape contract: unit radius and normal per direction at smoothing exponent p, plus radius
 * extremes and an outer bound.
 */
namespace PolyhedronPQS
{
    public interface IShape
    {
        double UnitRadius(double x, double y, double z, double p);
        void Normal(double x, double y, double z, double p, out double ox, out double oy, out double oz);
        double MaxRadius(double p);
        double MinRadius(double p);
        double Bound(double p);
    }
}
