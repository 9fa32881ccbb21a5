/*
 * Lets Brackens (FlowermanAI) notice, follow, ambush and carry off hung cocoons. On the owner,
 * Tick runs a per-Bracken state machine kept in a Lure: a throttled scan, a single chance roll per
 * cocoon, then either a hidden wait near the body or a direct follow. Either path ends in a steal
 * request once the Bracken is in reach. ApplySteal runs when that request is applied; it moves the
 * dead body onto the Bracken and marks the cocoon's Thief. Steer and DriveCarry then set navmesh
 * destinations toward the hiding spot, the cocoon or the lair. Ranked claims on CocoonState keep
 * two takers from going after one cocoon, and ReleaseCarry undoes a carry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace SpiderCocoon;

// Bracken (Flowerman) taking a hung cocoon.
//
// Steer-time only: sets its own agent destination while following a cocoon, hiding near
// it or carrying it to its lair.
internal static class BrackenThief {
    /// <summary>
    /// One Lure per Bracken, held weakly so an entry lasts only as long as its FlowermanAI.
    /// TickInner creates it on demand; Steer only reads it and does nothing for a Bracken that has
    /// none.
    /// </summary>
    private static readonly ConditionalWeakTable<FlowermanAI, Lure> Lures
        = new ConditionalWeakTable<FlowermanAI, Lure>();

    /// <summary>
    /// Mutable per-Bracken state shared by TickInner and Steer. An id of -1 means that phase is
    /// inactive, and at most one of AmbushId or VictimId is set at a time.
    /// </summary>
    private sealed class Lure {
        /// <summary>
        /// Key into Cocoon.ActiveStates of the cocoon being followed directly, or -1.
        /// </summary>
        public int VictimId = -1;
        /// <summary>
        /// Time.time deadline for the direct follow, at least 5 s after it starts; the follow phase
        /// gives up once it passes.
        /// </summary>
        public float Until;
        /// <summary>
        /// Time.time before which the cocoon scan is skipped; each scan pushes it 0.5 s ahead.
        /// </summary>
        public float NextCheck;
        /// <summary>
        /// Makes sure the "watching this Bracken" debug line is written once per Lure.
        /// </summary>
        public bool LoggedRunning;
        /// <summary>
        /// Shared throttle for two traces: the busy trace sets it 5 s ahead and the out-of-range
        /// trace sets it 20 s ahead.
        /// </summary>
        public float NextDistanceLog;

        // Ambush: the bracken drops out of sight near the body and waits for
        // the spider to finish, then steals it in the open with no players watching.
        public int AmbushId = -1;
        /// <summary>
        /// Point the Bracken walks to and then stands at; set by TryStartAmbush, either to its
        /// current position or to a reachable AI node.
        /// </summary>
        public Vector3 HidePos;
        /// <summary>
        /// Set by Steer once within 1.5 m of HidePos. It stays set until EndAmbush clears it, so
        /// being pushed away afterwards does not restart the walk.
        /// </summary>
        public bool Waiting;
        /// <summary>
        /// Time.time at which the ambush is abandoned; at least 10 s after it starts.
        /// </summary>
        public float AmbushUntil;
        /// <summary>
        /// Last spider position sampled by SpiderIsGone. A sample more than 0.2 m away (squared
        /// 0.04) replaces it and resets SpiderStill.
        /// </summary>
        public Vector3 SpiderPos;
        /// <summary>
        /// Time.time when the spider was last seen moving; SpiderIsGone treats 3 s without movement
        /// as gone.
        /// </summary>
        public float SpiderStill;

        // Cocoons this bracken has already gone through its notice roll: the roll
        // must not restart every 0.5 s tick (which would also make the finding log
        // spam at that rate).
        public HashSet<CocoonState> Rolled = new HashSet<CocoonState>();

        // busy state last logged; rate-limits the busy trace
        public int LastSkipReason = -1;
    }
    // Brackens currently after a cocoon, by victim id.
    internal static readonly Dictionary<FlowermanAI, int> Pursuers = new Dictionary<FlowermanAI, int>();

    /// <summary>
    /// Hung cocoon with no Bracken or loot-bug thief, whose player is not flagged dead, and whose
    /// body is still tied to something. It also needs at least 7 body parts, because index 6 is
    /// read as the head position everywhere in this class. body is nulled first so every false
    /// return leaves it null.
    /// </summary>
    internal static bool Available(CocoonState s, out DeadBodyInfo body) {
        body = null;
        if (s == null || !s.Hung || s.Thief != null || s.BugThief != null || s.Player == null
            || s.Player.isPlayerDead) {
            return false;
        }
        body = s.Player.deadBody;
        return body != null && body.attachedTo != null && body.bodyParts != null
            && body.bodyParts.Length > 6;
    }

    // a cocoon a bracken has stolen and is no longer carrying
    internal static bool AvailableDropped(CocoonState s, out DeadBodyInfo body) {
        // Like Available, but for a cocoon that was stolen before and not flagged BrackenDropped,
        // with no current thief. It does not require the body to be attached to anything.
        body = null;
        if (s == null || !s.Hung || !s.WasStolen || s.BrackenDropped || s.Thief != null || s.BugThief != null
            || s.Player == null || s.Player.isPlayerDead) {
            return false;
        }
        body = s.Player.deadBody;
        return body != null && body.bodyParts != null
            && body.bodyParts.Length > 6;
    }

    internal static bool StealableByBracken(CocoonState s, out DeadBodyInfo body) {
        // If Available fails, AvailableDropped runs and overwrites body, so the out value always
        // comes from the check that decided the result.
        return Available(s, out body) || AvailableDropped(s, out body);
    }

    // worth following even when no steal is possible right now
    internal static bool Interesting(CocoonState s, out DeadBodyInfo body) {
        // Looser than StealableByBracken: it checks neither Hung nor attachment. A Bracken can
        // therefore keep following or waiting on a cocoon it cannot take yet, as long as no thief
        // holds it and the body has 7 or more parts.
        body = null;
        if (s == null || s.Thief != null || s.BugThief != null || s.Player == null || s.Player.isPlayerDead) {
            return false;
        }
        body = s.Player.deadBody;
        return body != null && body.bodyParts != null && body.bodyParts.Length > 6;
    }

    /// <summary>
    /// True when any controlled, living, uncocooned player other than except is strictly within
    /// BrackenScaredMeters of pos. For example, with 10 m configured, a player at 9.5 m returns
    /// true and one at 10 m does not. Returns false when there is no StartOfRound.
    /// </summary>
    internal static bool PlayerNear(Vector3 pos, PlayerControllerB except) {
        StartOfRound r = StartOfRound.Instance;
        if (r == null) {
            return false;
        }
        float scared = Plugin.BrackenScaredMeters.Value;
        foreach (PlayerControllerB item in r.allPlayerScripts) {
            if (item == null || item == except || !item.isPlayerControlled || item.isPlayerDead || Cocoon.IsCocooned(item)) {
                continue;
            }
            if (Vector3.Distance(item.transform.position, pos) < scared) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Casts straight down up to 25 m from body part 6 against room and collider layers, ignoring
    /// triggers. Returns the hit point, or the head position itself if nothing is hit. The caller
    /// must already have checked that the body has more than 6 parts.
    /// </summary>
    internal static Vector3 FloorUnder(DeadBodyInfo body) {
        Vector3 head = body.bodyParts[6].transform.position;
        RaycastHit hit;
        if (Physics.Raycast(head, Vector3.down, out hit, 25f, StartOfRound.Instance.collidersAndRoomMask,
                QueryTriggerInteraction.Ignore)) {
            return hit.point;
        }
        return head;
    }

    // nearest pursuing Bracken, or the cocoon it is after, within range of pos
    internal static bool PursuerNear(Vector3 pos, float range, out Vector3 threat) {
        // best starts at range, so only pursuers or pursued cocoon heads strictly closer than
        // range count. Each closer candidate replaces threat, leaving the single nearest point of
        // either kind. For example, with range 15, a pursuer at 12 m and its cocoon head at 8 m,
        // threat is the head.
        threat = Vector3.zero;
        bool any = false;
        float best = range;
        // Created only when a destroyed or dead pursuer is found.
        List<FlowermanAI> stale = null;
        foreach (KeyValuePair<FlowermanAI, int> e in Pursuers) {
            FlowermanAI fb = e.Key;
            // Unity's overloaded null check also catches destroyed FlowermanAI objects, which are
            // then dropped from Pursuers below.
            if (fb == null || fb.isEnemyDead) {
                (stale ?? (stale = new List<FlowermanAI>())).Add(fb);
                continue;
            }
            float d = Vector3.Distance(fb.transform.position, pos);
            if (d < best) {
                best = d;
                threat = fb.transform.position;
                any = true;
            }
            // A pursued cocoon's head counts as a threat only while Interesting holds for it, so a
            // taken or fallen cocoon stops contributing.
            if (Cocoon.ActiveStates.TryGetValue(e.Value, out CocoonState pursued) && Interesting(pursued, out DeadBodyInfo pursuedBody)) {
                Vector3 head = pursuedBody.bodyParts[6].transform.position;
                float headDist = Vector3.Distance(head, pos);
                if (headDist < best) { best = headDist; threat = head; any = true; }
            }
        }
        // Removal happens after the loop because changing Pursuers while enumerating it would
        // throw.
        if (stale != null) {
            foreach (FlowermanAI fb in stale) {
                Pursuers.Remove(fb);
            }
        }
        return any;
    }

    /// <summary>
    /// Runs the state machine, then republishes this Bracken's Pursuers entry: the ambush cocoon if
    /// set, else the followed one. The entry is removed for non-owners, dead Brackens or idle
    /// Lures. Exceptions in this bookkeeping are swallowed so they cannot escape the caller.
    /// </summary>
    internal static void Tick(FlowermanAI b) {
        TickInner(b);
        // note which cocoon this Bracken is after
        try {
            if (b != null && b.IsOwner && !b.isEnemyDead && Lures.TryGetValue(b, out Lure lure)
                && (lure.AmbushId >= 0 || lure.VictimId >= 0)) {
                Pursuers[b] = lure.AmbushId >= 0 ? lure.AmbushId : lure.VictimId;
            } else if (b != null) {
                Pursuers.Remove(b);
            }
        } catch (Exception) { }
    }

    /// <summary>
    /// Phases run in a fixed order and each one returns: ownership, config switch, no cocoons,
    /// busy, ambush, follow, then scan. At most one of ambush, follow or scan does work per call.
    /// </summary>
    private static void TickInner(FlowermanAI b) {
        if (b == null) {
            return;
        }
        // Only the owner steers. Ending an ambush here restarts the agent that Steer stopped but
        // keeps the claim.
        if (!b.IsOwner) {
            // ownership moved away mid-ambush: put the mover back
            if (Lures.TryGetValue(b, out Lure rl) && rl.AmbushId >= 0) {
                EndAmbush(b, rl, null, false);
            }
            return;
        }
        if (!Plugin.BrackenSteals.Value) {
            return;
        }

        Dictionary<int, CocoonState> active = Cocoon.ActiveStates;
        // With no cocoons at all, any ambush or follow is cleared without dropping a claim.
        if (active.Count == 0) {
            if (Lures.TryGetValue(b, out Lure idleLure)) {
                if (idleLure.AmbushId >= 0) {
                    EndAmbush(b, idleLure, null, false);
                }
                idleLure.VictimId = -1;
            }
            return;
        }
        Lure lure = Lures.GetOrCreateValue(b);
        if (!lure.LoggedRunning) {
            lure.LoggedRunning = true;
            Plugin.Dbg("Bracken steal logic is watching this Bracken (state "
                + b.currentBehaviourStateIndex + ").");
        }

        // Behaviour state 2 with a targetable target player counts as busy, just like being dead,
        // killing or carrying a body.
        bool chasing = b.currentBehaviourStateIndex == 2 && b.targetPlayer != null
            && b.PlayerIsTargetable(b.targetPlayer, false, false, true);
        if (b.isEnemyDead || b.inKillAnimation || b.carryingPlayerBody || chasing) {
            // The busy trace is written only when the state index differs from the last one logged
            // and the 5 s throttle has passed. Resetting LastSkipReason to -1 when not busy lets a
            // later busy spell log again.
            if (lure.LastSkipReason != b.currentBehaviourStateIndex
                && Time.time >= lure.NextDistanceLog) {
                lure.LastSkipReason = b.currentBehaviourStateIndex;
                lure.NextDistanceLog = Time.time + 5f;
                Plugin.Dbg("Bracken is busy (state " + b.currentBehaviourStateIndex + ", carrying="
                    + b.carryingPlayerBody + ", killing=" + b.inKillAnimation + "), not looking for a cocoon.");
            }
            // Abandon drops this Bracken's claims so another taker can claim the cocoon while this
            // one is busy.
            Abandon(b, lure, active);
            return;
        }
        lure.LastSkipReason = -1;

        // Ambush phase. It gives up when the cocoon is gone or no longer Interesting, the wait
        // deadline passes, or another enemy now holds the claim because it outranked this one.
        if (lure.AmbushId >= 0) {
            if (!active.TryGetValue(lure.AmbushId, out CocoonState ambushed) || !Interesting(ambushed, out DeadBodyInfo ambushBody)
                || Time.time > lure.AmbushUntil || ambushed.Claim != b) {
                Plugin.Log.LogInfo("Bracken gives up its ambush.");
                Abandon(b, lure, active);
                return;
            }
            DeadBodyInfo stealBody;
            bool open = StealableByBracken(ambushed, out stealBody);
            // Leaving the hiding place needs all of these: a steal is possible,
            // BrackenStealDelaySeconds have passed since hanging, and no player is near the head.
            // On top of that, either the spider is gone or the patience time has run out. For
            // example, with delay 10 and patience 60, a still spider at 30 s triggers gone, and
            // otherwise it leaves at 60 s.
            bool nobody = open && Time.time - ambushed.HungAt >= Plugin.BrackenStealDelaySeconds.Value
                && !PlayerNear(ambushBody.bodyParts[6].transform.position, null);
            bool gone = nobody && SpiderIsGone(ambushed, lure);
            bool patient = nobody && Time.time - ambushed.HungAt >= Plugin.BrackenAmbushPatienceSeconds.Value;
            if (gone || patient) {
                int cocoon = lure.AmbushId;
                // The claim is kept (dropClaim false) so the follow phase inherits it. VictimId is
                // set after EndAmbush because EndAmbush clears AmbushId, and the cocoon id was
                // saved first for that reason.
                EndAmbush(b, lure, ambushed, false);
                lure.VictimId = cocoon;
                lure.Until = Time.time + Mathf.Max(5f, Plugin.BrackenGiveUpSeconds.Value);
                Plugin.Log.LogInfo((gone
                    ? "Bracken leaves its hiding place: the cocoon is hung and the spider is out of sight."
                    : "Bracken leaves its hiding place: it has waited " + (Time.time - ambushed.HungAt).ToString("F0")
                      + " s since the cocoon was hung and the spider is still about."));
            }
            // Following starts on the next call, once the ambush branch no longer applies.
            return;
        }

        // Follow phase. It gives up when the cocoon is gone or not Interesting, the deadline
        // passes, or a player is near. Short-circuiting keeps vb from being read unless
        // Interesting succeeded.
        if (lure.VictimId >= 0) {
            CocoonState vs;
            DeadBodyInfo vb;
            if (!active.TryGetValue(lure.VictimId, out vs) || !Interesting(vs, out vb)
                || Time.time > lure.Until || PlayerNear(vb.bodyParts[6].transform.position, null)) {
                Plugin.Log.LogInfo("Bracken gives up on the victim.");
                // vs is null when the id is missing from active, and DropClaim ignores null.
                DropClaim(vs, b);
                lure.VictimId = -1;
                return;
            }
            // Reach is split into a horizontal distance and a separate height check within 2.5 m
            // of the floor under the head. For example, with reach 2 m, a Bracken 1.5 m away
            // horizontally and 0.4 m above that floor is in reach.
            Vector3 offset = b.transform.position - vb.bodyParts[6].transform.position;
            offset.y = 0f;
            DeadBodyInfo stealBody;
            bool inReach = StealableByBracken(vs, out stealBody)
                && Time.time - vs.HungAt >= Plugin.BrackenStealDelaySeconds.Value
                && offset.magnitude <= Plugin.BrackenReachMeters.Value
                && Mathf.Abs(b.transform.position.y - FloorUnder(vb).y) < 2.5f;
            if (inReach) {
                int id = lure.VictimId;
                // VictimId is cleared before the request so the next call does not send it again;
                // the claim stays on the cocoon. The actual take happens in ApplySteal.
                lure.VictimId = -1;
                Plugin.Log.LogInfo("Bracken takes player " + id + "'s cocoon.");
                CocoonNet.RequestSteal(id, b.NetworkObjectId);
            }
            return;
        }

        // The scan runs at most every 0.5 s.
        if (Time.time < lure.NextCheck) {
            return;
        }
        lure.NextCheck = Time.time + 0.5f;

        // pickDist starts at the notice range, so only cocoons strictly closer can be picked, and
        // the closest one wins. nearest tracks the closest seen at any distance for the trace
        // below.
        int pick = -1;
        float pickDist = Plugin.BrackenNoticeMeters.Value;
        float nearest = float.MaxValue;
        bool sawBody = false;
        foreach (KeyValuePair<int, CocoonState> e in active) {
            DeadBodyInfo cb;
            // Cocoons that were already rolled are skipped, and so are cocoons another live enemy
            // holds at rank 2 or higher.
            if (!Interesting(e.Value, out cb) || lure.Rolled.Contains(e.Value) || !Claimable(e.Value, b, 2)) {
                continue;
            }
            sawBody = true;
            float d = Vector3.Distance(b.transform.position, cb.bodyParts[6].transform.position);
            if (d < nearest) {
                nearest = d;
            }
            if (d < pickDist) {
                pickDist = d;
                pick = e.Key;
            }
        }
        // sawBody is true only if some unrolled, claimable cocoon exists but all of them are out
        // of range; that case is logged at most every 20 s.
        if (pick < 0) {
            if (sawBody && Time.time >= lure.NextDistanceLog) {
                lure.NextDistanceLog = Time.time + 20f;
                Plugin.Dbg("Bracken: a hung victim is " + nearest.ToString("F1")
                    + " m away, outside its notice range of " + Plugin.BrackenNoticeMeters.Value.ToString("F0") + " m.");
            }
            return;
        }
        // The cocoon is recorded before rolling, and nothing here removes entries, so each Bracken
        // gets exactly one roll per cocoon whether it passes or fails.
        lure.Rolled.Add(active[pick]);

        // Passes when the roll is below BrackenStealChancePercent. With 30, a roll of 29.9 passes
        // and 30.0 fails; 0 never passes and 100 always does.
        float roll = UnityEngine.Random.Range(0f, 100f);
        if (roll >= Plugin.BrackenStealChancePercent.Value) {
            Plugin.Dbg("Bracken noticed a wrapped victim (" + pickDist.ToString("F1") + " m) but passed: rolled "
                + roll.ToString("F0") + ", needed under " + Plugin.BrackenStealChancePercent.Value.ToString("F0") + ".");
            return;
        }

        CocoonState s = active[pick];
        if (!Interesting(s, out DeadBodyInfo body)) {
            return;
        }
        if (!Claimable(s, b, 2)) {
            return;
        }
        // The ambush is tried before the player check because the ambush phase checks for nearby
        // players itself before leaving. SpiderPos falls back to the origin when the cocoon has no
        // spider.
        if (Plugin.BrackenAmbush.Value && TryStartAmbush(b, lure, body)) {
            SetClaim(s, b, 2);
            lure.AmbushId = pick;
            lure.AmbushUntil = Time.time + Mathf.Max(10f, Plugin.BrackenAmbushMaxWaitSeconds.Value);
            lure.SpiderPos = s.Spider != null ? s.Spider.transform.position : Vector3.zero;
            lure.SpiderStill = Time.time;
            return;
        }
        // A direct follow does not start while a player is near the body, and no claim is set in
        // that case.
        if (PlayerNear(body.bodyParts[6].transform.position, null)) {
            Plugin.Dbg("Bracken noticed a hung victim but another player is within " +
                Plugin.BrackenScaredMeters.Value.ToString("F0") + " m of them.");
            return;
        }

        // Rank 2 is what every Bracken claim uses here, so two Brackens cannot displace each
        // other; whoever claims first keeps it.
        SetClaim(s, b, 2);
        lure.VictimId = pick;
        lure.Until = Time.time + Mathf.Max(5f, Plugin.BrackenGiveUpSeconds.Value);
        Plugin.Log.LogInfo("Bracken has noticed a wrapped victim (" + pickDist.ToString("F1") + " m away) and is following them.");
    }

    /// <summary>
    /// Static, so the 2 s limits on the carry and animator traces are shared by all Brackens rather
    /// than kept per Bracken.
    /// </summary>
    private static float nextCarryLog;
    private static float nextAnimLog;

    // Keeps the animator enabled and at normal speed while carrying, and logs
    // its parameters and current state every 2 s.
    private static void KeepWalkAnimation(FlowermanAI b) {
        // Any exception while reading or fixing the animator is swallowed so the carry steering
        // that follows still runs.
        try {
            var anim = b.creatureAnimator;
            if (anim == null) {
                return;
            }
            if (!anim.enabled) {
                anim.enabled = true;
                Plugin.Dbg("Bracken animator was off while carrying: switched it back on.");
            }
            if (anim.speed < 0.5f) {
                Plugin.Dbg("Bracken animator speed was " + anim.speed.ToString("0.00")
                    + " while carrying: set to 1.");
                anim.speed = 1f;
            }
            if (Time.time < nextAnimLog) {
                return;
            }
            nextAnimLog = Time.time + 2f;
            var sb = new System.Text.StringBuilder();
            // Writes each parameter as name=value; trigger parameters are written as the word
            // "trigger" with no value.
            foreach (AnimatorControllerParameter p in anim.parameters) {
                sb.Append(p.name).Append('=');
                if (p.type == AnimatorControllerParameterType.Bool) {
                    sb.Append(anim.GetBool(p.name));
                } else if (p.type == AnimatorControllerParameterType.Float) {
                    sb.Append(anim.GetFloat(p.name).ToString("0.00"));
                } else if (p.type == AnimatorControllerParameterType.Int) {
                    sb.Append(anim.GetInteger(p.name));
                } else {
                    sb.Append("trigger");
                }
                sb.Append(' ');
            }
            var layer0 = anim.GetCurrentAnimatorStateInfo(0);
            float speed = b.agent != null ? b.agent.velocity.magnitude : -1f;
            Plugin.Dbg("Bracken animator: " + sb.ToString() + "| layer0 state=" + layer0.shortNameHash
                + " t=" + layer0.normalizedTime.ToString("0.00") + " speed=" + anim.speed.ToString("0.00")
                + " layer1 weight=" + (anim.layerCount > 1 ? anim.GetLayerWeight(1).ToString("0.00") : "-")
                + " agent velocity=" + speed.ToString("0.0"));
        } catch (Exception) { }
    }

    /// <summary>
    /// First it settles cocoons this Bracken was marked as stealing. If the Bracken is no longer
    /// flagged carryingPlayerBody, the cocoon is marked dropped, its carry point is removed and
    /// Thief is cleared. Only fields are changed, so enumerating ActiveStates stays valid.
    /// </summary>
    private static void DriveCarry(FlowermanAI b) {
        bool carrying = false;
        foreach (KeyValuePair<int, CocoonState> e in Cocoon.ActiveStates) {
            if (e.Value.Thief != b) {
                continue;
            }
            if (b.carryingPlayerBody) {
                carrying = true;
                continue;
            }
            Plugin.Log.LogInfo("Bracken has put the cocoon down.");
            e.Value.BrackenDropped = true;
            PlayerControllerB pd = e.Value.Player;
            ClearDragPoint(e.Value, pd != null ? pd.deadBody : null);
            e.Value.Thief = null;
        }
        if (!carrying) {
            CarryGoals.Remove(b);
            return;
        }

        Vector3 goal;
        // The goal is chosen once per carry and cached in CarryGoals. It is the favourite spot,
        // unless there is none or it lies within 3 m, in which case a farthest node becomes the
        // new favourite. If no node is found, the goal can end up at the Bracken's own position,
        // and the cocoon is dropped on the spot.
        if (!CarryGoals.TryGetValue(b, out goal)) {
            goal = b.favoriteSpot != null ? b.favoriteSpot.position : b.transform.position;
            if (b.favoriteSpot == null || Vector3.Distance(goal, b.transform.position) < 3f) {
                Transform lair = b.ChooseFarthestNodeFromPosition(b.transform.position, false, 0, false, 50, -1);
                if (lair != null) {
                    b.favoriteSpot = lair;
                    goal = lair.position;
                }
            }
            CarryGoals[b] = goal;
        }
        Vector3 flat = b.transform.position - goal;
        flat.y = 0f;
        // Arrival means within 3 m horizontally. Every cocoon this Bracken is stealing is then
        // marked dropped and released, iterating a snapshot copy of ActiveStates.
        if (flat.magnitude < 3f) {
            Plugin.Log.LogInfo("Bracken puts the cocoon down at its lair.");
            CarryGoals.Remove(b);
            var drop = new List<KeyValuePair<int, CocoonState>>(Cocoon.ActiveStates);
            foreach (KeyValuePair<int, CocoonState> e in drop) {
                if (e.Value.Thief != b) {
                    continue;
                }
                e.Value.BrackenDropped = true;
                ReleaseCarry(e.Value, e.Value.Player != null ? e.Value.Player.deadBody : null);
            }
            return;
        }

        // While carrying, this keeps the animator running, turns off player-chasing movement,
        // raises the agent speed to at least 4 and sets the destination on both the agent and the
        // enemy.
        KeepWalkAnimation(b);
        b.movingTowardsTargetPlayer = false;
        b.moveTowardsDestination = true;
        if (b.agent != null && b.agent.enabled && b.agent.isOnNavMesh) {
            b.agent.isStopped = false;
            if (b.agent.speed < 4f) {
                b.agent.speed = 4f;
            }
            b.agent.SetDestination(goal);
            b.destination = goal;
        }
        if (Time.time >= nextCarryLog) {
            nextCarryLog = Time.time + 2f;
            Plugin.Dbg("Bracken carry: speed=" + (b.agent != null ? b.agent.speed.ToString("0.0") : "?")
                + " onMesh=" + (b.agent != null && b.agent.isOnNavMesh)
                + " enabled=" + (b.agent != null && b.agent.enabled)
                + " pathPending=" + (b.agent != null && b.agent.pathPending)
                + " dist=" + Vector3.Distance(goal, b.transform.position).ToString("0.0")
                + " state=" + b.currentBehaviourStateIndex
                + " stunned=" + b.stunNormalizedTimer + " inKill=" + b.inKillAnimation);
        }
    }

    /// <summary>
    /// Owner-only movement control. DriveCarry always runs first, even for a Bracken without a
    /// Lure. After that, the ambush walk or wait takes priority over the direct follow.
    /// </summary>
    internal static void Steer(FlowermanAI b) {
        if (b == null || !b.IsOwner) {
            return;
        }
        DriveCarry(b);
        if (!Lures.TryGetValue(b, out Lure lure)) {
            return;
        }

        if (lure.AmbushId >= 0) {
            Vector3 offset = b.transform.position - lure.HidePos;
            offset.y = 0f;
            b.movingTowardsTargetPlayer = false;
            // The Bracken walks until within 1.5 m horizontally of HidePos. After that, Waiting
            // latches and the agent is held stopped until EndAmbush restarts it.
            if (!lure.Waiting && offset.magnitude > 1.5f) {
                b.moveTowardsDestination = true;
                if (b.agent != null && b.agent.enabled && b.agent.isOnNavMesh) {
                    b.agent.isStopped = false;
                    b.SetDestinationToPosition(lure.HidePos, true);
                    b.agent.SetDestination(lure.HidePos);
                }
            } else {
                if (!lure.Waiting) {
                    lure.Waiting = true;
                    Plugin.Log.LogInfo("Bracken is in its hiding place, waiting.");
                }
                // stay put in the hiding place
                b.moveTowardsDestination = false;
                if (b.agent != null && b.agent.enabled && b.agent.isOnNavMesh) {
                    b.agent.isStopped = true;
                }
            }
            return;
        }

        if (lure.VictimId < 0) {
            return;
        }
        CocoonState s;
        DeadBodyInfo body;
        if (!Cocoon.ActiveStates.TryGetValue(lure.VictimId, out s) || !Interesting(s, out body)) {
            return;
        }

        // The Bracken aims for the floor under the hanging head rather than the head itself. If
        // SetDestinationToPosition reports the point as unreachable, the follow ends and the claim
        // is dropped.
        Vector3 target = FloorUnder(body);
        b.movingTowardsTargetPlayer = false;
        if (!b.SetDestinationToPosition(target, true)) {
            Plugin.Log.LogWarning("Bracken cannot reach the hung victim.");
            DropClaim(s, b);
            lure.VictimId = -1;
            return;
        }
        if (b.agent != null && b.agent.enabled && b.agent.isOnNavMesh) {
            b.agent.SetDestination(target);
        }
    }

    /// <summary>
    /// Applies a steal request for a cocoon and the network id of the taker. The cocoon must still
    /// pass Available or AvailableDropped, and the id must resolve to a spawned object. Any
    /// exception is logged as an error rather than thrown.
    /// </summary>
    internal static void ApplySteal(int victimId, ulong brackenNetworkId) {
        try {
            CocoonState s;
            if (!Cocoon.ActiveStates.TryGetValue(victimId, out s)) {
                return;
            }
            DeadBodyInfo body;
            // hanging records which check passed, because the loot-bug path accepts only a cocoon
            // that passed Available.
            bool hanging = Available(s, out body);
            if (!hanging && !AvailableDropped(s, out body)) {
                return;
            }
            NetworkManager manager = NetworkManager.Singleton;
            NetworkObject networkObject;
            if (manager == null || manager.SpawnManager == null
                || !manager.SpawnManager.SpawnedObjects.TryGetValue(brackenNetworkId, out networkObject)) {
                return;
            }
            var b = networkObject.GetComponent<FlowermanAI>();
            // a non-Flowerman taker is a loot bug, which only takes hanging cocoons
            if (b == null) {
                if (!hanging) {
                    return;
                }
                LootBugThief.Apply(victimId, s, body, networkObject.GetComponent<HoarderBugAI>());
                return;
            }
            // A Bracken already carrying a body, or one without a hand grip, cannot take the
            // cocoon; its claim goes, so another Bracken may.
            if (b.isEnemyDead || b.carryingPlayerBody || b.rightHandGrip == null) {
                DropClaim(s, b);
                return;
            }

            // The tether is saved before attachedTo is overwritten below, so the rope can still be
            // destroyed afterwards.
            Transform victimTether = body.attachedTo;

            // Makes every body part a free, rotatable rigidbody so the body can follow its new
            // attach point.
            for (int i = 0; i < body.bodyParts.Length; i++) {
                if (body.bodyParts[i] != null) {
                    body.bodyParts[i].isKinematic = false;
                    body.bodyParts[i].freezeRotation = false;
                }
            }

            // Reflection clears a non-public flag on DeadBodyInfo; if the field is not found, the
            // null-conditional skips the write.
            AccessTools.Field(typeof(DeadBodyInfo), "wasMatchingPosition")
                ?.SetValue(body, false);

            // Bracken carry style: grip in the hand, over the shoulder (default),
            // or dragged behind
            Transform attach = b.rightHandGrip;
            bool dragStyle = false;
            // "Hand" (trimmed, any case) uses the right hand grip. "Drag" puts a child point
            // behind the Bracken at a set height, and any other value, including "Shoulder", gets
            // the side, height and back offsets plus a rotation. Offsets are divided by the
            // Bracken's world Y scale so they act in world metres: at scale 0.5, a height of 1
            // becomes a local 2.
            string style = Plugin.BrackenCarryStyle.Value ?? "Shoulder";
            if (!string.Equals(style.Trim(), "Hand", StringComparison.OrdinalIgnoreCase)) {
                GameObject point = new GameObject("CocoonCarryPoint");
                point.transform.SetParent(b.transform, false);
                float scale = Mathf.Max(0.01f, Mathf.Abs(b.transform.lossyScale.y));
                if (string.Equals(style.Trim(), "Drag", StringComparison.OrdinalIgnoreCase)) {
                    point.transform.localPosition = new Vector3(0f,
                        Plugin.BrackenDragHeight.Value / scale, -Plugin.BrackenDragDistance.Value / scale);
                } else {
                    point.transform.localPosition = new Vector3(
                        Plugin.BrackenCarrySide.Value / scale, Plugin.BrackenCarryHeight.Value / scale,
                        -Plugin.BrackenCarryBack.Value / scale);
                    point.transform.localRotation = Quaternion.Euler(Plugin.BrackenCarryPitch.Value,
                        Plugin.BrackenCarryYaw.Value, Plugin.BrackenCarryRoll.Value);
                }
                // BrackenDragPoint is set for both drag and shoulder styles, and dragStyle is true
                // for both. Only the hand style therefore uses the stock carrying pose, and only
                // these two styles reach PoseFix and ArmPose.
                s.BrackenDragPoint = point.transform;
                attach = point.transform;
                dragStyle = true;
                Plugin.Dbg("Bracken carries the cocoon in '" + style.Trim() + "' style.");
            }

            // Body part 0 is the limb pinned exactly onto the attach point.
            body.attachedTo = attach;
            body.attachedLimb = body.bodyParts[0];
            body.matchPositionExactly = true;

            b.bodyBeingCarried = body;
            b.carryingPlayerBody = true;
            // the stock carrying pose is only used for the hand grip
            if (!dragStyle && b.creatureAnimator != null) {
                b.creatureAnimator.SetBool("carryingBody", true);
            }

            s.Thief = b;
            s.WasStolen = true;
            // Added on every steal, so a cocoon stolen again accumulates more extra seconds.
            s.ExtraSeconds += Plugin.BrackenStealExtraSeconds.Value;
            if (victimTether != null) {
                // Uses the tether saved before the reattachment.
                Cocoon.DestroyRope(victimTether);
            }
            // Only the owner changes behaviour state and fills a missing favourite spot with the
            // closest node, which DriveCarry then uses as its starting goal.
            if (b.IsOwner) {
                if (b.favoriteSpot == null) {
                    b.favoriteSpot = b.ChooseClosestNodeToPosition(b.transform.position, true, 0);
                }
                b.SwitchToBehaviourState(1);
            }
            Plugin.Log.LogInfo("A Bracken carries player " + victimId + "'s cocoon away.");
        } catch (Exception e) {
            Plugin.Log.LogError("Bracken steal failed: " + e);
        }
    }

    /// <summary>
    /// The lair position each carrying Bracken is walking to; entries are removed when it arrives
    /// or stops carrying.
    /// </summary>
    private static readonly Dictionary<FlowermanAI, Vector3> CarryGoals =
        new Dictionary<FlowermanAI, Vector3>();

    // ranked claims: same-tier keeps the first claim, higher displaces,
    // lower cannot
    internal static bool Claimable(CocoonState s, EnemyAI who, int rank) {
        if (s == null) { return false; }
        return s.Claim == null || s.Claim == who || s.Claim.isEnemyDead
            || rank > s.ClaimRank;
    }

    /// <summary>
    /// Overwrites whatever claim is there, so callers check Claimable first.
    /// </summary>
    internal static void SetClaim(CocoonState s, EnemyAI who, int rank) {
        if (s == null) { return; }
        s.Claim = who;
        s.ClaimRank = rank;
    }

    /// <summary>
    /// Clears the claim only for its current holder, so an outranked claimant cannot wipe the claim
    /// of the enemy that displaced it.
    /// </summary>
    internal static void DropClaim(CocoonState s, EnemyAI who) {
        if (s == null) { return; }
        if (s.Claim == who) {
            s.Claim = null;
            s.ClaimRank = 0;
        }
    }

    /// <summary>
    /// Clears the ambush and restarts the agent that Steer stopped in the hiding place. The claim
    /// is dropped only when asked; it is kept when handing over to the follow phase.
    /// </summary>
    private static void EndAmbush(FlowermanAI b, Lure l, CocoonState s, bool dropClaim) {
        if (dropClaim) {
            DropClaim(s, b);
        }
        l.AmbushId = -1;
        l.Waiting = false;
        try {
            if (b != null) {
                b.moveTowardsDestination = true;
                if (b.agent != null && b.agent.enabled && b.agent.isOnNavMesh) {
                    b.agent.isStopped = false;
                }
            }
        } catch (Exception) { }
    }

    /// <summary>
    /// Ends whatever this Bracken was after and drops its claims. Rolled is left as it is, so an
    /// abandoned cocoon is not rolled for again.
    /// </summary>
    private static void Abandon(FlowermanAI b, Lure l, Dictionary<int, CocoonState> active) {
        CocoonState s;
        if (l.AmbushId >= 0) {
            active.TryGetValue(l.AmbushId, out s);
            EndAmbush(b, l, s, true);
        }
        if (l.VictimId >= 0) {
            if (active.TryGetValue(l.VictimId, out s)) {
                DropClaim(s, b);
            }
            l.VictimId = -1;
        }
    }

    // the spider counts as gone once the cocoon was stolen, the spider is dead or
    // hidden, or it has stood still for 3 s
    private static bool SpiderIsGone(CocoonState s, Lure l) {
        // A HiddenState of 1 counts as gone and 0 as not gone. Any other value falls back to a
        // stillness timer: moving 0.1 m (squared 0.01) does not reset it, while moving 0.3 m does.
        if (s.WasStolen) {
            return true;
        }
        SandSpiderAI sp = s.Spider;
        if (sp == null || sp.isEnemyDead) {
            return true;
        }
        int hidden = SpiderFadePatch.HiddenState(sp);
        if (hidden == 1) {
            return true;
        }
        if (hidden == 0) {
            return false;
        }
        Vector3 p = sp.transform.position;
        if ((p - l.SpiderPos).sqrMagnitude > 0.04f) {
            l.SpiderPos = p;
            l.SpiderStill = Time.time;
        }
        return Time.time - l.SpiderStill >= 3f;
    }

    // 0 = good hiding spot, 1 = the spot can see the cocoon, 2 = some player can see the spot
    private static int HiddenReason(Vector3 pos, Vector3 bodyPos) {
        StartOfRound sor = StartOfRound.Instance;
        if (sor == null) {
            return 1;
        }
        int mask = sor.collidersAndRoomMask;
        Vector3 top = pos + Vector3.up * 1.7f;
        if (!Physics.Linecast(top, bodyPos, mask, QueryTriggerInteraction.Ignore)) {
            return 1;
        }
        foreach (PlayerControllerB p in sor.allPlayerScripts) {
            if (p == null || !p.isPlayerControlled || p.isPlayerDead || Cocoon.IsCocooned(p) || p.gameplayCamera == null) {
                continue;
            }
            if (!Physics.Linecast(p.gameplayCamera.transform.position, top, mask, QueryTriggerInteraction.Ignore)) {
                return 2;
            }
        }
        return 0;
    }

    /// <summary>
    /// Picks a hiding point for the ambush. The band is at least 3 m to at least min+2 m, so min 5
    /// and max 6 become 5 to 7. Returns false when nothing usable is found, and the caller then
    /// falls back to a direct follow.
    /// </summary>
    private static bool TryStartAmbush(FlowermanAI b, Lure lure, DeadBodyInfo body) {
        try {
            GameObject[] nodes = b.allAINodes;
            if (nodes == null || nodes.Length == 0) {
                return false;
            }
            Vector3 bodyPos = body.bodyParts[6].transform.position;
            float min = Mathf.Max(3f, Plugin.BrackenAmbushMinMeters.Value);
            float max = Mathf.Max(min + 2f, Plugin.BrackenAmbushMaxMeters.Value);

            // already standing out of sight of the body: stay put instead of walking to
            // another node
            Vector3 here = b.transform.position;
            float hereDist = Vector3.Distance(here, bodyPos);
            // The current position counts only if it sits inside the configured band and
            // HiddenReason reports a good spot.
            if (hereDist >= min && hereDist <= max && HiddenReason(here, bodyPos) == 0) {
                lure.HidePos = here;
                lure.Waiting = false;
                Plugin.Dbg("Bracken is already out of sight " + hereDist.ToString("F1")
                    + " m from the victim and waits there.");
                return true;
            }

            // two passes: the configured band, then a wider band when a room is
            // too small to have a clear spot in it
            for (int pass = 0; pass < 2; pass++) {
                // The second pass widens both ends. For example, min 8 and max 15 give 8 to 15,
                // then 4.8 to 24, with the lower end never under 3.
                float lo = pass == 0 ? min : Mathf.Max(3f, min * 0.6f);
                float hi = pass == 0 ? max : max * 1.6f;
                int inBand = 0, unhidden = 0, exposed = 0;
                var candidates = new List<KeyValuePair<float, Vector3>>();
                foreach (GameObject item in nodes) {
                    if (item == null) {
                        continue;
                    }
                    Vector3 p = item.transform.position;
                    float dist = Vector3.Distance(p, bodyPos);
                    if (dist < lo || dist > hi) {
                        continue;
                    }
                    inBand++;
                    int reason = HiddenReason(p, bodyPos);
                    if (reason == 1) {
                        unhidden++;
                        continue;
                    }
                    if (reason == 2) {
                        exposed++;
                        continue;
                    }
                    candidates.Add(new KeyValuePair<float, Vector3>((p - here).sqrMagnitude, p));
                }
                // Candidates are sorted by distance from the Bracken, nearest first. At most 6 are
                // tried, and the first one SetDestinationToPosition accepts becomes HidePos.
                candidates.Sort((x, y) => x.Key.CompareTo(y.Key));
                for (int i = 0; i < candidates.Count && i < 6; i++) {
                    if (b.SetDestinationToPosition(candidates[i].Value, true)) {
                        lure.HidePos = candidates[i].Value;
                        lure.Waiting = false;
                        Plugin.Dbg("Bracken will hide out of sight (" + candidates.Count
                            + " hiding spots between " + lo.ToString("F0") + " and "
                            + hi.ToString("F0") + " m) and wait for the spider to finish.");
                        return true;
                    }
                }
                Plugin.Dbg("Bracken hiding search " + lo.ToString("F0") + "-" + hi.ToString("F0")
                    + " m: " + inBand + " nodes in range, " + unhidden + " can see the cocoon, "
                    + exposed + " can be seen by a player, " + candidates.Count
                    + " usable but none reachable.");
            }
            Plugin.Log.LogInfo("Bracken found no hiding spot near the victim, going straight for it.");
        } catch (Exception e) {
            Plugin.Log.LogWarning("Bracken ambush setup failed: " + e.Message);
        }
        return false;
    }

    /// <summary>
    /// The reference is cleared first, then the carry point is destroyed. With a given body, it is
    /// detached only if attached to this point. With a null body, every DeadBodyInfo in the scene
    /// attached to it is detached.
    /// </summary>
    private static void ClearDragPoint(CocoonState s, DeadBodyInfo body) {
        if (s == null) {
            return;
        }
        Transform point = s.BrackenDragPoint;
        s.BrackenDragPoint = null;
        if (point == null) {
            return;
        }
        try {
            if (body != null && body.attachedTo == point) {
                body.matchPositionExactly = false;
                body.attachedTo = null;
            } else if (body == null) {
                foreach (DeadBodyInfo d in UnityEngine.Object.FindObjectsOfType<DeadBodyInfo>()) {
                    if (d != null && d.attachedTo == point) {
                        d.matchPositionExactly = false;
                        d.attachedTo = null;
                    }
                }
            }
        } catch (Exception) { }
        UnityEngine.Object.Destroy(point.gameObject);
    }

    /// <summary>
    /// Only for a Bracken carrying a cocoon in drag or shoulder style, with the option on. It
    /// zeroes the animation container's Z rotation and sets animator layer 1's weight to 0.
    /// </summary>
    internal static void PoseFix(FlowermanAI b) {
        if (b == null || !b.carryingPlayerBody || !Plugin.BrackenDragNormalPose.Value) {
            return;
        }
        if (b.animationContainer == null || b.creatureAnimator == null) {
            return;
        }
        bool dragging = false;
        foreach (KeyValuePair<int, CocoonState> e in Cocoon.ActiveStates) {
            if (e.Value.Thief == b && e.Value.BrackenDragPoint != null) {
                dragging = true;
                break;
            }
        }
        if (!dragging) {
            return;
        }
        Vector3 r = b.animationContainer.localEulerAngles;
        r.z = 0f;
        b.animationContainer.localEulerAngles = r;
        b.creatureAnimator.SetLayerWeight(1, 0f);
    }

    // two-bone arm IK for the shoulder carry: reach the hand on the cocoon side
    // towards the cocoon, elbow outside
    private sealed class ArmBones {
        /// <summary>
        /// Cached upper arm, forearm and hand bones for one side. Looked marks that the search was
        /// done, so a failed search is warned about once and never repeated.
        /// </summary>
        internal Transform Upper;
        internal Transform Lower;
        internal Transform Hand;
        internal bool Right;
        internal bool Looked;
    }
    private static readonly ConditionalWeakTable<FlowermanAI, ArmBones> ArmTable =
        new ConditionalWeakTable<FlowermanAI, ArmBones>();

    /// <summary>
    /// Returns the first transform under root, including root and inactive children, whose name
    /// matches exactly, or null.
    /// </summary>
    private static Transform FindChild(Transform root, string name) {
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) {
            if (t != null && t.name == name) {
                return t;
            }
        }
        return null;
    }

    /// <summary>
    /// Bends one arm toward each cocoon carried in Shoulder style by a Bracken still flagged as
    /// carrying.
    /// </summary>
    internal static void ArmPose() {
        if (!Plugin.BrackenArmOver.Value) {
            return;
        }
        foreach (KeyValuePair<int, CocoonState> e in Cocoon.ActiveStates) {
            CocoonState s = e.Value;
            FlowermanAI b = s != null ? s.Thief : null;
            if (b == null || s.BrackenDragPoint == null) {
                continue;
            }
            if (!b.carryingPlayerBody || Plugin.BrackenCarryStyle.Value == null
                || !string.Equals(Plugin.BrackenCarryStyle.Value.Trim(), "Shoulder", StringComparison.OrdinalIgnoreCase)) {
                continue;
            }
            var t = ArmTable.GetOrCreateValue(b);
            if (!t.Looked) {
                t.Looked = true;
                // The arm side comes from the sign of BrackenCarrySide at the first look and is
                // cached, so later config changes do not switch arms.
                t.Right = Plugin.BrackenCarrySide.Value >= 0f;
                string side = t.Right ? ".R" : ".L";
                t.Upper = FindChild(b.transform, "Arm1" + side);
                t.Lower = FindChild(b.transform, "Arm2" + side);
                t.Hand = FindChild(b.transform, "Hand1" + side);
                if (t.Upper == null || t.Lower == null || t.Hand == null) {
                    Plugin.Log.LogWarning("Bracken arm bones not found; the arm pose is skipped.");
                }
            }
            if (t.Upper == null || t.Lower == null || t.Hand == null) {
                continue;
            }

            // The carry point is parented to the Bracken in ApplySteal; the Bracken's own
            // transform is the fallback.
            Transform cocoon = s.BrackenDragPoint.parent != null ? s.BrackenDragPoint.parent : b.transform;
            float modelH = Mathf.Max(0.01f, Mathf.Abs(b.transform.lossyScale.y));
            float sideSign = t.Right ? 1f : -1f;
            // The hand target is the carry point's local position, shifted inward toward the body,
            // up and forward by configured amounts. These are divided by the model scale, as the
            // carry offsets are.
            Vector3 localTarget = s.BrackenDragPoint.localPosition
                + new Vector3(-sideSign * Plugin.BrackenArmIn.Value / modelH, Plugin.BrackenArmUp.Value / modelH,
                              Plugin.BrackenArmForward.Value / modelH);
            Vector3 target = cocoon.TransformPoint(localTarget);

            Vector3 shoulder = t.Upper.position;
            float l1 = Vector3.Distance(shoulder, t.Lower.position);
            float l2 = Vector3.Distance(t.Lower.position, t.Hand.position);
            Vector3 toTarget = target - shoulder;
            float reach = toTarget.magnitude;
            if (reach < 0.01f || l1 < 0.001f || l2 < 0.001f) {
                continue;
            }
            // Clamping to 99.5 % of the arm length keeps the triangle from going flat. For
            // example, bones of 0.5 and 0.4 with a target 1.2 m away give a reach of 0.8955.
            reach = Mathf.Min(reach, (l1 + l2) * 0.995f);
            Vector3 dir = toTarget.normalized;
            // The elbow direction points outward on the carrying side and up. Its part along dir
            // is removed, and if nothing is left it falls back to the Bracken's up.
            Vector3 pole = b.transform.right * sideSign + b.transform.up * 0.6f;
            pole -= dir * Vector3.Dot(pole, dir);
            if (pole.sqrMagnitude < 0.0001f) {
                pole = b.transform.up;
            }
            pole.Normalize();

            // Two-bone triangle: a is how far along dir the elbow's foot lies and hh is the
            // elbow's offset along the pole. With both bones 0.5 and reach 0.8: a = 0.64 / 1.6 =
            // 0.4 and hh = sqrt(0.25 - 0.16) = 0.3.
            float a = (l1 * l1 - l2 * l2 + reach * reach) / (2f * reach);
            float hh = Mathf.Sqrt(Mathf.Max(0f, l1 * l1 - a * a));
            Vector3 bend = shoulder + dir * a + pole * hh;

            // The upper arm is rotated first, which moves the forearm and hand with it. The wrist
            // direction is therefore measured afterwards, and the forearm is turned to point at
            // the clamped target.
            Vector3 oldBend = (t.Lower.position - shoulder).normalized;
            t.Upper.rotation = Quaternion.FromToRotation(oldBend, (bend - shoulder).normalized) * t.Upper.rotation;
            Vector3 oldWrist = (t.Hand.position - t.Lower.position).normalized;
            Vector3 newWrist = (shoulder + dir * reach - t.Lower.position).normalized;
            t.Lower.rotation = Quaternion.FromToRotation(oldWrist, newWrist) * t.Lower.rotation;
        }
    }

    /// <summary>
    /// Loot-bug thieves are released by their own code. Otherwise the carry point and Thief are
    /// cleared. The Bracken's carrying flags and pose are reset only if it holds this body, or,
    /// when body is null, if the body it holds is no longer attached.
    /// </summary>
    internal static void ReleaseCarry(CocoonState s, DeadBodyInfo body) {
        if (s != null && s.BugThief != null) {
            LootBugThief.Release(s, body);
            return;
        }
        FlowermanAI b = s != null ? s.Thief : null;
        ClearDragPoint(s, body);
        if (s != null) {
            s.Thief = null;
        }
        if (b == null) {
            return;
        }
        try {
            if (b.bodyBeingCarried == body || (body == null && b.bodyBeingCarried != null
                && b.bodyBeingCarried.attachedTo == null)) {
                b.carryingPlayerBody = false;
                b.bodyBeingCarried = null;
                if (b.creatureAnimator != null) {
                    b.creatureAnimator.SetBool("carryingBody", false);
                }
            }
        } catch (Exception ex) {
            Plugin.Log.LogWarning("Could not make the Bracken let go: " + ex.Message);
        }
    }
}
