/*
 * The rules that surface gravity rests on: the face's pull below and on the surface, the fade
 * toward the centre above it, and stock gravity wherever the mod has no say.
 */
using System;
using PolyhedronPQS.Example;
using Xunit;

namespace PolyhedronPQS.Tests
{
    public class GravityRuleTests
    {
        private const double R = Game.Radius;

        [Fact]
        public void PullFadesFromTheFaceNormalToTheCentre()
        {
            HostBody body = Game.Body("fading cube", "faces = 6", "surfaceGravity = true", "gravitySmoothing = 0");
            Vector3d slant = Game.Unit(1, 0.5, 0);
            double flat = Math.Sqrt(1.25) * R / Math.Sqrt(3.0);

            Vector3d below = FlightGlobals.getGeeForceAtPosition(slant * (0.5 * flat), body.Body);
            Vector3d fading = FlightGlobals.getGeeForceAtPosition(new Vector3d(1.1 * R / Math.Sqrt(3.0), 0, 0), body.Body);
            Vector3d pastFade = FlightGlobals.getGeeForceAtPosition(slant * (0.9 * R), body.Body);

            // 10 % above the face with a fade height of 25 %: smoothstep at 0.4 leaves 0.648 of the
            // face's pull, weakened by 1.1², and 0.352 of the centre's at surface strength.
            double t = 1.0 - 0.4 * 0.4 * (3.0 - 2.0 * 0.4);
            Game.Near(-Game.G, 0.0, 0.0, below, 1e-4);
            Game.Near(-Game.G * (t / 1.21 + (1.0 - t)), 0.0, 0.0, fading, 1e-4);
            Game.Near(-slant.x * Game.G, -slant.y * Game.G, 0.0, pastFade, 1e-4);
        }

        [Fact]
        public void PullTurnsWithTheBody()
        {
            HostBody body = Game.Body("turned body", "faces = 6", "surfaceGravity = true", "gravitySmoothing = 0");
            body.Pqs.transform.rotation = UnityEngine.Quaternion.AngleAxis(45.0f, UnityEngine.Vector3.up);
            UnityEngine.Vector3 slant = body.Pqs.transform.TransformDirection(new UnityEngine.Vector3(0.8f, 0.4f, 0f));
            Vector3d point = Game.Unit(slant.x, slant.y, slant.z) * (R + Game.Offset(body, 1, 0.5, 0));

            Vector3d g = FlightGlobals.getGeeForceAtPosition(point, body.Body);

            // The body's +X face, turned 45° about its y axis, faces (√½, 0, −√½).
            Game.Near(-Game.G * Math.Sqrt(0.5), 0.0, Game.G * Math.Sqrt(0.5), g, 1e-4);
        }

        [Fact]
        public void StockGravityStaysWhereTheModHasNoSay()
        {
            HostBody plain = Host.MakeBody("plain", R, 1.0, null);
            HostBody off = Game.Body("gravity off", "faces = 6");
            HostBody on = Game.Body("gravity beyond", "faces = 6", "surfaceGravity = true");
            Vector3d far = Game.Unit(1, 1, 1) * (1.3 * R);
            Vector3d near = Game.Unit(1, 0, 0) * (0.8 * R);

            Game.Near(-Game.G / 1.69 / Math.Sqrt(3.0), -Game.G / 1.69 / Math.Sqrt(3.0), -Game.G / 1.69 / Math.Sqrt(3.0),
                FlightGlobals.getGeeForceAtPosition(far, on.Body), 1e-9);
            Game.Near(-Game.G / 0.64, 0.0, 0.0, FlightGlobals.getGeeForceAtPosition(near, plain.Body), 1e-9);
            Game.Near(-Game.G / 0.64, 0.0, 0.0, FlightGlobals.getGeeForceAtPosition(near, off.Body), 1e-9);
        }
    }
}
