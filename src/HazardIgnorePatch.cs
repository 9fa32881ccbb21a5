using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SpiderCocoon
{
    /// <summary>
    /// Every handler swallows its exceptions and falls back to the game's normal behaviour.
    /// </summary>
    internal static class HazardIgnorePatch
    {
        // ---------------- Shotgun turret -----------------------------------
        //
        // A player in a cocoon is never reported as a turret target.

        internal static void TurretPostfix(ref PlayerControllerB __result)
        {
            try
            {
                // Turning the result to null makes the caller see no target at all.
                if (__result != null && Cocoon.IsCocooned(__result)) __result = null;
            }
            catch (System.Exception) { }
        }

        /// <summary>A player in a cocoon held by the turret's line-of-sight check is treated as a dead target.</summary>
        internal static void TurretLosPrefix(PlayerControllerB ___targetPlayerWithRotation, ref bool ___targetingDeadPlayer)
        {
            try
            {
                // A cocooned target goes through the turret's existing dead-target path.
                if (___targetPlayerWithRotation != null && Cocoon.IsCocooned(___targetPlayerWithRotation))
                    ___targetingDeadPlayer = true;
            }
            catch (System.Exception) { }
        }

        /// <returns>False if the injury should be skipped.</returns>
        internal static bool SpikePrefix(Collider other)
        {
            try
            {
                var p = other != null ? other.gameObject.GetComponent<PlayerControllerB>() : null;
                if (p != null && Cocoon.IsCocooned(p)) return false;
            }
            catch (System.Exception) { }
            // Non-player colliders, uncocooned players and errors all let the injury happen.
            return true;
        }
    }

}
