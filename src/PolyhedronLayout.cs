/*
 * Layouts for placing polyhedron face normals: Platonic solids, prisms, or a Fibonacci spread.
 */
namespace PolyhedronPQS
{
    public enum PolyhedronLayout
    {
        Platonic,
        Prism,
        Spread
    }
}
