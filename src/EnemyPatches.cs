/*
 * Keeps enemies from acting on cocooned players. The pick postfix swaps any player that
 * Cocoon.IsCocooned reports as wrapped for null in the returned value. The drop-target prefix and
 * postfix run HoldFlea, which forces a CentipedeAI's triggeredFall flag on while the local player
 * is cocooned and turns it off again only for fleas it set. The postfix also clears a cocooned
 * target on CentipedeAI and CrawlerAI. All exceptions are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;

namespace SpiderCocoon {
    internal static class EnemyPickPlayerPatch {
        internal static void Postfix(ref PlayerControllerB __result) {
            try {
                if (__result != null && Cocoon.IsCocooned(__result)) __result = null;
            } catch (Exception) {
            }
        }
    }

    internal static class EnemyDropTargetPatch {
        static float nextLog;
        /// <summary>
        /// Looked up once by reflection; if the field is absent this is null and HoldFlea does
        /// nothing.
        /// </summary>
        static readonly FieldInfo TriggeredFallField = typeof(CentipedeAI).GetField("triggeredFall", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        static readonly HashSet<CentipedeAI> FleaHeld = new HashSet<CentipedeAI>();

        internal static void HoldFlea(EnemyAI e) {
            try {
                CentipedeAI flea = e as CentipedeAI;
                if (flea == null) return;
                PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                FieldInfo field = TriggeredFallField;
                if (me == null || field == null) return;
                if (Cocoon.IsCocooned(me)) {
                    field.SetValue(flea, true);
                    FleaHeld.Add(flea);
                } else if (FleaHeld.Remove(flea)) {
                    field.SetValue(flea, false);
                }
            } catch (Exception) {
            }
        }

        internal static void Prefix(EnemyAI __instance) {
            HoldFlea(__instance);
        }

        internal static void Postfix(EnemyAI __instance) {
            try {
                if (!(__instance is CentipedeAI) && !(__instance is CrawlerAI)) return;
                HoldFlea(__instance);
                PlayerControllerB target = __instance.targetPlayer;
                if (target == null || !Cocoon.IsCocooned(target)) return;
                __instance.targetPlayer = null;
                __instance.movingTowardsTargetPlayer = false;
                // The log is throttled to one line per 5 s across all enemies.
                if (Time.time >= nextLog) {
                    nextLog = Time.time + 5f;
                    Plugin.Dbg(__instance.GetType().Name + " dropped its target: that player is wrapped up.");
                }
            } catch (Exception) {
            }
        }
    }
}
