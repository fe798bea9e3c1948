/*
 * The rules that the polyhedron body rests on: which face counts and layouts close, the Platonic
 * fallback, rotation and smoothing.
 */
using System;
using PolyhedronPQS.Example;
using Xunit;

namespace PolyhedronPQS.Tests
{
    public class PolyhedronRuleTests
    {
        private const double R = Game.Radius;

        [Theory]
        [InlineData("faces 3", "faces = 3")]
        [InlineData("faces 31", "faces = 31")]
        [InlineData("open slab", "faces = 4\nlayout = Prism")]
        public void FacesThatCannotCloseStayASphereWithOneWarning(string name, string config)
        {
            HostBody body = Game.Body(name, config);

            Assert.Equal(0.0, Game.Offset(body, 1, 0, 0));
            Assert.Equal(0.0, Game.Offset(body, 1, 1, 1));
            body.Mod.Invalidate();
            Assert.Equal(0.0, body.Mod.GetVertexMinHeight());
            Assert.Single(Game.Logged("[Warning] [PolyhedronPQS] " + name + ":"));
        }

        [Fact]
        public void NoFacesIsASphereWithoutAWarning()
        {
            HostBody body = Game.Body("no faces", "smoothing = 0.2");

            Assert.Equal(0.0, Game.Offset(body, 1, 1, 1));
            Assert.Empty(Game.Logged("[Warning] [PolyhedronPQS] no faces:"));
        }

        [Fact]
        public void PlatonicCountsWithoutASolidFallBackToThePrism()
        {
            HostBody body = Game.Body("ten platonic", "faces = 10");

            // An octagonal prism with caps at ±1: its top corners lie at √(1/cos²(π/8) + 1).
            double corner = Math.Sqrt(Math.Pow(1.0 / Math.Cos(Math.PI / 8.0), 2.0) + 1.0);
            Assert.Equal(R * (1.0 / corner - 1.0), Game.Offset(body, 0, 1, 0), 1.0);
            Assert.Equal(R * (1.0 / corner - 1.0), Game.Offset(body, 1, 0, 0), 1.0);
        }

        [Fact]
        public void SpreadLayoutPutsItsFacesOnAFibonacciSphere()
        {
            HostBody body = Game.Body("spread", "faces = 7", "layout = Spread", "fit = Inradius");

            // Face i points at height 1 − (2i + 1)/7, turned by i golden angles: under inradius fit
            // the face centres lie on the radius.
            double golden = Math.PI * (3.0 - Math.Sqrt(5.0));
            double y1 = 1.0 - 3.0 / 7.0;
            double r1 = Math.Sqrt(1.0 - y1 * y1);
            Assert.Equal(0.0, Game.Offset(body, Math.Sqrt(1.0 - 36.0 / 49.0), 6.0 / 7.0, 0), 1.0);
            Assert.Equal(0.0, Game.Offset(body, r1 * Math.Cos(golden), y1, r1 * Math.Sin(golden)), 1.0);
            Assert.True(body.Mod.GetVertexMaxHeight() > 0.1 * R);
        }

        [Fact]
        public void RotationTurnsTheFaces()
        {
            HostBody body = Game.Body("turned cube", "faces = 6", "rotationY = 45");

            // +X now points at the edge between two faces, √2 from the centre in face units.
            Assert.Equal(R * (Math.Sqrt(2.0) / Math.Sqrt(3.0) - 1.0), Game.Offset(body, 1, 0, 0), 1.0);
            Assert.Equal(-253590.0, Game.Offset(body, 0, 1, 0), 1.0);
        }

        [Fact]
        public void HalfSmoothingRoundsACubeIntoItsInsphere()
        {
            HostBody body = Game.Body("round cube", "faces = 6", "smoothing = 0.5");

            Assert.Equal(0.0, Game.Offset(body, 1, 0, 0), 1.0);
            Assert.Equal(0.0, Game.Offset(body, 1, 1, 0), 1.0);
            Assert.Equal(0.0, Game.Offset(body, 1, 1, 1), 1.0);
        }
    }
}
