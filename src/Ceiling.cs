/*
 * Adds a ceiling and tree ambush to the sand spider, plus stalking, a web pull and a grab, kept in
 * one CS record per spider keyed by instance ID. On the owner, Interval runs in place of the base
 * AI update while the spider is in behaviour state 0. It picks a spot with a ceiling or a tree,
 * walks there and starts the climb, and it steers the navigation agent during the stalk, web and
 * grab. Frame runs every frame and advances the Mode machine: Walk, Rising, Waiting, Dropping,
 * then Done, Walk or Stalk, with Stalk leading on to Web and Grab. Frame then rolls, fades and
 * places the mesh and legs. The static lastCeilY is written by GoalAbove and TreeGoal, and
 * Interval reads it right after that call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace SpiderCocoon
{
    /// <summary>
    /// Indoors, a sand spider walks to a spot with a ceiling above it, climbs up and waits there upside
    /// down. When someone passes underneath, it drops on them and gives chase. Outdoors the same spider
    /// climbs a tree trunk instead, comes down to stalk a passing player, shoots a web line at a player
    /// who gets away, and reels them in to grab and bite them.
    /// </summary>
    internal static class Ceiling
    {
        /// <summary>
        /// Layer mask for the upward ceiling cast in GoalAbove and for the line of sight from a
        /// player's eye to a spider waiting on the ceiling.
        /// </summary>
        private const int RoomMask = 256;
        /// <summary>
        /// A single-layer bit used for the trunk casts. It is also added to the room-and-collider
        /// mask in the sight, cloak and web checks.
        /// </summary>
        private const int Walls = 1 << 25;
        /// <summary>
        /// Seconds a roaming spider must spend in Walk, counted from cs.Since, before Interval
        /// looks for a player to stalk. LetGo and WebFrame backdate Since against this value to
        /// shorten the wait.
        /// </summary>
        private const float RoamBeforeStalk = 20f;

        private static float YawOf(Transform tr)
        {
            // A null transform gives 0, so Diag can still log when the mesh container is missing.
            return tr != null ? tr.eulerAngles.y : 0f;
        }

        // Whether a targetable player stands within the given horizontal distance (and 6 m height).
        private static bool SomeoneNear(SandSpiderAI s, float metres)
        {
            // The distance test compares squared lengths. With metres 10 the limit is 100, so a
            // player 6 m and 8 m off on the two axes gives 36 + 64 = 100, which is not below 100
            // and does not count.
            Vector3 me = s.transform.position;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !s.PlayerIsTargetable(p, false, false, true))
                    continue;
                Vector3 pp = p.transform.position;
                // The 6 m vertical band leaves out targetable players on a floor above or below.
                if (Mathf.Abs(pp.y - me.y) > 6f)
                    continue;
                if (new Vector2(pp.x - me.x, pp.z - me.z).sqrMagnitude < metres * metres)
                    return true;
            }
            return false;
        }

        // Verbose snapshot of one spider: logged when its mode or behaviour state changes, and every half
        // second while a player is within 2.6 m of it.
        internal static void Diag(SandSpiderAI s)
        {
            // Dead or missing spiders are never logged, and the rest of the method runs only when
            // both the debug flag and the verbose flag are on.
            if (s == null || s.isEnemyDead) return;

            if (!Plugin.DebugLogging.Value || !Plugin.VerboseLogs.Value)
                return;

            // Passing false means diagnostics never create a record; a spider Interval has not yet
            // touched logs nothing.
            CS cs = Get(s, false);
            if (cs == null)
                return;

            // A weak table, so a spider's diagnostic record disappears with the spider and needs
            // no pruning.
            DiagState ds = DiagStates.GetOrCreateValue(s);
            int state = s.currentBehaviourStateIndex;
            string tag = s.GetInstanceID().ToString();
            // True on the first call for this spider, and whenever the Mode or the base behaviour
            // state differs from the pair logged last time.
            bool changed = !ds.Inited || ds.LastMode != cs.M || ds.LastState != state;

            PlayerControllerB nearest = null;
            float nearestDist = 9999f;
            // Unlike the targeting checks, this only skips players who are not controlled or are
            // dead; targetability is reported in the log line instead.
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead)
                    continue;
                // The player's position is brought down to the spider's height, so the distance is
                // horizontal only.
                Vector3 v = new Vector3(p.transform.position.x, s.transform.position.y, p.transform.position.z);
                float d = Vector3.Distance(v, s.transform.position);
                if (d < nearestDist)
                {
                    nearestDist = d;
                    nearest = p;
                }
            }

            bool near = nearest != null && nearestDist < 2.6f;
            // Without a change, a line is written only while someone is within 2.6 m and the
            // half-second throttle has run out. Example: last near-log at t=10.0 sets Next to
            // 10.5, so the next NEAR line comes at t=10.5 at the earliest.
            if (!changed && !(near && Time.time >= ds.Next))
                return;
            if (near)
                ds.Next = Time.time + 0.5f;

            Transform mesh = s.meshContainer;
            float freshYaw = YawOf(s.transform);
            float meshYaw = YawOf(mesh);
            float yawDiff = Mathf.Abs(Mathf.DeltaAngle(freshYaw, meshYaw));
            // -1 marks a missing mesh container in the log.
            float meshGap = mesh != null ? Vector3.Distance(mesh.position, s.transform.position) : -1f;
            NavMeshAgent agent = s.agent;
            // Either reflected field may be missing; the log then shows "-" for the chase timer
            // and nothing for watchFromDistance.
            object chase = ChaseTimerF != null ? ChaseTimerF.GetValue(s) : null;
            object watch = WatchF != null ? WatchF.GetValue(s) : null;
            string tid = s.targetPlayer != null ? s.targetPlayer.playerClientId.ToString() : "none";
            // Produces "CHANGE Walk/0 -> " style text on a change, "first -> " on the first line,
            // or "NEAR" for the throttled proximity lines.
            string verb = changed ? "CHANGE " + (ds.Inited ? ds.LastMode.ToString() + "/" + ds.LastState.ToString() + " -> " : "first -> ") : "NEAR";

            Plugin.Verbose("Spider diag [" + tag + "] " + verb + cs.M.ToString() + "/state " + state.ToString() +
                " | nearest player " + (nearest != null ? nearest.playerClientId.ToString() : "-") + " at " + nearestDist.ToString("0.0") + " m" +
                (nearest != null ? " (targetable " + s.PlayerIsTargetable(nearest, false, false, true).ToString() +
                    ", cocooned " + Cocoon.IsCocooned(nearest).ToString() +
                    ", venomed " + Cocoon.IsVenomed(nearest).ToString() +
                    ", immune " + Cocoon.IsImmune(nearest).ToString() + ")" : "") +
                " | target " + tid + " chaseTimer " + (chase != null ? ((float)chase).ToString("0.0") : "-") +
                " watchFromDistance " + (watch != null ? watch.ToString() : "") +
                " | ghostYaw " + freshYaw.ToString("0") + " meshYaw " + meshYaw.ToString("0") + " diff " + yawDiff.ToString("0") +
                " | mesh-to-ghost " + meshGap.ToString("0.0") + " m, meshTarget-to-ghost " +
                (mesh != null ? Vector3.Distance(s.meshContainerTarget, s.transform.position).ToString("0.0") : "-") +
                " | agent " + (agent != null ? "en=" + agent.enabled.ToString() +
                    " onMesh=" + (agent.enabled && agent.isOnNavMesh).ToString() +
                    " stopped=" + (agent.enabled && agent.isStopped).ToString() +
                    " speed=" + agent.speed.ToString("0.0") +
                    " vel=" + agent.velocity.magnitude.ToString("0.0") +
                    " path=" + (agent.enabled ? agent.pathStatus.ToString() : "-") : "none") +
                " | spiderSpeed " + s.spiderSpeed.ToString("0.0") +
                " special " + s.inSpecialAnimation.ToString() +
                " stun " + s.stunNormalizedTimer.ToString("0.0") +
                " | tree " + cs.Tree.ToString() + " roam " + cs.Roam.ToString() + " frozen " + cs.Frozen.ToString() +
                " web " + SpiderWeb.IsActive(s).ToString());

            // Stored after logging, so the next call compares against what was just reported.
            ds.LastMode = cs.M;
            ds.LastState = state;
            ds.Inited = true;
        }

        /// <summary>
        /// Every spider's ambush record, keyed by GetInstanceID. Get adds entries and PruneGone
        /// removes the ones whose spider is gone; nothing else removes them.
        /// </summary>
        private static readonly Dictionary<int, CS> All = new Dictionary<int, CS>();
        /// <summary>
        /// Reflected handles on SandSpiderAI members. Any of them may be null if the member is not
        /// found, and each use below checks for that before calling or reading it.
        /// </summary>
        private static readonly MethodInfo LookAtF = AccessTools.Method(typeof(SandSpiderAI), "SetSpiderLookAtPosition");
        private static readonly MethodInfo CalcMeshPath = AccessTools.Method(typeof(SandSpiderAI), "CalculateSpiderPathToPosition");
        private static readonly FieldInfo HeldBody = AccessTools.Field(typeof(SandSpiderAI), "currentlyHeldBody");
        private static readonly FieldInfo ChaseTimerF = AccessTools.Field(typeof(SandSpiderAI), "chaseTimer");
        private static readonly FieldInfo WatchF = AccessTools.Field(typeof(SandSpiderAI), "watchFromDistance");
        /// <summary>
        /// Shared by all spiders, so the "no spot" debug message appears at most once per 10 s in
        /// total.
        /// </summary>
        private static float lastNoSpot = -100f;
        /// <summary>
        /// The mesh rotation saved by ApplyRoll or ApplyTrunk, kept per spider in a weak table so
        /// it goes away with the spider.
        /// </summary>
        private static readonly ConditionalWeakTable<SandSpiderAI, RollHolder> Rolls = new ConditionalWeakTable<SandSpiderAI, RollHolder>();
        /// <summary>
        /// Resolved by name at load; when it is null, WebBlocker simply has no door rule.
        /// </summary>
        private static readonly Type DoorType = AccessTools.TypeByName("DoorLock");

        /// <summary>
        /// What Diag last reported for one spider and when it may report the next proximity line.
        /// </summary>
        private sealed class DiagState
        {
            public Mode LastMode;
            public int LastState = -99;
            public float Next;
            public bool Inited;
        }
        private static readonly ConditionalWeakTable<SandSpiderAI, DiagState> DiagStates = new ConditionalWeakTable<SandSpiderAI, DiagState>();

        // The mesh rotation from before a roll was applied, so it can be restored.
        private sealed class RollHolder
        {
            /// <summary>
            /// Has is false until a roll is saved and again after UndoRoll restores it, so each
            /// saved rotation is restored at most once.
            /// </summary>
            public Quaternion Pre;
            public bool Has;
        }

        /// <summary>
        /// Done marks an ambush handed over to the base AI's chase. It persists while the base AI
        /// is out of state 0, and Interval turns it back into Walk once the spider is back in state
        /// 0.
        /// </summary>
        internal enum Mode { Walk, Rising, Waiting, Dropping, Done, Stalk, Web, Grab }

        /// <summary>
        /// Per-spider ambush state. It is read and written by Interval and Frame and their helpers,
        /// and it lives in All.
        /// </summary>
        internal class CS
        {
            public Mode M;
            /// <summary>
            /// The nav position of the chosen ceiling spot or tree spot; only meaningful while
            /// HasNode is true.
            /// </summary>
            public Vector3 Node;
            public bool HasNode;
            /// <summary>
            /// Metres the mesh is lifted above the spider's nav position: raised while Rising,
            /// lowered while Dropping, and eased to 0 in the other modes.
            /// </summary>
            public float Height;
            /// <summary>
            /// The height Rising moves toward. It starts equal to StartGoal, and near the top of a
            /// ceiling climb Frame keeps adjusting it so the highest foot stops short of the
            /// ceiling.
            /// </summary>
            public float Goal;
            /// <summary>
            /// Start time of the current phase. Most transitions reset it, timeouts are measured
            /// from it, and StalkFrame compares it with StalkMinFor to tell one stalk from the
            /// next.
            /// </summary>
            public float Since;
            /// <summary>
            /// Earliest time Interval may call PickNode again, one second after the last try.
            /// </summary>
            public float NextPick;
            /// <summary>
            /// Descent speed in m/s while Dropping: fixed for a calm climb down, growing each frame
            /// for a fall onto a player.
            /// </summary>
            public float FallSpeed;
            /// <summary>
            /// Set by Roll. While true, the spider keeps its normal behaviour and makes no ceiling
            /// ambush until Interval rerolls.
            /// </summary>
            public bool Skip;
            /// <summary>
            /// One throttle shared by Frame's leg debug (1 s), StalkFrame (1 s) and WebFrame (0.5
            /// s).
            /// </summary>
            public float NextLog;
            /// <summary>
            /// Current roll angle in degrees, 0 upright to 180 upside down, recomputed each frame
            /// from Height.
            /// </summary>
            public float Roll;
            /// <summary>
            /// The climb height chosen when Rising began. The roll, fade, turn and trunk fit are
            /// all measured as fractions of it.
            /// </summary>
            public float StartGoal;
            /// <summary>
            /// Height and roll when the drop began, captured on the first Dropping frame so the
            /// spider rights itself over the first quarter of the way down. A value of 0 or less
            /// means not yet captured.
            /// </summary>
            public float DropFrom;
            public float DropRoll;
            public bool Tree;
            /// <summary>
            /// The tree's transform position; trunk casts aim horizontally toward it.
            /// </summary>
            public Vector3 TreePos;
            /// <summary>
            /// Latest trunk hit point and horizontal outward normal from FindTrunk or UpdateWall.
            /// They are used only while HasWall is true.
            /// </summary>
            public Vector3 WallP;
            public Vector3 WallN;
            public bool HasWall;
            /// <summary>
            /// How far the body pivot stands out from the trunk hit point along WallN. FitTrunk
            /// adjusts it within -2 to 4 m.
            /// </summary>
            public float Stand = 1f;
            /// <summary>
            /// How far the body has turned head-down on the trunk, 0 to 1.
            /// </summary>
            public float Turn;
            /// <summary>
            /// World y of the ceiling being climbed toward, copied from lastCeilY. -99999 (any
            /// value at or below -1000) means there is no ceiling to fit against, as for trees.
            /// </summary>
            public float CeilY = -99999f;
            /// <summary>
            /// When the spider reached its spot while its body still lagged behind; -1 when not
            /// waiting for it.
            /// </summary>
            public float ArriveAt = -1f;
            /// <summary>
            /// The opacity ForcedOpacity hands out while FadeActive is set.
            /// </summary>
            public float Opacity = 1f;
            /// <summary>
            /// Latched on whenever the spider is raised or cloaked; ForcedOpacity clears it once
            /// the spider is down and uncloaked.
            /// </summary>
            public bool FadeActive;
            /// <summary>
            /// The player a drop is aimed at; null means a calm climb down.
            /// </summary>
            public PlayerControllerB Target;
            /// <summary>
            /// Set when a tree spider comes down to stalk rather than pounce, so landing leads into
            /// Stalk.
            /// </summary>
            public bool Stalk;
            public PlayerControllerB StalkTarget;
            public PlayerControllerB GrabTarget;
            /// <summary>
            /// Grows while anyone sees the stalking spider and decays while unseen; past 16 the
            /// stalk is abandoned.
            /// </summary>
            public float Meter;
            /// <summary>
            /// True while any targetable player sees the stalking spider; it then stands still.
            /// </summary>
            public bool Frozen;
            /// <summary>
            /// Closest horizontal distance the target has come during the stalk whose Since value
            /// is held in StalkMinFor.
            /// </summary>
            public float StalkMin = 999f;
            public float StalkMinFor = -1f;
            /// <summary>
            /// Until GrabCoolUntil, the player with client ID GrabCoolFor is not chased again; -1
            /// matches no player.
            /// </summary>
            public float GrabCoolUntil = -1f;
            public int GrabCoolFor = -1;
            /// <summary>
            /// When the spider first got within 6 m of its stalk target unseen; -1 when not in that
            /// state.
            /// </summary>
            public float CloseSince = -1f;
            public bool StalkLogged;
            public bool Roam;
            public bool Cloaked;
            /// <summary>
            /// Cloak opacity that eases toward the low value while watched and back to 1
            /// afterwards.
            /// </summary>
            public float CloakOp = 1f;
            public float WebT;
            /// <summary>
            /// Seconds the web line has been blocked in this shot.
            /// </summary>
            public float WebBlocked;
            /// <summary>
            /// Per player client ID, the last view angle to the spider and the time it was taken.
            /// CloakWithin uses these to work out how fast a player is turning toward it.
            /// </summary>
            public Dictionary<int, Vector2> PrevAng = new Dictionary<int, Vector2>();
            /// <summary>
            /// Renderers this code disabled, so exactly those are re-enabled later.
            /// </summary>
            public List<Renderer> Hidden = new List<Renderer>();
            public SandSpiderAI Spider;
        }

        internal static List<CS> AllStates()
        {
            // A copy, so callers can loop over it while records are added or pruned.
            return new List<CS>(All.Values);
        }

        // At the round's end: forgets the spiders that are gone.
        internal static void PruneGone()
        {
            // Walks a copy because removing from a Dictionary during its own enumeration throws.
            // Spider == null uses Unity's destroyed-object check.
            foreach (KeyValuePair<int, CS> kv in new List<KeyValuePair<int, CS>>(All))
                if (kv.Value.Spider == null || !kv.Value.Spider.IsSpawned) All.Remove(kv.Key);
        }

        internal static CS Get(SandSpiderAI s, bool create)
        {
            // A missing spider yields null. With create false, a spider that has no record also
            // yields null.
            if (s == null) return null;
            CS cs;
            int id = s.GetInstanceID();
            if (!All.TryGetValue(id, out cs) && create)
            {
                cs = new CS();
                cs.Since = Time.time;
                cs.Spider = s;
                All[id] = cs;
                // A new record gets its ceiling roll at once, so Skip is decided before Interval
                // first uses it.
                Roll(cs);
            }
            return cs;
        }

        /// <summary>
        /// Also excludes spiderlings, dead spiders and the whole feature when CeilingEnabled is
        /// off.
        /// </summary>
        internal static bool Applies(SandSpiderAI s)
        {
            // Indoors always; outdoors only for a spider that picked a tree or is roaming.
            return Plugin.CeilingEnabled.Value && s != null && !s.isEnemyDead
                && !Spiderling.Is(s) && (!Cocoon.SpiderOutdoors(s) || TreePerch.Chosen(s) || TreePerch.Roams(s));
        }

        private static void Roll(CS cs)
        {
            // The ambush happens with CeilingChance percent probability. Example: CeilingChance 30
            // skips every draw from 30 up to 100, so about 70% of rolls skip. Since is reset so
            // the 60 s reroll in Interval counts from here.
            cs.Skip = Random.Range(0f, 100f) >= Plugin.CeilingChance.Value;
            cs.Since = Time.time;
        }

        // Whether the spider is busy with its ambush (walking to its spot, up there, stalking or shooting).
        internal static bool Ambushing(SandSpiderAI s)
        {
            if (!Applies(s))
                return false;
            CS cs = Get(s, false);
            // A roaming spider outdoors counts as ambushing while it is in its roaming state.
            if (Cocoon.SpiderOutdoors(s) && TreePerch.Roams(s))
                return s.currentBehaviourStateIndex == 0;
            // A skipped spider, or one the base AI has taken out of state 0, is not ambushing.
            if (cs == null || cs.Skip || s.currentBehaviourStateIndex != 0)
                return false;
            // Walk counts only once a spot is chosen. Dropping, Done and Grab do not count.
            return cs.M == Mode.Rising || cs.M == Mode.Waiting || cs.M == Mode.Stalk || cs.M == Mode.Web || (cs.M == Mode.Walk && cs.HasNode);
        }

        /// <summary>
        /// A roaming spider in its roaming state; unlike Ambushing, this ignores Skip and Mode.
        /// </summary>
        internal static bool Stalker(SandSpiderAI s)
        {
            return Applies(s) && s.currentBehaviourStateIndex == 0 && TreePerch.Roams(s);
        }

        private static void SetHidden(SandSpiderAI s, CS cs, bool hide)
        {
            try
            {
                if (hide)
                {
                    // A second hide while already hidden is ignored, so the list is not rebuilt
                    // from renderers that are already disabled, which would then never be
                    // re-enabled.
                    if (cs.Hidden.Count > 0) return;
                    // Inactive renderers are left out - re-enabling one that already was would be wrong.
                    foreach (Renderer r in s.GetComponentsInChildren<Renderer>(false))
                    {
                        if (r != null && r.enabled)
                        {
                            cs.Hidden.Add(r);
                            r.enabled = false;
                        }
                    }
                }
                else
                {
                    foreach (Renderer r in cs.Hidden)
                        if (r != null) r.enabled = true;
                    cs.Hidden.Clear();
                }
            }
            catch (Exception) { }
        }

        // The first surface above the spider: how far to climb toward it, or -1 if there is none.
        private static float lastCeilY = -99999f;
        /// <summary>
        /// Casts straight up from 0.5 m above pos, up to 30 m, and returns the hit distance minus
        /// 2. Example: a ceiling 6 m above pos is hit at 5.5 m and gives a climb of 3.5 m. Callers
        /// reject results under 0.5, so a ceiling less than 3 m above the floor is never climbed.
        /// Every call overwrites the shared lastCeilY.
        /// </summary>
        private static float GoalAbove(Vector3 pos)
        {
            RaycastHit h;
            if (Physics.Raycast(new Ray(pos + Vector3.up * 0.5f, Vector3.up), out h, 30f, RoomMask))
            {
                lastCeilY = h.point.y;
                return h.distance - 2f;
            }
            lastCeilY = -99999f;
            return -1f;
        }

        // Returns false while the base update should be skipped.
        internal static bool Interval(SandSpiderAI s)
        {
            // A player the spider just let go of is left alone until the cooldown runs out.
            if (Applies(s) && s.IsOwner && s.currentBehaviourStateIndex == 2 && s.targetPlayer != null)
            {
                // Cooldown after a release. If the base AI has gone into chase state 2 after the
                // player this spider just let go of, the target is dropped and it returns to state
                // 0. The client ID is compared as an int against GrabCoolFor.
                CS cc = Get(s, false);
                if (cc != null && Time.time < cc.GrabCoolUntil && (int)s.targetPlayer.playerClientId == cc.GrabCoolFor)
                {
                    s.targetPlayer = null;
                    s.SwitchToBehaviourState(0);
                }
            }
            // From here on the code runs only for the owner in state 0; returning true lets the
            // base update run as usual.
            if (!Applies(s) || !s.IsOwner || s.currentBehaviourStateIndex != 0)
                return true;
            // A spider holding a body keeps its normal behaviour.
            if (HeldBody != null && HeldBody.GetValue(s) != null)
                return true;
            // The record is created on the first owner interval in state 0.
            CS cs = Get(s, true);
            // A player the spider has venomed is followed instead of going to the spot.
            if (cs.M == Mode.Walk && !cs.Roam)
            {
                // When Cocoon reports a player this spider has venomed, the ambush is dropped in
                // favour of the base chase. The same hand-off appears in Frame, StalkFrame,
                // WebFrame and ChaseAfterWeb: set the target, clear watchFromDistance, set the
                // chase timer to 12.5 and switch to state 2.
                PlayerControllerB vic = Cocoon.VenomVictimOf(s);
                if (vic != null)
                {
                    s.targetPlayer = vic;
                    if (WatchF != null) WatchF.SetValue(s, false);
                    if (ChaseTimerF != null) ChaseTimerF.SetValue(s, 12.5f);
                    s.SwitchToBehaviourState(2);
                    cs.M = Mode.Done;
                    cs.HasNode = false;
                    cs.Since = Time.time;
                    Plugin.Log.LogInfo("Ceiling spider: bit player " + vic.playerClientId + " on the way to its spot; it follows them instead.");
                    return true;
                }
            }
            // Back in state 0 after a hand-off, a new ambush starts with a fresh roll, so Skip is
            // decided again for each ambush.
            if (cs.M == Mode.Done)
            {
                cs.M = Mode.Walk;
                cs.HasNode = false;
                Roll(cs);
            }
            // Refreshed every interval, so a spider can start or stop roaming between ambushes.
            cs.Roam = TreePerch.Roams(s);
            if (cs.Roam && cs.M == Mode.Walk)
            {
                // A roaming spider that has roamed a while starts stalking the nearest player close enough
                // who is not looking at it.
                if (Plugin.TreeStalk.Value && Time.time - cs.Since > RoamBeforeStalk)
                {
                    // Outdoors and indoors use different trigger radii, and indoors adds a 3 m
                    // vertical limit so players on other floors are not picked.
                    bool outdoors = Cocoon.SpiderOutdoors(s);
                    PlayerControllerB pick = null;
                    // Starts as the trigger radius and shrinks to each accepted player's distance,
                    // so the loop keeps the nearest player who does not see the spider.
                    float dist = outdoors ? Plugin.StalkTriggerMeters.Value : Plugin.IndoorStalkTriggerMeters.Value;
                    Vector3 spot = s.transform.position;
                    foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                    {
                        if (p == null || !s.PlayerIsTargetable(p, false, false, true)) continue;
                        Vector3 pp = p.transform.position;
                        float d = Vector2.Distance(new Vector2(pp.x, pp.z), new Vector2(spot.x, spot.z));
                        if (d >= dist || (!outdoors && Mathf.Abs(pp.y - spot.y) > 3f)) continue;
                        float ang;
                        // Checked from 0.7 m above the spider, the same eye point StalkFrame uses
                        // for being seen.
                        bool seen = SeenBy(p, spot + Vector3.up * 0.7f, out ang);
                        if (seen)
                            continue;
                        dist = d;
                        pick = p;
                    }
                    if (pick != null)
                    {
                        // The same stalk reset is used when a tree spider lands to stalk. The new
                        // Since also makes StalkFrame start a fresh closest-distance record.
                        cs.StalkTarget = pick;
                        cs.StalkLogged = false;
                        cs.Meter = 0f;
                        cs.Frozen = false;
                        cs.CloseSince = -1f;
                        cs.M = Mode.Stalk;
                        cs.Since = Time.time;
                        Plugin.Log.LogInfo("Roaming spider: starts stalking player " + pick.playerClientId + " (" + dist.ToString("0.0") + " m away).");
                    }
                }
                if (cs.M == Mode.Walk)
                    return true;                 // not time yet (or no player close): roams as ever
            }
            // While shooting or holding a victim, the agent is parked on the spot and the base
            // update is skipped, so the base AI cannot walk it off.
            if (cs.M == Mode.Web || cs.M == Mode.Grab)
            {
                s.destination = s.transform.position;
                s.movingTowardsTargetPlayer = false;
                if (!s.inSpecialAnimation && s.agent.enabled && s.agent.isOnNavMesh)
                    s.agent.SetDestination(s.destination);
                s.SyncPositionToClients();
                return false;
            }
            // The stalk steers the agent toward the target, or holds it in place while Frozen. The
            // base update is skipped.
            if (cs.M == Mode.Stalk)
            {
                PlayerControllerB tg = cs.StalkTarget;
                // Since is not reset here, so a roaming spider that has passed RoamBeforeStalk can
                // pick a new target on the next interval.
                if (tg == null || tg.isPlayerDead)
                {
                    Plugin.Log.LogInfo("Stalk: target gone (interval).");
                    cs.M = Mode.Walk;
                    cs.HasNode = false;
                    return true;
                }
                s.destination = cs.Frozen ? s.transform.position : tg.transform.position;
                s.movingTowardsTargetPlayer = false;
                if (!s.inSpecialAnimation && s.agent.enabled && s.agent.isOnNavMesh)
                    s.agent.SetDestination(s.destination);
                s.SyncPositionToClients();
                return false;
            }
            if (cs.Skip)
            {
                // A skipped spider behaves normally and is rerolled every 60 s; Roll resets Since,
                // so each reroll starts a new 60 s.
                if (Time.time - cs.Since > 60f) Roll(cs);
                return true;
            }
            if (cs.M == Mode.Walk)
            {
                // PickNode is tried at most once a second while no spot is chosen.
                if (!cs.HasNode && Time.time >= cs.NextPick)
                {
                    cs.NextPick = Time.time + 1f;
                    PickNode(s, cs);
                }
                if (cs.HasNode)
                {
                    s.destination = cs.Node;
                    // The walk to the spot uses a fixed speed on both the agent and the synced
                    // value.
                    s.agent.speed = 4.25f;
                    s.spiderSpeed = 4.25f;   // SyncPositionToClients reads this, not the agent - keep the animation in step
                    // Arrival means within 1.6 m of the spot. After 45 s from the pick, the climb
                    // is attempted wherever the spider stands.
                    bool arrived = Vector3.Distance(s.transform.position, cs.Node) < 1.6f;
                    bool timeout = Time.time - cs.Since > 45f;
                    // If the body lags behind the spider on arrival, wait up to 8 s for it to catch up,
                    // then move it onto the spider before the climb.
                    float bodyGap = 0f;
                    if (s.meshContainer != null)
                    {
                        Vector3 m = s.meshContainer.position;
                        Vector3 t = s.transform.position;
                        bodyGap = Vector2.Distance(new Vector2(m.x, m.z), new Vector2(t.x, t.z));
                    }
                    bool wait = false;
                    // Example: arriving at t=100 with the body 1.2 m behind sets ArriveAt to 100.
                    // The spider then waits until the gap drops to 0.6 m or below, or until t=108,
                    // when the body is moved onto it.
                    if (arrived && !timeout && bodyGap > 0.6f)
                    {
                        if (cs.ArriveAt < 0f) cs.ArriveAt = Time.time;
                        wait = Time.time - cs.ArriveAt < 8f;
                    }
                    if ((arrived || timeout) && !wait)
                    {
                        float waited = cs.ArriveAt >= 0f ? Time.time - cs.ArriveAt : 0f;
                        cs.ArriveAt = -1f;
                        // Position, the internal position and the target are all set, so neither
                        // the smoothing nor the targeting pulls the body back to where it lagged.
                        if (bodyGap > 0.6f && s.meshContainer != null)
                        {
                            Vector3 spot = s.transform.position;
                            s.meshContainerPosition = spot;
                            s.meshContainer.position = spot;
                            s.meshContainerTarget = spot;
                            Plugin.Log.LogInfo("Ceiling spider: its body was " + bodyGap.ToString("0.0") + " m behind"
                                + (waited > 0f ? " after waiting " + waited.ToString("0.0") + " s for it" : "")
                                + "; moved it onto the spider before the climb.");
                        }
                        else if (waited > 0f)
                            Plugin.Log.LogInfo("Ceiling spider: its body caught up by itself (" + waited.ToString("0.0") + " s).");
                        // GoalAbove and TreeGoal both set lastCeilY, and it is copied a few lines
                        // below. Nothing may call GoalAbove in between, or a different ceiling
                        // would be recorded.
                        float goal = cs.Tree ? TreeGoal(s, cs) : GoalAbove(s.transform.position);
                        // Anything under 0.5 m is not worth climbing. The spot is dropped and
                        // PickNode tries another on a later interval.
                        if (goal >= 0.5f)
                        {
                            cs.Goal = goal;
                            cs.StartGoal = goal;
                            cs.CeilY = lastCeilY;   // which ceiling this spider is going to go up against
                            cs.M = Mode.Rising;
                            cs.Since = Time.time;
                            Plugin.Log.LogInfo("Ceiling spider: climbing up " + goal.ToString("0.0") + " m to the ceiling.");
                        }
                        else
                        {
                            cs.HasNode = false;
                            cs.Since = Time.time;
                        }
                    }
                }
            }
            // While up, down or on the way, the spider stays on its nav position with zero speed;
            // only the mesh moves.
            if (cs.M == Mode.Rising || cs.M == Mode.Waiting || cs.M == Mode.Dropping)
            {
                s.destination = s.transform.position;
                s.agent.speed = 0f;
                s.spiderSpeed = 0f;         // keep the broadcast in step with the stop, every update rather than once
            }
            // SetDestination is only issued when the agent is enabled and on the nav mesh and no
            // special animation is running.
            s.movingTowardsTargetPlayer = false;
            if (!s.inSpecialAnimation && s.agent.enabled && s.agent.isOnNavMesh)
                s.agent.SetDestination(s.destination);
            s.SyncPositionToClients();
            // Once it is no longer walking the mesh is pinned to the body: the targeting code may have moved
            // it toward a player who came near.
            if (cs.M == Mode.Rising || cs.M == Mode.Waiting || cs.M == Mode.Dropping)
                s.meshContainerTarget = s.meshContainerPosition;
            else if (s.navigateMeshTowardsPosition && CalcMeshPath != null
                // A tree or roaming spider keeps its mesh pinned to the body while walking, stalking or shooting.
                && !((cs.Tree || cs.Roam) && (cs.M == Mode.Walk || cs.M == Mode.Stalk || cs.M == Mode.Web)))
                CalcMeshPath.Invoke(s, null);
            // Reached for every ambush mode not already handled above, including Walk with or
            // without a spot, so the base update is skipped.
            return false;
        }

        // Outdoors: picks a reachable tree 6-50 m away and walks to the spot beneath it.
        private static bool PickTree(SandSpiderAI s, CS cs)
        {
            // Up to 12 random draws, repeats possible; a tree counts only at 6 to 50 m with a nav
            // mesh point within 5 m and a reachable path.
            GameObject[] trees = TreePerch.Trees();
            if (trees.Length == 0 || RoundManager.Instance == null) return false;
            Vector3 spot = s.transform.position;
            for (int i = 0; i < 12; i++)
            {
                GameObject t = trees[Random.Range(0, trees.Length)];
                if (t == null) continue;
                float d = Vector3.Distance(t.transform.position, spot);
                if (d < 6f || d > 50f) continue;
                Vector3 n = RoundManager.Instance.GetNavMeshPosition(t.transform.position, default(NavMeshHit), 5f, s.agent.areaMask);
                // Vector3.zero is taken as "no nav mesh point found".
                if (n == Vector3.zero) continue;
                if (!s.SetDestinationToPosition(n, true)) continue;   // path to the tree's own spot; the trunk is reached by climbing
                cs.Node = n;
                cs.HasNode = true;
                cs.M = Mode.Walk;
                cs.Since = Time.time;
                // The trunk's own position; the nav spot may lie up to 5 m from it.
                cs.TreePos = t.transform.position;
                Plugin.Log.LogInfo("Tree spider: heading to a tree " + d.ToString("0") + " m away ('" + t.name + "').");
                return true;
            }
            return false;
        }

        // Casts horizontally from the given height toward the tree to find its trunk.
        private static bool FindTrunk(SandSpiderAI s, CS cs, float h, out RaycastHit hit)
        {
            // Flattened so the cast stays horizontal. If the spider stands within 0.1 m of the
            // tree's position, its own forward is used instead.
            Vector3 dir = cs.TreePos - s.transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = s.transform.forward;
            dir.Normalize();
            // Looks 9 m ahead on the Walls layer only, ignoring triggers.
            return Physics.Raycast(new Ray(s.transform.position + Vector3.up * h, dir), out hit, 9f, Walls, QueryTriggerInteraction.Ignore);
        }

        // The climb height up a trunk, or -1 if no trunk was found from where the spider stands.
        private static float TreeGoal(SandSpiderAI s, CS cs)
        {
            RaycastHit h;
            // The trunk must be found 1.5 m above the spider's feet, or the tree is abandoned.
            if (!FindTrunk(s, cs, 1.5f, out h))
            {
                Plugin.Dbg("Tree spider: no trunk to cling to at that spot; picking another tree.");
                return -1f;
            }
            // The hit normal is flattened. When it is nearly vertical, as on a top face, the
            // direction from the hit point to the spider is used instead.
            Vector3 outward = h.normal;
            outward.y = 0f;
            if (outward.sqrMagnitude < 0.01f) outward = s.transform.position - h.point;
            outward.y = 0f;
            cs.WallP = h.point;
            cs.WallN = outward.normalized;
            cs.HasWall = true;
            // Stand and Turn start fresh for each climb.
            cs.Stand = 1f;
            cs.Turn = 0f;
            Plugin.Dbg("Tree spider: trunk '" + h.collider.name + "' (layer " + h.collider.gameObject.layer
                + ", tag " + h.collider.tag + ") " + h.distance.ToString("0.0") + " m away; climbing "
                + Plugin.TreeHeight.Value.ToString("0.0") + " m up it.");
            // A trunk has no ceiling, so lastCeilY is cleared. Interval then copies "none" into
            // CeilY and Frame skips the ceiling fit. The height returned is the TreeHeight
            // setting; the trunk itself is not measured.
            lastCeilY = -99999f;
            return Plugin.TreeHeight.Value;
        }

        // Spreads the legs out around the body and, the further the body has turned onto the trunk, rests
        // each foot against the bark.
        private static void LegsOnTrunk(SandSpiderAI s, CS cs, float f)
        {
            try
            {
                // Without leg arrays or a mesh there is nothing to place.
                if (s.legTargets == null || s.legDefaultPositions == null || s.meshContainer == null) return;
                Transform tr = s.meshContainer;
                Vector3 up = tr.up;
                // The body pivot, one metre along the mesh's up from its origin, matching the
                // point ApplyTrunk places.
                Vector3 pivot = tr.position + up;
                // f is the roll fraction from 0 to 1. Example: TreeLegSpread 150 at f 0.5 gives a
                // spread of 1.25.
                float spread = Mathf.Lerp(1f, Plugin.TreeLegSpread.Value / 100f, f);
                Vector3 gripDir = cs.HasWall ? cs.WallN : up;
                int n = Mathf.Min(s.legTargets.Length, s.legDefaultPositions.Length);
                for (int i = 0; i < n; i++)
                {
                    Transform tgt = s.legTargets[i];
                    Transform def = s.legDefaultPositions[i];
                    if (tgt == null || def == null) continue;
                    Vector3 rel = def.position - pivot;
                    Vector3 vert = up * Vector3.Dot(rel, up);
                    // The component of each default foot position along the body's up is kept, and
                    // the sideways part is scaled by spread.
                    Vector3 contact = pivot + vert + (rel - vert) * spread;
                    Vector3 p = contact;
                    if (f > 0.01f && cs.HasWall)
                    {
                        // Cast from outside the foot toward the trunk and rest the foot TreeGap short of the bark.
                        Vector3 o = contact + gripDir * 2f;
                        Vector3 d = new Vector3(cs.TreePos.x, o.y, cs.TreePos.z) - o;
                        d.y = 0f;
                        if (d.sqrMagnitude > 0.01f)
                        {
                            d.Normalize();
                            RaycastHit tw;
                            if (Physics.Raycast(new Ray(o, d), out tw, 5f, Walls, QueryTriggerInteraction.Ignore))
                                p = tw.point - d * Plugin.TreeGap.Value;
                        }
                    }
                    // Feet move from the spread position onto the bark as the body rolls, reaching
                    // the bark at f 1.
                    tgt.position = Vector3.Lerp(contact, p, f);
                }
            }
            catch (Exception) { }
        }

        // Re-finds the trunk at the height the body has reached.
        private static void UpdateWall(SandSpiderAI s, CS cs)
        {
            RaycastHit h;
            // Cast at Height + 1, the pivot height. A miss keeps the previous wall values.
            if (!FindTrunk(s, cs, cs.Height + 1f, out h))
                return;
            cs.WallP = h.point;
            Vector3 n = h.normal;
            n.y = 0f;
            // A nearly vertical normal is ignored, keeping the last usable one.
            if (n.sqrMagnitude > 0.01f)
                cs.WallN = n.normalized;
            cs.HasWall = true;
        }

        // Places the body against the trunk: it turns to face along the trunk, and near the top of the
        // climb flips head-down.
        private static void ApplyTrunk(SandSpiderAI s, CS cs, float f, Vector3 basePos)
        {
            Transform mesh = s.meshContainer;
            if (mesh == null)
                return;
            f = Mathf.Clamp01(f);
            // Saved just like in ApplyRoll, so UndoRoll and PreRotation work the same for trees.
            RollHolder rh = Rolls.GetOrCreateValue(s);
            rh.Pre = mesh.rotation;
            rh.Has = true;
            // Falls back to the direction from the tree to the spider, and then to world forward.
            Vector3 outward = cs.HasWall ? cs.WallN : s.transform.position - cs.TreePos;
            outward.y = 0f;
            outward = outward.sqrMagnitude > 0.01f ? outward.normalized : Vector3.forward;
            // The starting pose keeps only the current yaw.
            Quaternion upright = Quaternion.Euler(0f, mesh.eulerAngles.y, 0f);
            // The turn onto the trunk ramps over the last 20% of the climb. Example: with StartGoal 5
            // it starts at 4 m, is half done at 4.5 m and complete at 5 m.
            if (cs.M == Mode.Rising)
                cs.Turn = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((cs.Height - cs.StartGoal * 0.8f) / Mathf.Max(0.01f, cs.StartGoal * 0.2f)));
            else if (cs.M == Mode.Waiting)
                cs.Turn = 1f;
            // While dropping, the head-down turn shrinks with f, which itself eases to 0 as the
            // spider rights itself.
            float turn = cs.M == Mode.Dropping ? cs.Turn * f : cs.Turn;
            // The body's up faces away from the trunk. Its forward is world up rotated about that
            // axis by 180 times turn, so at 0 the head points up the trunk and at 1 straight down.
            Quaternion onTrunk = Quaternion.LookRotation(Quaternion.AngleAxis(180f * turn, outward) * Vector3.up, outward);
            Quaternion rot = Quaternion.Slerp(upright, onTrunk, f);
            // The pivot sits one metre above the base plus Height.
            Vector3 pivot = basePos + Vector3.up * (1f + cs.Height);
            // The trunk point pushed out by Stand, at the pivot's height.
            Vector3 atTrunk = (cs.HasWall ? cs.WallP : pivot) + outward * cs.Stand;
            atTrunk.y = pivot.y;
            // With f 0 the pivot stays above the nav position; with f 1 it sits against the trunk.
            Vector3 p = Vector3.Lerp(pivot, atTrunk, f);
            mesh.rotation = rot;
            // The mesh origin is set one unit back along the rotated up, so the rotation turns
            // around the pivot.
            mesh.position = p - rot * Vector3.up;
        }

        // How far the feet stand off the trunk on average, or NaN if that cannot be measured.
        private static float FootDot(SandSpiderAI s, CS cs)
        {
            float sum = 0f;
            int count = 0;
            try
            {
                if (s.legDefaultPositions != null && cs.HasWall)
                {
                    foreach (Transform t in s.legDefaultPositions)
                    {
                        if (t != null)
                        {
                            // Signed distance of each default foot position from the trunk hit
                            // point along the outward normal.
                            sum += Vector3.Dot(t.position - cs.WallP, cs.WallN);
                            count++;
                        }
                    }
                }
            }
            catch (Exception) { }
            // No wall or no legs gives NaN, which FitTrunk treats as "do not adjust".
            if (count <= 0)
                return float.NaN;
            return sum / count;
        }

        // Near the top of the climb, moves the body closer to or further from the trunk until the feet
        // stand TreeGap off it.
        private static void FitTrunk(SandSpiderAI s, CS cs)
        {
            // Only in Rising or Waiting, and only from 75% of StartGoal upward.
            if ((cs.M != Mode.Rising && cs.M != Mode.Waiting) || cs.Height < cs.StartGoal * 0.75f)
                return;
            float feet = FootDot(s, cs);
            if (float.IsNaN(feet))
                return;
            // Moves half the error per call. Example: TreeGap 0.2 with feet at 0.6 lowers Stand by
            // 0.2, from 1 to 0.8. The result is clamped to -2 to 4.
            cs.Stand = Mathf.Clamp(cs.Stand - (feet - Plugin.TreeGap.Value) * 0.5f, -2f, 4f);
        }

        // Picks a spot 6-50 m away with a ceiling above it (or a tree outdoors) and walks there.
        private static bool PickNode(SandSpiderAI s, CS cs)
        {
            // Outdoors or not is decided again on every pick.
            cs.Tree = Cocoon.SpiderOutdoors(s);
            if (cs.Tree)
                return PickTree(s, cs);
            if (s.allAINodes == null || s.allAINodes.Length == 0)
                return false;
            Vector3 spot = s.transform.position;
            // Up to 12 random AI nodes, repeats possible. A node counts at 6 to 50 m, with a
            // ceiling at least 0.5 m of climb above it, and a path that SetDestinationToPosition
            // accepts.
            for (int i = 0; i < 12; i++)
            {
                GameObject node = s.allAINodes[Random.Range(0, s.allAINodes.Length)];
                if (node == null) continue;
                float d = Vector3.Distance(node.transform.position, spot);
                if (d < 6f || d > 50f) continue;
                if (GoalAbove(node.transform.position) < 0.5f) continue;
                if (!s.SetDestinationToPosition(node.transform.position, true)) continue;
                cs.Node = node.transform.position;
                cs.HasNode = true;
                cs.M = Mode.Walk;
                cs.Since = Time.time;
                cs.ArriveAt = -1f;
                Plugin.Log.LogInfo("Ceiling spider: heading to a spot " + d.ToString("0") + " m away to climb the ceiling.");
                return true;
            }
            // Throttled through the shared lastNoSpot.
            if (Time.time - lastNoSpot > 10f)
            {
                lastNoSpot = Time.time;
                Plugin.Dbg("Ceiling spider: found no spot with a ceiling within reach (outdoors: " + s.isOutside
                    + ", nodes: " + s.allAINodes.Length + ", at " + spot + "); it stays put.");
            }
            return false;
        }

        // Runs every frame on the owner: climbing, waiting, dropping, stalking, the web and the grab, then
        // the visual placement of the body.
        internal static void Frame(SandSpiderAI s)
        {
            // Only the owner animates the climb; clients get opacity through ForcedOpacity.
            if (s == null || s.isEnemyDead || !s.IsOwner)
                return;
            CS cs = Get(s, false);
            if (cs == null || !Applies(s))
                return;
            float dt = Time.deltaTime;
            // While off the ground, the mesh target is held at the mesh's own position so
            // targeting cannot slide it.
            if (cs.M == Mode.Rising || cs.M == Mode.Waiting || cs.M == Mode.Dropping)
                s.meshContainerTarget = s.meshContainerPosition;
            // Hit or otherwise taken out of its roaming state while up there: it comes down.
            if ((cs.M == Mode.Rising || cs.M == Mode.Waiting) && s.currentBehaviourStateIndex != 0)
            {
                // Taken out of state 0 while up there, the spider climbs down calmly, because
                // Target is null.
                cs.M = Mode.Dropping;
                cs.FallSpeed = 0f;
                cs.Target = null;
                SetHidden(s, cs, false);
            }
            if ((cs.M == Mode.Stalk || cs.M == Mode.Web) && s.currentBehaviourStateIndex != 0)
            {
                Plugin.Log.LogInfo("Stalk: ended because the spider's behaviour state is now " + s.currentBehaviourStateIndex + ".");
                // The web line is stopped before leaving Web, so no line is left showing.
                if (cs.M == Mode.Web)
                    SpiderWeb.Stop(s);
                cs.M = Mode.Done;
            }
            // A victim who gets cocooned ends the grab with no release message and no cooldown.
            if (cs.M == Mode.Grab && cs.GrabTarget != null && Cocoon.IsCocooned(cs.GrabTarget))
            {
                cs.M = Mode.Done;
                cs.GrabTarget = null;
                cs.Since = Time.time;
            }
            // Hit while holding: a release is sent, the spider goes to Done and the cooldown is
            // set, as in LetGo, but Since is kept and the base state is left to the base AI.
            if (cs.M == Mode.Grab && s.currentBehaviourStateIndex != 0)
            {
                int victim = cs.GrabTarget != null ? (int)cs.GrabTarget.playerClientId : -1;
                Plugin.Log.LogInfo("Stalker grab: the spider lets go of player " + victim + " (it was hit).");
                if (victim >= 0) TrapdoorGrip.Send(s.NetworkObjectId, victim, 0f, TrapdoorGrip.Abort /* released */);
                cs.GrabTarget = null;
                cs.M = Mode.Done;
                float wait = Mathf.Max(0f, Plugin.StalkGrabCooldownSeconds.Value);
                cs.GrabCoolUntil = Time.time + wait;
                cs.GrabCoolFor = victim;
            }

            switch (cs.M)
            {
                case Mode.Rising:
                    // Climbs at CeilingRiseSpeed metres per second.
                    cs.Height = Mathf.MoveTowards(cs.Height, cs.Goal, Plugin.CeilingRiseSpeed.Value * dt);
                    // The 0.75 * StartGoal floor keeps a Goal pulled down by the ceiling fit from
                    // ending the climb early.
                    if (Mathf.Abs(cs.Height - cs.Goal) < 0.03f && cs.Height >= cs.StartGoal * 0.75f)
                    {
                        cs.M = Mode.Waiting;
                        cs.Since = Time.time;
                        // Logs the highest foot against the ceiling y for the gap tuning.
                        Plugin.Log.LogInfo("Ceiling spider: in place, waiting (highest foot at " + TopY(s).ToString("0.00")
                            + ", ceiling at " + cs.CeilY.ToString("0.00") + ").");
                    }
                    break;
                case Mode.Waiting:
                {
                    // The nearest player beneath it who can see up to it.
                    PlayerControllerB drop = null;
                    // Starts at the trigger radius and shrinks to each accepted player's distance,
                    // so the nearest qualifying player wins.
                    float dropDist = Plugin.CeilingTriggerMeters.Value;
                    PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
                    Vector3 me = s.transform.position;
                    for (int i = 0; i < players.Length; i++)
                    {
                        PlayerControllerB p = players[i];
                        if (p == null || !s.PlayerIsTargetable(p, false, false, true)) continue;
                        Vector3 pp = p.transform.position;
                        float dy = pp.y - me.y;
                        // Only players from 1.5 m below the spider's floor position up to its
                        // lifted height count as beneath it.
                        if (dy < -1.5f || dy > cs.Height) continue;
                        float d = Vector2.Distance(new Vector2(pp.x, pp.z), new Vector2(me.x, me.z));
                        if (d >= dropDist) continue;
                        // Without a camera, an eye 1.6 m above the player's feet is used.
                        Vector3 eye = p.gameplayCamera != null ? p.gameplayCamera.transform.position : pp + Vector3.up * 1.6f;
                        // The line from the player's eye to the body pivot must not cross anything
                        // in RoomMask; a player with no view of the spot does not trigger the
                        // drop.
                        if (Physics.Linecast(eye, me + Vector3.up * (cs.Height + 1f), RoomMask, QueryTriggerInteraction.Ignore)) continue;
                        dropDist = d;
                        drop = p;
                    }
                    // A tree spider also comes down to stalk a player nearby who is not looking at it.
                    if (drop == null && cs.Tree && Plugin.TreeStalk.Value)
                    {
                        PlayerControllerB pick = null;
                        float pickDist = Plugin.StalkTriggerMeters.Value;
                        // The point on the trunk where the body hangs.
                        Vector3 perch = me + Vector3.up * cs.Height;
                        for (int i = 0; i < players.Length; i++)
                        {
                            PlayerControllerB p = players[i];
                            if (p == null || !s.PlayerIsTargetable(p, false, false, true)) continue;
                            Vector3 pp = p.transform.position;
                            float d = Vector2.Distance(new Vector2(pp.x, pp.z), new Vector2(me.x, me.z));
                            float ang;
                            // Only players who are within range and do not see the perch are stalk
                            // candidates.
                            if (d >= pickDist || SeenBy(p, perch, out ang)) continue;
                            pickDist = d;
                            pick = p;
                        }
                        if (pick != null)
                        {
                            // Stalk makes the landing continue into Stalk instead of the base
                            // chase; the break skips the pounce and relocate checks below.
                            cs.Stalk = true;
                            cs.Target = pick;
                            cs.M = Mode.Dropping;
                            cs.FallSpeed = 0f;
                            cs.Since = Time.time;
                            SetHidden(s, cs, false);
                            Plugin.Log.LogInfo("Tree spider: comes down to stalk player " + pick.playerClientId + " (" + pickDist.ToString("0.0") + " m from the tree).");
                            break;
                        }
                    }
                    if (drop != null)
                    {
                        cs.Target = drop;
                        cs.M = Mode.Dropping;
                        cs.FallSpeed = 0f;
                        cs.Since = Time.time;
                        SetHidden(s, cs, false);
                        Plugin.Log.LogInfo("Ceiling spider: drops on player " + drop.playerClientId + " (" + dropDist.ToString("0.0") + " m beneath it).");
                    }
                    else if (Time.time - cs.Since > Plugin.CeilingRelocateSeconds.Value && !cs.Tree && SomeoneNear(s, 10f))
                    {
                        // Someone is about: stay a little longer rather than climbing down in front of them.
                        cs.Since = Time.time - Plugin.CeilingRelocateSeconds.Value + 15f;
                    }
                    else if (Time.time - cs.Since > Plugin.CeilingRelocateSeconds.Value)
                    {
                        // Reached only when the wait has run out and, indoors, nobody is within 10
                        // m. With someone near, the branch above moves Since so the wait ends 15 s
                        // later. Example: CeilingRelocateSeconds 60 and Since 100 at t=161 give
                        // Since 115, so the wait ends after t=175.
                        cs.Target = null;
                        cs.M = Mode.Dropping;
                        cs.FallSpeed = 0f;
                        cs.Since = Time.time;
                        SetHidden(s, cs, false);
                        Plugin.Log.LogInfo("Ceiling spider: nobody came; coming down to find another spot.");
                    }
                    break;
                }
                case Mode.Dropping:
                    // Captured once per drop and cleared on landing.
                    if (cs.DropFrom <= 0f)
                    {
                        cs.DropFrom = Mathf.Max(cs.Height, 0.01f);
                        cs.DropRoll = cs.Roll;
                    }
                    // Climbing down calmly when nobody is there, falling when it goes for someone.
                    if (cs.Target == null && !cs.Stalk)
                        cs.FallSpeed = Plugin.CeilingRiseSpeed.Value;
                    else
                        cs.FallSpeed += 22f * dt;
                    // A pounce accelerates at 22 m/s², so a 3 m drop takes roughly half a second.
                    cs.Height = Mathf.Max(0f, cs.Height - cs.FallSpeed * dt);
                    if (cs.Height <= 0.01f)
                    {
                        cs.Height = 0f;
                        cs.DropFrom = 0f;
                        SetHidden(s, cs, false);
                        bool stalk = cs.Stalk;
                        cs.Stalk = false;
                        // Three outcomes on landing: keep stalking, pounce into the base chase, or
                        // walk to a new spot.
                        if (stalk && cs.Target != null && !cs.Target.isPlayerDead)
                        {
                            cs.StalkTarget = cs.Target;
                            cs.StalkLogged = false;
                            cs.Meter = 0f;
                            cs.Frozen = false;
                            cs.CloseSince = -1f;
                            cs.M = Mode.Stalk;
                            Plugin.Log.LogInfo("Tree spider: down from the tree, stalking player " + cs.Target.playerClientId + ".");
                        }
                        else if (cs.Target != null && !cs.Target.isPlayerDead)
                        {
                            s.targetPlayer = cs.Target;
                            if (WatchF != null) WatchF.SetValue(s, false);
                            if (ChaseTimerF != null) ChaseTimerF.SetValue(s, 12.5f);
                            s.SwitchToBehaviourState(2);
                            cs.M = Mode.Done;
                        }
                        else
                        {
                            cs.M = Mode.Walk;
                            cs.HasNode = false;
                        }
                        // Target is cleared so the next drop starts without a victim unless one is
                        // chosen.
                        cs.Since = Time.time;
                        cs.Target = null;
                    }
                    break;
                case Mode.Stalk:
                    StalkFrame(s, cs, dt);
                    break;
                case Mode.Web:
                    WebFrame(s, cs, dt);
                    break;
                case Mode.Grab:
                    GrabFrame(s, cs);
                    break;
                default:
                    // In the other modes any height left over eases down at 5 m/s.
                    if (cs.Height > 0f)
                        cs.Height = Mathf.Max(0f, cs.Height - 5f * dt);
                    break;
            }

            // The roll onto its back follows the height; on the way down it rights itself over the first quarter.
            float climb = cs.StartGoal > 0.01f ? Mathf.Clamp01(cs.Height / (cs.StartGoal * (cs.Tree ? 0.2f : 0.75f))) : 0f;
            cs.Roll = 180f * Mathf.SmoothStep(0f, 1f, climb);
            if (cs.M == Mode.Dropping && cs.DropFrom > 0.01f)
            {
                // Example: DropFrom 4 rights the spider over the first metre. At 3.5 m the
                // fraction is 0.5 and the roll is SmoothStep-eased halfway back from DropRoll; at
                // 3 m it is upright.
                float back = Mathf.Clamp01((1f - cs.Height / cs.DropFrom) / 0.25f);
                cs.Roll = cs.DropRoll * (1f - Mathf.SmoothStep(0f, 1f, back));
            }
            // The fade runs from 30% to 85% of StartGoal. Example: with StartGoal 4 it starts at 1.2 m and
            // reaches the minimum opacity at 3.4 m.
            float fade = cs.StartGoal > 0.01f ? Mathf.Clamp01((cs.Height / cs.StartGoal - 0.3f) / 0.55f) : 0f;
            float minOp = Mathf.Clamp01(Plugin.WaitingOpacityPercent.Value / 100f);
            // With CeilingCloak off, the climb fade stays at full opacity.
            cs.Opacity = Plugin.CeilingCloak.Value ? 1f - fade * (1f - minOp) : 1f;
            // Once set, the flag stays until ForcedOpacity sees the spider down and uncloaked.
            if (cs.Height > 0.001f)
                cs.FadeActive = true;

            // A tree or roaming spider fades out while a player looks toward it (or where it is heading).
            bool cloak = Plugin.TreeCloak.Value && (cs.Tree || cs.Roam) && (cs.M == Mode.Waiting || cs.M == Mode.Stalk);
            if (cloak)
            {
                // A stalking spider is judged at 0.7 m above its nav position; one waiting in a
                // tree is judged at its mesh on the trunk.
                Vector3 spot = cs.M == Mode.Stalk || s.meshContainer == null ? s.transform.position + Vector3.up * 0.7f : s.meshContainer.position;
                bool watched = false;
                Vector3 vel = s.agent != null && s.agent.enabled ? s.agent.velocity : Vector3.zero;
                vel.y = 0f;
                // Players looking at where the spider will be TreeCloakStepLead seconds ahead also
                // count.
                Vector3 ahead = spot + vel * Plugin.TreeCloakStepLead.Value;
                foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                {
                    if (p != null && s.PlayerIsTargetable(p, false, false, true) && p.gameplayCamera != null && CloakWithin(cs, p, spot, ahead))
                        watched = true;
                }
                float low = Mathf.Clamp01(Plugin.TreeCloakOpacityPercent.Value / 100f);
                float want = watched ? low : 1f;
                // Fades out ten times faster than it returns. Example: from 1 to 0.2 takes about
                // 0.05 s; the way back takes about 0.5 s.
                cs.CloakOp = Mathf.MoveTowards(cs.CloakOp, want, (watched ? 15f : 1.5f) * dt);
                cs.Opacity = cs.CloakOp;
                cs.FadeActive = true;
                cs.Cloaked = true;
            }
            else if (cs.Cloaked)
            {
                // Outside the cloak modes it recovers at 6 per second, and Cloaked stays set until
                // 0.99 so the opacity keeps being applied.
                cs.CloakOp = Mathf.MoveTowards(cs.CloakOp, 1f, 6f * dt);
                cs.Opacity = cs.CloakOp;
                cs.FadeActive = true;
                if (cs.CloakOp >= 0.99f)
                {
                    cs.CloakOp = 1f;
                    cs.Opacity = 1f;
                    cs.Cloaked = false;
                }
            }

            // Placement runs only while the body is raised.
            if (cs.Height > 0f && s.meshContainer != null)
            {
                Vector3 basePos = s.meshContainer.position;
                if (cs.Tree)
                {
                    // The wall is not re-found while dropping, so the contact stays where it was
                    // as the body comes down.
                    if (cs.M != Mode.Dropping)
                        UpdateWall(s, cs);
                    ApplyTrunk(s, cs, cs.Roll / 180f, basePos);
                }
                else
                {
                    // A ceiling climb lifts the mesh straight up by Height before rolling it.
                    s.meshContainer.position = new Vector3(basePos.x, basePos.y + cs.Height, basePos.z);
                    ApplyRoll(s, cs.Roll);
                }
                if (cs.Tree)
                {
                    LegsOnTrunk(s, cs, cs.Roll / 180f);
                    FitTrunk(s, cs);
                }
                else
                    LegsFollow(s);
                // Near the top, aim for the highest foot to stop CeilingGap under the ceiling.
                if (cs.M == Mode.Rising && cs.CeilY > -1000f && cs.StartGoal > 0.01f && cs.Height >= cs.StartGoal * 0.75f)
                {
                    float top = TopY(s);
                    if (top > -1000f)
                    {
                        // Example: ceiling at y 10, CeilingGap 0.1, highest foot at 9.5 and Height
                        // 3 give room 0.4, so Goal becomes 3.4. The result is clamped to between
                        // 0.5 and StartGoal plus 3.
                        float room = cs.CeilY - Plugin.CeilingGap.Value - top;
                        cs.Goal = Mathf.Clamp(cs.Height + room, 0.5f, cs.StartGoal + 3f);
                    }
                }
            }
            if (cs.Height > 0.001f && Plugin.DebugLogging.Value && Time.time >= cs.NextLog)
            {
                // At most one leg debug dump per second per spider.
                cs.NextLog = Time.time + 1f;
                LegDebug(s, cs);
            }
        }

        // Rolls the body over around a point one metre above the mesh, remembering the rotation before.
        internal static void ApplyRoll(SandSpiderAI s, float angle)
        {
            Transform mesh = s.meshContainer;
            // Angles under half a degree change nothing and save no rotation.
            if (mesh == null || angle < 0.5f)
                return;
            RollHolder rh = Rolls.GetOrCreateValue(s);
            // The pre-roll rotation is kept so UndoRoll can restore it and PreRotation can report
            // it.
            rh.Pre = mesh.rotation;
            rh.Has = true;
            // Reset to yaw only, then turned about the body's forward axis around a point one
            // metre up; 180 leaves the spider upside down.
            mesh.rotation = Quaternion.Euler(0f, mesh.eulerAngles.y, 0f);
            mesh.RotateAround(mesh.position + mesh.up * 1f, mesh.forward, angle);
        }

        internal static void UndoRoll(SandSpiderAI s)
        {
            RollHolder rh;
            if (s == null || !Rolls.TryGetValue(s, out rh) || !rh.Has)
                return;
            // Cleared first, so a second call without a new save does nothing.
            rh.Has = false;
            if (s.meshContainer != null)
                s.meshContainer.rotation = rh.Pre;
        }

        // Whether the player looks (or is turning) toward the spot or where the spider is heading, with a
        // clear line of sight.
        private static bool CloakWithin(CS cs, PlayerControllerB p, Vector3 spot, Vector3 ahead)
        {
            Transform cam = p.gameplayCamera.transform;
            Vector3 toSpot = spot - cam.position;
            // A camera within 0.2 m counts as looking straight at it.
            float ang = toSpot.sqrMagnitude < 0.04f ? 0f : Vector3.Angle(cam.forward, toSpot);
            int id = (int)p.playerClientId;
            float turnRate = 0f;
            Vector2 prev;
            float now = Time.time;
            // Turning speed in degrees per second toward the spot, using a sample from under 0.2 s
            // ago; turning away or stale samples give 0, and it is capped at 720.
            if (cs.PrevAng.TryGetValue(id, out prev) && now > prev.y && now - prev.y < 0.2f)
                turnRate = Mathf.Clamp((prev.x - ang) / (now - prev.y), 0f, 720f);
            cs.PrevAng[id] = new Vector2(ang, now);
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault | Walls;
            float lead = Plugin.TreeCloakLead.Value;
            float cone = Plugin.TreeCloakAngle.Value;
            // The angle is predicted TreeCloakLead seconds ahead. Example: angle 50, cone 40,
            // turning at 60°/s with lead 0.25 gives 35, which is inside the cone, so the spider
            // fades before it is actually in view.
            if (Mathf.Min(ang, ang - turnRate * lead) <= cone && !Physics.Linecast(cam.position, spot, mask, QueryTriggerInteraction.Ignore))
                return true;
            // The ahead point is tested only when it lies at least 0.2 m from the spot.
            if ((ahead - spot).sqrMagnitude > 0.04f)
            {
                Vector3 toAhead = ahead - cam.position;
                float angAhead = toAhead.sqrMagnitude < 0.04f ? 0f : Vector3.Angle(cam.forward, toAhead);
                if (Mathf.Min(angAhead, angAhead - turnRate * lead) <= cone && !Physics.Linecast(cam.position, ahead, mask, QueryTriggerInteraction.Ignore))
                    return true;
            }
            return false;
        }

        // Whether the player's camera has the spot within 67 degrees of its view and nothing in between.
        internal static bool SeenBy(PlayerControllerB p, Vector3 spot, out float angle)
        {
            // 180 is the default angle reported when the player cannot be tested.
            angle = 180f;
            if (p == null || p.gameplayCamera == null)
                return false;
            Transform cam = p.gameplayCamera.transform;
            Vector3 to = spot - cam.position;
            // Within 0.2 m of the camera counts as seen, with angle 0.
            if (to.sqrMagnitude < 0.04f)
            {
                angle = 0f;
                return true;
            }
            angle = Vector3.Angle(cam.forward, to);
            if (angle > 67f)
                return false;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault | Walls;
            return !Physics.Linecast(cam.position, spot, mask, QueryTriggerInteraction.Ignore);
        }

        private static bool WebClear(SandSpiderAI s, PlayerControllerB tg)
        {
            if (tg == null || tg.gameplayCamera == null)
                return false;
            RaycastHit hit;
            // The line runs from the web mouth to 0.3 m below the player's camera.
            return !WebBlocker(s, SpiderWeb.Mouth(s, tg.transform.position), tg.gameplayCamera.transform.position - Vector3.up * 0.3f, out hit);
        }

        // The nearest solid blocker along the line, ignoring spiders, players, enemies, items and bodies;
        // doors count even when their layer does not.
        private static bool WebBlocker(SandSpiderAI s, Vector3 from, Vector3 to, out RaycastHit hit)
        {
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault | Walls;
            Vector3 dir = to - from;
            float len = dir.magnitude;
            hit = default(RaycastHit);
            if (len < 0.01f)
                return false;
            // Casts against every layer, so door colliders off the solid mask are found, and then
            // filters the hits itself.
            RaycastHit[] hits = Physics.RaycastAll(from, dir / len, len, -1, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i].collider;
                // Hits within 0.6 m of the start are ignored.
                if (c == null || hits[i].distance < 0.6f) continue;
                if (c.GetComponentInParent<SandSpiderAI>() != null) continue;
                if (c.GetComponentInParent<PlayerControllerB>() != null) continue;
                if (c.GetComponentInParent<EnemyAI>() != null) continue;
                if (c.GetComponentInParent<GrabbableObject>() != null) continue;
                if (c.GetComponentInParent<DeadBodyInfo>() != null) continue;
                // A collider is solid when its layer is in the mask, or when it belongs to a door.
                bool solid = ((1 << c.gameObject.layer) & mask) != 0;
                if (!solid && DoorType != null && c.GetComponentInParent(DoorType) != null)
                    solid = true;
                if (solid && hits[i].distance < best)
                {
                    best = hits[i].distance;
                    hit = hits[i];
                    found = true;
                }
            }
            return found;
        }

        // A shot needs clear lines from the mouth and the body to the player's body and head.
        private static bool WebShotClear(SandSpiderAI s, PlayerControllerB tg)
        {
            // Three lines must be clear: mouth to the player's head, body to the player's chest
            // height, and body to the camera.
            if (!WebClear(s, tg))
                return false;
            RaycastHit hit;
            if (WebBlocker(s, s.transform.position + Vector3.up * 0.8f, tg.transform.position + Vector3.up * 0.9f, out hit))
                return false;
            if (WebBlocker(s, s.transform.position + Vector3.up * 0.8f, tg.gameplayCamera.transform.position, out hit))
                return false;
            return true;
        }

        private static void BeginWeb(SandSpiderAI s, CS cs, PlayerControllerB tg)
        {
            // Frozen is cleared; the web mode alone keeps StalkSpeed at zero.
            cs.M = Mode.Web;
            cs.WebT = 0f;
            cs.WebBlocked = 0f;
            cs.Frozen = false;
            cs.Since = Time.time;
            s.destination = s.transform.position;                  // hold still while it shoots
            SpiderWeb.Start(s, tg);
            Plugin.Log.LogInfo("Spider web: shoots a web line at player " + tg.playerClientId
                + " from " + Vector3.Distance(s.transform.position, tg.transform.position).ToString("0.0") + " m.");
        }

        // The pull ended with the victim in reach: the spider grabs them and bites, unless they are
        // already venomed.
        private static void StartGrab(SandSpiderAI s, CS cs, PlayerControllerB tg)
        {
            // The line is stopped before grabbing, so the pull and the grip do not overlap.
            SpiderWeb.Stop(s);
            cs.M = Mode.Grab;
            cs.Since = Time.time;
            cs.GrabTarget = tg;
            s.destination = s.transform.position;
            int victim = (int)tg.playerClientId;
            Plugin.Log.LogInfo("Spider web: reeled player " + victim + " in; the spider grabs them and bites.");
            // Sends the grip start for the web pull, using TrapdoorGripStart, to the victim.
            TrapdoorGrip.Send(s.NetworkObjectId, victim, Plugin.TrapdoorGripStart.Value, TrapdoorGrip.StartStalk /* web pull */);
            // A victim who is already venomed is held but not bitten again; a failed bite RPC is
            // only logged.
            if (!Cocoon.IsVenomed(tg))
            {
                try { s.HitPlayerServerRpc(victim); }
                catch (Exception e) { Plugin.Log.LogWarning("Stalker grab: could not send the bite (" + e.Message + ")."); }
            }
        }

        // Lets go when the victim is gone or has been held 30 s.
        private static void GrabFrame(SandSpiderAI s, CS cs)
        {
            PlayerControllerB tg = cs.GrabTarget;
            // Dead, no longer controlled, or more than 4 m away horizontally all count as gone.
            bool gone = tg == null || tg.isPlayerDead || !tg.isPlayerControlled
                || new Vector2(tg.transform.position.x - s.transform.position.x,
                    tg.transform.position.z - s.transform.position.z).magnitude > 4f;
            // A cocooned victim is left to Frame, which ends the grab on its next check.
            if (tg != null && !gone && Cocoon.IsCocooned(tg)) return;
            // Otherwise the hold ends when the victim is gone or after 30 s.
            if (gone || Time.time - cs.Since > 30f)
            {
                int victim = tg != null ? (int)tg.playerClientId : -1;
                Plugin.Log.LogInfo("Stalker grab: the spider lets go of player " + victim + " (" + (gone ? "they are gone" : "held too long") + ").");
                if (victim >= 0) TrapdoorGrip.Send(s.NetworkObjectId, victim, 0f, TrapdoorGrip.Abort /* released */);
                LetGo(s, cs, victim);
            }
        }

        private static void LetGo(SandSpiderAI s, CS cs, int victim)
        {
            cs.GrabTarget = null;
            cs.HasNode = false;
            cs.M = Mode.Walk;
            float wait = Mathf.Max(0f, Plugin.StalkGrabCooldownSeconds.Value);
            cs.GrabCoolUntil = Time.time + wait;
            cs.GrabCoolFor = victim;
            // Set so a roaming spider may pick a new stalk as soon as the cooldown ends.
            cs.Since = Time.time - RoamBeforeStalk + wait;
            // If the base AI has already left state 0, it is put back into roaming with no target.
            if (s.IsOwner && s.currentBehaviourStateIndex != 0)
            {
                s.targetPlayer = null;
                s.SwitchToBehaviourState(0);
            }
        }

        // The grip on a victim ended: bitten (1) ends the grab, anything else lets go with a cooldown.
        internal static void GripEnded(SandSpiderAI s, int victim, byte phase)
        {
            CS cs = Get(s, false);
            // Only a spider that is currently grabbing reacts.
            if (cs == null || cs.M != Mode.Grab)
                return;
            // Lost ends the grab without a cooldown.
            if (phase == TrapdoorGrip.Lost)
            {
                cs.M = Mode.Done;
                cs.GrabTarget = null;
                cs.Since = Time.time;
                return;
            }
            if (phase == TrapdoorGrip.Escaped)
            {
                Plugin.Log.LogInfo("Stalker grab: player " + victim + " broke free; the spider leaves them alone for "
                    + Plugin.StalkGrabCooldownSeconds.Value.ToString("0") + " s.");
            }
            // Every other phase, including escape, releases with the cooldown.
            LetGo(s, cs, victim);
        }

        // After a web shot: chase the player normally, or walk on if they are no longer a target.
        private static void ChaseAfterWeb(SandSpiderAI s, CS cs, PlayerControllerB tg)
        {
            cs.HasNode = false;
            cs.Since = Time.time;
            // A target who is gone or no longer targetable sends the spider back to Walk with no
            // spot, so a new one is picked.
            if (tg == null || tg.isPlayerDead || !s.PlayerIsTargetable(tg, false, false, true))
            {
                cs.M = Mode.Walk;
                return;
            }
            s.targetPlayer = tg;
            if (WatchF != null) WatchF.SetValue(s, false);
            if (ChaseTimerF != null) ChaseTimerF.SetValue(s, 12.5f);
            s.SwitchToBehaviourState(2);
            cs.M = Mode.Done;
        }

        // Reels the player in. Within 2.4 m the spider grabs them (or, with grabbing off, goes to bite);
        // the line breaks when it is stretched past WebBreakMeters, blocked, or has been out 7 s, and the
        // spider then charges after the player.
        private static void WebFrame(SandSpiderAI s, CS cs, float dt)
        {
            PlayerControllerB tg = cs.StalkTarget;
            // Losing the target mid-shot stops the line and goes back to Walk.
            if (tg == null || tg.isPlayerDead || !s.PlayerIsTargetable(tg, false, false, true))
            {
                SpiderWeb.Stop(s);
                cs.M = Mode.Walk;
                cs.HasNode = false;
                // Backdating Since by 10 s lets a roaming spider pick a new stalk after 10 s
                // instead of the full RoamBeforeStalk of 20 s.
                cs.Since = Time.time - 10f;
                return;
            }
            cs.WebT += dt;
            Vector3 tp = tg.transform.position;
            Vector3 me = s.transform.position;
            // The mesh is turned toward the player at its own height while reeling.
            if (LookAtF != null && s.meshContainer != null)
                LookAtF.Invoke(s, new object[] { new Vector3(tp.x, s.meshContainer.position.y, tp.z) });

            float d = Vector2.Distance(new Vector2(tp.x, tp.z), new Vector2(me.x, me.z));
            // Grabbing needs StalkGrab on and a target who is not already cocooned.
            bool grab = Plugin.StalkGrab.Value && !Cocoon.IsCocooned(tg);
            if (d < 2.4f && grab)
            {
                StartGrab(s, cs, tg);
                return;
            }
            // Within reach but without a grab, the spider hands over to the base chase to bite.
            if (d < 2.4f)
            {
                SpiderWeb.Stop(s);
                s.targetPlayer = tg;
                if (WatchF != null) WatchF.SetValue(s, false);
                if (ChaseTimerF != null) ChaseTimerF.SetValue(s, 12.5f);
                s.SwitchToBehaviourState(2);
                cs.M = Mode.Done;
                cs.Since = Time.time;
                Plugin.Log.LogInfo("Spider web: reeled player " + tg.playerClientId + " in; the spider moves to bite.");
                return;
            }
            // Any blocked frame leaves WebBlocked above zero, which ends the line in the check
            // further down on the same frame.
            if (WebClear(s, tg))  cs.WebBlocked = 0f;
            else
            {
                if (cs.WebBlocked <= 0f)
                {
                    // The blocker and the line's two ends, logged once when the block starts.
                    RaycastHit bh;
                    Vector3 a = SpiderWeb.Mouth(s, tp), b = tg.gameplayCamera.transform.position - Vector3.up * 0.3f;
                    if (WebBlocker(s, a, b, out bh))
                        Plugin.Log.LogInfo("Spider web: line blocked by '" + bh.collider.name + "' (layer " + bh.collider.gameObject.layer
                            + ", " + bh.distance.ToString("0.00") + " m from the mouth; mouth " + a + ", player " + b + ").");
                }
                cs.WebBlocked += dt;
            }
            if (Time.time >= cs.NextLog)
            {
                cs.NextLog = Time.time + 0.5f;
                if (Plugin.VerboseLogs.Value)
                    Plugin.Log.LogInfo("Spider web: reeling, distance " + d.ToString("0.0") + " m after " + cs.WebT.ToString("0.0")
                        + " s, blocked " + cs.WebBlocked.ToString("0.00") + " s.");
            }
            // Checked before the block and time checks, so a stretched line is reported as
            // snapped.
            if (d > Plugin.WebBreakMeters.Value)            // the player slipped beyond the line's reach
            {
                SpiderWeb.Stop(s);
                Plugin.Log.LogInfo("Spider web: the line snapped; the player stretched it to "
                    + d.ToString("0.0") + " m. The spider charges after them.");
                ChaseAfterWeb(s, cs, tg);
                return;
            }
            // A line out for more than 7 s breaks as well.
            if (cs.WebBlocked > 0f || cs.WebT > 7f)         // blocked (or the line ran out)
            {
                SpiderWeb.Stop(s);
                Plugin.Log.LogInfo("Spider web: the line was broken (" + (cs.WebBlocked > 0f ? "blocked" : "too long")
                    + "). The spider charges after them.");
                ChaseAfterWeb(s, cs, tg);
            }
        }

        // Follows the target, freezing while anyone looks at it. It charges when close and unseen (or
        // when seen very close and face-on), shoots its web when the target gets away, and gives up after
        // being watched too long.
        private static void StalkFrame(SandSpiderAI s, CS cs, float dt)
        {
            PlayerControllerB tg = cs.StalkTarget;
            if (tg == null || tg.isPlayerDead || !s.PlayerIsTargetable(tg, false, false, true))
            {
                Plugin.Log.LogInfo("Stalk: target lost (null " + (tg == null) + ", dead " + (tg != null && tg.isPlayerDead)
                    + ", targetable " + (tg != null && s.PlayerIsTargetable(tg, false, false, true)) + ").");
                cs.M = Mode.Walk;
                cs.HasNode = false;
                cs.Frozen = false;
                return;
            }
            if (!cs.StalkLogged)
            {
                cs.StalkLogged = true;
                Plugin.Verbose("Stalk: first frame of the stalk.");
            }
            Vector3 me = s.transform.position;
            Vector3 eye = me + Vector3.up * 0.7f;
            bool seen = false;
            float angle = 180f;
            // Any targetable player who sees the spider freezes it, not only the target; angle
            // keeps the smallest view angle among them.
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !s.PlayerIsTargetable(p, false, false, true)) continue;
                float a;
                if (!SeenBy(p, eye, out a))
                    continue;
                seen = true;
                angle = Mathf.Min(angle, a);
            }

            Vector3 tp = tg.transform.position;
            float dist = Vector3.Distance(new Vector3(tp.x, me.y, tp.z), me);
            // Frozen stops the agent both in Interval's destination and in StalkSpeed.
            cs.Frozen = seen;
            // Watched within 8 m the meter fills at 2 per second, further away at 1, and it drains
            // at 0.5 when unseen. Example: watched steadily from 10 m, the spider gives up after
            // 16 s; within 8 m, after 8 s.
            if (seen) cs.Meter += dt * (dist < 8f ? 2f : 1f);
            else cs.Meter = Mathf.Max(0f, cs.Meter - dt * 0.5f);
            if (!seen && dist < 6f)
            {
                // Unseen and within 6 m for more than 1.5 s leads to a charge below.
                if (cs.CloseSince < 0f) cs.CloseSince = Time.time;
            }
            else cs.CloseSince = -1f;

            if (Time.time >= cs.NextLog)
            {
                cs.NextLog = Time.time + 1f;
                NavMeshAgent agent = s.agent;
                if (Plugin.VerboseLogs.Value)
                    Plugin.Log.LogInfo("Stalk: dist " + dist.ToString("0.0") + " seen=" + seen.ToString() + " angle " + angle.ToString("0")
                        + " meter " + cs.Meter.ToString("0.0") + " agentSpeed " + (agent != null ? agent.speed.ToString("0.0") : "-")
                        + " vel " + (agent != null ? agent.velocity.magnitude.ToString("0.0") : "-") + " stopped " + (agent != null && agent.isStopped).ToString()
                        + " enabled " + (agent != null && agent.enabled).ToString() + " onMesh " + (agent != null && agent.isOnNavMesh).ToString()
                        + " path " + (agent != null && agent.enabled && agent.isOnNavMesh ? agent.pathStatus.ToString() : "-")
                        + " special " + s.inSpecialAnimation.ToString() + " spiderSpeed " + s.spiderSpeed.ToString("0.0"));
            }

            // The closest the target has come during this stalk.
            if (cs.StalkMinFor != cs.Since)
            {
                // A new Since means a new stalk, so the record restarts at the current distance.
                cs.StalkMinFor = cs.Since;
                cs.StalkMin = dist;
            }
            cs.StalkMin = Mathf.Min(cs.StalkMin, dist);
            // Example: WebEscapeMeters 8, closest approach 5 m and now 8 m give a gain of 3 m,
            // which is at least 2.5, so the player counts as escaping.
            bool escaping = dist >= Plugin.WebEscapeMeters.Value && dist - cs.StalkMin >= 2.5f;
            // The web fires only with WebPull on, within WebRange, with clear lines, and unseen
            // unless WebEvenIfWatched allows it.
            if (Plugin.WebPull.Value && escaping && (!seen || Plugin.WebEvenIfWatched.Value)
                && dist <= Plugin.WebRange.Value && WebShotClear(s, tg))
            {
                Plugin.Log.LogInfo("Stalk: player " + tg.playerClientId + " is getting away (" + cs.StalkMin.ToString("0.0")
                    + " -> " + dist.ToString("0.0") + " m); the spider shoots its web.");
                BeginWeb(s, cs, tg);
                return;
            }

            bool charge;
            // Charges unseen within 2.5 m, seen within 3.5 m when the nearest viewer looks within
            // 25°, or after 1.5 s unseen within 6 m.
            if ((!seen && dist < 2.5f) || (seen && dist < 3.5f && angle < 25f))
                charge = true;
            else
                charge = cs.CloseSince > 0f && Time.time - cs.CloseSince > 1.5f;
            if (charge)
            {
                s.targetPlayer = tg;
                if (WatchF != null) WatchF.SetValue(s, false);
                if (ChaseTimerF != null) ChaseTimerF.SetValue(s, 12.5f);
                s.SwitchToBehaviourState(2);
                cs.M = Mode.Done;
                cs.Frozen = false;
                cs.Since = Time.time;
                Plugin.Log.LogInfo((cs.Tree ? "Tree" : "Stalking") + " spider: charges player " + tg.playerClientId + " from " + dist.ToString("0.0") + " m.");
                return;
            }
            // Too long watched, it returns to Walk with a new Since, so a roaming spider waits the
            // full RoamBeforeStalk again.
            if (cs.Meter > 16f)
            {
                cs.M = Mode.Walk;
                cs.HasNode = false;
                cs.Frozen = false;
                cs.Since = Time.time;
                Plugin.Log.LogInfo("Tree spider: was watched too long; gives up the stalk and goes back to a tree.");
                return;
            }
            // While frozen it keeps facing the target.
            if (seen && LookAtF != null && s.meshContainer != null)
                LookAtF.Invoke(s, new object[] { new Vector3(tp.x, s.meshContainer.position.y, tp.z) });
        }

        // The stalking speed: still while frozen or shooting, faster the further the target is.
        internal static void StalkSpeed(SandSpiderAI s)
        {
            if (s == null || !s.IsOwner || s.isEnemyDead || s.currentBehaviourStateIndex != 0)
                return;
            CS cs = Get(s, false);
            // Acts only while stalking or shooting with a target.
            if (cs == null || (cs.M != Mode.Stalk && cs.M != Mode.Web) || cs.StalkTarget == null)
                return;
            Vector3 me = s.transform.position;
            Vector3 tp = cs.StalkTarget.transform.position;
            float d = Vector2.Distance(new Vector2(me.x, me.z), new Vector2(tp.x, tp.z));
            // Distance bands: over 18 m gives 7, over 10 m 5, over 5 m 4, otherwise 3.2. Example:
            // at 12 m the speed is 5. Frozen or shooting gives 0.
            float speed = cs.Frozen || cs.M == Mode.Web ? 0f : d > 18f ? 7f : d > 10f ? 5f : d > 5f ? 4f : 3.2f;
            if (s.agent != null)
                s.agent.speed = speed;
            s.spiderSpeed = speed;
        }

        // Footstep volume scale while stalking.
        internal static float StalkQuiet(SandSpiderAI s)
        {
            CS cs = Get(s, false);
            if (cs == null || cs.M != Mode.Stalk)
                return 1f;
            // Example: StalkFootstepPercent 40 gives a scale of 0.4; outside Stalk the scale is 1.
            return Mathf.Clamp01(Plugin.StalkFootstepPercent.Value / 100f);
        }

        // Keeps the body on the spider: pinned while up there, and for a tree or roaming spider also while
        // walking, stalking or shooting, with the animation speed and facing following the movement.
        internal static void PinModel(SandSpiderAI s)
        {
            if (s == null || !s.IsOwner)
                return;
            CS cs = Get(s, false);
            // The same pin as Frame and Interval for a spider that is off the ground.
            if (cs != null && (cs.M == Mode.Rising || cs.M == Mode.Waiting || cs.M == Mode.Dropping))
                s.meshContainerTarget = s.meshContainerPosition;
            if (cs == null || !(cs.Tree || cs.Roam))
                return;
            if (cs.M != Mode.Walk && cs.M != Mode.Stalk && cs.M != Mode.Web)
                return;
            if (s.meshContainer == null)
                return;
            // For trees and roamers on the ground, the body is pinned to the spider instead of
            // following the mesh path.
            s.meshContainerTarget = s.transform.position;
            NavMeshAgent agent = s.agent;
            bool live = agent != null && agent.enabled;
            // Raises the animation speed to cover the agent's speed plus three times the
            // horizontal lag of the body. Example: agent speed 4 and lag 0.5 give 5.5. A stalk
            // keeps a higher speed up to moving + 0.5, and 0.6 is the floor.
            if (s.spiderSpeed > 0.01f)
            {
                float moving = live ? Mathf.Max(agent.speed, agent.velocity.magnitude) : 0f;
                Vector3 lag = s.transform.position - s.meshContainerPosition;
                lag.y = 0f;
                float need = Mathf.Max(moving, cs.M == Mode.Stalk ? Mathf.Min(s.spiderSpeed, moving + 0.5f) : 0f) + lag.magnitude * 3f;
                s.spiderSpeed = Mathf.Max(need, 0.6f);
            }
            // Faces 2 m along the agent's desired heading; headings under 0.2 m/s are ignored.
            Vector3 heading = live ? agent.desiredVelocity : Vector3.zero;
            heading.y = 0f;
            if (heading.sqrMagnitude > 0.04f && LookAtF != null)
                LookAtF.Invoke(s, new object[] { s.meshContainer.position + heading.normalized * 2f });
        }

        // The mesh rotation before the roll, or the fallback if there is none.
        internal static Quaternion PreRotation(SandSpiderAI s, Quaternion fallback)
        {
            RollHolder rh;
            // Without a saved rotation, the caller's fallback is returned.
            if (!Rolls.TryGetValue(s, out rh) || !rh.Has)
                return fallback;
            return rh.Pre;
        }

        internal static void LegsFollow(SandSpiderAI s)
        {
            try
            {
                if (s.legTargets == null || s.legDefaultPositions == null)
                    return;
                // Each foot target is set on its default position, for as many pairs as both
                // arrays have; errors are swallowed.
                for (int i = 0; i < s.legTargets.Length && i < s.legDefaultPositions.Length; i++)
                {
                    if (s.legTargets[i] != null && s.legDefaultPositions[i] != null)
                        s.legTargets[i].position = s.legDefaultPositions[i].position;
                }
            }
            catch (Exception) { }
        }

        // The opacity the spider should be drawn at, or -1 when it is not fading. Clients read the value
        // the owner sent.
        internal static float ForcedOpacity(SandSpiderAI s)
        {
            if (s == null)
                return -1f;
            if (s.IsOwner)
            {
                CS cs = Get(s, false);
                if (cs == null || !cs.FadeActive)
                    return -1f;
                // The flag is cleared once the spider is down and uncloaked, but this call still
                // returns the last opacity, so one final value goes out after landing.
                if (cs.Height <= 0.001f && !cs.Cloaked)
                    cs.FadeActive = false;
                return cs.Opacity;
            }
            NetworkObject no = s.NetworkObject;
            Trapdoor.RemoteInfo info;
            // Clients use the value received for this network object, and only while its Ceil flag
            // is set.
            if (no == null || !Trapdoor.Remote.TryGetValue(no.NetworkObjectId, out info) || !info.Ceil)
                return -1f;
            return info.OpCur;
        }

        // The height of the highest foot.
        private static float TopY(SandSpiderAI s)
        {
            // -99999 means no feet were found; callers treat values at or below -1000 as missing.
            float top = -99999f;
            try
            {
                if (s.legTargets != null)
                {
                    foreach (Transform t in s.legTargets)
                    {
                        if (t != null && t.position.y > top)
                            top = t.position.y;
                    }
                }
            }
            catch (Exception) { }
            return top;
        }

        private static void LegDebug(SandSpiderAI s, CS cs)
        {
            try
            {
                Transform mesh = s.meshContainer;
                Vector3 body = mesh.position;
                int count = s.legTargets != null ? s.legTargets.Length : 0;
                float min = float.MaxValue;
                float max = float.MinValue;
                float sum = 0f;
                float reach = 0f;
                float off = 0f;
                int legs = 0;
                int low = 0;
                for (int i = 0; i < count; i++)
                {
                    Transform t = s.legTargets[i];
                    if (t == null) continue;
                    Vector3 p = t.position;
                    float rel = p.y - body.y;
                    min = Mathf.Min(min, rel);
                    max = Mathf.Max(max, rel);
                    sum += rel;
                    reach = Mathf.Max(reach, Vector3.Distance(p, body));
                    if (s.legDefaultPositions != null && i < s.legDefaultPositions.Length && s.legDefaultPositions[i] != null)
                        off += Vector3.Distance(p, s.legDefaultPositions[i].position);
                    // A foot counts as still near the floor when it sits more than half the lift
                    // height below the body.
                    if (rel < -(cs.Height * 0.5f))
                        low++;
                    legs++;
                }
                float upDot = Vector3.Dot(mesh.up, Vector3.up);
                if (cs.Tree)
                {
                    Plugin.Dbg("Tree debug [" + cs.M + "]: pivot stand-off " + cs.Stand.ToString("0.00") + " m, feet stand "
                        + FootDot(s, cs).ToString("0.00") + " m off the trunk, trunk normal " + cs.WallN
                        + ", body forward-dot-up " + Vector3.Dot(mesh.forward, Vector3.up).ToString("0.00") + " (1 = head straight up).");
                }
                Plugin.Dbg("Ceiling debug [" + cs.M + "]: height " + cs.Height.ToString("0.00") + " m, body y " + body.y.ToString("0.00")
                    + ", spider y " + s.transform.position.y.ToString("0.00") + ", body up-dot " + upDot.ToString("0.00")
                    + " (1 = upright, -1 = upside down), hidden renderers " + cs.Hidden.Count);
                if (legs > 0)
                {
                    Plugin.Dbg("Ceiling debug legs: " + legs + " legs, foot height rel. body min/avg/max " + min.ToString("0.00") + "/"
                        + (sum / legs).ToString("0.00") + "/" + max.ToString("0.00") + " m, longest reach " + reach.ToString("0.00")
                        + " m, avg distance from where the body wants them " + (off / legs).ToString("0.00") + " m, "
                        + low + " of " + legs + " still down near the floor");
                }
            }
            catch (Exception e)
            {
                // A missing mesh or leg error is caught here and reported as a debug line.
                Plugin.Dbg("Ceiling leg debug failed: " + e.Message);
            }
        }
    }
}
