/*
 * Does the part of the game and of Kopernicus that the mod needs: makes a body with its terrain
 * sphere, puts the mod on it through its loader, and starts the mod's addons by their [KSPAddon]
 * attribute.
 */
using System;
using System.Collections.Generic;
using Kopernicus.ConfigParser;
using Kopernicus.Configuration.ModLoader;
using UnityEngine;

namespace PolyhedronPQS.Example
{
    /// <summary>
    /// A body as the host made it; Mod is null when its config has no VertexHeightPolyhedron node.
    /// </summary>
    public sealed class HostBody
    {
        public CelestialBody Body;
        public PQS Pqs;
        public PQSMod_VertexHeightPolyhedron Mod;
    }

    public static class Host
    {
        public const double StandardGravity = 9.80665;

        private static readonly HashSet<Type> startedOnce = new HashSet<Type>();

        /// <summary>
        /// A body at the origin with a sphere of this radius and name, surface gravity geeASL in
        /// g, and the mod applied from its config node when one is given.
        /// </summary>
        public static HostBody MakeBody(string name, double radius, double geeASL, ConfigNode polyhedron)
        {
            HostBody made = new HostBody();
            made.Pqs = new GameObject(name).AddComponent<PQS>();
            made.Pqs.radius = radius;
            made.Body = new CelestialBody();
            made.Body.pqsController = made.Pqs;
            made.Body.gMagnitudeAtCenter = geeASL * StandardGravity * radius * radius;

            if (polyhedron != null)
            {
                VertexHeightPolyhedron loader = new VertexHeightPolyhedron();
                loader.Create(made.Pqs);
                Parser.LoadInto(loader, polyhedron);
                made.Mod = loader.Mod;
                made.Mod.OnSetup();
                made.Pqs.radiusMin = radius + made.Mod.GetVertexMinHeight();
            }
            return made;
        }

        /// <summary>
        /// The height offset from the radius that the mod gives in a direction; 0 without the mod.
        /// </summary>
        public static double Offset(HostBody body, Vector3d direction)
        {
            PQS.VertexBuildData data = new PQS.VertexBuildData();
            data.directionFromCenter = direction;
            data.vertHeight = body.Pqs.radius;
            body.Mod?.OnVertexBuildHeight(data);
            return data.vertHeight - body.Pqs.radius;
        }

        /// <summary>
        /// The up axis of the flight camera's rest frame in a mode, for the active vessel.
        /// </summary>
        public static Vector3d CameraUp(FlightCamera.Modes mode)
        {
            FlightCamera.fetch = new FlightCamera();
            FlightCamera.fetch.mode = mode;
            Vector3 up = FlightCamera.fetch.GetCameraFoR() * Vector3.up;
            return new Vector3d(up.x, up.y, up.z);
        }

        /// <summary>
        /// Starts the mod's addons for a scene on one new object, as the game does: an addon
        /// marked once starts only the first time its scene opens.
        /// </summary>
        public static GameObject StartAddons(KSPAddon.Startup scene)
        {
            GameObject holder = new GameObject("addons " + scene);
            foreach (Type type in typeof(PQSMod_VertexHeightPolyhedron).Assembly.GetTypes())
            {
                KSPAddon addon = (KSPAddon)Attribute.GetCustomAttribute(type, typeof(KSPAddon));
                if (addon == null || addon.startup != scene)
                {
                    continue;
                }
                if (addon.once && !startedOnce.Add(type))
                {
                    continue;
                }
                holder.AddComponent(type);
            }
            return holder;
        }
    }
}
