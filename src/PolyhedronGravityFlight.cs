/*
 * Runs every physics frame in flight and checks whether the active vessel is inside the
 * surface-gravity zone of its main body's PQSMod_VertexHeightPolyhedron. On entering the zone it
 * saves the player's orbit drift compensation setting and turns it off. On leaving, or when the
 * behaviour is destroyed, Restore puts the saved value back. The overridden flag pairs each save
 * with one restore, so the saved value is never overwritten by the already-disabled one.
 */
using System;

using UnityEngine;

namespace PolyhedronPQS
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class PolyhedronGravityFlight : MonoBehaviour
    {
        private bool overridden;
        private bool savedSetting;
        private bool errorLogged;

        private void FixedUpdate()
        {
            try
            {
                bool inside = false;
                Vessel vessel = FlightGlobals.ActiveVessel;
                if (vessel != null && vessel.mainBody != null)
                {
                    PQSMod_VertexHeightPolyhedron mod =
                        PolyhedronGravity.GetMod(vessel.mainBody);
                    inside = mod != null &&
                        mod.IsInGravityZone(vessel.GetWorldPos3D(), vessel.mainBody);
                }

                if (inside && !overridden)
                {
                    savedSetting = GameSettings.ORBIT_DRIFT_COMPENSATION;
                    GameSettings.ORBIT_DRIFT_COMPENSATION = false;
                    overridden = true;
                }
                else if (!inside && overridden)
                {
                    Restore();
                }
            }
            catch (Exception e)
            {
                // Only the first exception is logged, so a failure that repeats every physics
                // frame does not flood the log.
                if (!errorLogged)
                {
                    errorLogged = true;
                    Debug.LogError("[PolyhedronPQS] " + e);
                }
            }
        }

        private void OnDestroy()
        {
            Restore();
        }

        private void Restore()
        {
            if (overridden)
            {
                GameSettings.ORBIT_DRIFT_COMPENSATION = savedSetting;
                overridden = false;
            }
        }
    }
}
