/*
 * Hooks the game through Harmony so bodies carrying a PQSMod_VertexHeightPolyhedron get surface
 * gravity, a gravity-aligned free camera and adjusted terrain visibility.
 * PolyhedronGravityInstaller runs once at the main menu and installs three independent patches: a
 * prefix on FlightGlobals.getGeeForceAtPosition, a postfix on each FlightCamera.GetCameraFoR
 * returning a Quaternion, and a postfix on PQS.UpdateVisual. The postfixes leave the game's value
 * untouched whenever a lookup fails, and they log only their first exception.
 * PolyhedronGravityFlight, created per flight scene, switches orbit drift compensation off while
 * the active vessel is in the mod's gravity zone and restores the player's value afterwards.
 */
using System;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace PolyhedronPQS {
    internal static class CameraFoRPatch {
        private static bool errorLogged;

        /// <summary>
        /// Acts only in FREE camera mode, and only when the active vessel's main body has a mod
        /// with alignCamera set that supplies a gravity vector; otherwise __result keeps the stock
        /// rotation.
        /// </summary>
        private static void Postfix(ref Quaternion __result) {
            try {
                FlightCamera cam = FlightCamera.fetch;
                if (cam == null || cam.mode != FlightCamera.Modes.FREE) return;

                Vessel vessel = FlightGlobals.ActiveVessel;
                if (vessel == null || vessel.mainBody == null) return;

                PQSMod_VertexHeightPolyhedron mod =
                    PolyhedronGravity.GetMod(vessel.mainBody);
                if (mod == null || !mod.alignCamera) return;

                Vector3d gravity;
                if (!mod.TryGetSurfaceGravity(
                        vessel.GetWorldPos3D(), vessel.mainBody, out gravity))
                    return;

                double magnitude = gravity.magnitude;
                // The negated comparison makes a NaN magnitude bail out as well as a near-zero
                // pull.
                if (!(magnitude > 1e-12)) return;

                // Up points against gravity: a pull of (0,-9.81,0) gives up (0,1,0).
                Vector3 up = (Vector3)(gravity * -(1 / magnitude));
                // Along the world's vertical the cross product is zero; the right axis serves then.
                Vector3 across = Vector3.Cross(Vector3.up, up);
                if (across.sqrMagnitude < 1e-10f) across = Vector3.right;
                // Forward is -up turned 90 degrees about across, an axis perpendicular to up, so
                // forward is perpendicular to up.
                __result = Quaternion.LookRotation(
                    Quaternion.AngleAxis(
                        90f, across) * -up,
                    up);
            } catch (Exception e) {
                if (!errorLogged) {
                    errorLogged = true;
                    Debug.LogError("[PolyhedronPQS] camera alignment failed, "
                        + "using the stock camera: " + e);
                }
            }
        }

    }

    /// <summary>
    /// Postfix for PQS.UpdateVisual; mods caches, per PQS, the polyhedron mod found beneath it,
    /// including null when there is none.
    /// </summary>
    internal static class PQSVisibilityPatch {
        private static bool errorLogged;
        private static readonly System.Collections.Generic.Dictionary
            <PQS, PQSMod_VertexHeightPolyhedron> mods =
            new System.Collections.Generic.Dictionary
            <PQS, PQSMod_VertexHeightPolyhedron>();

        private static void Postfix(PQS __instance) {
            try {
                if (__instance == null) return;

                // Proceeds only when the stock pass produced a negative visible altitude or a
                // visible radius that is not positive, NaN included.
                bool hugeAltitude = __instance.visibleAltitude < 0;
                bool zeroRadius = !(__instance.visibleRadius > 0);
                if (!hugeAltitude && !zeroRadius) return;

                PQSMod_VertexHeightPolyhedron hoststMod;
                // Searches again when the PQS is new or the cached component is a destroyed Unity
                // object: the cast to object sees a live reference while Unity's overloaded
                // equality reports null. A cached real null is kept, so a PQS without the mod is
                // searched only once.
                if (!mods.TryGetValue(__instance, out hoststMod)
                    || ((object)hoststMod != null && hoststMod == null)) {
                    hoststMod = __instance.GetComponentInChildren
                        <PQSMod_VertexHeightPolyhedron>(true);
                    mods[__instance] = hoststMod;
                }
                if (hoststMod == null || !hoststMod.HasShape) return;

                // Tangent length from radius down to radiusMin plus halfChord: radius 1000 and
                // radiusMin 600 give 800 plus halfChord. Clamping radiusMin to radius and the
                // difference to zero keeps the root real.
                double radius = __instance.radius;
                double radiusMin = Math.Min(__instance.radiusMin, radius);
                __instance.horizonDistance = Math.Sqrt(
                    Math.Max(0, radius * radius - radiusMin * radiusMin))
                    + __instance.halfChord;
                // horizonAngle gets the fixed value 1/cos(1), about 1.85, and visibleRadius the
                // largest double.
                __instance.horizonAngle = 1 / Math.Cos(1);
                __instance.visibleRadius = double.MaxValue;
            } catch (Exception e) {
                if (!errorLogged) {
                    errorLogged = true;
                    Debug.LogError("[PolyhedronPQS] terrain visibility fix failed: " + e);
                }
            }
        }
    }

    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class PolyhedronGravityInstaller : MonoBehaviour {
        /// <summary>
        /// Without a Harmony instance none of the three patches is installed; each Patch method has
        /// its own try/catch, so one failing install does not stop the others.
        /// </summary>
        private void Awake() {
            Harmony harmony;
            try {
                harmony = new Harmony("PolyhedronPQS.SurfaceGravity");
            } catch (Exception e) {
                Debug.LogError("[PolyhedronPQS] Harmony is not available, "
                    + "surface gravity is off: " + e);
                return;
            }
            PatchGravity(harmony);
            PatchCamera(harmony);
            PatchVisibility(harmony);
        }

        private static void PatchVisibility(Harmony harmony) {
            try {
                MethodInfo target = AccessTools.Method(typeof(PQS), "UpdateVisual", null, null);
                if (target == null) {
                    Debug.LogWarning("[PolyhedronPQS] PQS.UpdateVisual not found, "
                        + "terrain may flicker below the body radius");
                    return;
                }
                harmony.Patch(target,
                    postfix: new HarmonyMethod(typeof(PQSVisibilityPatch).GetMethod(
                        "Postfix", BindingFlags.Static | BindingFlags.NonPublic)));
                Debug.Log("[PolyhedronPQS] terrain visibility patch installed");
            } catch (Exception e) {
                Debug.LogError("[PolyhedronPQS] could not install the terrain "
                    + "visibility patch: " + e);
            }
        }

        private static void PatchGravity(Harmony harmony) {
            try {
                // Pinned to the (Vector3d, CelestialBody) overload.
                MethodInfo target = AccessTools.Method(typeof(FlightGlobals),
                    "getGeeForceAtPosition", new[] {
                        typeof(Vector3d), typeof(CelestialBody)
                    });
                if (target == null) {
                    Debug.LogError("[PolyhedronPQS] "
                        + "FlightGlobals.getGeeForceAtPosition(Vector3d, "
                        + "CelestialBody) not found, surface gravity is off");
                    return;
                }

                harmony.Patch(target, prefix: new HarmonyMethod(
                    typeof(GeeForcePatch), "Prefix", null));
                Debug.Log("[PolyhedronPQS] surface gravity patch installed");
            } catch (Exception e) {
                Debug.LogError("[PolyhedronPQS] could not install the surface "
                    + "gravity patch, surface gravity is off: " + e);
            }
        }

        private static void PatchCamera(Harmony harmony) {
            try {
                MethodInfo postfix = typeof(CameraFoRPatch).GetMethod(
                    "Postfix", BindingFlags.Static | BindingFlags.NonPublic);

                int patched = 0;
                // Every declared GetCameraFoR returning a Quaternion, static or instance, public
                // or not, gets the same postfix; patched counts them for the log.
                foreach (MethodInfo method in
                         typeof(FlightCamera).GetMethods(
                             BindingFlags.Public | BindingFlags.NonPublic
                             | BindingFlags.Instance | BindingFlags.Static
                             | BindingFlags.DeclaredOnly)) {
                    if (method.Name != "GetCameraFoR"
                        || method.ReturnType != typeof(Quaternion))
                        continue;
                    harmony.Patch(method, postfix: new HarmonyMethod(postfix));
                    patched++;
                }

                if (patched == 0)
                    Debug.LogWarning("[PolyhedronPQS] FlightCamera.GetCameraFoR "
                        + "not found, the camera will not follow surface "
                        + "gravity");
                else
                    Debug.Log("[PolyhedronPQS] camera alignment patch installed ("
                        + patched + ")");
            } catch (Exception e) {
                Debug.LogError("[PolyhedronPQS] could not install the camera "
                    + "patch, the camera will not follow surface gravity: " + e);
            }
        }
    }

    /// <summary>
    /// Created anew for each flight scene, so overridden starts false every time.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class PolyhedronGravityFlight : MonoBehaviour {
        private bool overridden;
        private bool savedSetting;
        private bool errorLogged;

        /// <summary>
        /// Each physics step decides whether the active vessel is inside the gravity zone of its
        /// main body's mod; with no vessel, body or mod it counts as outside.
        /// </summary>
        private void FixedUpdate() {
            try {
                bool inZone = false;
                Vessel vessel = FlightGlobals.ActiveVessel;
                if (vessel != null && vessel.mainBody != null) {
                    PQSMod_VertexHeightPolyhedron mod =
                        PolyhedronGravity.GetMod(vessel.mainBody);
                    inZone = mod != null
                        && mod.IsInGravityZone(vessel.GetWorldPos3D(),
                                               vessel.mainBody);
                }

                // The setting is saved only on the transition into the zone, so savedSetting holds
                // the player's value and never the false written here.
                if (inZone && !overridden) {
                    savedSetting = GameSettings.ORBIT_DRIFT_COMPENSATION;
                    GameSettings.ORBIT_DRIFT_COMPENSATION = false;
                    overridden = true;
                } else if (!inZone && overridden) {
                    Restore();
                }
            } catch (Exception e) {
                if (!errorLogged) {
                    errorLogged = true;
                    Debug.LogError("[PolyhedronPQS] " + e);
                }
            }
        }

        /// <summary>
        /// Otherwise leaving the scene while inside the zone would keep drift compensation off.
        /// </summary>
        private void OnDestroy() {
            Restore();
        }

        /// <summary>
        /// Does nothing unless an override is active, so calls from both FixedUpdate and OnDestroy
        /// are harmless.
        /// </summary>
        private void Restore() {
            if (!overridden) return;
            GameSettings.ORBIT_DRIFT_COMPENSATION = savedSetting;
            overridden = false;
        }
    }
}
