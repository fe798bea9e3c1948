using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PolyhedronPQS
{
    /// <summary>
    /// Finds a body's polyhedron modifier and computes its surface gravity for the patches below.
    /// Bodies without the modifier keep the stock behaviour.
    /// </summary>
    internal static class PolyhedronGravity
    {
        private static bool errorLogged = false;
        private static readonly Dictionary<CelestialBody, PQSMod_VertexHeightPolyhedron> cache =
            new Dictionary<CelestialBody, PQSMod_VertexHeightPolyhedron>();

        /// <summary>
        /// Results, null included, are cached per body, so a body found without the modifier is
        /// never searched again. A missing body or PQS returns null without caching.
        /// </summary>
        internal static PQSMod_VertexHeightPolyhedron GetMod(CelestialBody body)
        {
            if (body == null || body.pqsController == null)
            {
                return null;
            }
            PQSMod_VertexHeightPolyhedron mod;
            if (cache.TryGetValue(body, out mod))
            {
                // A stored null means an earlier search found nothing. Unity's == treats a
                // destroyed object as null while ReferenceEquals does not, and that tells the two
                // cases apart.
                if (ReferenceEquals(mod, null))
                {
                    return null;
                }
                if (mod != null)
                {
                    return mod;
                }
                // The cached copy was destroyed (a load or a restart): look again.
            }
            // true includes inactive children.
            mod = body.pqsController.GetComponentInChildren<PQSMod_VertexHeightPolyhedron>(true);
            cache[body] = mod;
            return mod;
        }

        /// <summary>The surface gravity at the point, or false if this body has no polyhedron.</summary>
        internal static bool TryCompute(Vector3d pos, CelestialBody body, out Vector3d result)
        {
            // result is zero whenever false is returned.
            result = new Vector3d(0.0, 0.0, 0.0);
            try
            {
                PQSMod_VertexHeightPolyhedron mod = GetMod(body);
                return mod != null && mod.TryGetSurfaceGravity(pos, body, out result);
            }
            catch (Exception e)
            {
                result = new Vector3d(0.0, 0.0, 0.0);
                // Logged once per session; later failures fall back to stock gravity without a
                // message.
                if (!errorLogged)
                {
                    errorLogged = true;
                    Debug.LogError("[PolyhedronPQS] surface gravity failed, using stock gravity: " + e);
                }
                return false;
            }
        }
    }

    /// <summary>
    /// FlightGlobals.getGeeForceAtPosition is KSP's gravity. When the body has a polyhedron, its
    /// surface gravity replaces the stock value.
    /// </summary>
    internal static class GeeForcePatch
    {
        /// <summary>
        /// Returning false skips the stock method and keeps __result; returning true runs the stock
        /// method.
        /// </summary>
        private static bool Prefix(ref Vector3d __result, Vector3d pos, CelestialBody mainBody)
        {
            // A null body falls back to the current main body.
            CelestialBody body = mainBody != null ? mainBody : FlightGlobals.currentMainBody;
            Vector3d result;
            if (PolyhedronGravity.TryCompute(pos, body, out result))
            {
                __result = result;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// With surface gravity, "down" near a polyhedron is not towards the body's center. In the
    /// free camera mode, and when the body's modifier asks for it, this puts the camera's rest
    /// frame onto the surface gravity at the active vessel. In every other mode it does nothing.
    /// </summary>
    internal static class CameraFoRPatch
    {
        private static bool errorLogged = false;

        private static void Postfix(ref Quaternion __result)
        {
            try
            {
                FlightCamera camera = FlightCamera.fetch;
                // Any other mode, or a missing camera, keeps the stock rest frame.
                if (camera == null || camera.mode != FlightCamera.Modes.FREE)
                {
                    return;
                }
                Vessel vessel = FlightGlobals.ActiveVessel;
                if (vessel == null || vessel.mainBody == null)
                {
                    return;
                }
                PQSMod_VertexHeightPolyhedron mod = PolyhedronGravity.GetMod(vessel.mainBody);
                if (mod == null || !mod.alignCamera)
                {
                    return;
                }
                Vector3d gravity;
                if (!mod.TryGetSurfaceGravity(vessel.GetWorldPos3D(), vessel.mainBody, out gravity))
                {
                    return;
                }
                double length = gravity.magnitude;
                // A zero or NaN gravity has no direction and keeps the stock frame.
                if (!(length > 1e-12))
                {
                    return;
                }
                // A rest frame whose up axis points against the gravity.
                Vector3 upAxis = (Vector3)(gravity * (-1.0 / length));
                // The forward axis is the down direction turned 90 degrees about an axis
                // perpendicular to it, so it lies across upAxis. Where upAxis lies along the world's
                // vertical, that cross product is zero and the world's right axis serves instead.
                Vector3 across = Vector3.Cross(Vector3.up, upAxis);
                if (across.sqrMagnitude < 1e-10f)
                {
                    across = Vector3.right;
                }
                __result = Quaternion.LookRotation(
                    Quaternion.AngleAxis(90.0f, across) * -upAxis, upAxis);
            }
            catch (Exception e)
            {
                // On failure __result keeps the stock frame; only the first failure is logged.
                if (!errorLogged)
                {
                    errorLogged = true;
                    Debug.LogError("[PolyhedronPQS] camera alignment failed, using the stock camera: " + e);
                }
            }
        }
    }

    /// <summary>
    /// A PQS culls its terrain with one radius per body, which does not fit a polyhedron. When the
    /// body's visible altitude or visible radius is unset, the horizon is widened down to the
    /// lowest terrain and the visible radius is made unlimited.
    /// </summary>
    internal static class PQSVisibilityPatch
    {
        private static readonly Dictionary<PQS, PQSMod_VertexHeightPolyhedron> mods =
            new Dictionary<PQS, PQSMod_VertexHeightPolyhedron>();
        private static bool errorLogged = false;

        private static void Postfix(PQS __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }
                // A NaN visibleRadius counts as unset. Once visibleRadius is set below, only a
                // negative visibleAltitude brings the fix back, and then it runs on every call.
                bool fixAltitude = __instance.visibleAltitude < 0.0;
                bool fixRadius = !(__instance.visibleRadius > 0.0);
                if (!fixAltitude && !fixRadius)
                {
                    return;
                }
                PQSMod_VertexHeightPolyhedron mod;
                // A stored null skips the search; a destroyed modifier is looked up again.
                if (!mods.TryGetValue(__instance, out mod) ||
                    (!ReferenceEquals(mod, null) && mod == null))
                {
                    // Look the modifier up among the PQS's children.
                    mod = __instance.GetComponentInChildren<PQSMod_VertexHeightPolyhedron>(true);
                    mods[__instance] = mod;
                }
                if (mod == null || !mod.HasShape)
                {
                    return;
                }
                // The horizon reaches from the body radius down to the lowest terrain.
                double r = __instance.radius;
                // Capping rMin at r keeps the root at zero when the lowest terrain is above the
                // radius. r = 600 and rMin = 360 give 480 plus halfChord.
                double rMin = Math.Min(__instance.radiusMin, r);
                __instance.horizonDistance =
                    Math.Sqrt(Math.Max(0.0, r * r - rMin * rMin)) + __instance.halfChord;
                __instance.horizonAngle = 1.0 / Math.Cos(1.0);
                __instance.visibleRadius = double.MaxValue;
            }
            catch (Exception e)
            {
                if (!errorLogged)
                {
                    errorLogged = true;
                    Debug.LogError("[PolyhedronPQS] terrain visibility fix failed: " + e);
                }
            }
        }
    }

    /// <summary>Applies the gravity, camera and terrain visibility patches.</summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class PolyhedronGravityInstaller : MonoBehaviour
    {
        /// <summary>
        /// KSPAddon with once set creates this a single time, at the first main menu, so the
        /// patches are applied once per game session.
        /// </summary>
        private void Awake()
        {
            Harmony harmony;
            try
            {
                // If Harmony cannot be created, none of the three patches is installed.
                harmony = new Harmony("PolyhedronPQS.SurfaceGravity");
            }
            catch (Exception e)
            {
                Debug.LogError("[PolyhedronPQS] Harmony is not available, surface gravity is off: " + e);
                return;
            }
            // Each patch has its own try, so one failing leaves the others in place.
            PatchGravity(harmony);
            PatchCamera(harmony);
            PatchVisibility(harmony);
        }

        private static void PatchVisibility(Harmony harmony)
        {
            try
            {
                MethodInfo method = AccessTools.Method(typeof(PQS), "UpdateVisual");
                if (method == null)
                {
                    Debug.LogWarning("[PolyhedronPQS] PQS.UpdateVisual not found, terrain may flicker below the body radius");
                    return;
                }
                harmony.Patch(method, null, new HarmonyMethod(typeof(PQSVisibilityPatch), "Postfix"));
                Debug.Log("[PolyhedronPQS] terrain visibility patch installed");
            }
            catch (Exception e)
            {
                Debug.LogError("[PolyhedronPQS] could not install the terrain visibility patch: " + e);
            }
        }

        private static void PatchGravity(Harmony harmony)
        {
            try
            {
                // Only this overload is patched; the Prefix takes a Vector3d and a CelestialBody
                // named pos and mainBody.
                MethodInfo method = AccessTools.Method(typeof(FlightGlobals), "getGeeForceAtPosition",
                    new Type[] { typeof(Vector3d), typeof(CelestialBody) });
                if (method == null)
                {
                    Debug.LogError("[PolyhedronPQS] FlightGlobals.getGeeForceAtPosition(Vector3d, CelestialBody) not found, surface gravity is off");
                    return;
                }
                harmony.Patch(method, new HarmonyMethod(typeof(GeeForcePatch), "Prefix"));
                Debug.Log("[PolyhedronPQS] surface gravity patch installed");
            }
            catch (Exception e)
            {
                Debug.LogError("[PolyhedronPQS] could not install the surface gravity patch, surface gravity is off: " + e);
            }
        }

        private static void PatchCamera(Harmony harmony)
        {
            try
            {
                int count = 0;
                // DeclaredOnly leaves out inherited methods. Every overload named GetCameraFoR
                // that returns a Quaternion gets the postfix.
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                    BindingFlags.Static | BindingFlags.DeclaredOnly;
                foreach (MethodInfo method in typeof(FlightCamera).GetMethods(flags))
                {
                    if (method.Name == "GetCameraFoR" && method.ReturnType == typeof(Quaternion))
                    {
                        harmony.Patch(method, null, new HarmonyMethod(typeof(CameraFoRPatch), "Postfix"));
                        count++;
                    }
                }
                if (count == 0)
                {
                    Debug.LogWarning("[PolyhedronPQS] FlightCamera.GetCameraFoR not found, the camera will not follow surface gravity");
                }
                else
                {
                    Debug.Log("[PolyhedronPQS] camera alignment patch installed (" + count + ")");
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[PolyhedronPQS] could not install the camera patch, the camera will not follow surface gravity: " + e);
            }
        }
    }
}
