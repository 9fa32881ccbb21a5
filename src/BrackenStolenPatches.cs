/*
 * Harmony postfixes on the Bracken (FlowermanAI) and the loot bug (HoarderBugAI) add the
 * cocoon-stealing behaviour; the Bracken side only hands off to BrackenThief. For a loot bug, Tick
 * runs every frame. It picks the nearest wrapped victim from Cocoon.ActiveStates, rolls once per
 * cocoon, claims the victim and follows it, and asks CocoonNet for the steal once the bug is in
 * reach. Steer runs on each AI interval and drives one of three moves: carrying to the nest,
 * backing away from a nearby pursuer, or walking to the floor under the claimed victim. Apply
 * hangs the body on a new carry point under the bug, and Release takes it down again. Per-enemy
 * state lives in ConditionalWeakTables, so an entry goes away with its enemy.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace SpiderCocoon
{
    // Runs the Bracken's cocoon stealing check every frame, then corrects its carrying pose.
    [HarmonyPatch(typeof(FlowermanAI), "Update")]
    internal static class BrackenStealUpdatePatch
    {
        /// <summary>
        /// The two calls sit in separate try blocks, so a throw from Tick still lets PoseFix run;
        /// PoseFix failures are swallowed without a log.
        /// </summary>
        private static void Postfix(FlowermanAI __instance)
        {
            try { BrackenThief.Tick(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Bracken steal check failed: " + e.Message); }
            try { BrackenThief.PoseFix(__instance); }
            catch (Exception) { }
        }
    }

    // A Bracken that loses its target after an angry chase goes back to stalking instead of fleeing.
    [HarmonyPatch(typeof(FlowermanAI), "Update")]
    internal static class BrackenStayPatch
    {
        /// <summary>
        /// Holds the behaviour state index each Bracken had on the previous frame, so a state
        /// change can be seen as it happens.
        /// </summary>
        private static readonly ConditionalWeakTable<FlowermanAI, Track> Tracks = new ConditionalWeakTable<FlowermanAI, Track>();

        private sealed class Track
        {
            /// <summary>
            /// Starts at -1, so the first frame a Bracken is seen can never look like the change
            /// from state 2 to state 1.
            /// </summary>
            public int Last = -1;
        }

        private static void Postfix(FlowermanAI __instance)
        {
            try
            {
                FlowermanAI bracken = __instance;
                if (bracken == null) return;
                Track track = Tracks.GetOrCreateValue(bracken);
                int state = bracken.currentBehaviourStateIndex;
                // Fires only on the owner, and only on the single frame where the index drops from
                // 2 to 1. It does not fire while the Bracken carries a body or is in its kill
                // animation.
                if (Plugin.BrackenStaysAfterChase.Value && bracken.IsOwner && !bracken.isEnemyDead
                    && track.Last == 2 && state == 1 && !bracken.carryingPlayerBody && !bracken.inKillAnimation)
                {
                    bracken.SwitchToBehaviourState(0);
                    bracken.evadeStealthTimer = 0f;
                    // Re-reads the index so Last records the state the switch actually produced.
                    state = bracken.currentBehaviourStateIndex;
                    Plugin.Log.LogInfo("Bracken lost its target but stays around, stalking again.");
                }
                track.Last = state;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Bracken stay check failed: " + e.Message); }
        }
    }

    // Steers the Bracken towards or away with a cocoon on each AI interval.
    [HarmonyPatch(typeof(FlowermanAI), "DoAIInterval")]
    internal static class BrackenStealAiPatch
    {
        private static void Postfix(FlowermanAI __instance)
        {
            try { BrackenThief.Steer(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Bracken steering failed: " + e.Message); }
        }
    }

    // A loot bug may notice a wrapped victim, follow it, take the cocoon and carry it to its nest.
    internal static class LootBugThief
    {
        /// <summary>
        /// Shared by every loot bug, so the carry debug line is written at most once every 2
        /// seconds in total, not once per bug.
        /// </summary>
        private static float nextLog;

        private static readonly ConditionalWeakTable<HoarderBugAI, Lure> Lures = new ConditionalWeakTable<HoarderBugAI, Lure>();

        /// <summary>
        /// Per-bug bookkeeping. VictimId is the ActiveStates key of the claimed victim, or -1.
        /// Until is the give-up deadline and NextCheck throttles the scan. The Yield fields track
        /// backing off, and Rolled holds the cocoons this bug has already rolled for.
        /// </summary>
        private sealed class Lure
        {
            public float Until;
            public float NextCheck;
            public bool Logged;
            public bool Yielding;
            public float NextYield;
            public Vector3 YieldGoal;
            public int VictimId = -1;
            public HashSet<CocoonState> Rolled = new HashSet<CocoonState>();
        }

        /// <summary>
        /// Does a linear scan and returns the first cocoon state whose BugThief is this bug.
        /// </summary>
        private static bool Carrying(HoarderBugAI h, out CocoonState state)
        {
            state = null;
            foreach (KeyValuePair<int, CocoonState> entry in Cocoon.ActiveStates)
            {
                if (entry.Value.BugThief == h)
                {
                    state = entry.Value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs only on the owner. A bug that cannot steal drops its claim. A bug with a claim
        /// follows it and requests the steal when close enough. Otherwise the bug scans for a new
        /// victim twice a second.
        /// </summary>
        internal static void Tick(HoarderBugAI h)
        {
            if (!Plugin.LootBugSteals.Value || h == null || !h.IsOwner) return;
            Dictionary<int, CocoonState> states = Cocoon.ActiveStates;
            if (states.Count == 0)
            {
                // With no cocoons at all, any claim is forgotten without creating a Lure for the
                // bug.
                if (Lures.TryGetValue(h, out Lure idle)) idle.VictimId = -1;
                return;
            }
            Lure lure = Lures.GetOrCreateValue(h);
            if (!lure.Logged)
            {
                lure.Logged = true;
                Plugin.Dbg("Loot bug steal logic is watching this loot bug (state " + h.currentBehaviourStateIndex + ").");
            }
            // A bug that is dead, in state 2, holding an item or already carrying a cocoon
            // releases whatever claim it had.
            if (h.isEnemyDead || h.currentBehaviourStateIndex == 2 || h.heldItem != null || Carrying(h, out CocoonState _))
            {
                if (lure.VictimId >= 0 && states.TryGetValue(lure.VictimId, out CocoonState claimed))
                    BrackenThief.DropClaim(claimed, h);
                lure.VictimId = -1;
                return;
            }
            if (lure.VictimId >= 0)
            {
                // Gives up when the victim is gone or no longer interesting, or when it was stolen
                // already. It also gives up when the deadline passed, when a player is near
                // bodyParts[6], or when another thief now holds the claim.
                if (!states.TryGetValue(lure.VictimId, out CocoonState victim) || !BrackenThief.Interesting(victim, out DeadBodyInfo body)
                    || victim.WasStolen || Time.time > lure.Until
                    || BrackenThief.PlayerNear(body.bodyParts[6].transform.position, null) || victim.Claim != h)
                {
                    Plugin.Log.LogInfo("Loot bug gives up on the victim.");
                    BrackenThief.DropClaim(victim, h);
                    lure.VictimId = -1;
                    return;
                }
                // Reach is measured on the ground plane only; height is checked separately, within
                // 2.5 m of the floor under the body.
                Vector3 offset = h.transform.position - body.bodyParts[6].transform.position;
                offset.y = 0f;
                // For example, with a 3 m reach, a bug 2 m away sideways and 1 m above the floor
                // qualifies, once the steal delay has run since HungAt.
                if (BrackenThief.Available(victim, out DeadBodyInfo _)
                    && Time.time - victim.HungAt >= Plugin.BrackenStealDelaySeconds.Value
                    && offset.magnitude <= Plugin.BrackenReachMeters.Value
                    && Mathf.Abs(h.transform.position.y - BrackenThief.FloorUnder(body).y) < 2.5f)
                {
                    int victimId = lure.VictimId;
                    // The claim is cleared before the request, so the next frames do not send it
                    // again.
                    lure.VictimId = -1;
                    Plugin.Log.LogInfo("Loot bug takes player " + victimId + "'s cocoon.");
                    CocoonNet.RequestSteal(victimId, h.NetworkObjectId);
                }
                return;
            }
            if (Time.time < lure.NextCheck) return;
            lure.NextCheck = Time.time + 0.5f;
            int bestId = -1;
            // The search starts at the notice range, so only cocoons strictly inside it count.
            // With a 15 m range, a cocoon at 12 m beats one at 14 m, and one at exactly 15 m is
            // never picked.
            float bestDistance = Plugin.BrackenNoticeMeters.Value;
            foreach (KeyValuePair<int, CocoonState> entry in states)
            {
                if (BrackenThief.Interesting(entry.Value, out DeadBodyInfo seen) && !entry.Value.WasStolen
                    && !lure.Rolled.Contains(entry.Value) && BrackenThief.Claimable(entry.Value, h, 1))
                {
                    float distance = Vector3.Distance(h.transform.position, seen.bodyParts[6].transform.position);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestId = entry.Key;
                    }
                }
            }
            if (bestId < 0) return;
            // The cocoon is recorded before the roll, so a failed roll is never repeated by this
            // bug for the same cocoon state.
            lure.Rolled.Add(states[bestId]);
            float roll = UnityEngine.Random.Range(0f, 100f);
            // A roll at or above the chance setting means the bug passes: with a chance of 30, a
            // roll of 42 passes and a roll of 12 goes ahead.
            if (roll >= Plugin.BrackenStealChancePercent.Value)
            {
                Plugin.Dbg("Loot bug noticed a wrapped victim (" + bestDistance.ToString("F1") + " m) but passed: rolled " + roll.ToString("F0") + ".");
                return;
            }
            // Conditions are checked again right before the claim, since the roll came after the
            // scan.
            if (!BrackenThief.Interesting(states[bestId], out DeadBodyInfo target)) return;
            if (BrackenThief.PlayerNear(target.bodyParts[6].transform.position, null)) return;
            if (!BrackenThief.Claimable(states[bestId], h, 1)) return;
            BrackenThief.SetClaim(states[bestId], h, 1);
            lure.VictimId = bestId;
            // The follow window is never shorter than 5 s: a setting of 3 gives 5 s, a setting of
            // 20 gives 20 s.
            lure.Until = Time.time + Mathf.Max(5f, Plugin.BrackenGiveUpSeconds.Value);
            Plugin.Log.LogInfo("Loot bug has noticed a wrapped victim (" + bestDistance.ToString("F1") + " m away) and is following them.");
        }

        /// <summary>
        /// Runs on the owner each AI interval. Carrying a cocoon takes priority, then backing off
        /// from a pursuer, then walking to a claimed victim.
        /// </summary>
        internal static void Steer(HoarderBugAI h)
        {
            if (h == null || !h.IsOwner || h.isEnemyDead) return;
            if (Carrying(h, out CocoonState carried))
            {
                DeadBodyInfo carriedBody = carried.Player != null ? carried.Player.deadBody : null;
                // The bug lets go if it entered state 2, the body is gone, or the body is no
                // longer hung on this bug's carry point.
                if (h.currentBehaviourStateIndex == 2 || carriedBody == null || carriedBody.attachedTo != carried.BugCarryPoint)
                {
                    Plugin.Log.LogInfo("Loot bug lets go of the cocoon.");
                    Release(carried, carriedBody);
                    return;
                }
                // A zero nest position is treated as no nest, and the farthest node the game
                // offers is used instead.
                if (h.nestPosition == Vector3.zero)
                {
                    Transform node = h.ChooseFarthestNodeFromPosition(h.transform.position, false, 0, false, 50, -1);
                    if (node != null) h.nestPosition = node.position;
                }
                Vector3 toNest = h.transform.position - h.nestPosition;
                toNest.y = 0f;
                // The cocoon drops within 2 m of the nest on the ground plane, or after 45 s of
                // carrying, whichever comes first.
                if (toNest.magnitude < 2f || Time.time - carried.BugCarryStart > 45f)
                {
                    Plugin.Log.LogInfo("Loot bug drops the cocoon at its nest.");
                    Release(carried, carriedBody);
                    return;
                }
                h.movingTowardsTargetPlayer = false;
                if (h.agent != null && h.agent.enabled && h.agent.isOnNavMesh)
                {
                    h.agent.isStopped = false;
                    // Speed is raised to at least 5 while carrying; a faster agent keeps its
                    // speed.
                    if (h.agent.speed < 5f) h.agent.speed = 5f;
                    h.agent.SetDestination(h.nestPosition);
                    h.destination = h.nestPosition;
                }
                if (Time.time >= nextLog)
                {
                    nextLog = Time.time + 2f;
                    Plugin.Dbg("Loot bug carry: dist to nest " + toNest.magnitude.ToString("0.0") + " speed=" + h.agent.speed.ToString("0.0") + " state=" + h.currentBehaviourStateIndex);
                }
                return;
            }
            // Backing off applies only to a bug that is not in state 2 and holds nothing.
            if (Plugin.LootBugYield.Value && h.currentBehaviourStateIndex != 2 && h.heldItem == null)
            {
                Lure lure = Lures.GetOrCreateValue(h);
                if (BrackenThief.PursuerNear(h.transform.position, Plugin.LootBugYieldMeters.Value, out Vector3 pursuer))
                {
                    // A fresh escape goal is chosen at once on first detection, then at most every
                    // 1.5 s while the pursuer stays near.
                    if (!lure.Yielding || Time.time >= lure.NextYield)
                    {
                        lure.NextYield = Time.time + 1.5f;
                        Vector3 away = h.transform.position - pursuer;
                        away.y = 0f;
                        // If the pursuer is almost on top of the bug, a random flat direction
                        // stands in for the missing one.
                        if (away.sqrMagnitude < 0.01f)
                            away = new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f));
                        // For example, a yield range of 6 m aims the goal 11 m away, then snaps it
                        // to the NavMesh within 8 m if a point is found.
                        away = away.normalized * (Plugin.LootBugYieldMeters.Value + 5f);
                        Vector3 goal = h.transform.position + away;
                        if (NavMesh.SamplePosition(goal, out NavMeshHit hit, 8f, -1)) goal = hit.position;
                        lure.YieldGoal = goal;
                        if (!lure.Yielding)
                        {
                            lure.Yielding = true;
                            Plugin.Dbg("Loot bug backs off: a Bracken is going for a cocoon nearby.");
                        }
                    }
                    // Backing off also gives up any claimed victim.
                    if (lure.VictimId >= 0 && Cocoon.ActiveStates.TryGetValue(lure.VictimId, out CocoonState dropped))
                        BrackenThief.DropClaim(dropped, h);
                    lure.VictimId = -1;
                    h.movingTowardsTargetPlayer = false;
                    if (h.agent != null && h.agent.enabled && h.agent.isOnNavMesh)
                    {
                        h.agent.isStopped = false;
                        h.agent.SetDestination(lure.YieldGoal);
                        h.destination = lure.YieldGoal;
                    }
                    return;
                }
                // With no pursuer near, the flag resets, so the next detection logs again and
                // picks a goal immediately.
                lure.Yielding = false;
            }
            if (!Lures.TryGetValue(h, out Lure following) || following.VictimId < 0) return;
            if (!Cocoon.ActiveStates.TryGetValue(following.VictimId, out CocoonState victim)
                || !BrackenThief.Interesting(victim, out DeadBodyInfo victimBody)) return;
            Vector3 floor = BrackenThief.FloorUnder(victimBody);
            // The agent is pointed at the floor only when the game's own destination call accepts
            // the position.
            if (!h.SetDestinationToPosition(floor, true)) return;
            if (h.agent != null && h.agent.enabled && h.agent.isOnNavMesh)
                h.agent.SetDestination(floor);
        }

        /// <summary>
        /// Turns the body's parts physical and creates a carry point under the bug. The carry
        /// height is divided by the bug's vertical world scale so the world height matches the
        /// setting: a height of 1.5 with scale 0.5 gives a local 3. The cocoon is marked stolen and
        /// its old rope removed. On the owner, the bug gets a nest and switches to state 1.
        /// </summary>
        internal static void Apply(int victimId, CocoonState s, DeadBodyInfo body, HoarderBugAI h)
        {
            if (h == null || h.isEnemyDead || h.grabTarget == null || h.heldItem != null || !Plugin.LootBugSteals.Value) return;
            Transform oldAnchor = body.attachedTo;
            for (int i = 0; i < body.bodyParts.Length; i++)
            {
                if (body.bodyParts[i] == null) continue;
                body.bodyParts[i].isKinematic = false;
                body.bodyParts[i].freezeRotation = false;
            }
            body.wasMatchingPosition = false;
            GameObject carryPoint = new GameObject("CocoonCarryPoint");
            carryPoint.transform.SetParent(h.transform, false);
            // The floor of 0.01 keeps the division finite for a zero or tiny scale.
            float scale = Mathf.Max(0.01f, Mathf.Abs(h.transform.lossyScale.y));
            carryPoint.transform.localPosition = new Vector3(0f, Plugin.LootBugCarryHeight.Value / scale, 0f);
            Plugin.Dbg("Loot bug carry point: scale " + scale.ToString("0.00") + ", " + Plugin.LootBugCarryHeight.Value.ToString("0.0") + " m above the bug.");
            s.BugCarryPoint = carryPoint.transform;
            body.attachedTo = carryPoint.transform;
            body.attachedLimb = body.bodyParts[0];
            body.matchPositionExactly = true;
            s.BugThief = h;
            s.WasStolen = true;
            s.BugCarryStart = Time.time;
            // Extra seconds add up, so each steal of the same cocoon extends it again.
            s.ExtraSeconds += Plugin.BrackenStealExtraSeconds.Value;
            if (oldAnchor != null) Cocoon.DestroyRope(oldAnchor);
            if (h.IsOwner)
            {
                if (h.nestPosition == Vector3.zero)
                {
                    Transform node = h.ChooseFarthestNodeFromPosition(h.transform.position, false, 0, false, 50, -1);
                    if (node != null) h.nestPosition = node.position;
                }
                h.SwitchToBehaviourState(1);
            }
            Plugin.Log.LogInfo("A loot bug carries player " + victimId + "'s cocoon away.");
        }

        /// <summary>
        /// The thief fields are cleared first, so Carrying and the arms patch stop treating the bug
        /// as a carrier even if detaching fails. With no thief or body known, every DeadBodyInfo
        /// hung on the carry point is released before the point is destroyed.
        /// </summary>
        internal static void Release(CocoonState s, DeadBodyInfo body)
        {
            HoarderBugAI thief = s != null ? s.BugThief : null;
            Transform carryPoint = s != null ? s.BugCarryPoint : null;
            if (s != null)
            {
                s.BugThief = null;
                s.BugCarryPoint = null;
            }
            if (thief == null || body == null)
            {
                if (carryPoint != null)
                {
                    try
                    {
                        foreach (DeadBodyInfo other in UnityEngine.Object.FindObjectsOfType<DeadBodyInfo>())
                        {
                            if (other != null && other.attachedTo == carryPoint)
                            {
                                other.matchPositionExactly = false;
                                other.attachedTo = null;
                            }
                        }
                    }
                    catch (Exception) { }
                    UnityEngine.Object.Destroy(carryPoint.gameObject);
                }
                return;
            }
            try
            {
                // The body is detached only if it still hangs on this carry point; a body already
                // moved to another anchor keeps it.
                if (body.attachedTo == carryPoint)
                {
                    body.matchPositionExactly = false;
                    body.attachedTo = null;
                }
                if (carryPoint != null) UnityEngine.Object.Destroy(carryPoint.gameObject);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not make the loot bug let go: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(HoarderBugAI), "Update")]
    internal static class LootBugUpdatePatch
    {
        /// <summary>
        /// Runs the loot bug steal check every frame and logs any failure instead of letting it
        /// escape into the game's Update.
        /// </summary>
        private static void Postfix(HoarderBugAI __instance)
        {
            try { LootBugThief.Tick(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Loot bug steal check failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(HoarderBugAI), "DoAIInterval")]
    internal static class LootBugAiPatch
    {
        /// <summary>
        /// Runs the loot bug steering on each AI interval; failures are logged.
        /// </summary>
        private static void Postfix(HoarderBugAI __instance)
        {
            try { LootBugThief.Steer(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Loot bug steering failed: " + e.Message); }
        }
    }

    // A loot bug carrying a cocoon holds its arms up and rears back; it eases back down once it lets go.
    [HarmonyPatch(typeof(HoarderBugAI), "LateUpdate")]
    internal static class LootBugArmsPatch
    {
        /// <summary>
        /// Bugs currently rotated away from rest, kept so they can be eased back after letting go.
        /// </summary>
        private static readonly HashSet<HoarderBugAI> Tilted = new HashSet<HoarderBugAI>();

        private static void Postfix(HoarderBugAI __instance)
        {
            try
            {
                HoarderBugAI bug = __instance;
                if (bug == null || bug.creatureAnimator == null || bug.animationContainer == null) return;
                bool carrying = false;
                foreach (KeyValuePair<int, CocoonState> entry in Cocoon.ActiveStates)
                {
                    if (entry.Value.BugThief == bug)
                    {
                        carrying = true;
                        break;
                    }
                }
                if (carrying)
                {
                    // Animator layer 1 is set to full weight while the bug carries.
                    bug.creatureAnimator.SetLayerWeight(1, 1f);
                    Tilted.Add(bug);
                    Quaternion rearUp = Quaternion.Euler(-Plugin.LootBugRearUpDegrees.Value, 0f, 0f);
                    // Slerp by 6 × deltaTime eases the tilt in: at 60 fps each frame covers about
                    // 10% of the remaining angle.
                    bug.animationContainer.localRotation = Quaternion.Slerp(bug.animationContainer.localRotation, rearUp, 6f * Time.deltaTime);
                }
                else if (Tilted.Contains(bug))
                {
                    bug.animationContainer.localRotation = Quaternion.Slerp(bug.animationContainer.localRotation, Quaternion.identity, 6f * Time.deltaTime);
                    // Once within 1 degree, the rotation snaps to rest and the bug leaves the set,
                    // which ends the easing.
                    if (Quaternion.Angle(bug.animationContainer.localRotation, Quaternion.identity) < 1f)
                    {
                        bug.animationContainer.localRotation = Quaternion.identity;
                        Tilted.Remove(bug);
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
