/*
 * Harmony patches keep a wrapped player's hidden body out of the game's reach. Gunshots, kicks,
 * quicksand, webs, spider targeting and the name billboard all skip a player for whom
 * Cocoon.IsCocooned holds. A further patch clears the game-over trigger when the local player is
 * strangled. WebIgnorePatch also holds helpers that free a player from webs and reset walking
 * speed left slow after leaving a web; it reaches private web and growth members through
 * reflection.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SpiderCocoon
{
    // Skips the game-over blackout for the local player when a Bracken kills them.
    [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
    internal static class NoBlackoutPatch
    {
        /// <summary>
        /// Runs after KillPlayer and, for the local player only, clears the gameOver trigger the
        /// kill set; Strangulation is the cause it checks for a Bracken kill.
        /// </summary>
        private static void Postfix(PlayerControllerB __instance, CauseOfDeath causeOfDeath)
        {
            try
            {
                if (!Plugin.NoBlackoutOnBrackenKill.Value || causeOfDeath != CauseOfDeath.Strangulation) return;
                if (GameNetworkManager.Instance == null || __instance != GameNetworkManager.Instance.localPlayerController) return;
                if (HUDManager.Instance != null && HUDManager.Instance.gameOverAnimator != null)
                    HUDManager.Instance.gameOverAnimator.ResetTrigger("gameOver");
            }
            catch (Exception e) { Plugin.Log.LogWarning("No-blackout patch: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
    internal static class WrappedNoShotPatch
    {
        /// <summary>
        /// Returning false skips DamagePlayer for gunshot damage to a wrapped player; any exception
        /// falls through to true, so the original runs.
        /// </summary>
        private static bool Prefix(PlayerControllerB __instance, CauseOfDeath causeOfDeath)
        {
            try
            {
                if (causeOfDeath == CauseOfDeath.Gunshots && Cocoon.IsCocooned(__instance))
                {
                    Plugin.Verbose("A shotgun blast hit a wrapped player's hidden body: ignored.");
                    return false;
                }
            }
            catch (Exception) { }
            return true;
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
    internal static class WrappedNoKickPatch
    {
        /// <summary>
        /// Returning false skips KillPlayer for a kick on a wrapped player; other causes and errors
        /// let the kill go ahead.
        /// </summary>
        private static bool Prefix(PlayerControllerB __instance, CauseOfDeath causeOfDeath)
        {
            try
            {
                if (causeOfDeath == CauseOfDeath.Kicking && Cocoon.IsCocooned(__instance))
                {
                    Plugin.Verbose("A Nutcracker kick hit a wrapped player's hidden body: ignored.");
                    return false;
                }
            }
            catch (Exception) { }
            return true;
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "CheckConditionsForSinkingInQuicksand")]
    internal static class WrappedNoQuicksandPatch
    {
        /// <summary>
        /// Only a true result is overridden, and only for a wrapped player.
        /// </summary>
        private static void Postfix(PlayerControllerB __instance, ref bool __result)
        {
            try
            {
                if (__result && Cocoon.IsCocooned(__instance))
                {
                    __result = false;
                    Plugin.Verbose("Quicksand ignored for a wrapped player's hidden body.");
                }
            }
            catch (Exception) { }
        }
    }

    // A wrapped player's name billboard stays hidden.
    [HarmonyPatch(typeof(PlayerControllerB), "ShowNameBillboard")]
    internal static class NameBadgePatch
    {
        /// <summary>
        /// Returning false skips ShowNameBillboard for a wrapped player.
        /// </summary>
        private static bool Prefix(PlayerControllerB __instance)
        {
            return !Cocoon.IsCocooned(__instance);
        }
    }

    // Keeps webs off wrapped players and clears slow-downs that outlive the web that caused them.
    internal static class WebIgnorePatch
    {
        /// <summary>
        /// Cached reflection for a growth type looked up by name; cadaverLooked makes sure the
        /// lookup happens once, even when the type does not exist.
        /// </summary>
        private static FieldInfo cadaverHinderF;
        private static Type cadaverT;
        private static bool cadaverLooked;

        /// <summary>
        /// For each web, if the private PlayerLeaveWeb and hinderingLocalPlayer resolve and the web
        /// hinders the local player, the game's own leave method runs. Otherwise only
        /// currentTrappedPlayer is cleared when it points at the victim.
        /// </summary>
        internal static void LeaveAllWebs(PlayerControllerB victim)
        {
            try
            {
                MethodInfo leaveWeb = AccessTools.Method(typeof(SandSpiderWebTrap), "PlayerLeaveWeb");
                FieldInfo hinderingField = AccessTools.Field(typeof(SandSpiderWebTrap), "hinderingLocalPlayer");
                foreach (SandSpiderWebTrap web in UnityEngine.Object.FindObjectsOfType<SandSpiderWebTrap>())
                {
                    if (web == null) continue;
                    if (leaveWeb != null && hinderingField != null && (bool)hinderingField.GetValue(web))
                        leaveWeb.Invoke(web, new object[] { victim });
                    else if (web.currentTrappedPlayer == victim)
                        web.currentTrappedPlayer = null;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not free the victim from webs: " + e.Message); }
        }

        /// <summary>
        /// True only for the local player, when it is sinking, a quicksand trigger is sinking it,
        /// or a growth of that type is hindering it. Non-local players and any error give false.
        /// </summary>
        internal static bool SlowedByGame(PlayerControllerB p)
        {
            try
            {
                if (p == null || p != GameNetworkManager.Instance.localPlayerController) return false;
                if (p.isSinking) return true;
                foreach (QuicksandTrigger sand in UnityEngine.Object.FindObjectsOfType<QuicksandTrigger>())
                {
                    if (sand != null && sand.sinkingLocalPlayer) return true;
                }
                if (!cadaverLooked)
                {
                    cadaverLooked = true;
                    cadaverT = AccessTools.TypeByName("CadaverGrowthAI");
                    if (cadaverT != null) cadaverHinderF = AccessTools.Field(cadaverT, "hinderingLocalPlayer");
                }
                if (cadaverT != null && cadaverHinderF != null)
                {
                    foreach (UnityEngine.Object growth in UnityEngine.Object.FindObjectsOfType(cadaverT))
                    {
                        if (growth != null && (bool)cadaverHinderF.GetValue(growth)) return true;
                    }
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// A web that still hinders the player but whose collider no longer overlaps the player's
        /// controller bounds is told the player left. Speed values are reset only when no web still
        /// overlaps and nothing else slows the player. A multiplier of 0.5 is reset to 1; 0.995 is
        /// inside the 0.01 tolerance and left alone.
        /// </summary>
        internal static void FixStuckHindrance(PlayerControllerB p)
        {
            try
            {
                MethodInfo leaveWeb = AccessTools.Method(typeof(SandSpiderWebTrap), "PlayerLeaveWeb");
                FieldInfo hinderingField = AccessTools.Field(typeof(SandSpiderWebTrap), "hinderingLocalPlayer");
                if (leaveWeb == null || hinderingField == null) return;
                bool stillInside = false;
                foreach (SandSpiderWebTrap web in UnityEngine.Object.FindObjectsOfType<SandSpiderWebTrap>())
                {
                    if (web == null || !(bool)hinderingField.GetValue(web)) continue;
                    Collider webCollider = web.GetComponent<Collider>();
                    if (webCollider != null && p.thisController != null && webCollider.bounds.Intersects(p.thisController.bounds))
                    {
                        stillInside = true;
                    }
                    else
                    {
                        leaveWeb.Invoke(web, new object[] { p });
                        Plugin.Log.LogInfo("Freed the player from a web that was still slowing them after they had left it.");
                    }
                }
                if (!stillInside && !SlowedByGame(p))
                {
                    if (p.isMovementHindered != 0 || Mathf.Abs(p.hinderedMultiplier - 1f) > 0.01f)
                    {
                        Plugin.Log.LogInfo("Walking speed was stuck slow (hindered=" + p.isMovementHindered + ", x" + p.hinderedMultiplier.ToString("0.00") + "); put back to normal.");
                        p.isMovementHindered = 0;
                        p.hinderedMultiplier = 1f;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not check for a stuck slow-down: " + e.Message); }
        }

        /// <summary>
        /// Returning false skips the patched method when the collider belongs to a wrapped player;
        /// GetComponentInParent also finds a PlayerControllerB on a parent object.
        /// </summary>
        private static bool Prefix(Collider other)
        {
            try
            {
                if (other == null) return true;
                PlayerControllerB player = other.GetComponentInParent<PlayerControllerB>();
                if (player != null && Cocoon.IsCocooned(player)) return false;
            }
            catch (Exception) { }
            return true;
        }
    }

    [HarmonyPatch(typeof(SandSpiderAI), "PlayerTripWebClientRpc")]
    internal static class WebTripRpcPatch
    {
        /// <summary>
        /// playerNum is range-checked before indexing; an out-of-range value lets the original run.
        /// </summary>
        private static bool Prefix(int playerNum)
        {
            try
            {
                StartOfRound round = StartOfRound.Instance;
                if (round != null && playerNum >= 0 && playerNum < round.allPlayerScripts.Length
                    && Cocoon.IsCocooned(round.allPlayerScripts[playerNum]))
                    return false;
            }
            catch (Exception) { }
            return true;
        }
    }

    // Spiders do not target wrapped or immune players.
    internal static class SpiderTargetPatch
    {
        /// <summary>
        /// Treats the first argument as the player; if it is not a PlayerControllerB, the cast
        /// gives null. Only a true result is forced to false, for wrapped or immune players.
        /// </summary>
        internal static void Postfix(EnemyAI __instance, object[] __args, ref bool __result)
        {
            try
            {
                if (__result && __args != null && __args.Length != 0)
                {
                    PlayerControllerB player = __args[0] as PlayerControllerB;
                    if (Cocoon.IsCocooned(player))
                        __result = false;
                    else if (Cocoon.IsImmune(player))
                        __result = false;
                }
            }
            catch (Exception) { }
        }
    }
}
