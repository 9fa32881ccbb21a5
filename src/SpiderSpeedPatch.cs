/*
 * Harmony patches that change how the sand spider moves and builds webs, acting only on the
 * instance that owns the spider. After the original Update, the speed postfix first applies a
 * web-rush multiplier raised by the web-trip RPC postfix. It then applies a chase boost that ramps
 * up while the spider has line of sight to its target. Both scale the agent's speed and
 * spiderSpeed, and their product also scales acceleration and turning. Per-spider state lives in
 * ConditionalWeakTables keyed by the spider. Further postfixes let the spider accept a wall spot
 * from farther away and scale its web count at Start.
 */
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace SpiderCocoon
{
    /// <summary>
    /// After the original Update has run, steers the spider:
    /// chase boost (speed + turning) and a faster rush toward a freshly tripped web.
    /// </summary>
    [HarmonyPatch(typeof(SandSpiderAI), "Update")]
    internal static class SpiderSpeedPatch
    {
        /// <summary>
        /// The smoothed chase multiplier starts at 1, meaning no boost, and is moved toward its
        /// target a little each frame.
        /// </summary>
        private sealed class Boost { public float Multiplier = 1f; }

        /// <summary>
        /// A ConditionalWeakTable does not keep a spider alive, so entries need no manual removal
        /// when a spider is destroyed.
        /// </summary>
        private static readonly ConditionalWeakTable<SandSpiderAI, Boost> Boosts = new ConditionalWeakTable<SandSpiderAI, Boost>();

        // a web that was tripped within the last few seconds
        private sealed class Alert { public float Until; public Vector3 Spot; }
        private static readonly ConditionalWeakTable<SandSpiderAI, Alert> Alerts = new ConditionalWeakTable<SandSpiderAI, Alert>();

        /// <summary>
        /// Called by the web-trip postfix. Raising the alert again replaces the spot and restarts
        /// the timer, which lasts at least 0.5 s even if the setting is lower.
        /// </summary>
        internal static void RaiseAlert(SandSpiderAI spider, Vector3 spot)
        {
            var a = Alerts.GetOrCreateValue(spider);
            a.Until = Time.time + Mathf.Max(0.5f, Plugin.WebAlertSeconds.Value);
            a.Spot = spot;
        }

        /// <summary>While the web is still fresh, walking or hopping there is faster.
        /// Returns the multiplier applied to this spider (1 when nothing applies).</summary>
        private static float ApplyWebAlert(SandSpiderAI spider, DeadBodyInfo held, bool spooling)
        {
            if (!Plugin.WebAlertEnabled.Value) return 1f;
            // A spider with no alert, or with an alert that has run out, gets no rush.
            if (!Alerts.TryGetValue(spider, out var a) || Time.time >= a.Until) return 1f;
            // There is no rush while the spider carries or spools a body, while it is stunned, or
            // while spiderSpeed is 1 or less.
            if (held != null || spooling || spider.spiderSpeed <= 1f || spider.stunNormalizedTimer > 0f) return 1f;
            float dist = Vector3.Distance(spider.meshContainer.position, a.Spot);
            // Setting Until to 0 ends the alert, so arriving within 2.5 m stops the rush until
            // another web is tripped.
            if (dist < 2.5f) { a.Until = 0f; return 1f; } // there already
            float far = Mathf.Max(1f, Plugin.WebAlertFarMeters.Value);
            // The bonus is a flat percent plus a far bonus that grows with distance. With 20 %, a
            // far bonus of 30 %, 20 m and a distance of 10 m, the bonus is 20 + 30 × 0.5 = 35, so
            // m = 1.35. At 20 m or more, the whole far bonus applies.
            float bonus = Mathf.Max(0f, Plugin.WebAlertPercent.Value)
                          + Mathf.Max(0f, Plugin.WebAlertFarBonusPercent.Value) * Mathf.Clamp01(dist / far);
            float m = 1f + bonus / 100f;
            spider.agent.speed *= m;
            spider.spiderSpeed *= m;
            return m;
        }

        /// <summary>Keeps the NavMeshAgent's turning / acceleration in step with how fast the spider is running, so a fast spider can still change direction.</summary>
        private static readonly ConditionalWeakTable<SandSpiderAI, Handling> HandlingStates = new ConditionalWeakTable<SandSpiderAI, Handling>();
        private sealed class Handling { public float Accel, Turn; public bool Captured; }
        /// <summary>
        /// The first time total goes above 1.001, the agent's base acceleration and turn speed are
        /// stored. Both are then set to base × total × 1.5, so a total of 1.35 gives 2.025 × base.
        /// When total falls back, the stored values are restored and Captured is cleared, so the
        /// next boost stores a fresh base instead of an already boosted one.
        /// </summary>
        private static void UpdateHandling(SandSpiderAI spider, float total)
        {
            var h = HandlingStates.GetOrCreateValue(spider);
            if (total > 1.001f)
            {
                if (!h.Captured) { h.Accel = spider.agent.acceleration; h.Turn = spider.agent.angularSpeed; h.Captured = true; }
                spider.agent.acceleration = h.Accel * total * 1.5f;
                spider.agent.angularSpeed = h.Turn * total * 1.5f;
            }
            else if (h.Captured)
            {
                spider.agent.acceleration = h.Accel;
                spider.agent.angularSpeed = h.Turn;
                h.Captured = false;
            }
        }

        private static void Postfix(SandSpiderAI __instance,
                                    bool ___watchFromDistance,
                                    float ___timeSinceHittingPlayer,
                                    DeadBodyInfo ___currentlyHeldBody,
                                    bool ___spoolingPlayerBody)
        {
            try
            {
                // Non-owners and dead spiders are left unchanged.
                if (!__instance.IsOwner || __instance.isEnemyDead) return;

                // ---- web rush (runs regardless of chase-boost settings) ---------------
                float mult = ApplyWebAlert(__instance, ___currentlyHeldBody, ___spoolingPlayerBody);

                // With the chase boost off, turning still follows the web-rush multiplier, and the
                // handling values are restored once that multiplier returns to 1.
                if (!Plugin.ChaseBoostEnabled.Value)
                {
                    UpdateHandling(__instance, mult);
                    return;
                }

                var boost = Boosts.GetOrCreateValue(__instance);

                // Chasing means behaviour state 2 with a living target, not watching from a
                // distance, not stunned, at least 0.5 s since the last hit, and spiderSpeed above
                // 1.
                bool chasing = __instance.currentBehaviourStateIndex == 2
                               && __instance.targetPlayer != null
                               && !__instance.targetPlayer.isPlayerDead
                               && !___watchFromDistance
                               && __instance.stunNormalizedTimer <= 0f
                               && ___timeSinceHittingPlayer >= 0.5f
                               && __instance.spiderSpeed > 1f;

                float maxBoost = Mathf.Max(0f, Plugin.ChaseBoostMaxPercent.Value) / 100f;
                float target = 1f;

                if (chasing)
                {
                    Vector3 eye = __instance.meshContainer.position;
                    Vector3 head = __instance.targetPlayer.gameplayCamera.transform.position;
                    // A linecast from the spider's mesh to the target's camera against the game's
                    // collider and room mask. If anything blocks it, target stays 1 and the boost
                    // decays.
                    bool hasLos = !Physics.Linecast(eye, head, StartOfRound.Instance.collidersAndRoomMaskAndDefault);

                    if (hasLos)
                    {
                        float near = Plugin.ChaseBoostNearMeters.Value;
                        float far = Mathf.Max(near + 0.1f, Plugin.ChaseBoostFarMeters.Value);
                        // For example, near 3 m, far 15 m and a distance of 9 m give t = 1 − 0.5 =
                        // 0.5, so half the maximum boost. Closer than near gives the full boost,
                        // and beyond far gives none. Far is kept at least 0.1 m above near so the
                        // division never hits zero.
                        float t = 1f - Mathf.Clamp01((Vector3.Distance(eye, head) - near) / (far - near));
                        target = 1f + maxBoost * t;
                    }
                }

                // ramp up over ChaseBoostRampSeconds, ramp down twice as fast
                float ramp = Mathf.Max(0.1f, Plugin.ChaseBoostRampSeconds.Value);
                // Full boost is reached in ramp seconds, and it falls at double that rate. A 40 %
                // maximum with a 2 s ramp rises by 0.2 per second and falls by 0.4 per second.
                float rate = maxBoost / ramp;
                float towards = (target > boost.Multiplier ? rate : rate * 2f) * Time.deltaTime;
                boost.Multiplier = Mathf.MoveTowards(boost.Multiplier, target, towards);

                // Once the chase ends, the stored multiplier still decays but is no longer applied
                // to speed.
                if (chasing && boost.Multiplier > 1.001f)
                {
                    __instance.agent.speed *= boost.Multiplier;
                    __instance.spiderSpeed *= boost.Multiplier;
                    mult *= boost.Multiplier;
                }
                UpdateHandling(__instance, mult);
            }
            catch (System.Exception e)
            {
                // The exception is logged here and does not propagate out of the patched Update.
                Plugin.Log.LogError("SpiderSpeedPatch failed: " + e);
            }
        }
    }


    /// <summary>When a player trips one of the spider's webs, the spider hurries toward it.</summary>
    [HarmonyPatch(typeof(SandSpiderAI), "PlayerTripWebClientRpc")]
    internal static class SpiderWebAlertPatch
    {
        private static void Postfix(SandSpiderAI __instance, int trapID)
        {
            try
            {
                if (!__instance.IsOwner || __instance.isEnemyDead) return;
                // Trap ids outside the spider's webTraps list are ignored.
                if (trapID < 0 || trapID >= __instance.webTraps.Count) return;
                SpiderSpeedPatch.RaiseAlert(__instance, __instance.webTraps[trapID].centerOfWeb.position);
            }
            catch (System.Exception e) { Plugin.Log.LogError("SpiderWebAlertPatch failed: " + e); }
        }
    }


    /// <summary>
    /// The game wants a wall spot within 0.1 m; a spot a little off from the wall still covers
    /// most of the web, so (by the host's setting) accept the spot as reached sooner.
    /// </summary>
    [HarmonyPatch(typeof(SandSpiderAI), "Update")]
    internal static class SpiderWallReachPatch
    {
        private static void Postfix(SandSpiderAI __instance,
                                    ref bool ___reachedWallPosition,
                                    bool ___gotWallPositionInLOS,
                                    bool ___onWall)
        {
            try
            {
                float want = Plugin.WallReachMeters.Value;
                // A setting of 0.1 m or less leaves the game's own threshold alone.
                if (want <= 0.1f || !__instance.IsOwner || __instance.isEnemyDead) return;
                if (___reachedWallPosition) return;                 // only if the game has not decided yet
                // This applies only while the spider is seeking a wall spot that it has in sight,
                // and only while it is on the wall.
                if (!__instance.lookingForWallPosition || !___gotWallPositionInLOS || !___onWall) return;
                float d = Vector3.Distance(__instance.meshContainer.position, __instance.wallPosition);
                if (d < want)
                {
                    // With a setting of 0.5 m, a spot 0.3 m away counts as reached. The debug line
                    // is written only when the distance is at least the game's own 0.1 m.
                    ___reachedWallPosition = true;
                    if (d >= 0.1f) Plugin.Dbg($"Spider wall spot accepted at {d:0.00} m (the game alone would have wanted 0.10 m).");
                }
            }
            catch (System.Exception e) { Plugin.Log.LogError("SpiderWallReachPatch failed: " + e); }
        }
    }


    /// <summary>Scales the number of webs the spider may place by the host's setting.</summary>
    [HarmonyPatch(typeof(SandSpiderAI), "Start")]
    internal static class SpiderWebCountPatch
    {
        private static void Postfix(SandSpiderAI __instance)
        {
            try
            {
                float mul = Plugin.WebCountMultiplier.Value;
                // Multipliers of 0 or less, or within 0.01 of 1, are skipped. Otherwise, 4 webs ×
                // 1.5 gives 6, while 4 × 0.1 rounds to 0 and is raised to 1.
                if (mul > 0f && Mathf.Abs(mul - 1f) > 0.01f)
                    __instance.maxWebTrapsToPlace = Mathf.Max(1, Mathf.RoundToInt(__instance.maxWebTrapsToPlace * mul));
            }
            catch (System.Exception e) { Plugin.Log.LogError("SpiderWebCountPatch failed: " + e); }
        }
    }
}
