using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SpiderCocoon
{
    /// <summary>A landmine cannot reach a player in a cocoon: neither the player's own collider
    /// nor the wrapped ragdoll sets it off, and the local player in a cocoon is never counted as
    /// standing on the mine.</summary>
    internal static class LandmineIgnorePatch
    {
        /// <summary>
        /// The field is looked up by reflection on first use. If it is not found, it stays null and
        /// clearing is skipped.
        /// </summary>
        private static FieldInfo onMine;
        private static bool onMineSearched;

        private static bool IsWrapped(Collider other)
        {
            if (other == null) return false;
            // Both the player's own collider and the wrapped ragdoll have to be matched. Ragdoll
            // tags are matched by prefix.
            if (other.CompareTag("Player"))
            {
                var p = other.gameObject.GetComponent<PlayerControllerB>();
                return p != null && Cocoon.IsCocooned(p);
            }
            if (other.tag.StartsWith("PlayerRagdoll"))
            {
                var body = other.GetComponent<DeadBodyInfo>();
                return body != null && body.playerScript != null && Cocoon.IsCocooned(body.playerScript);
            }
            return false;
        }

        /// <returns>False if the original logic should be skipped.</returns>
        internal static bool Prefix(Collider other)
        {
            // On error, the mine behaves normally.
            try { return !IsWrapped(other); }
            catch (System.Exception) { return true; }
        }

        internal static void UpdatePrefix(object __instance)
        {
            try
            {
                // Only the local player is checked, so each client clears the flag for itself.
                var p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                if (p == null || !Cocoon.IsCocooned(p)) return;

                if (!onMineSearched)
                {
                    // The flag is set before the lookup, so a failed search is not repeated every
                    // frame.
                    onMineSearched = true;
                    onMine = AccessTools.Field(__instance.GetType(), "localPlayerOnMine");
                }
                if (onMine != null) onMine.SetValue(__instance, false);
            }
            catch (System.Exception) { }
        }
    }
}
