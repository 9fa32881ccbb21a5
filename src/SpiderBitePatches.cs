using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using LethalConfig;
using LethalConfig.ConfigItems.Options;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace SpiderCocoon
{
    // -------------------------------------------------------------------
    //  Debug aid: at most once a second per spider, log why a touch did or
    //  did not turn into a bite. Runs before the bite patch and changes
    //  nothing.
    // -------------------------------------------------------------------
    [HarmonyPatch(typeof(SandSpiderAI), "OnCollideWithPlayer")]
    static class SpiderTouchDiag
    {
        /// <summary>
        /// Entries are weakly keyed, so a destroyed spider leaves nothing behind. StrongBox lets
        /// the time be changed in place.
        /// </summary>
        static readonly ConditionalWeakTable<SandSpiderAI, StrongBox<float>> NextLog = new();

        [HarmonyPriority(Priority.First)]
        static void Prefix(SandSpiderAI __instance, Collider other, float ___timeSinceHittingPlayer, bool ___onWall, bool ___spoolingPlayerBody, DeadBodyInfo ___currentlyHeldBody)
        {
            // Errors are swallowed so this logging can never stop the bite patch.
            try
            {
                if (!Plugin.DebugLogging.Value || !Plugin.VerboseLogs.Value || __instance == null) return;
                StrongBox<float> next = NextLog.GetValue(__instance, _ => new StrongBox<float>(0f));
                // Limits the log to once a second per spider.
                if (Time.time < next.Value) return;
                next.Value = Time.time + 1f;
                // The same game check the bite patch uses, so the reasons match its outcome.
                PlayerControllerB player = __instance.MeetsStandardPlayerCollisionConditions(other, ___spoolingPlayerBody);
                var reasons = new List<string>();
                if (__instance.isEnemyDead) reasons.Add("spider dead");
                if (___onWall) reasons.Add("spider is on a wall");
                if (___currentlyHeldBody != null) reasons.Add("spider is holding a body");
                if (SpiderBiteMemory.OnCooldown(__instance)) reasons.Add("bite cooldown");
                if (Trapdoor.Applies(__instance) && Cocoon.SpiderHasVictim(__instance)) reasons.Add("trapdoor spider already has a victim");
                if (Trapdoor.NoBite(__instance)) reasons.Add("trapdoor spider in its burrow, or the spider is gripping someone (the grip decides, no bite)");
                if (player == null)
                {
                    reasons.Add("game's own collision check says this is not a valid player (stunned/just hit/special animation/untargetable)");
                }
                else
                {
                    if (Cocoon.IsCocooned(player)) reasons.Add("player is cocooned");
                    if (Cocoon.IsVenomed(player)) reasons.Add("player is venomed");
                    if (Cocoon.IsImmune(player)) reasons.Add("player is immune");
                }
                // Mirrors the more-than-one-second test in the bite patch.
                if (___timeSinceHittingPlayer <= 1f) reasons.Add("hit " + ___timeSinceHittingPlayer.ToString("0.0") + " s ago (needs > 1)");
                Plugin.Verbose("Spider touch [" + __instance.GetInstanceID() + "]: " + (reasons.Count == 0 ? "bite should go through." : "NO bite because: " + string.Join("; ", reasons)));
            }
            catch (Exception) { }
        }
    }

    // ===================================================================
    //  A spider's touch no longer deals damage: it reports the hit so the
    //  player is cocooned, unless the spider is dead, on a wall, hauling a
    //  body or cooling down, or the player is already cocooned, venomed or
    //  immune.
    // ===================================================================
    [HarmonyPatch(typeof(SandSpiderAI), "OnCollideWithPlayer")]
    static class SpiderAttackPatch
    {
        /// <summary>
        /// Always returns false, so the game's own damaging collision code never runs.
        /// </summary>
        static bool Prefix(SandSpiderAI __instance, Collider other, ref float ___timeSinceHittingPlayer, bool ___onWall, bool ___spoolingPlayerBody, DeadBodyInfo ___currentlyHeldBody)
        {
            if (__instance.isEnemyDead || ___onWall) return false;
            if (Jumper.Is(__instance)) return false;
            // Spiderlings take their own bite path with the same hit timer, and the checks below
            // never apply to them.
            if (Spiderling.Is(__instance)) { Spiderling.Bite(__instance, other, ref ___timeSinceHittingPlayer, ___spoolingPlayerBody); return false; }
            // In its burrow or gripping someone: the grip decides, there is no bite.
            if (Trapdoor.NoBite(__instance)) return false;
            // The spider is hauling a body: do not bite on the way, and do not
            // drop the body either.
            if (___currentlyHeldBody != null) return false;
            if (SpiderBiteMemory.OnCooldown(__instance)) return false;
            // Trapdoor spider: only one victim at a time.
            if (Trapdoor.Applies(__instance) && Cocoon.SpiderHasVictim(__instance)) return false;
            PlayerControllerB player = __instance.MeetsStandardPlayerCollisionConditions(other, ___spoolingPlayerBody);
            if (player != null && !Cocoon.IsCocooned(player) && !Cocoon.IsVenomed(player) && !Cocoon.IsImmune(player) && ___timeSinceHittingPlayer > 1.0f)
            {
                // The timer is reset before the RPC, so more contacts within the next second send
                // no further hit.
                ___timeSinceHittingPlayer = 0f;
                Plugin.Log.LogInfo("Spider hit intercepted: no damage, cocooning player.");
                // The id sent is always the local client's player. Venom and the cooldown follow
                // in HitPlayerClientRpc on every client.
                __instance.HitPlayerServerRpc((int)GameNetworkManager.Instance.localPlayerController.playerClientId);
            }
            return false;
        }
    }

    // -------------------------------------------------------------------
    //  Remembers when each spider last landed a bite, so it waits the
    //  configured cooldown before it bites again.
    // -------------------------------------------------------------------
    static class SpiderBiteMemory
    {
        static readonly ConditionalWeakTable<SandSpiderAI, StrongBox<float>> Last = new();

        internal static void Record(SandSpiderAI spider)
        {
            if (spider == null) return;
            // Add would throw for a spider already stored, so an existing box is updated in place.
            if (Last.TryGetValue(spider, out StrongBox<float> box)) box.Value = Time.time;
            else Last.Add(spider, new StrongBox<float>(Time.time));
        }

        // Measured from the last bite this spider landed; a spider that never
        // lands one never cools down.
        internal static bool OnCooldown(SandSpiderAI spider)
        {
            float cd = Plugin.BiteCooldownSeconds.Value;
            // A cooldown of zero or less turns the check off.
            if (cd <= 0f || spider == null) return false;
            // Example: cooldown 5 s and last bite at 10 s. At 14 s it is on cooldown, and from 15
            // s it is not.
            return Last.TryGetValue(spider, out StrongBox<float> box) && Time.time - box.Value < cd;
        }
    }

    // ===================================================================
    //  A player who attacks an enemy ends their own immunity early, seen
    //  both from the local hit and from the synced hit.
    // ===================================================================
    [HarmonyPatch(typeof(EnemyAI), "HitEnemyOnLocalClient")]
    static class ImmunityLocalHitPatch
    {
        static void Postfix(PlayerControllerB playerWhoHit) => Cocoon.EndImmunityOnAttack(playerWhoHit);
    }

    [HarmonyPatch(typeof(EnemyAI), "HitEnemyClientRpc")]
    static class ImmunityRemoteHitPatch
    {
        static void Postfix(int playerWhoHit)
        {
            try
            {
                PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
                // Ids outside the player array, such as negative ones, are ignored.
                if (playerWhoHit >= 0 && playerWhoHit < players.Length) Cocoon.EndImmunityOnAttack(players[playerWhoHit]);
            }
            catch (Exception) { }
        }
    }

    // ===================================================================
    //  Weapon avoidance: a spider whose bitten victim is armed runs to a
    //  spot hidden from that player, far enough away, and waits there out
    //  of sight. The game's own AI step is skipped meanwhile. Owner only.
    // ===================================================================
    [HarmonyPatch(typeof(SandSpiderAI), "DoAIInterval")]
    static class SpiderAvoidWeaponPatch
    {
        static float nextPlan, nextDbg;
        static Vector3 lastDest;
        static SandSpiderAI episodeOf; // the spider whose avoiding these statics hold (null: none)
        static Vector3 hidePos;
        static bool hasHide;
        static Vector3 fallbackDest;
        static float episodeStart, stuckSince;
        static bool hasBad;
        static Vector3 badSpot; // a place it has tried and got stuck at
        static readonly FieldInfo HeldBody = AccessTools.Field(typeof(SandSpiderAI), "currentlyHeldBody");
        internal static readonly MethodInfo CalcMeshPath = AccessTools.Method(typeof(SandSpiderAI), "CalculateSpiderPathToPosition");

        /// <summary>
        /// These statics are shared by every spider, so only one avoiding spider is tracked at a
        /// time. The Update postfix reads AvoidSpider, AvoidUntil, AvoidDest and AvoidSpeed.
        /// </summary>
        internal static SandSpiderAI AvoidSpider;
        internal static float AvoidUntil;
        internal static Vector3 AvoidDest;
        internal static float AvoidSpeed;

        static bool LineBlocked(Vector3 from, Vector3 to, PlayerControllerB pl, int mask)
        {
                Vector3 d = to - from;
                float len = d.magnitude;
                // Under 5 cm the direction cannot be normalised, so such a line counts as clear.
                if (len < 0.05f) return false;
                // Hits come back unordered. Any hit that is not the player or an enemy blocks, so
                // order does not matter. Trigger colliders never block.
                RaycastHit[] hits = Physics.RaycastAll(from, d / len, len, mask, QueryTriggerInteraction.Ignore);
                foreach (RaycastHit h in hits)
                {
                    Transform t = h.collider.transform;
                    if (pl != null && t.IsChildOf(pl.transform)) continue; // the player's own body
                    if (t.GetComponentInParent<EnemyAI>() != null) continue; // an enemy
                    return true;
                }
                return false;
        }

        static bool HiddenFrom(PlayerControllerB pl, Vector3 pos)
        {
            StartOfRound sor = StartOfRound.Instance;
            // Without a camera the spot counts as not hidden, so the spider keeps looking rather
            // than stopping in view.
            if (sor == null || pl == null || pl.gameplayCamera == null) return false;
            Vector3 eye = pl.gameplayCamera.transform.position;
            int mask = sor.collidersAndRoomMask;
            // three body heights: tucked behind cover or out of sight
            return LineBlocked(eye, pos + Vector3.up * 0.4f, pl, mask)
                && LineBlocked(eye, pos + Vector3.up * 1.0f, pl, mask)
                && LineBlocked(eye, pos + Vector3.up * 1.8f, pl, mask);
        }

        // Pick a node hidden from the armed player, between minD and maxD from that player, nearest to the
        // spider first, that the spider can path to. A second pass widens the range.
        static bool PickHidingSpot(SandSpiderAI spider, PlayerControllerB v, Vector3 here, float minD, float maxD, out Vector3 spot)
        {
            // On failure the spot stays at the spider's own position.
            spot = here;
            if (spider.allAINodes == null || spider.allAINodes.Length == 0) return false;
            Vector3 playerPos = v.transform.position;
            for (int pass = 0; pass < 2; pass++)
            {
                // The second pass widens both ends. With minD 8 and maxD 24, the first pass covers
                // 8–24 m and the second 4.8–38.4 m.
                float lo = pass == 0 ? minD : minD * 0.6f, hi = pass == 0 ? maxD : maxD * 1.6f;
                int inRange = 0; var candidates = new List<KeyValuePair<float, Vector3>>();
                foreach (GameObject node in spider.allAINodes)
                {
                    if (node == null) continue;
                    Vector3 p = node.transform.position;
                    float d = Vector3.Distance(p, playerPos);
                    if (d < lo || d > hi) continue;
                    inRange++;
                    // not back to a spot where it got stuck
                    if (hasBad && Vector3.Distance(p, badSpot) < 3f) continue;
                    if (!HiddenFrom(v, p)) continue;
                    // Squared distance is enough for ordering and avoids a square root.
                    candidates.Add(new KeyValuePair<float, Vector3>((p - here).sqrMagnitude, p));
                }
                candidates.Sort((x, y) => x.Key.CompareTo(y.Key));
                // At most six path checks per pass, nearest first, to limit the cost.
                for (int k = 0; k < candidates.Count && k < 6; k++)
                    if (spider.SetDestinationToPosition(candidates[k].Value, checkForPath: true))
                    {
                        spot = candidates[k].Value;
                        Plugin.Verbose("Spider hiding spot: " + Vector3.Distance(spot, playerPos).ToString("0.0") + " m from the player, "
                            + Vector3.Distance(spot, here).ToString("0.0") + " m away (" + candidates.Count + " hidden of " + inRange + " nodes between " + lo.ToString("0") + " and " + hi.ToString("0") + " m).");
                        return true;
                    }
                Plugin.Dbg("Spider found no reachable hiding spot (" + candidates.Count + " hidden of " + inRange + " nodes between " + lo.ToString("0") + " and " + hi.ToString("0") + " m).");
            }
            return false;
        }

        static bool Prefix(SandSpiderAI __instance)
        {
            try
            {
                // Returning true runs the game's own AI step. Only the owner steers the agent, so
                // other clients never avoid.
                if (!Plugin.VenomAvoidsWeapons.Value || __instance.isEnemyDead || !__instance.IsOwner) return true;

                string why;
                PlayerControllerB armed = Cocoon.ArmedVictimOf(__instance, out why);
                if (armed == null)
                {
                    // This string must match the reason ArmedVictimOf returns. That reason is the
                    // usual state, so it is left out to keep the log quiet.
                    if (Plugin.DebugLogging.Value && Plugin.VerboseLogs.Value && why != "no bitten player recorded for this spider" && Time.time >= nextDbg) { nextDbg = Time.time + 1f; Plugin.Dbg("Spider not avoiding: " + why); }
                    // Clearing these makes the next armed episode start fresh in the block below.
                    // Only the spider that is avoiding ends its own episode.
                    if (__instance == episodeOf)
                    {
                        episodeOf = null;
                        hasHide = false;
                    }
                    return true;
                }
                // It is hauling a body: running from here would drop it.
                if (__instance.currentBehaviourStateIndex == 1 && HeldBody != null && HeldBody.GetValue(__instance) != null)
                {
                    if (Plugin.DebugLogging.Value && Plugin.VerboseLogs.Value && Time.time >= nextDbg) { nextDbg = Time.time + 1f; Plugin.Dbg("Spider not avoiding: it is carrying a body."); }
                    return true;
                }
                // Another spider's episode is not carried over.
                if (__instance != episodeOf)
                {
                    episodeOf = __instance;
                    Plugin.Verbose("The spider backs off from an armed, bitten player.");
                    // A far-off sentinel, so the first destination always counts as changed and
                    // gets sent to the agent.
                    lastDest = new Vector3(9999f, 9999f, 9999f);
                    hasHide = false;
                    hasBad = false;
                    nextPlan = 0f;
                    episodeStart = Time.time;
                    stuckSince = 0f;
                }
                __instance.movingTowardsTargetPlayer = false;

                float dist = Vector3.Distance(__instance.transform.position, armed.transform.position);
                // Example: VenomAvoidMeters 10 gives min 10 and max max(16, 30) = 30.
                // VenomAvoidMeters 4 gives min 8 and max max(14, 12) = 14.
                float minDist = Mathf.Max(8f, Plugin.VenomAvoidMeters.Value);
                float maxDist = Mathf.Max(minDist + 6f, Plugin.VenomAvoidMeters.Value * 3f);
                Vector3 here = __instance.transform.position;
                // Seen means visible at any of the three heights that HiddenFrom tests.
                bool seen = !HiddenFrom(armed, here);

                // Not moving and not at the hiding spot for a while: mark the spot bad and choose another.
                if (hasHide && Time.time - episodeStart > 1.2f && __instance.agent.velocity.magnitude < 0.3f && Vector3.Distance(here, hidePos) > 1.5f)
                {
                    // Stuck needs two checks. The first slow tick only starts the timer, and the
                    // spot is dropped when the spider is still slow 1.5 s later. The 1.2 s after
                    // the episode starts give the agent time to speed up.
                    if (stuckSince <= 0f) stuckSince = Time.time;
                    else if (Time.time - stuckSince > 1.5f)
                    {
                        Plugin.Dbg("Spider is stuck on the way to its hiding spot: choosing another.");
                        badSpot = hidePos;
                        hasBad = true;
                        hasHide = false;
                        nextPlan = 0f;
                        stuckSince = 0f;
                        // Same sentinel: the next chosen spot is always sent to the agent.
                        lastDest = new Vector3(9999f, 9999f, 9999f);
                    }
                }
                else stuckSince = 0f;

                // Waiting needs both conditions. A hidden spider closer than minDist, or a far
                // spider still in view, keeps moving.
                if (!seen && dist >= minDist)
                {
                    // Out of sight and far enough: stand still and wait.
                    hasHide = false;
                    __instance.agent.speed = 0f;
                    __instance.spiderSpeed = 0f;
                    // Setting the destination to its own position, together with zero speed, holds
                    // the spider in place.
                    __instance.SetDestinationToPosition(here);
                    AvoidDest = here;
                    AvoidSpeed = 0f;
                }
                else
                {
                    // Reaching the spot also triggers a new plan, because a spot the spider stands
                    // on is checked through the seen test above.
                    bool atHide = hasHide && Vector3.Distance(here, hidePos) < 1.5f;
                    bool hideStillGood = hasHide && HiddenFrom(armed, hidePos) && Vector3.Distance(hidePos, armed.transform.position) >= minDist;
                    // Planning is limited to once a second, since each plan runs many raycasts and
                    // path checks.
                    if ((!hasHide || !hideStillGood || atHide) && Time.time >= nextPlan)
                    {
                        nextPlan = Time.time + 1f;
                        hasHide = PickHidingSpot(__instance, armed, here, minDist, maxDist, out hidePos);
                        if (!hasHide)
                        {
                            // No hidden spot: head for the node farthest from the player.
                            Transform far = __instance.ChooseFarthestNodeFromPosition(armed.transform.position, false, 0, false, 50, 35);
                            if (far != null)
                            {
                                __instance.SetDestinationToPosition(far.position);
                                fallbackDest = far.position;
                            }
                            else fallbackDest = here;
                        }
                    }
                    AvoidDest = hasHide ? hidePos : fallbackDest;
                    AvoidSpeed = 5.5f;
                    __instance.destination = AvoidDest;
                    __instance.agent.speed = 5.5f;
                    __instance.spiderSpeed = 5.5f;
                }

                AvoidSpider = __instance;
                // This window is renewed on every AI step that avoids. Once the steps stop
                // avoiding, the Update postfix lets go within 0.6 s.
                AvoidUntil = Time.time + 0.6f;

                if (!__instance.inSpecialAnimation && __instance.agent.enabled && __instance.agent.isOnNavMesh)
                {
                    // SetDestination is called again only when the target changed or the agent has
                    // lost its path, not on every step.
                    if (__instance.destination != lastDest || (!__instance.agent.hasPath && !__instance.agent.pathPending))
                    {
                        if (__instance.agent.SetDestination(__instance.destination)) lastDest = __instance.destination;
                    }
                }
                // The game's interval body is skipped, so position sync is called here.
                __instance.SyncPositionToClients();

                // Invoked by reflection because it is private. A null lookup skips it quietly.
                if (__instance.navigateMeshTowardsPosition && CalcMeshPath != null) CalcMeshPath.Invoke(__instance, null);

                if (Plugin.DebugLogging.Value && Time.time >= nextDbg)
                {
                    nextDbg = Time.time + 1f;
                    Plugin.Verbose("Spider avoids weapon: dist=" + dist.ToString("0.0")
                        + " seen=" + seen
                        + " dest=" + __instance.destination.ToString("F1") + " spiderAt=" + __instance.transform.position.ToString("F1") + " speed=" + __instance.agent.speed.ToString("0.0") + " hasPath=" + __instance.agent.hasPath
                        + " vel=" + __instance.agent.velocity.magnitude.ToString("0.0") + " pending=" + __instance.agent.pathPending + " status=" + __instance.agent.pathStatus
                        + " mesh=" + __instance.meshContainer.position.ToString("F1") + " meshTarget=" + __instance.meshContainerTarget.ToString("F1") + " stopped=" + __instance.agent.isStopped + " state=" + __instance.currentBehaviourStateIndex);
                }

                // Skip the game's own body: we moved the agent and the method
                // would overwrite destination/path with its chase logic.
                return false;
            }
            catch (Exception e)
            {
                // On any error the game's own AI step runs instead.
                Plugin.Log.LogError("SpiderAvoidWeaponPatch failed: " + e);
                return true;
            }
        }
    }

    // ===================================================================
    //  After the game's own Update, hold the avoidance destination and
    //  speed on the spider that is avoiding, so its chase code does not
    //  pull it back toward the player between AI steps.
    // ===================================================================
    [HarmonyPatch(typeof(SandSpiderAI), "Update")]
    static class SpiderAvoidWeaponFramePatch
    {
        static void Postfix(SandSpiderAI __instance)
        {
            try
            {
                // Only the spider that most recently avoided is held, and only until its window
                // runs out.
                if (SpiderAvoidWeaponPatch.AvoidSpider != __instance || Time.time > SpiderAvoidWeaponPatch.AvoidUntil) return;
                if (__instance.isEnemyDead || !__instance.IsOwner) return;

                __instance.movingTowardsTargetPlayer = false;
                // The agent is restarted only when it should move. While waiting it is left as it
                // is.
                if (SpiderAvoidWeaponPatch.AvoidSpeed > 0f && __instance.agent.enabled && __instance.agent.isOnNavMesh) __instance.agent.isStopped = false;
                __instance.destination = SpiderAvoidWeaponPatch.AvoidDest;
                __instance.agent.speed = SpiderAvoidWeaponPatch.AvoidSpeed;
                __instance.spiderSpeed = SpiderAvoidWeaponPatch.AvoidSpeed;
            }
            catch (Exception) { }
        }
    }

    // ===================================================================
    //  The synced hit reaches every client: arm the venom on the bitten
    //  player and restart the spider's bite cooldown.
    // ===================================================================
    [HarmonyPatch(typeof(SandSpiderAI), "HitPlayerClientRpc")]
    static class SpiderHitSyncPatch
    {
        static void Postfix(SandSpiderAI __instance, int playerId)
        {
            try
            {
                PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
                // Ids outside the player array are ignored.
                if (playerId < 0 || playerId >= players.Length) return;
                if (Spiderling.Is(__instance)) return; // a spiderling's bite only cocoons
                // This is recorded on every client, so OnCooldown answers the same wherever the
                // next touch is handled.
                SpiderBiteMemory.Record(__instance);
                Cocoon.BeginVenom(players[playerId], __instance);
            }
            catch (Exception e) { Plugin.Log.LogError("SpiderHitSyncPatch failed: " + e); }
        }
    }

    // The spider was hit: tell the cocoon and trapdoor logic, and swallow the
    // game's own null-reference error when the hit did not come from a player.
    [HarmonyPatch(typeof(SandSpiderAI), "HitEnemy")]
    static class SpiderHitDropPatch
    {
        static Exception Finalizer(SandSpiderAI __instance, PlayerControllerB playerWhoHit, Exception __exception)
        {
            try
            {
                Cocoon.SpiderWasHit(__instance, playerWhoHit);
                Trapdoor.OnHit(__instance, false);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Spider hit handling failed: " + e.Message); }
            // Harmony keeps the exception this finalizer returns and drops it when it returns
            // null. Only a null-reference error with no hitting player is dropped; every other
            // error is passed on unchanged. The cocoon and trapdoor calls above run whether or not
            // the game's method threw.
            if (__exception is NullReferenceException && playerWhoHit == null)
            {
                Plugin.Dbg("Spider hit by something that is not a player (the game's own chase code cannot follow it; ignored).");
                return null;
            }
            return __exception;
        }
    }

    // A stun counts as a hit for the trapdoor logic when the option allows it.
    [HarmonyPatch(typeof(EnemyAI), "SetEnemyStunned")]
    static class TrapdoorStunPatch
    {
        static void Postfix(EnemyAI __instance, bool setToStunned)
        {
            try
            {
                // Only the start of a stun counts, not its end.
                if (__instance is not SandSpiderAI spider || !setToStunned || !Plugin.TrapdoorStunLetsGo.Value) return;
                Trapdoor.OnHit(spider, true);
            }
            catch (Exception) { }
        }
    }
}
