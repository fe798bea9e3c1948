/*
 * One test for each job of the mod, through the loader, the mod's setup and what the host calls.
 */
using System;
using PolyhedronPQS.Example;
using UnityEngine;
using Xunit;

namespace PolyhedronPQS.Tests
{
    /// <summary>
    /// In the Flight collection because J9 and J11 set the active vessel and the drift setting,
    /// which other tests share.
    /// </summary>
    [Collection("Flight")]
    public class JobTests
    {
        private const double R = Game.Radius;

        [Fact]
        public void J1_CubeFitsItsCornersOrItsFacesToTheRadius()
        {
            // Under the default circumradius fit the corners touch R and a face centre lies at
            // R/√3 ≈ 346410 m, an offset of −253590. Under inradius fit the faces touch R and a
            // corner lies at R√3 ≈ 1039230 m, an offset of 439230.
            HostBody outer = Game.Body("J1 circumradius", "faces = 6");
            HostBody inner = Game.Body("J1 inradius", "faces = 6", "fit = Inradius");

            Assert.Equal(-253590.0, Game.Offset(outer, 1, 0, 0), 1.0);
            Assert.Equal(0.0, Game.Offset(outer, -1, 1, 1), 1.0);
            Assert.Equal(0.0, Game.Offset(inner, 0, 0, -1), 1.0);
            Assert.Equal(439230.0, Game.Offset(inner, 1, -1, 1), 1.0);
            Assert.Equal(-253590.0, outer.Mod.GetVertexMinHeight(), 1.0);
            Assert.Equal(439230.0, inner.Mod.GetVertexMaxHeight(), 1.0);
        }

        [Fact]
        public void J2_CylinderReachesItsRimCornerAtTheRadius()
        {
            // A round cylinder of radius 1 and half-height 1.5 is scaled so that its rim corner,
            // at √(1 + 1.5²) ≈ 1.803, lands on R. The top then sits at 1.5/1.803 R and the side at
            // 1/1.803 R.
            HostBody body = Game.Body("J2", "GeometricPreset = Cylinder", "Cylinder", "{", "verticalRadius = 1.5", "}");

            double corner = Math.Sqrt(1.0 + 1.5 * 1.5);
            Assert.Equal(R * (1.5 / corner - 1.0), Game.Offset(body, 0, 1, 0), 1.0);
            Assert.Equal(R * (1.0 / corner - 1.0), Game.Offset(body, 1, 0, 0), 1.0);
        }

        [Fact]
        public void J3_HemisphereStandsOnItsFlatBase()
        {
            // The dome keeps R at its top and on its equator, and the flat base lies 0.25 R below
            // the centre, which is an offset of −0.75 R.
            HostBody body = Game.Body("J3", "GeometricPreset = Hemisphere", "Hemisphere", "{", "baseDepth = 0.25", "}");

            Assert.Equal(0.0, Game.Offset(body, 0, 1, 0), 1.0);
            Assert.Equal(0.0, Game.Offset(body, 1, 0, 0), 1.0);
            Assert.Equal(-0.75 * R, Game.Offset(body, 0, -1, 0), 1.0);
        }

        [Fact]
        public void J4_MacaroniIsATubeAndABendTooFarIsReduced()
        {
            // A straight tube of length 6 and radius 1 has its end corner at √(3² + 1²) = √10, so
            // its end lies at 3/√10 R and its side at 1/√10 R. The 170° body is checked only for
            // its single log line.
            HostBody straight = Game.Body("J4 straight", "GeometricPreset = Macaroni", "Macaroni", "{", "angle = 0", "length = 6", "}");
            Game.Body("J4 bent", "GeometricPreset = Macaroni", "Macaroni", "{", "angle = 170", "}");

            double corner = Math.Sqrt(10.0);
            Assert.Equal(R * (3.0 / corner - 1.0), Game.Offset(straight, 0, 0, 1), 1.0);
            Assert.Equal(R * (1.0 / corner - 1.0), Game.Offset(straight, 1, 0, 0), 1.0);
            Assert.Single(Game.Logged("J4 bent: Macaroni: Macaroni.angle = 170 bends a tube of length 6 too far"));
        }

        [Fact]
        public void J5_EllipsoidTakesItsThreeRadii()
        {
            // With radiusX = 2 the longest axis fits R and the other two radii become half of it.
            // Along (1,1,1)/√3 the surface x²/4 + y² + z² = 1 is reached at 2/√3 in the shape's
            // own units, which is R/√3 once scaled.
            HostBody body = Game.Body("J5", "GeometricPreset = Ellipsoid", "Ellipsoid", "{", "radiusX = 2", "}");

            Assert.Equal(0.0, Game.Offset(body, -1, 0, 0), 1.0);
            Assert.Equal(-0.5 * R, Game.Offset(body, 0, 1, 0), 1.0);
            Assert.Equal(R * (1.0 / (2.0 * Math.Sqrt(0.75)) - 1.0), Game.Offset(body, 1, 1, 1), 1.0);
        }

