/*
 * Keeps one grip record per spider network id, shares grip events between machines through a named
 * custom message, and poses the spider's leg IK targets each frame. A Start or StartStalk message
 * opens a record on every receiver. The victim's own client then runs TickLocal, which raises the
 * grip value over time, lowers it on key presses, and sends throttled Hold updates and a single
 * final Lost, Escaped or Abort. Messages from clients reach the server, which checks the sender
 * and re-broadcasts them. Apply closes the record, unfreezes the victim's movement, tells the
 * owner's Trapdoor and Ceiling code, and starts the cocoon on Lost. Legs reads the same Grips and
 * MaskHolds tables, plus the trapdoor depth, to choose how the legs are posed.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace SpiderCocoon
{
    // The trapdoor grip: the spider holds a victim, who fights it with a key mash. Breaking free
    // ends the grip; losing it hands the victim to the cocoon. The spider's legs are posed around
    // the victim while the grip lasts, on a mask hold, and while it hangs in a trapdoor.
    internal static class TrapdoorGrip
    {
        /// <summary>
        /// The channel name that Send writes to; the receiving handler has to be registered under
        /// this same string for OnMessage to be called.
        /// </summary>
        internal const string Name = "HungToDry.TdGrip";
        /// <summary>
        /// Phase codes sent in the message's last byte. Start and StartStalk open a grip. Hold is a
        /// progress update. Every other value reaches the grip-ending branch of Apply.
        /// </summary>
        internal const byte Hold = 0, Lost = 1, Escaped = 2, Abort = 3, Start = 4, StartStalk = 5;
        /// <summary>
        /// Reflection handle to the spider's private mesh-rotation target. Legs writes the look
        /// rotation into it on the owner, and only when the field was found.
        /// </summary>
        static readonly System.Reflection.FieldInfo TurnTarget = AccessTools.Field(typeof(SandSpiderAI),
            "meshContainerTargetRotation");
        /// <summary>
        /// Reflection handle to the spider's private spooling flag. Legs stops posing the legs
        /// while it reads true.
        /// </summary>
        static readonly System.Reflection.FieldInfo SpoolingF = AccessTools.Field(typeof(SandSpiderAI),
            "spoolingPlayerBody");
        /// <summary>
        /// Keyed by the spider's NetworkObjectId, so each spider holds at most one grip at a time.
        /// A new Start for the same spider reuses and overwrites its record.
        /// </summary>
        static readonly Dictionary<ulong, G> Grips = new Dictionary<ulong, G>();

        internal sealed class G
        {
            /// <summary>
            /// An index into StartOfRound.allPlayerScripts, or -1 before any Start has arrived.
            /// </summary>
            public int Victim = -1;
            /// <summary>
            /// The spider's progress from 0 to 1. TickLocal treats 1 as the victim lost and 0 as
            /// the victim free.
            /// </summary>
            public float Grip;
            public bool Active;
            /// <summary>
            /// Last is the Time.time of the latest Start or Hold; the victim's loop aborts after 20
            /// s without one. NextSend throttles Hold messages.
            /// </summary>
            public float Last, NextSend;
            /// <summary>
            /// FrozeMove records that this grip itself set disableMoveInput. Release therefore
            /// undoes only its own freeze and leaves a freeze set by other code in place.
            /// </summary>
            public bool Mine, FrozeMove;
            public int[] Order;
            /// <summary>
            /// Set once the victim's loop has sent its final outcome, so that later frames send
            /// nothing more for this grip.
            /// </summary>
            public bool Done;
            /// <summary>
            /// Marks a stalker grab; on these grabs venom can weaken the mash.
            /// </summary>
            public bool Stalk;
        }

        /// <summary>
        /// The keys are gathered first and removed afterwards, because removing from a Dictionary
        /// while enumerating it throws. An entry is dropped when it is inactive or when Trapdoor no
        /// longer reports its spider as spawned.
        /// </summary>
        internal static void PruneGone()
        {
            var dead = new List<ulong>();
            foreach (var kv in Grips)
                if (!kv.Value.Active || !Trapdoor.Spawned(kv.Key)) dead.Add(kv.Key);
            foreach (var id in dead) Grips.Remove(id);
        }

        internal static bool Gripping(SandSpiderAI s)
        {
            // False for a null spider, for a spider without a NetworkObject, and for a record
            // whose grip has ended.
            return s != null && s.NetworkObject != null && Grips.TryGetValue(s.NetworkObjectId, out var g)
                   && g.Active;
        }

        /// <summary>
        /// Writes spider id (8 bytes), victim (4), grip (4) and phase (1), 17 bytes in all, which
        /// fits the 32-byte buffer. The server broadcasts to all clients. A client sends only to
        /// the server, which relays the message through OnMessage. A failure is logged as a warning
        /// and otherwise ignored.
        /// </summary>
        internal static void Send(ulong spider, int victim, float grip, byte phase)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || nm.CustomMessagingManager == null) return;
                // The using declaration releases the Temp allocation when the try block exits.
                using var w = new FastBufferWriter(32, Allocator.Temp);
                w.WriteValueSafe(in spider);
                w.WriteValueSafe(in victim);
                w.WriteValueSafe(in grip);
                w.WriteValueSafe(in phase);
                if (nm.IsServer) nm.CustomMessagingManager.SendNamedMessageToAll(Name, w);
                else nm.CustomMessagingManager.SendNamedMessage(Name, NetworkManager.ServerClientId, w);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Trapdoor grip message failed: " + ex.Message); }
        }

        /// <summary>
        /// Reads the fields in the same order that Send writes them. A read error is logged, and
        /// the message is then dropped.
        /// </summary>
        internal static void OnMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out ulong spider); reader.ReadValueSafe(out int victim);
                reader.ReadValueSafe(out float grip); reader.ReadValueSafe(out byte phase);
                var nm = NetworkManager.Singleton;
                // On the server, a message from any client other than id 0 (the server's own
                // client) is checked and relayed, not applied at this point. Every other message
                // is applied here.
                if (nm != null && nm.IsServer && sender != 0UL)
                {
                    if (!MaySend(sender, spider, victim))
                    {
                        Plugin.Dbg("Spider grip: dropped a message from client " + sender
                                   + " about player " + victim + " (neither that player nor the spider's owner).");
                        return;
                    }
                    // Re-broadcasting through Send delivers the checked message to all clients.
                    Send(spider, victim, grip, phase);
                    return;
                }
                Apply(spider, victim, grip, phase);
            }
            catch (Exception ex) { Plugin.Log.LogError("Trapdoor grip message read failed: " + ex); }
        }

        // A client may speak for its own player's grip, or for a spider that it owns.
        static bool MaySend(ulong sender, ulong spider, int victim)
        {
            // A sender passes if it owns the spider or if it is the victim's client. For example,
            // client 3 may report about player index 2 when that player's actualClientId is 3. A
            // victim of -1 or one past the array's end fails.
            var s = SpiderById(spider);
            if (s != null && s.OwnerClientId == sender) return true;
            var ps = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            return ps != null && victim >= 0 && victim < ps.Length && ps[victim] != null
                   && ps[victim].actualClientId == sender;
        }

        static SandSpiderAI SpiderById(ulong id)
        {
            // Returns null when the id is not among the spawned objects. Otherwise it returns the
            // first SandSpiderAI found on the object or its children.
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.SpawnManager == null
                || !nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var no) || no == null) return null;
            return no.GetComponentInChildren<SandSpiderAI>();
        }

        static void Apply(ulong spider, int victim, float grip, byte phase)
        {
            // A record is created on the first message about a spider, even when that message is
            // not a Start.
            if (!Grips.TryGetValue(spider, out var g)) { g = new G(); Grips[spider] = g; }
            var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // The local player is the victim when its playerClientId equals the victim index
            // carried in the message.
            bool mine = me != null && (int)me.playerClientId == victim;
            if (phase == Start || phase == StartStalk)
            {
                // When the local player was the previous victim of this spider, its own movement
                // freeze is undone before the record is overwritten, so that a restart cannot
                // leave input stuck.
                if (g.Active && g.Mine && me != null) Release(me, g);
                g.Victim = victim; g.Last = Time.time; g.Active = true; g.Done = false;
                g.Grip = grip; g.Mine = mine; g.Order = null;
                g.Stalk = phase == StartStalk;
                Plugin.Log.LogInfo((g.Stalk ? "Stalker grab" : "Trapdoor grip")
                                   + ": the spider has hold of player " + victim
                                   + (mine ? " (you: mash " + Plugin.StruggleKey.Value + ")." : "."));
                return;
            }
            // Ignores a non-start message for a grip that has ended, or for a different victim
            // than the current one, such as a Hold that arrives after a new Start.
            if (!g.Active || g.Victim != victim)
            {
                Plugin.Dbg("Spider grip: ignored a late "
                           + (phase == Hold ? "hold" : phase == Lost ? "dragged-under"
                              : phase == Escaped ? "broke-free" : "let-go")
                           + " message for player " + victim + " (that grip is already over).");
                return;
            }
            // A Hold refreshes Last so the victim's 20 s timeout does not fire. The victim keeps
            // its own locally computed grip rather than the echoed value.
            if (phase == Hold)
            {
                g.Last = Time.time;
                if (!g.Mine) g.Grip = grip;
                return;
            }
            bool was = g.Active;
            // Every phase that gets this far ends the grip on this machine.
            g.Active = false; g.Order = null;
            g.Done = false;
            if (g.Mine && me != null) Release(me, g);
            g.Mine = false;
            var s = SpiderById(spider);
            if (was)
                Plugin.Log.LogInfo((g.Stalk ? "Stalker grab" : "Trapdoor grip")
                                   + " on player " + victim + " ended: "
                                   + (phase == Escaped ? "they broke free"
                                      : phase == Lost ? (g.Stalk ? "the spider wraps them" : "dragged under")
                                      : "the spider let go"));
            // Only the spider's owner tells Trapdoor and Ceiling, so that their follow-up runs on
            // one machine.
            if (s != null && s.IsOwner)
            {
                Trapdoor.GripEnded(s, victim, phase);
                Ceiling.GripEnded(s, victim, phase);
            }
            // Lost starts the cocoon on each receiver that can find the spider, unless the victim
            // is already dead.
            if (phase == Lost && s != null)
            {
                var ps = StartOfRound.Instance.allPlayerScripts;
                if (victim >= 0 && victim < ps.Length && ps[victim] != null && !ps[victim].isPlayerDead)
                    Cocoon.Begin(ps[victim], s);
            }
        }

        static void Release(PlayerControllerB me, G g)
        {
            // Does nothing unless this grip is the one that froze movement.
            if (g.FrozeMove) { me.disableMoveInput = false; g.FrozeMove = false; }
        }

        // The victim's own loop: the mash, the freeze, the pull toward the spider, and the
        // outcome when the bar runs out either way.
        internal static void TickLocal()
        {
            // Returns at once when no grip records exist or when there is no local player.
            if (Grips.Count == 0) return;
            var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (me == null) return;
            foreach (var kv in Grips)
            {
                var g = kv.Value;
                // Only unfinished, active grips that hold the local player are run.
                if (!g.Active || !g.Mine || g.Done) continue;
                var s = SpiderById(kv.Key);
                // Aborts when the spider is gone or dead, when the player is dead, or after 20 s
                // without a Start or Hold. Done is set first so the abort is sent only once.
                if (s == null || s.isEnemyDead || me.isPlayerDead || Time.time - g.Last > 20f)
                { g.Done = true; Release(me, g); Send(kv.Key, g.Victim, 0f, Abort); continue; }
                // A victim cocooned by other means is reported as Lost, with the grip at 1.
                if (Cocoon.IsCocooned(me))
                { g.Done = true; Release(me, g); Send(kv.Key, g.Victim, 1f, Lost); continue; }
                float dt = Time.deltaTime;
                // The grip climbs at the configured rate per second. At a rate of 0.2 it goes from
                // 0 to 1 in 5 s with no mashing.
                g.Grip += Plugin.TrapdoorGripRate.Value * dt;
                var kb = Keyboard.current;
                bool ui = me.isTypingChat || me.inTerminalMenu || (me.quickMenuManager != null
                                                                   && me.quickMenuManager.isMenuOpen);
                // On a stalker grab of a venomed player, the step is scaled by a percentage
                // clamped to 10–100. A step of 0.08 at 50% becomes 0.04.
                float step = Plugin.TrapdoorMashStep.Value;
                if (g.Stalk && Cocoon.IsVenomed(me))
                    step *= Mathf.Clamp(Plugin.StalkGrabVenomMashPercent.Value, 10f, 100f) / 100f;
                // Key presses are ignored while the player is chatting, in the terminal, or in the
                // quick menu. wasPressedThisFrame counts each press once, not each frame it is
                // held.
                if (!ui && kb != null && kb[Plugin.StruggleKey.Value].wasPressedThisFrame)
                    g.Grip -= step;
                g.Grip = Mathf.Clamp01(g.Grip);
                // Movement is frozen every frame of the grip, but FrozeMove is set only when this
                // grip turned the freeze on.
                if (!me.disableMoveInput) { me.disableMoveInput = true; g.FrozeMove = true; }
                // The victim is pulled toward the spider, harder the more it has won.
                var pull = s.transform.position - me.transform.position; pull.y = 0f;
                // The pull speed is 0.25 + 1.1 × grip units per second, so a grip of 0.5 pulls at
                // 0.8. The pull stops within 0.8 units horizontally of the spider.
                if (pull.magnitude > 0.8f && me.thisController != null)
                    me.thisController.Move(pull.normalized * (0.25f + g.Grip * 1.1f) * dt);
                Cocoon.StruggleActive = true;
                // The bar shows the victim's remaining freedom: a grip of 0.3 shows 0.7.
                Cocoon.StruggleBar = 1f - g.Grip;
                // Because the clamp above pins the value, reaching 1 or 0 exactly decides the
                // outcome.
                byte outcome = g.Grip >= 1f ? Lost : (g.Grip <= 0f ? Escaped : Hold);
                // Hold updates go out at most every 0.1 s. A final outcome is sent at once.
                if (outcome != Hold || Time.time >= g.NextSend)
                {
                    g.NextSend = Time.time + 0.1f;
                    Send(kv.Key, g.Victim, g.Grip, outcome);
                }
                // After a final outcome the loop stops for this grip and lifts its freeze.
                if (outcome != Hold) { g.Done = true; Release(me, g); }
            }
        }

        /// <summary>
        /// Leg role codes for each legTargets index, cached per spider instance id.
        /// </summary>
        static readonly Dictionary<int, int[]> LegRoles = new Dictionary<int, int[]>();
        /// <summary>
        /// Bend-hint transforms and their default local positions, cached per spider instance id.
        /// </summary>
        static readonly Dictionary<int, HS> Hints = new Dictionary<int, HS>();

        /// <summary>
        /// The most a limited bone may turn per second: 600°/s is 10° per frame at 60 fps.
        /// </summary>
        const float ShoulderDegPerSec = 600f;
        /// <summary>
        /// Smoothed foot positions per spider instance id, used by ApplyLegRoles.
        /// </summary>
        static readonly Dictionary<int, LS> Smooth = new Dictionary<int, LS>();
        /// <summary>
        /// How fast, in units per second, a smoothed foot closes on its target.
        /// </summary>
        const float LegSpeed = 7f;
        /// <summary>
        /// The bone names searched for under the Armature. Their order fixes the slot of each bone
        /// in SJ's arrays.
        /// </summary>
        static readonly string[] ShoulderNames = {
            "FrontLeftShoulder", "FrontRightShoulder", "SideLeftShoulder", "SideRightShoulder",
            "FrontLeftLeg", "FrontRightLeg", "SecondLeftLeg", "SecondRightLeg",
            "TallLeftLeg", "TallRightLeg", "SideLeftLeg", "SideRightLeg",
            "MiddleLeftLeg", "MiddleRightLeg", "BackLeftLeg", "BackRightLeg" };

        // The shoulder and leg bones per spider, with their last written rotation.
        static readonly Dictionary<int, SJ> Shoulders = new Dictionary<int, SJ>();
        /// <summary>
        /// Def holds each hint's local position at caching time. Mod records that a hint was moved
        /// since the last restore.
        /// </summary>
        class HS { public Transform[] Hint; public Vector3[] Def; public bool Mod; }

        /// <summary>
        /// Bone and Prev are parallel to ShoulderNames; a missing bone leaves a null slot.
        /// </summary>
        class SJ
        {
            public Transform[] Bone;
            public Quaternion[] Prev;
            /// <summary>
            /// True when the previous call was limiting, so that rate limiting starts only from a
            /// rotation already recorded while held.
            /// </summary>
            public bool Held;
        }
        /// <summary>
        /// Cur holds smoothed world positions per leg target; Last is the time of the last pose,
        /// used to spot a gap.
        /// </summary>
        class LS { public Vector3[] Cur; public float Last; }

        // A leg role: 0 = Front, 1 = Tall, 2 = Second, 3 = Side, 4 = Middle, 5 = Back.
        // Negative = not a leg. Index (role*2 + (right?1:0)).
        // Name→role for a spider's leg targets, cached per spider (the names never change).
        static int[] RolesFor(SandSpiderAI s)
        {
            // The cache is rebuilt if the spider's target count changed. A name starting "Back"
            // that contains "Left" gives 5 × 2 + 0 = 10. A name without "Left" is counted as the
            // right side. A null target gives -1.
            int key = s.GetInstanceID();
            if (LegRoles.TryGetValue(key, out var r) && r.Length == s.legTargets.Length) return r;
            r = new int[s.legTargets.Length];
            for (int i = 0; i < r.Length; i++)
            {
                string n = s.legTargets[i] != null ? s.legTargets[i].name : "";
                int role = n.StartsWith("Front") ? 0 : n.StartsWith("Tall") ? 1 : n.StartsWith("Second") ? 2
                    : n.StartsWith("Side") ? 3 : n.StartsWith("Middle") ? 4 : n.StartsWith("Back") ? 5 : -1;
                r[i] = role < 0 ? -1 : role * 2 + (n.Contains("Left") ? 0 : 1);
            }
            LegRoles[key] = r;
            return r;
        }

        // Each leg target's hint (the bend hint), cached per spider.
        static HS HintsFor(SandSpiderAI s)
        {
            // Each hint is found by replacing "_target" with "_hint" in its target's name and
            // searching all children, inactive ones included; the first match wins.
            int key = s.GetInstanceID();
            if (Hints.TryGetValue(key, out var h) && h.Hint != null && h.Hint.Length == s.legTargets.Length)
                return h;
            h = new HS { Hint = new Transform[s.legTargets.Length], Def = new Vector3[s.legTargets.Length] };
            var all = s.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < s.legTargets.Length; i++)
            {
                if (s.legTargets[i] == null) continue;
                string wantName = s.legTargets[i].name.Replace("_target", "_hint");
                foreach (var t in all) if (t.name == wantName) { h.Hint[i] = t; h.Def[i] = t.localPosition; break; }
            }
            Hints[key] = h;
            return h;
        }
        static void RestoreHints(SandSpiderAI s)
        {
            // Returns the hints to the local positions stored when they were cached. Nothing
            // happens unless ApplyLegRoles has moved a hint since the last restore.
            if (!Hints.TryGetValue(s.GetInstanceID(), out var h) || !h.Mod) return;
            for (int i = 0; i < h.Hint.Length; i++)
                if (h.Hint[i] != null) h.Hint[i].localPosition = h.Def[i];
            h.Mod = false;
        }

        // While a grip is in play, the shoulder and leg bones under the Armature may turn no
        // faster than a fixed rate from their last written rotation, so the limbs damp rather
        // than snap. Released bones fall back to the game's pose.
        static void LimitShoulders(SandSpiderAI s, bool holding)
        {
            int key = s.GetInstanceID();
            // Built once per spider. It skips transforms that carry a TwoBoneIKConstraint and
            // keeps only those with an ancestor named Armature, taking the first match for each
            // name.
            if (!Shoulders.TryGetValue(key, out var sj))
            {
                sj = new SJ { Bone = new Transform[ShoulderNames.Length],
                              Prev = new Quaternion[ShoulderNames.Length] };
                var all = s.GetComponentsInChildren<Transform>(true);
                foreach (var t in all)
                {
                    if (t.GetComponent("TwoBoneIKConstraint") != null) continue;
                    bool inArmature = false;
                    for (Transform p = t.parent; p != null; p = p.parent)
                        if (p.name == "Armature") { inArmature = true; break; }
                    if (!inArmature) continue;
                    for (int i = 0; i < ShoulderNames.Length; i++)
                        if (t.name == ShoulderNames[i] && sj.Bone[i] == null) sj.Bone[i] = t;
                }
                for (int i = 0; i < sj.Bone.Length; i++)
                    if (sj.Bone[i] != null) sj.Prev[i] = sj.Bone[i].localRotation;
                Shoulders[key] = sj;
            }
            float stepA = ShoulderDegPerSec * Time.deltaTime;
            for (int i = 0; i < sj.Bone.Length; i++)
            {
                var t = sj.Bone[i];
                if (t == null) continue;
                var cur = t.localRotation;
                // Limiting needs both this call and the previous one to be holding. On the first
                // held call, Prev still holds the game's pose, so the limb starts from it without
                // a jump.
                if (holding && sj.Held)
                {
                    cur = Quaternion.RotateTowards(sj.Prev[i], cur, stepA);
                    t.localRotation = cur;
                }
                // When not holding, Prev tracks the game's rotation each call, so the next hold
                // starts from the current pose.
                sj.Prev[i] = cur;
            }
            sj.Held = holding;
        }

        // The ground height under pt, or fallbackY when nothing is hit.
        static Vector3 OnGround(Vector3 pt, float fallbackY)
        {
            // The ray starts 2 units above pt and is 6 long, so it finds ground from 2 above to 4
            // below. Triggers are ignored.
            if (StartOfRound.Instance != null
                && Physics.Raycast(pt + Vector3.up * 2f, Vector3.down, out var gh, 6f,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore))
                pt.y = gh.point.y;
            else
                pt.y = fallbackY;
            return pt;
        }

        static void ApplyLegRoles(SandSpiderAI s, Vector3 foot, float grip)
        {
            // Move the spider's ACTUAL feet (the game already runs IK on them). Smooth the
            // target so the feet move CONTINUOUSLY rather than jumping each time it refreshes.
            var tg = s.legTargets;
            int[] roles = RolesFor(s);
            var hs = HintsFor(s);
            // The smoothing state is rebuilt when the number of leg targets changes. A fresh state
            // has Last at -10, so the first call snaps.
            if (!Smooth.TryGetValue(s.GetInstanceID(), out var ls) || ls.Cur == null || ls.Cur.Length != tg.Length)
            {
                ls = new LS { Cur = new Vector3[tg.Length], Last = -10f }; Smooth[s.GetInstanceID()] = ls;
            }
            bool snap = Time.time - ls.Last > 0.3f;          // fresh: snap, don't glide from stale
            ls.Last = Time.time;
            float maxMove = LegSpeed * Time.deltaTime;       // the speed the feet close on the target
            var wp = s.transform.position;
            // The spider's x scale, clamped to 0.3–2, scales only the offsets around its own body,
            // not those placed on the victim.
            float sc = Mathf.Clamp(s.transform.localScale.x, 0.3f, 2f);
            Vector3 fwd = s.meshContainer != null ? s.meshContainer.forward : s.transform.forward;
            // Forward is flattened. It falls back to world forward when the mesh faces almost
            // straight up or down.
            fwd.y = 0f; fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
            // Cross(up, forward) points to the spider's right in Unity's left-handed axes, so side
            // -1 places a leg to the left.
            Vector3 rgt = Vector3.Cross(Vector3.up, fwd);
            // The flat direction from the victim to the spider.
            Vector3 away = wp - foot; away.y = 0f;
            // When the victim stands at the spider's centre, the spider's backward direction is
            // used instead.
            away = away.sqrMagnitude < 0.01f ? -fwd : away.normalized;
            for (int i = 0; i < tg.Length && i < roles.Length; i++)
            {
                if (roles[i] < 0 || tg[i] == null) continue;
                // An even role is a left leg (side -1); an odd role is a right leg (+1).
                int rn = roles[i] / 2; float side = (roles[i] % 2 == 0) ? -1f : 1f;
                Vector3 pt; float lift;
                switch (rn)
                {
                    case 0: // Front legs: high on the victim
                        pt = foot + Vector3.up * 1.45f + away * 0.30f + rgt * side * 0.25f; lift = 0.00f; break;
                    case 1: // Tall legs
                        pt = foot + Vector3.up * 1.30f + away * 0.30f + rgt * side * 0.50f; lift = 0.05f; break;
                    case 2: // Second legs
                        pt = foot + Vector3.up * 1.05f + away * 0.30f + rgt * side * 0.65f; lift = 0.10f; break;
                    case 3: // Side legs: on the ground, out to the sides
                        pt = OnGround(wp + rgt * side * 1.55f * sc - fwd * 0.20f * sc, wp.y); lift = 0.25f; break;
                    case 4: // Middle legs: on the ground, further back
                        pt = OnGround(wp + rgt * side * 1.25f * sc - fwd * 1.0f * sc, wp.y); lift = 0.30f; break;
                    default: // Back legs: tucked under the rear of the body
                        pt = wp + rgt * side * 0.35f * sc - fwd * 0.55f * sc + Vector3.down * 0.80f * sc; lift = 0.50f; break;
                }
                // Example: at grip 0.5 the front legs weigh 0.8 and the back legs 0.3; at grip
                // 0.25 the back legs weigh 0 and stay where the game placed them.
                float w = Mathf.Clamp01(grip * 1.6f - lift);   // lifted late within the locked phase

                // The hint: the solver's bend direction, blended out to the side (and forward for
                // the front three pairs) as the grip tightens.
                var hint = hs.Hint[i];
                if (hint != null)
                {
                    // The hint reaches its full side position at a grip of 0.25.
                    var wantW = wp + Vector3.up * 0.6f * sc + rgt * side * 1.6f * sc
                              + (rn <= 2 ? fwd * 0.6f * sc : Vector3.zero);
                    var wantP = hint.parent != null ? hint.parent.TransformPoint(hs.Def[i]) : hs.Def[i];
                    hint.position = Vector3.Lerp(wantP, wantW, Mathf.Clamp01(grip * 4f));
                    hs.Mod = true;
                }

                // Target = blend(ground rest, pt by w); close on it a little further each
                // frame while the limb is being moved (never a snap).
                if (w > 0f)
                {
                    // The target blends from where the game placed the IK target toward the pose
                    // point.
                    var target = Vector3.Lerp(tg[i].position, pt, w);
                    // After a gap of over 0.3 s, the smoothed foot restarts from the game's
                    // position rather than from a stale one.
                    if (snap) ls.Cur[i] = tg[i].position;
                    ls.Cur[i] = Vector3.MoveTowards(ls.Cur[i], target, maxMove);
                    tg[i].position = ls.Cur[i];
                }
                else
                {
                    // The smoothed position follows the game while at rest, so a later lift starts
                    // from there.
                    ls.Cur[i] = tg[i].position;                // follow the ground when at rest
                }
            }
        }

        // The mask hold: the legs close on the masked player, or below the mouth once it is a corpse.
        static void ApplyMaskHold(SandSpiderAI s)
        {
            // Does nothing for a spider without a mask hold.
            if (!MaskHolds.TryGetValue(s.NetworkObjectId, out var mh)) return;
            Vector3 foot;
            if (mh.Corpse)
            {
                if (s.mouthTarget == null) return;
                // On a corpse the legs close 1 unit below the mouth target. The pose is skipped if
                // the mouth target is missing.
                foot = s.mouthTarget.position + Vector3.down * 1.0f;
            }
            else
            {
                if (mh.Victim == null)
                {
                    var nm = NetworkManager.Singleton;
                    if (nm == null || nm.SpawnManager == null
                        || !nm.SpawnManager.SpawnedObjects.TryGetValue(mh.Masked, out var no)
                        || no == null) return;
                    // The masked player's transform is looked up once and kept. If the object is
                    // not spawned, that frame's pose is skipped.
                    mh.Victim = no.transform;
                }
                foot = mh.Victim.position;
            }
            // The hold tightens over 0.7 s: 0.35 s after it starts, the grip passed in is 0.5.
            ApplyLegRoles(s, foot, Mathf.Clamp01((Time.time - mh.Since) / 0.7f));
        }

        /// <summary>
        /// Mask holds keyed by the spider's NetworkObjectId.
        /// </summary>
        static readonly Dictionary<ulong, MH> MaskHolds = new Dictionary<ulong, MH>();
        static readonly List<int> order = new List<int>();
        class MH
        {
            public ulong Masked;
            public bool Corpse;
            public float Since;
            public int[] Order;
            public Transform Victim;
        }
        internal static void MaskHoldStart(ulong spider, ulong masked)
        {
            // Replaces any earlier hold for this spider and restarts the 0.7 s ramp.
            MaskHolds[spider] = new MH { Masked = masked, Since = Time.time };
        }
        internal static void MaskHoldCorpse(ulong spider)
        {
            // Only marks an existing hold; a spider without one is left untouched.
            if (MaskHolds.TryGetValue(spider, out var m)) m.Corpse = true;
        }
        internal static void MaskHoldEnd(ulong spider) { MaskHolds.Remove(spider); }

        // Every leg's IK for this spider: on the grip, on the mask hold, and while it hangs in a trapdoor.
        internal static void Legs(SandSpiderAI s)
        {
            // Any exception ends this frame's posing and is not reported.
            try
            {
                if (s == null || s.NetworkObject == null || s.legTargets == null || s.legTargets.Length == 0) return;
                // Bones are rate-limited during an active grip, a mask hold, or a sink deeper than
                // 0.05.
                bool limit = (Grips.TryGetValue(s.NetworkObjectId, out var gL) && gL.Active)
                              || MaskHolds.ContainsKey(s.NetworkObjectId) || Trapdoor.DepthOf(s) > 0.05f;
                LimitShoulders(s, limit);
                if (!(Grips.TryGetValue(s.NetworkObjectId, out var g) && g.Active))
                {
                    // Hints are restored only when no mask hold is running, because ApplyMaskHold
                    // poses them. The mask hold is applied before the spin and trapdoor checks.
                    if (!MaskHolds.ContainsKey(s.NetworkObjectId)) RestoreHints(s);
                    ApplyMaskHold(s);
                    float depth = Trapdoor.DepthOf(s);
                    // Yield to the spin's own animation while one is playing.
                    if (SpoolingF != null && SpoolingF.GetValue(s) is bool sp && sp) return;
                    if (depth > 0.05f)
                    {
                        // Hanging in the trapdoor: the legs draw in under the body and hang down
                        // with it, blending in as it sinks.
                        Vector3 target = s.transform.position + Vector3.down * 0.3f;
                        // The trapdoor pose is fully in place at a depth of 0.8; at a depth of 0.4
                        // it is half blended.
                        float riseW = Mathf.Clamp01(depth / 0.8f);
                        int[] lr = RolesFor(s);
                        Vector3 fwdB = s.meshContainer != null ? s.meshContainer.forward : s.transform.forward;
                        fwdB.y = 0f; fwdB = fwdB.sqrMagnitude < 0.01f ? Vector3.forward : fwdB.normalized;
                        var rgt = Vector3.Cross(Vector3.up, fwdB);
                        float sc = Mathf.Clamp(s.transform.localScale.x, 0.3f, 2f);
                        for (int i = 0; i < s.legTargets.Length; i++)
                        {
                            var t = s.legTargets[i];
                            if (t == null) continue;
                            // Each target's flat offset from a point 0.3 below the body is split
                            // into an across part and an along part. A leg without a role takes
                            // its side from the sign of the across part.
                            var off = t.position - target; off.y = 0f;
                            float across = Vector3.Dot(off, rgt);
                            float side = i < lr.Length && lr[i] >= 0 ? (lr[i] % 2 == 0 ? -1f : 1f)
                                : (across < 0f ? -1f : 1f);
                            Vector3 along = off - rgt * across;
                            // The spread is a quarter of the across distance, but at least 0.5 ×
                            // scale. The along distance shrinks to a quarter.
                            float spread = side * Mathf.Max(Mathf.Abs(across) * 0.25f, 0.5f * sc);
                            Vector3 want = target + along * 0.25f + rgt * spread
                                           + Vector3.down * depth * (0.6f + 0.4f * Mathf.Clamp01((depth - 1f) / 1f));
                            t.position = Vector3.Lerp(t.position, want, riseW);
                        }
                        // One leg reaches for the burrow's pull point: the one pointing most forward
                        // and toward it, when none is chosen yet.
                        if (TrapdoorBurrow.PullPoint(s, out var pullPt, out var burrow))
                        {
                            var tg = s.legTargets;
                            // A pull leg is chosen only when none is valid. Each leg is scored by
                            // its rest offset forward plus half its offset toward the pull point.
                            // The chosen index is stored on the burrow, so it stays the same on
                            // later frames.
                            if (burrow.PullLeg < 0 || burrow.PullLeg >= tg.Length || tg[burrow.PullLeg] == null)
                            {
                                Vector3 fwdP = s.meshContainer != null ? s.meshContainer.forward : s.transform.forward;
                                Vector3 toPull = pullPt - s.transform.position; toPull.y = 0f;
                                float best = float.MinValue;
                                for (int i = 0; i < tg.Length; i++)
                                {
                                    if (tg[i] == null || s.legDefaultPositions == null || i >= s.legDefaultPositions.Length
                                        || s.legDefaultPositions[i] == null) continue;
                                    Vector3 rest = s.legDefaultPositions[i].position - s.transform.position; rest.y = 0f;
                                    float score = Vector3.Dot(rest, fwdP) + 0.5f * Vector3.Dot(rest, toPull.normalized);
                                    if (score > best) { best = score; burrow.PullLeg = i; }
                                }
                            }
                            // The chosen leg is pinned exactly at the pull point, after the blend
                            // above.
                            if (burrow.PullLeg >= 0 && burrow.PullLeg < tg.Length && tg[burrow.PullLeg] != null)
                                tg[burrow.PullLeg].position = pullPt;
                        }
                    }
                    return;
                }
                // The grip: turn the body toward the victim and close the legs on them.
                var ps = StartOfRound.Instance.allPlayerScripts;
                // An out-of-range or missing victim skips the grip pose for this frame.
                if (g.Victim < 0 || g.Victim >= ps.Length || ps[g.Victim] == null) return;
                var victim = ps[g.Victim].transform;
                if (s.meshContainer != null)
                {
                    Vector3 to = victim.position - s.transform.position; to.y = 0f;
                    if (to.sqrMagnitude > 0.01f)
                    {
                        var look = Quaternion.LookRotation(to);
                        // The owner writes the private rotation target through reflection. Other
                        // machines write meshContainerServerRotation as Euler angles.
                        if (s.IsOwner)
                        {
                            if (TurnTarget != null) TurnTarget.SetValue(s, look);
                        }
                        else s.meshContainerServerRotation = look.eulerAngles;
                    }
                }
                // Closes the legs on the victim according to the current grip value.
                ApplyLegRoles(s, victim.position, g.Grip);
            }
            catch (Exception) { }
        }
    }
}
