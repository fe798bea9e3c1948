/*
 * The rules of the flight scene: the gravity zone's edge for drift compensation and the player's
 * own setting, the camera left alone when asked, and the visibility fix only where it is needed.
 */
using PolyhedronPQS.Example;
using UnityEngine;
using Xunit;

namespace PolyhedronPQS.Tests
{
    [Collection("Flight")]
    public class FlightRuleTests
    {
        private const double R = Game.Radius;

        [Fact]
        public void DriftCompensationFollowsTheZoneEdgeAndComesBackAsThePlayerSetIt()
        {
            HostBody body = Game.Body("zone edge", "faces = 6", "surfaceGravity = true");
            // At 1.24 R along +X the vessel is inside the gravity zone, and at 1.26 R further down
            // it is outside, so the zone's edge on this axis lies between the two.
            Vessel vessel = new Vessel { mainBody = body.Body, position = Game.Unit(1, 0, 0) * (1.24 * R) };
            FlightGlobals.ActiveVessel = vessel;
            GameSettings.ORBIT_DRIFT_COMPENSATION = true;

            GameObject flight = Host.StartAddons(KSPAddon.Startup.Flight);
            flight.SendMessage("FixedUpdate");
            bool insideEdge = GameSettings.ORBIT_DRIFT_COMPENSATION;
            // Destroying the flight addon is expected to give back true, the value the setting
            // held before the addon started.
            UnityEngine.Object.Destroy(flight);
            bool afterDestroy = GameSettings.ORBIT_DRIFT_COMPENSATION;

            vessel.position = Game.Unit(1, 0, 0) * (1.26 * R);
            flight = Host.StartAddons(KSPAddon.Startup.Flight);
            flight.SendMessage("FixedUpdate");
            bool outsideEdge = GameSettings.ORBIT_DRIFT_COMPENSATION;

            // With the player's setting now false, a pass on the surface and then a pass at 2 R
            // outside the zone must leave it false instead of restoring true.
            GameSettings.ORBIT_DRIFT_COMPENSATION = false;
            vessel.position = Game.Surface(body, 0, 0, 1);
            flight.SendMessage("FixedUpdate");
            vessel.position = Game.Unit(0, 0, 1) * (2.0 * R);
            flight.SendMessage("FixedUpdate");
            bool playerSetting = GameSettings.ORBIT_DRIFT_COMPENSATION;
            UnityEngine.Object.Destroy(flight);
            // Puts the shared setting back to true for later tests, and does so before any of the
            // asserts below run.
            GameSettings.ORBIT_DRIFT_COMPENSATION = true;

            Assert.False(insideEdge);
            Assert.True(afterDestroy);
            Assert.True(outsideEdge);
            Assert.False(playerSetting);
        }

        [Fact]
        public void CameraKeepsTheStockFrameWhenAlignmentIsOff()
        {
            // With alignCamera = false the free camera's up stays world +Y at zero tolerance, even
            // though the vessel stands on the +X face, where J9 sees +X.
            HostBody body = Game.Body("camera off", "faces = 6", "surfaceGravity = true", "alignCamera = false");
            FlightGlobals.ActiveVessel = new Vessel { mainBody = body.Body, position = Game.Surface(body, 1, 0, 0) };

            Game.Near(0.0, 1.0, 0.0, Host.CameraUp(FlightCamera.Modes.FREE), 0.0);
        }

        [Fact]
        public void VisibilityFixRunsOnlyForAShapeWithAnUnsetRadiusOrANegativeAltitude()
        {
            // The sphere keeps its unset radius of 0. The body with 5000 set keeps that value and
            // its horizonDistance of 0. Only the body with visibleAltitude −1 is raised to
            // double.MaxValue.
            HostBody sphere = Game.Body("visible sphere", "faces = 6", "uniformity = 0");
            HostBody set = Game.Body("visible set", "faces = 6");
            HostBody negative = Game.Body("visible negative", "faces = 6");
            set.Pqs.visibleRadius = 5000.0;
            negative.Pqs.visibleRadius = 5000.0;
            negative.Pqs.visibleAltitude = -1.0;

            sphere.Pqs.UpdateVisual();
            set.Pqs.UpdateVisual();
            negative.Pqs.UpdateVisual();

            Assert.Equal(0.0, sphere.Pqs.visibleRadius);
            Assert.Equal(5000.0, set.Pqs.visibleRadius);
            Assert.Equal(0.0, set.Pqs.horizonDistance);
            Assert.Equal(double.MaxValue, negative.Pqs.visibleRadius);
        }
    }
}