        [Fact]
        public void J6_UniformityBlendsTowardTheSphere()
        {
            // Uniformity 0 gives the exact sphere. A value of 2.5 halves the cube's face offset
            // while the corner stays on R. Unreadable text logs a warning and keeps the full cube.
            HostBody none = Game.Body("J6 none", "faces = 6", "uniformity = 0");
            HostBody half = Game.Body("J6 half", "faces = 6", "uniformity = 2.5");
            HostBody bad = Game.Body("J6 bad", "faces = 6", "uniformity = J6x");

            Assert.Equal(0.0, Game.Offset(none, 1, 0, 0));
            Assert.Equal(-253590.0 / 2.0, Game.Offset(half, 1, 0, 0), 1.0);
            Assert.Equal(0.0, Game.Offset(half, 1, 1, 1), 1.0);
            Assert.Single(Game.Logged("[Warning] [PolyhedronPQS] uniformity = \"J6x\" is not a number"));
            Assert.Equal(-253590.0, Game.Offset(bad, 1, 0, 0), 1.0);
        }

        [Fact]
        public void J7_PresetTextTakesOneLinersCommasAndSuffixesAndLogsUnknownNames()
        {
            // The one-line block uses a comma decimal, an f suffix and an unknown key that only
            // warns, and the later body puts a comma between its pairs. Both bodies build an
            // octagonal prism whose corner lies at √(1/cos²(π/8) + 1.5²). An unknown preset name
            // is logged once and leaves a sphere.
            HostBody body = Game.Body("J7", "GeometricPreset = CYLINDER",
                "Cylinder { verticalRadius = 1,5 steps = 8f J7height = 3 }");
            HostBody unknown = Game.Body("J7 unknown", "GeometricPreset = J7torus");
            HostBody later = Game.Body("J7 later", "GeometricPreset = Cylinder", "Cylinder { steps = 8, verticalRadius = 1,5 }");

            double corner = Math.Sqrt(Math.Pow(1.0 / Math.Cos(Math.PI / 8.0), 2.0) + 1.5 * 1.5);
            Assert.Equal(R * (1.5 / corner - 1.0), Game.Offset(body, 0, 1, 0), 1.0);
            Assert.Equal(R * (1.5 / corner - 1.0), Game.Offset(later, 0, 1, 0), 1.0);
            Assert.NotEmpty(Game.Logged("[Warning] [PolyhedronPQS] Cylinder { }: \"J7height\" is not a setting of this shape"));
            Assert.Single(Game.Logged("GeometricPreset = \"J7torus\" is not a shape"));
            Assert.Equal(0.0, Game.Offset(unknown, 1, 1, 1));
        }

        [Fact]
        public void J8_GravityOnAFacePullsAlongItsInwardNormal()
        {
            HostBody body = Game.Body("J8", "faces = 6", "surfaceGravity = true", "gravitySmoothing = 0");

            // The point in direction (1, 0.5, 0) lies on the +X face, yet the pull points straight
            // along −X, the face's inward normal, and not toward the centre.
            Vector3d g = FlightGlobals.getGeeForceAtPosition(Game.Surface(body, 1, 0.5, 0), body.Body);

            Game.Near(-Game.G, 0.0, 0.0, g, 1e-4);
        }

        [Fact]
        public void J9_FreeCameraStandsOnTheFace()
        {
            HostBody body = Game.Body("J9", "faces = 6", "surfaceGravity = true", "gravitySmoothing = 0");
            // On the +X face only the FREE camera's up turns to +X, while AUTO keeps +Y. Once the
            // vessel is moved onto the +Y face, FREE follows it to +Y.
            FlightGlobals.ActiveVessel = new Vessel { mainBody = body.Body, position = Game.Surface(body, 1, 0.5, 0) };

            Game.Near(1.0, 0.0, 0.0, Host.CameraUp(FlightCamera.Modes.FREE), 1e-5);
            Game.Near(0.0, 1.0, 0.0, Host.CameraUp(FlightCamera.Modes.AUTO), 1e-5);
            FlightGlobals.ActiveVessel.position = Game.Surface(body, 0.5, 1, 0);
            Game.Near(0.0, 1.0, 0.0, Host.CameraUp(FlightCamera.Modes.FREE), 1e-5);
        }

        [Fact]
        public void J10_TerrainStaysVisibleDownToTheLowestFace()
        {
            HostBody body = Game.Body("J10", "faces = 6");
            // The lowest face lies at R/√3, and √(R² − R²/3) = R√(2/3) is the horizonDistance the
            // test expects.
            body.Pqs.visibleRadius = 0.0;

            body.Pqs.UpdateVisual();

            Assert.Equal(R * Math.Sqrt(2.0 / 3.0), body.Pqs.horizonDistance, 1.0);
            Assert.Equal(double.MaxValue, body.Pqs.visibleRadius);
        }

        [Fact]
        public void J11_DriftCompensationIsOffInsideTheGravityZoneOnly()
        {
            HostBody body = Game.Body("J11", "faces = 6", "surfaceGravity = true");
            Vessel vessel = new Vessel { mainBody = body.Body, position = Game.Surface(body, 1, 0, 0) };
            FlightGlobals.ActiveVessel = vessel;
            GameSettings.ORBIT_DRIFT_COMPENSATION = true;
            GameObject flight = Host.StartAddons(KSPAddon.Startup.Flight);

            flight.SendMessage("FixedUpdate");
            bool onSurface = GameSettings.ORBIT_DRIFT_COMPENSATION;
            // At 10 R the vessel is far outside the zone, so the next pass should give back the
            // true value that was set before the addon started.
            vessel.position = Game.Unit(1, 0, 0) * (10.0 * R);
            flight.SendMessage("FixedUpdate");
            UnityEngine.Object.Destroy(flight);

            Assert.False(onSurface);
            Assert.True(GameSettings.ORBIT_DRIFT_COMPENSATION);
        }
    }
}
