using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PolyhedronPQS
{
	/// <summary>
	/// Finds a body's vertex height mod (cached per body).
	/// </summary>
	internal static partial class PolyhedronGravity
	{
		internal static PQSMod_VertexHeightPolyhedron GetMod(CelestialBody body)
		{
			if (body == null || body.pqsController == null) return null;
			PQSMod_VertexHeightPolyhedron mod;
			if (cache.TryGetValue(body, out mod))
			{
				// A cached null means the last search found no mod, so the body is not searched
				// again.
				if (ReferenceEquals(mod, null)) return null;
				// Unity's == reports a destroyed component as null, so a mod destroyed since
				// caching is looked up again.
				if (mod != null) return mod;
			}
			// The true argument makes the search include inactive children.
			mod = body.pqsController.GetComponentInChildren<PQSMod_VertexHeightPolyhedron>(true);
			cache[body] = mod;
			return mod;
		}
		private static readonly Dictionary<CelestialBody, PQSMod_VertexHeightPolyhedron> cache =
			new Dictionary<CelestialBody, PQSMod_VertexHeightPolyhedron>();
		private static bool errorLogged;
	}

	/// <summary>
	/// Replaces the game's gravity at a position with the shaped body's own where it has one.
	/// </summary>
	[HarmonyPatch(typeof(FlightGlobals), "getGeeForceAtPosition", new Type[] { typeof(Vector3d), typeof(CelestialBody) })]
	internal static class GeeForcePatch
	{
		static bool Prefix(ref Vector3d __result, Vector3d pos, CelestialBody mainBody)
		{
			// A null body falls back to the current main body.
			CelestialBody b = mainBody != null ? mainBody : FlightGlobals.currentMainBody;
			Vector3d g;
			// Returning false from a Harmony prefix skips the game's method and keeps __result.
			// Returning true runs the game's own gravity.
			if (PolyhedronGravity.TryCompute(pos, b, out g)) { __result = g; return false; }
			return true;
		}
	}
}
