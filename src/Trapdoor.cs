using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

namespace SpiderCocoon
{
    /// <summary>
    /// Outdoors, a trapdoor spider walks to a burrow site, digs in and waits under its lid. A player
    /// who steps on its trip-lines is gripped; a full grip wraps them and drags them under, where they
    /// stay buried until a teammate digs them out. The same class shows the owner's trapdoor depth
    /// and ceiling height on everyone else's game.
    /// </summary>
    internal static class Trapdoor
    {
        // Metres per second: sinking in (and back after a grip), bursting up to the lid when someone
        // trips a line, dragging a victim under, and walking to the burrow site.
        private const float DigSpeed = 0.8f;
        private const float RiseSpeed = 7f;
        private const float PullSpeed = 1.3f;
        private const float WalkSpeed = 3.5f;
        // A player or Masked more than this far above or below the lid is not on its lines.
        private const float LineHeight = 2.5f;
        // Seconds after a grip ends, or a buried victim leaves, before the lines catch again, so
        // whoever was let go or dug out can step off them.
        private const float Grace = 4f;

        private static readonly Dictionary<int, TD> All = new Dictionary<int, TD>();
        /// <summary>
        /// The owner's last sent depth per spider, keyed by NetworkObjectId. DepthSync fills it on
        /// every game, the host's own broadcast included, so only spiders this game does not own
        /// are read from it.
        /// </summary>
        internal static readonly Dictionary<ulong, RemoteInfo> Remote = new Dictionary<ulong, RemoteInfo>();
        /// <summary>The buried victims this game has marked, with their dig spot and the anchor that holds the body down.</summary>
        private static readonly List<Mark> Marks = new List<Mark>();
        private static readonly HashSet<int> Dumped = new HashSet<int>();
        private static readonly FieldInfo HeldBody = AccessTools.Field(typeof(SandSpiderAI), "currentlyHeldBody");
        private static readonly MethodInfo CalcMeshPath = AccessTools.Method(typeof(SandSpiderAI), "CalculateSpiderPathToPosition");
        private static readonly ConditionalWeakTable<SandSpiderAI, MeshOff> Offsets = new ConditionalWeakTable<SandSpiderAI, MeshOff>();
        private static Material dirt;
        private static Material brown;
        private static bool dirtSearched;
        private static int puffs;
        private static float lastNoSite = -100f;

        /// <summary>
        /// Walk leads to Dig, then Wait. Wait can lead to Peek (and back), to Grip, or to Mask.
        /// A lost grip leads to Carry, then Pull, then Wait again; a grip broken or let go digs back
        /// in. Roam is the spider that found every hand-picked spot taken: a normal spider.
        /// </summary>
        internal enum Mode { Walk, Dig, Wait, Peek, Grip, Carry, Pull, Mask, Roam }

        internal class TD
        {
            public SandSpiderAI Spider;
            /// <summary>How far the mesh is sunk below the spider, in metres; the spider itself stays on the surface.</summary>
            public float Depth;
            public List<Renderer> Hidden = new List<Renderer>();
            /// <summary>Hidden on the other games even while this game shows it (to its own buried victim).</summary>
            public bool WantHide;
            public Vector3 Node;
            public bool HasNode;
            public Vector3 Home;
            public bool HasHome;
            public Mode M;
            public float Since;
            public float NextPick;
            public bool DugOnce;
            public int Victim = -1;
            public float GraceUntil;
            public int CoolFor = -1;
            public float CoolUntil;
            public float NextPeek;
            public float PeekUntil;
            public CocoonState BuriedSt;
            public float BuriedAt;
            public bool HangSent;
            public MaskedPlayerEnemy Masked;
            public ulong MaskedId;
            public int MaskStep;
            public float StepAt;
        }

        /// <summary>What this game knows of a spider someone else owns. A positive Target is a trapdoor depth, a negative one a ceiling height.</summary>
        internal class RemoteInfo
        {
            public float Target;
            public bool Hidden;
            public float Stamp;
            public float RollTarget;
            public float OpTarget = 1f;
            /// <summary>Set while the entry is a ceiling fade, and kept until it has eased back to rest.</summary>
            public bool Ceil;
            public float OpCur = 1f;
            public float Cur;
            public float RollCur;
            public List<Renderer> HiddenR = new List<Renderer>();
        }

        private sealed class Mark
        {
            public CocoonState St;
            public DeadBodyInfo Body;
            public SandSpiderAI Spider;
            public GameObject Anchor;
            public float Since;
            /// <summary>Set once the cocoon took the body back (death, rescue, a thief): it is never pinned again.</summary>
            public bool Released;
        }

        // Where the mesh was put last frame, so an offset is never applied on top of itself when
        // nothing has moved the mesh back in between.
        private sealed class MeshOff
        {
            public Vector3 LastSet;
            public Vector3 LastBase;
            public bool Has;
        }

        internal static List<TD> AllStates()
        {
            // A copy, so callers can go through it while spiders are added.
            return new List<TD>(All.Values);
        }

        /// <summary>With create false this only looks up; the owner's Interval creates the state.</summary>
        internal static TD Get(SandSpiderAI s, bool create)
        {
            if (s == null) return null;
            TD td;
            int id = s.GetInstanceID();
            if (!All.TryGetValue(id, out td) && create)
            {
                td = new TD();
                td.Spider = s;
                td.Since = Time.time;
                All[id] = td;
            }
            return td;
        }

        // Runs on every game, so it only reads what every game agrees on: the setting, the outdoor
        // side and the per-spider rolls that TreePerch makes from the network id.
        internal static bool Applies(SandSpiderAI s)
        {
            if (!Plugin.TrapdoorEnabled.Value || s == null || s.isEnemyDead || Spiderling.Is(s) || Jumper.Is(s))
                return false;
            if (!Cocoon.SpiderOutdoors(s))
                return false;
            // Outdoors, the spiders that neither roam nor picked a tree are the trapdoor spiders;
            // the guaranteed ones always are.
            return TrapdoorMinimum.IsForced(s) || (!TreePerch.Roams(s) && !TreePerch.Chosen(s));
        }

        private static bool InBurrow(Mode m)
        {
            return m == Mode.Dig || m == Mode.Wait || m == Mode.Peek || m == Mode.Grip || m == Mode.Carry || m == Mode.Pull || m == Mode.Mask;
        }

        // Whether the spider is busy with its ambush: walking to its site once it has one, or in its burrow.
        internal static bool Ambushing(SandSpiderAI s)
        {
            if (!Applies(s))
                return false;
            TD td = Get(s, false);
            if (td == null || td.M == Mode.Roam)
                return false;
            return InBurrow(td.M) || (td.M == Mode.Walk && td.HasNode);
        }

        // Runs on whichever game's player touched the spider, so it works from synced data: the
        // grip messages and the depth every game sees.
        internal static bool NoBite(SandSpiderAI s)
        {
            if (s == null)
                return false;
            if (TrapdoorGrip.Gripping(s))
                return true;
            if (!Applies(s))
                return false;
            if (DepthOf(s) > 0.05f)
                return true;
            TD td = Get(s, false);
            return td != null && td.M != Mode.Carry && InBurrow(td.M);
        }

        internal static float DepthOf(SandSpiderAI s)
        {
            if (s == null)
                return 0f;
            if (s.IsOwner)
            {
                TD td = Get(s, false);
                return td != null ? Mathf.Max(0f, td.Depth) : 0f;
            }
            NetworkObject no = s.NetworkObject;
            RemoteInfo info;
            // A ceiling entry is negative, and a ceiling spider has no trapdoor depth.
            if (no == null || !Remote.TryGetValue(no.NetworkObjectId, out info))
                return 0f;
            return Mathf.Max(0f, info.Cur);
        }

        internal static bool Spawned(ulong networkObjectId)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.SpawnManager == null)
                return false;
            NetworkObject no;
            return nm.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out no) && no != null;
        }

        // ===================== the owner's AI tick =====================

        // Returns false while the base update should be skipped.
        internal static bool Interval(SandSpiderAI s)
        {
            if (s == null || !s.IsOwner || s.isEnemyDead || !Applies(s))
                return true;
            TD td = Get(s, true);
            if (td.M == Mode.Roam)
                return true;
            DeadBodyInfo held = HeldBody != null ? HeldBody.GetValue(s) as DeadBodyInfo : null;
            // A body in its mouth that no grip of ours gave it: a bite on the way, or a cocoon picked
            // back up after a drop. It is carried home and pulled under like any catch.
            if (held != null && td.M != Mode.Carry && td.M != Mode.Pull)
            {
                if (!td.HasHome)
                {
                    td.Home = td.HasNode ? td.Node : s.transform.position;
                    td.HasHome = true;
                }
                BeginCarry(s, td, "it is holding a body");
            }
            if (held == null && s.currentBehaviourStateIndex != 0)
            {
                // The cocoon's own approach (to a bitten player, or back to a dropped cocoon) runs
                // on the game's chase, so it is left alone until the spider has the body; it comes
                // out of its burrow for it and walks back afterwards.
                if (Pending(s))
                {
                    if (td.M == Mode.Dig || td.M == Mode.Wait || td.M == Mode.Peek)
                    {
                        td.M = Mode.Walk;
                        td.Node = td.Home;
                        td.HasNode = td.HasHome;
                        td.Since = Time.time;
                    }
                    return true;
                }
                // A chase on the way to its site (it was hit, say) is the game's too.
                if (td.M == Mode.Walk)
                    return true;
            }
            if (td.M == Mode.Carry && held == null && !HasVictim(s) && Time.time - td.Since > 3f)
            {
                // The victim got away while it was being carried: back to the burrow.
                td.M = Mode.Walk;
                td.Node = td.Home;
                td.HasNode = td.HasHome;
                td.Since = Time.time;
                Plugin.Log.LogInfo("Trapdoor spider: lost its victim on the way; goes back to its burrow.");
            }
            if (td.M == Mode.Walk)
                return WalkInterval(s, td);

            // "The spider never leaves its burrow": a chase it was put into is called off.
            if (s.currentBehaviourStateIndex != 0 && held == null)
            {
                s.targetPlayer = null;
                s.SwitchToBehaviourState(0);
            }
            // Told to fight back but still holding its catch: it keeps carrying it.
            else if (s.currentBehaviourStateIndex == 2 && held != null)
            {
                s.targetPlayer = null;
                s.SwitchToBehaviourState(1);
            }
            Vector3 home = td.HasHome ? td.Home : s.transform.position;
            // Held still, except a catch made away from home is carried back first.
            bool away = td.M == Mode.Carry && held != null && Flat(s.transform.position, home) > 1.2f;
            Drive(s, away ? home : s.transform.position, away);
            return false;
        }

        // The work the skipped base tick would have done: the destination, the speeds, the sync and
        // the mesh, which walks with the spider or is pinned to it while it stands.
        private static void Drive(SandSpiderAI s, Vector3 goal, bool walking)
        {
            s.destination = goal;
            float speed = walking ? WalkSpeed : 0f;
            if (s.agent != null)
                s.agent.speed = speed;
            s.spiderSpeed = speed;   // SyncPositionToClients reads this, not the agent
            s.movingTowardsTargetPlayer = false;
            if (!s.inSpecialAnimation && s.agent != null && s.agent.enabled && s.agent.isOnNavMesh)
                s.agent.SetDestination(s.destination);
            s.SyncPositionToClients();
            // Pinned, since the base targeting may have moved the mesh toward a player nearby.
            if (!walking)
                s.meshContainerTarget = s.meshContainerPosition;
            else if (s.navigateMeshTowardsPosition && CalcMeshPath != null)
                CalcMeshPath.Invoke(s, null);
            else
                s.meshContainerTarget = s.transform.position;
        }

        // One victim at a time: a venomed one (SpiderHasVictim), or any cocoon of this spider's,
        // buried ones included, since a gripped victim never went through the venom.
        private static bool HasVictim(SandSpiderAI s)
        {
            if (Cocoon.SpiderHasVictim(s))
                return true;
            foreach (CocoonState st in Cocoon.ActiveStates.Values)
                if (st != null && st.Spider == s)
                    return true;
            return false;
        }

        // A victim of this spider that is not hung or buried yet: venomed, or a cocoon lying where
        // it was dropped.
        private static bool Pending(SandSpiderAI s)
        {
            if (Cocoon.VenomVictimOf(s) != null)
                return true;
            foreach (CocoonState st in Cocoon.ActiveStates.Values)
                if (st != null && st.Spider == s && !st.Hung && !st.Buried)
                    return true;
            return false;
        }

        private static bool WalkInterval(SandSpiderAI s, TD td)
        {
            if (!td.HasNode)
            {
                // A spider that already has a burrow goes back to it.
                if (td.HasHome)
                {
                    td.Node = td.Home;
                    td.HasNode = true;
                }
                else if (Time.time >= td.NextPick)
                {
                    // Site picking is retried at most every 2 s.
                    td.NextPick = Time.time + 2f;
                    PickSite(s, td);
                    if (td.M == Mode.Roam)
                        return true;
                }
            }
            // No site yet: it wanders as the game's own spider would.
            if (!td.HasNode)
                return true;
            bool arrived = Flat(s.transform.position, td.Node) < 1.2f;
            // After 60 s it digs in wherever it stands.
            bool timeout = Time.time - td.Since > 60f;
            if (arrived || timeout)
            {
                td.Home = s.transform.position;
                td.HasHome = true;
                td.HasNode = true;
                td.Node = td.Home;
                td.M = Mode.Dig;
                td.Since = Time.time;
                // The guaranteed ones are placed "already dug in at their burrow spots".
                if (!td.DugOnce && TrapdoorMinimum.IsForced(s))
                {
                    td.Depth = Plugin.TrapdoorDepth.Value;
                    td.M = Mode.Wait;
                    Plugin.Log.LogInfo("Trapdoor spider: placed dug in at its burrow " + td.Home.ToString("F1") + ".");
                }
                else
                    Plugin.Log.LogInfo("Trapdoor spider: " + (arrived ? "" : "gave up walking; ") + "digs in at " + td.Home.ToString("F1") + ".");
                td.DugOnce = true;
            }
            Drive(s, td.M == Mode.Walk ? td.Node : s.transform.position, td.M == Mode.Walk);
            return false;
        }

        // A hand-picked spot where the moon has them (all taken: it roams), else the best site
        // BurrowSite finds near an outdoor node away from the ship.
        private static void PickSite(SandSpiderAI s, TD td)
        {
            List<Vector3> spots = Plugin.TrapdoorHandPickedSpots.Value ? BurrowSpots.ForCurrentMoon() : null;
            if (spots != null)
            {
                Vector3 spot;
                if (BurrowSpots.PickFree(s, spots, out spot))
                {
                    SetNode(td, spot);
                    Plugin.Log.LogInfo("Trapdoor spider: heading to a hand-picked burrow spot " + Flat(spot, s.transform.position).ToString("0") + " m away.");
                }
                else
                {
                    td.M = Mode.Roam;
                    Plugin.Log.LogInfo("Trapdoor spider: every hand-picked burrow spot on this moon is taken; this one roams like a normal spider.");
                }
                return;
            }
            GameObject[] nodes = s.allAINodes;
            if ((nodes == null || nodes.Length == 0) && RoundManager.Instance != null)
                nodes = RoundManager.Instance.outsideAINodes;
            Vector3 me = s.transform.position;
            Vector3 ship = StartOfRound.Instance != null && StartOfRound.Instance.elevatorTransform != null
                ? StartOfRound.Instance.elevatorTransform.position : new Vector3(0f, -9999f, 0f);
            for (int i = 0; nodes != null && nodes.Length > 0 && i < 10; i++)
            {
                GameObject n = nodes[Random.Range(0, nodes.Length)];
                if (n == null) continue;
                Vector3 p = n.transform.position;
                // Not on the ship's doorstep, and not across the map.
                float d = Vector3.Distance(p, me);
                if (d > 60f || Vector3.Distance(p, ship) < 30f) continue;
                Vector3 site = BurrowSite.Best(p, s);
                if (BurrowSite.Crowded(site, s)) continue;
                if (!s.SetDestinationToPosition(site, true)) continue;
                SetNode(td, site);
                Plugin.Log.LogInfo("Trapdoor spider: heading to a burrow site " + Flat(site, me).ToString("0") + " m away (" + BurrowSite.Last + ").");
                return;
            }
            // No node served: the best site right around where it stands.
            Vector3 here = BurrowSite.Best(me, s);
            if (!BurrowSite.Crowded(here, s))
            {
                SetNode(td, here);
                Plugin.Log.LogInfo("Trapdoor spider: digs in near where it stands (" + BurrowSite.Last + ").");
                return;
            }
            // Rate-limited across all spiders.
            if (Time.time - lastNoSite > 10f)
            {
                lastNoSite = Time.time;
                Plugin.Dbg("Trapdoor spider: found no free burrow site yet (nodes: " + (nodes != null ? nodes.Length : 0) + ", at " + me + ").");
            }
        }

        private static void SetNode(TD td, Vector3 p)
        {
            td.Node = p;
            td.HasNode = true;
            td.M = Mode.Walk;
            td.Since = Time.time;
        }

        private static float Flat(Vector3 a, Vector3 b)
        {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        // ===================== every frame =====================

        // Runs on every game in LateUpdate: the owner drives the depth and the ambush, the others
        // show the owner's depth.
        internal static void Frame(SandSpiderAI s)
        {
            if (s == null)
                return;
            TD td = Get(s, false);
            if (!s.IsOwner)
            {
                // Ownership moved away: what this game hid as the owner is shown again.
                if (td != null && td.Hidden.Count > 0)
                    SetHidden(s, td.Hidden, false);
                RemoteFrame(s);
                return;
            }
            if (td == null)
                return;
            if (s.isEnemyDead || !Applies(s))
            {
                // Dead, or the setting was switched off: it is shown back at the surface.
                if (td.Depth > 0f || td.Hidden.Count > 0 || td.WantHide)
                {
                    td.Depth = 0f;
                    td.WantHide = false;
                    SetHidden(s, td.Hidden, false);
                    Offset(s, 0f);
                    TrapdoorBurrow.Tick(s, 0f, false, false);
                }
                return;
            }
            if (td.M == Mode.Roam)
                return;
            // First, so a victim dug out this frame gives the grace before the lines are checked.
            BuriedFrame(td);
            float dt = Time.deltaTime;
            float full = Plugin.TrapdoorDepth.Value;
            float target = 0f;
            float speed = 3f;
            switch (td.M)
            {
                case Mode.Dig:
                    target = full;
                    speed = DigSpeed;
                    if (td.Depth >= full - 0.01f)
                    {
                        td.M = Mode.Wait;
                        td.Since = Time.time;
                        Plugin.Log.LogInfo("Trapdoor spider: dug in, waiting under its lid.");
                    }
                    break;
                case Mode.Wait:
                    target = full;
                    speed = DigSpeed;
                    WaitFrame(s, td, full);
                    break;
                case Mode.Peek:
                {
                    float start, open;
                    TrapdoorBurrow.LidDepths(full, out start, out open);
                    // Just above the depth where the lid starts to lift: a crack, not a burst.
                    target = start - 0.3f * (start - open);
                    speed = 1.5f;
                    if (Time.time >= td.PeekUntil)
                    {
                        td.M = Mode.Wait;
                        td.Since = Time.time;
                    }
                    else
                        WaitFrame(s, td, full);
                    break;
                }
                case Mode.Grip:
                    target = 0f;
                    speed = RiseSpeed;
                    GripFrame(s, td);
                    break;
                case Mode.Carry:
                    target = 0f;
                    speed = RiseSpeed;
                    break;
                case Mode.Pull:
                    target = full;
                    speed = PullSpeed;
                    if (td.Depth >= full - 0.01f)
                        EndPull(s, td);
                    break;
                case Mode.Mask:
                    MaskFrame(s, td, full, out target, out speed);
                    break;
            }
            td.Depth = Mathf.MoveTowards(td.Depth, target, speed * dt);
            // Pinned every frame as well as in Interval, since the base targeting can move the mesh
            // target between updates.
            if (InBurrow(td.M) && td.M != Mode.Carry)
                s.meshContainerTarget = s.meshContainerPosition;
            Offset(s, -td.Depth);
            // Hidden once the lid is shut above it; its own buried victim still sees it in the pocket.
            float lidStart, lidOpen;
            TrapdoorBurrow.LidDepths(full, out lidStart, out lidOpen);
            td.WantHide = td.Depth > lidStart + 0.1f;
            SetHidden(s, td.Hidden, td.WantHide && !Cocoon.LocalBuriedBy(s));
            // The burrow only moves while digging in, so a later shuffle does not move the hole.
            TrapdoorBurrow.Tick(s, td.Depth, false, td.M == Mode.Dig);
        }

        // Under the lid: the trip-lines, a Masked walking over them, and the odd peek.
        private static void WaitFrame(SandSpiderAI s, TD td, float full)
        {
            if (!td.HasHome)
                return;
            PlayerControllerB p = Tripped(s, td);
            if (p != null)
            {
                StartGrip(s, td, p);
                return;
            }
            // The Masked sequence is sent by the host only, so only a spider the host owns takes one.
            if (Plugin.TrapdoorTargetsMasked.Value && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer
                && Time.time >= td.GraceUntil && !HasVictim(s) && td.Depth >= full * 0.5f)
            {
                MaskedPlayerEnemy m = MaskedOnLines(td);
                if (m != null)
                {
                    StartMask(s, td, m);
                    return;
                }
            }
            if (td.M == Mode.Wait && Plugin.TrapdoorPeek.Value && Plugin.TrapdoorLidFollows.Value && td.Depth >= full - 0.05f)
            {
                if (!SomeoneNearby(s, td))
                {
                    td.NextPeek = 0f;
                    return;
                }
                // The first peek comes a few seconds after someone comes near, the next ones less often.
                if (td.NextPeek <= 0f)
                    td.NextPeek = Time.time + Random.Range(3f, 9f);
                if (Time.time >= td.NextPeek)
                {
                    td.M = Mode.Peek;
                    td.Since = Time.time;
                    td.PeekUntil = Time.time + Random.Range(1.2f, 2.2f);
                    td.NextPeek = td.PeekUntil + Random.Range(6f, 14f);
                    Plugin.Dbg("Trapdoor spider: lifts its lid a crack.");
                }
            }
        }

        // The nearest player on the lines who may be gripped, or null.
        private static PlayerControllerB Tripped(SandSpiderAI s, TD td)
        {
            // One victim at a time; none while stunned or just after a grip or a burial ended.
            if (Time.time < td.GraceUntil || HasVictim(s) || TrapdoorGrip.Gripping(s) || s.stunNormalizedTimer > 0f)
                return null;
            if (StartOfRound.Instance == null)
                return null;
            float best = Plugin.TrapdoorReachMeters.Value;
            PlayerControllerB pick = null;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || p.isPlayerDead || !p.isPlayerControlled || !s.PlayerIsTargetable(p, false, false, true))
                    continue;
                if (Cocoon.IsCocooned(p) || Cocoon.IsVenomed(p) || Cocoon.IsImmune(p))
                    continue;
                if ((int)p.playerClientId == td.CoolFor && Time.time < td.CoolUntil)
                    continue;
                Vector3 pp = p.transform.position;
                if (Mathf.Abs(pp.y - td.Home.y) > LineHeight)
                    continue;
                float d = Flat(pp, td.Home);
                if (d > best)
                    continue;
                best = d;
                pick = p;
            }
            return pick;
        }

        // Someone near the burrow but not on its lines.
        private static bool SomeoneNearby(SandSpiderAI s, TD td)
        {
            float reach = Plugin.TrapdoorReachMeters.Value;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || p.isPlayerDead || !p.isPlayerControlled)
                    continue;
                Vector3 pp = p.transform.position;
                float d = Flat(pp, td.Home);
                if (d > reach && d < reach + 8f && Mathf.Abs(pp.y - td.Home.y) < 4f)
                    return true;
            }
            return false;
        }

        private static void StartGrip(SandSpiderAI s, TD td, PlayerControllerB p)
        {
            int id = (int)p.playerClientId;
            td.M = Mode.Grip;
            td.Victim = id;
            td.Since = Time.time;
            td.NextPeek = 0f;
            Plugin.Log.LogInfo("Trapdoor spider: player " + id + " stepped on its trip-lines (" + Flat(p.transform.position, td.Home).ToString("0.0")
                + " m from the lid); it bursts out and grips them.");
            // Phase 4 opens a trapdoor grip; the victim's own game runs the bar from here.
            TrapdoorGrip.Send(s.NetworkObjectId, id, Plugin.TrapdoorGripStart.Value, TrapdoorGrip.Start);
        }

        // A grip that never came back from the message round, or was never ended, is given up.
        private static void GripFrame(SandSpiderAI s, TD td)
        {
            bool lost = Time.time - td.Since > 1.5f && !TrapdoorGrip.Gripping(s);
            if (!lost && Time.time - td.Since <= 25f)
                return;
            Plugin.Log.LogInfo("Trapdoor spider: the grip on player " + td.Victim + " " + (lost ? "is gone" : "lasted too long") + "; it sinks back.");
            if (!lost && td.Victim >= 0)
                TrapdoorGrip.Send(s.NetworkObjectId, td.Victim, 0f, TrapdoorGrip.Abort);
            // On the host the abort's echo has already sunk it through GripEnded, with the victim's cool-down.
            if (td.M == Mode.Grip)
                SinkBack(td, td.Victim, Grace);
        }

        private static void SinkBack(TD td, int victim, float cool)
        {
            td.M = Mode.Dig;
            td.Since = Time.time;
            td.Victim = -1;
            td.GraceUntil = Time.time + Grace;
            td.CoolFor = victim;
            td.CoolUntil = Time.time + cool;
        }

        // The grip on a victim ended. Only trapdoor grips are ours; the stalker grab has its own.
        internal static void GripEnded(SandSpiderAI s, int victim, byte phase)
        {
            TD td = Get(s, false);
            if (td == null || td.M != Mode.Grip || td.Victim != victim)
                return;
            if (phase == TrapdoorGrip.Lost)
            {
                // Cocoon.Begin runs right after this on every game and puts the body in its mouth.
                BeginCarry(s, td, "player " + victim + " lost the tug of war");
                return;
            }
            if (phase == TrapdoorGrip.Escaped)
            {
                Plugin.Log.LogInfo("Trapdoor spider: player " + victim + " broke free; it sinks back into its burrow.");
                SinkBack(td, victim, 8f);
                return;
            }
            Plugin.Log.LogInfo("Trapdoor spider: lets go of player " + victim + " and sinks back.");
            SinkBack(td, victim, 6f);
        }

        // Hit (or stunned, with TrapdoorStunLetsGo) while it holds someone at its lid: it lets go.
        internal static void OnHit(SandSpiderAI s, bool stunned)
        {
            if (s == null || !s.IsOwner || s.isEnemyDead)
                return;
            TD td = Get(s, false);
            if (td == null || td.M != Mode.Grip || td.Victim < 0)
                return;
            Plugin.Log.LogInfo("Trapdoor spider: " + (stunned ? "stunned" : "hit") + " while gripping player " + td.Victim + "; it lets go.");
            // Abort ends the grip on every game and comes back here through GripEnded.
            TrapdoorGrip.Send(s.NetworkObjectId, td.Victim, 0f, TrapdoorGrip.Abort);
        }

        // ===================== the catch: carry, wrap, hang, pull under =====================

        private static void BeginCarry(SandSpiderAI s, TD td, string why)
        {
            td.M = Mode.Carry;
            td.Since = Time.time;
            td.HangSent = false;
            Plugin.Log.LogInfo("Trapdoor spider: " + why + "; it wraps them at its lid and drags them under.");
            CocoonRunner.Run(CarryThenHang(s, td));
        }

        // Home first, then the wrap, then the game's hang, which SpiderHangPatch turns into the pull.
        private static IEnumerator CarryThenHang(SandSpiderAI s, TD td)
        {
            // Lets Cocoon.Begin put the body in its mouth first.
            yield return null;
            // WrapOnCatch wraps at the catch already; a second wrap would spin the body twice.
            bool wrapped = Plugin.WrapOnCatch.Value;
            // A hang refused while it fought back is tried again once it has the body home.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                float waited = 0f;
                while (Alive(s) && td.M == Mode.Carry && Cocoon.SpiderHoldsBody(s) && waited < 30f
                    && (s.currentBehaviourStateIndex == 2 || (td.HasHome && Flat(s.transform.position, td.Home) > 1.5f)))
                {
                    waited += Time.deltaTime;
                    yield return null;
                }
                if (!Alive(s) || td.M != Mode.Carry)
                    yield break;
                if (attempt > 0 && !Cocoon.SpiderHoldsBody(s))
                    break;
                if (!wrapped)
                {
                    wrapped = true;
                    yield return Cocoon.WrapWhenReady(s);
                }
                yield return Cocoon.HangWhenReady(s);
                if (!Alive(s) || td.M != Mode.Carry)
                    break;
            }
            if (Alive(s) && td.M == Mode.Carry)
            {
                // No body came to hang: back into the burrow.
                Plugin.Log.LogInfo("Trapdoor spider: had nothing to drag under; it sinks back.");
                SinkBack(td, -1, 0f);
                yield break;
            }
            // HangWhenReady runs the hang on this game only; the RPC repeats it on the others,
            // the way WatchSpiders does.
            if (Alive(s) && td.M == Mode.Pull && !td.HangSent)
            {
                td.HangSent = true;
                try { s.SpiderHangBodyServerRpc(); }
                catch (Exception e) { Plugin.Log.LogWarning("Trapdoor spider: could not send the hang (" + e.Message + ")."); }
            }
        }

        private static bool Alive(SandSpiderAI s)
        {
            return s != null && !s.isEnemyDead;
        }

        // The owner's hang of a trapdoor spider: the body goes under with it instead of up a wall.
        internal static void BeginPull(SandSpiderAI s, DeadBodyInfo body)
        {
            if (s == null || body == null)
                return;
            TD td = Get(s, true);
            // The hang can come twice (this game's own and the RPC's echo, or WatchSpiders' forced
            // one); the pull already under way is kept.
            if (td.M == Mode.Pull)
                return;
            // Fighting back after a hit made it drop the catch: not now; the carry tries again.
            if (s.currentBehaviourStateIndex == 2)
            {
                Plugin.Dbg("Trapdoor spider: the hang waits, it is fighting back.");
                return;
            }
            // Dragged under where it stands when its catch did not bring it home.
            if (!td.HasHome || Flat(s.transform.position, td.Home) > 2f)
            {
                td.Home = s.transform.position;
                td.HasHome = true;
                td.Node = td.Home;
                td.HasNode = true;
            }
            NoCollide(body);
            Cocoon.OnBodyHung(body, s);
            td.BuriedSt = MarkState(body, s);
            td.BuriedAt = Time.time;
            td.M = Mode.Pull;
            td.Since = Time.time;
            td.Victim = -1;
            Plugin.Log.LogInfo("Trapdoor spider: drags its wrapped victim under the ground.");
        }

        // At the bottom: the body stays in the ground, the spider lets go of it and waits again.
        private static void EndPull(SandSpiderAI s, TD td)
        {
            if (HeldBody != null)
                HeldBody.SetValue(s, null);
            s.targetPlayer = null;
            if (s.currentBehaviourStateIndex != 0)
                s.SwitchToBehaviourState(0);
            td.M = Mode.Wait;
            td.Since = Time.time;
            td.NextPeek = 0f;
            Mark mk = FindMark(td.BuriedSt);
            if (mk != null)
                Park(mk);
            Plugin.Log.LogInfo("Trapdoor spider: its victim is buried; it waits under its lid again.");
        }

        // The release timer, and the grace once the buried victim is gone (dug out, let go or dead).
        private static void BuriedFrame(TD td)
        {
            CocoonState st = td.BuriedSt;
            if (st == null)
                return;
            if (!Cocoon.StillThere(st) || st.Player == null || !st.Buried)
            {
                td.BuriedSt = null;
                td.GraceUntil = Time.time + Grace;
                return;
            }
            float secs = Plugin.TrapdoorReleaseSeconds.Value;
            // 0 means never, not at once.
            if (secs <= 0f || Time.time - td.BuriedAt < secs || st.Player.isPlayerDead)
                return;
            int id = (int)st.Player.playerClientId;
            Plugin.Log.LogInfo("Trapdoor spider: lets its buried victim (player " + id + ") go after " + secs.ToString("0") + " s.");
            td.BuriedSt = null;
            td.GraceUntil = Time.time + Grace;
            CocoonNet.RequestRelease(id);
        }

        // ===================== the Masked =====================

        private static MaskedPlayerEnemy MaskedOnLines(TD td)
        {
            float reach = Plugin.TrapdoorReachMeters.Value;
            foreach (MaskedPlayerEnemy m in UnityEngine.Object.FindObjectsOfType<MaskedPlayerEnemy>())
            {
                if (m == null || m.isEnemyDead || m.NetworkObject == null || !m.NetworkObject.IsSpawned)
                    continue;
                Vector3 mp = m.transform.position;
                if (Mathf.Abs(mp.y - td.Home.y) <= LineHeight && Flat(mp, td.Home) <= reach)
                    return m;
            }
            return null;
        }

        private static void StartMask(SandSpiderAI s, TD td, MaskedPlayerEnemy m)
        {
            td.M = Mode.Mask;
            td.Since = Time.time;
            td.Masked = m;
            td.MaskedId = m.NetworkObject.NetworkObjectId;
            td.MaskStep = 0;
            td.StepAt = Time.time;
            Vector3 mp = m.transform.position;
            Vector3 dir = mp - td.Home;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
            Plugin.Log.LogInfo("Trapdoor spider: a Masked walked onto its trip-lines (" + Flat(mp, td.Home).ToString("0.0") + " m from the lid); it grabs it.");
            // The tug is swung from the host's start time on every game.
            MaskCorpse.GrabStart(s, td.MaskedId, dir.normalized, mp.y, Flat(mp, td.Home));
        }

        // Host only: tug (3 s), the Masked is gone and a corpse hangs at the mouth, it is fused,
        // the spider sinks with the lid held wide, the lid is let go, the pull ends.
        private static void MaskFrame(SandSpiderAI s, TD td, float full, out float target, out float speed)
        {
            target = 0f;
            speed = RiseSpeed;
            float t = Time.time - td.StepAt;
            switch (td.MaskStep)
            {
                case 0:
                    if (t < 3f) return;
                    Vector3 fwd = s.meshContainer != null ? s.meshContainer.forward : s.transform.forward;
                    fwd.y = 0f;
                    fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
                    Vector3 mouth = s.mouthTarget != null ? s.mouthTarget.position : s.transform.position + fwd;
                    float yaw = s.meshContainer != null ? s.meshContainer.eulerAngles.y : s.transform.eulerAngles.y;
                    RemoveMasked(td);
                    MaskCorpse.Start(s, mouth, yaw);
                    Step(td, 1);
                    return;
                case 1:
                    // Fused once the corpse settles on the mouth, or forced after 1.5 s.
                    if (MaskCorpse.LockedAt(s.NetworkObjectId) < 0f && t < 1.5f) return;
                    if (MaskCorpse.LockedAt(s.NetworkObjectId) < 0f) MaskCorpse.ForceLock(s.NetworkObjectId);
                    Step(td, 2);
                    return;
                case 2:
                    target = full;
                    speed = PullSpeed;
                    if (td.Depth < full - 0.5f) return;
                    MaskCorpse.ReleaseLid(s);
                    Step(td, 3);
                    return;
                case 3:
                    target = full;
                    speed = PullSpeed;
                    if (td.Depth < full - 0.01f || t < 1f) return;
                    MaskCorpse.LidDone(s);
                    Step(td, 4);
                    return;
                default:
                    target = full;
                    speed = PullSpeed;
                    if (t < 0.5f) return;
                    MaskCorpse.Stop(s);
                    td.M = Mode.Wait;
                    td.Since = Time.time;
                    td.Masked = null;
                    td.GraceUntil = Time.time + 2f;
                    Plugin.Log.LogInfo("Trapdoor spider: dragged the Masked under; it is gone.");
                    return;
            }
        }

        private static void Step(TD td, int step)
        {
            td.MaskStep = step;
            td.StepAt = Time.time;
        }

        private static void RemoveMasked(TD td)
        {
            MaskedPlayerEnemy m = td.Masked;
            if (m == null)
                return;
            try
            {
                if (RoundManager.Instance != null && RoundManager.Instance.SpawnedEnemies != null)
                    RoundManager.Instance.SpawnedEnemies.Remove(m);
                NetworkObject no = m.NetworkObject;
                if (no != null && no.IsSpawned)
                    no.Despawn(true);
                else
                    UnityEngine.Object.Destroy(m.gameObject);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Trapdoor spider: could not remove the Masked (" + e.Message + ").");
            }
            td.Masked = null;
        }

        // ===================== the other games =====================

        // The owner's depth (or ceiling height, roll and fade), eased, on a spider this game does not own.
        private static void RemoteFrame(SandSpiderAI s)
        {
            NetworkObject no = s.NetworkObject;
            RemoteInfo info;
            if (no == null || !Remote.TryGetValue(no.NetworkObjectId, out info))
                return;
            float dt = Time.deltaTime;
            bool stale = Time.time - info.Stamp > 2f || s.isEnemyDead;
            float target = stale ? 0f : info.Target;
            // The owner sends every 0.1 s, so the steps in between are eased out.
            float k = Mathf.Clamp01(dt * 10f);
            info.Cur += (target - info.Cur) * k;
            if (Mathf.Abs(target - info.Cur) < 0.002f) info.Cur = target;
            info.RollCur += ((stale ? 0f : info.RollTarget) - info.RollCur) * k;
            info.OpCur += ((stale ? 1f : info.OpTarget) - info.OpCur) * Mathf.Clamp01(dt * 12f);
            if (Mathf.Abs(info.OpCur - 1f) < 0.002f) info.OpCur = 1f;
            // The last ceiling entry is a zero, so the flag stays until the fade has come back too.
            if (target < -0.001f)
                info.Ceil = true;
            else if (info.Ceil && Mathf.Abs(info.Cur) < 0.001f && info.OpCur >= 0.999f)
                info.Ceil = false;
            bool hide = info.Hidden && !stale && !Cocoon.LocalBuriedBy(s);
            if (info.Cur > 0.001f)
            {
                Offset(s, -info.Cur);
                SetHidden(s, info.HiddenR, hide);
                TrapdoorBurrow.Tick(s, info.Cur, true);
            }
            else if (info.Cur < -0.001f)
            {
                Offset(s, -info.Cur);
                Ceiling.ApplyRoll(s, info.RollCur);
                Ceiling.LegsFollow(s);
                Placed(s);
                SetHidden(s, info.HiddenR, hide);
                TrapdoorBurrow.Tick(s, 0f, true);
            }
            else
            {
                Offset(s, 0f);
                SetHidden(s, info.HiddenR, false);
                TrapdoorBurrow.Tick(s, 0f, true);
            }
        }

        // Moves the mesh up (positive) or down (negative) from where the game put it this frame.
        private static void Offset(SandSpiderAI s, float dy)
        {
            Transform mesh = s.meshContainer;
            if (mesh == null)
                return;
            MeshOff mo = Offsets.GetOrCreateValue(s);
            Vector3 basePos = mesh.position;
            // Still where it was left last frame: nothing reset it, so the offset starts from the
            // base it had then rather than piling up.
            if (mo.Has && (basePos - mo.LastSet).sqrMagnitude < 1e-8f)
                basePos = mo.LastBase;
            if (Mathf.Abs(dy) < 0.0005f)
            {
                if (mo.Has)
                    mesh.position = basePos;
                mo.Has = false;
                return;
            }
            mesh.position = new Vector3(basePos.x, basePos.y + dy, basePos.z);
            mo.LastBase = basePos;
            mo.LastSet = mesh.position;
            mo.Has = true;
        }

        // Records where the mesh ended up after a roll moved it as well.
        private static void Placed(SandSpiderAI s)
        {
            MeshOff mo;
            if (s.meshContainer != null && Offsets.TryGetValue(s, out mo) && mo.Has)
                mo.LastSet = s.meshContainer.position;
        }

        private static void SetHidden(SandSpiderAI s, List<Renderer> hidden, bool hide)
        {
            try
            {
                if (hide)
                {
                    // Already hidden: returning keeps the list from collecting the same renderers twice.
                    if (hidden.Count > 0) return;
                    // Renderers already off are left out, so showing it again does not switch on one that was off.
                    foreach (Renderer r in s.GetComponentsInChildren<Renderer>(false))
                    {
                        if (r != null && r.enabled)
                        {
                            hidden.Add(r);
                            r.enabled = false;
                        }
                    }
                }
                else if (hidden.Count > 0)
                {
                    foreach (Renderer r in hidden)
                        if (r != null) r.enabled = true;
                    hidden.Clear();
                }
            }
            catch (Exception) { }
        }

        // ===================== the buried body =====================

        // Every game: the body is dragged under with its collisions off, so the ground cannot stop it.
        internal static void NoCollide(DeadBodyInfo body)
        {
            if (body == null)
                return;
            bool off = Plugin.TrapdoorBodyNoCollide.Value;
            // The dump is logged once per body; the Masked corpse comes through here every 0.15 s.
            bool dump = Dumped.Add(body.GetInstanceID());
            List<string> on = dump ? new List<string>() : null;
            int parts = 0;
            try
            {
                if (body.bodyParts != null)
                {
                    foreach (Rigidbody rb in body.bodyParts)
                    {
                        if (rb == null) continue;
                        parts++;
                        if (off) rb.detectCollisions = false;
                    }
                }
                Rigidbody root = body.GetComponent<Rigidbody>();
                if (root != null && off) root.detectCollisions = false;
                foreach (Collider c in body.GetComponentsInChildren<Collider>(true))
                {
                    if (c == null || !c.enabled) continue;
                    if (on != null) on.Add(c.name + " (layer " + c.gameObject.layer + (c.isTrigger ? ", trigger" : "") + ")");
                    if (off) c.enabled = false;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Trapdoor spider: could not switch the body's collisions off (" + e.Message + ").");
            }
            if (!dump)
                return;
            Plugin.Log.LogInfo("Cocoon dump: body '" + body.name + "' has " + parts + " part(s) and " + on.Count + " collider(s) on"
                + (on.Count > 0 ? ": " + string.Join(", ", on) : "") + (off ? "; all switched off for the drag." : "; left on (TrapdoorBodyNoCollide is off)."));
            try
            {
                // What around the body could hold it up, whether or not its own colliders are off.
                Vector3 at = body.bodyParts != null && body.bodyParts.Length > 6 && body.bodyParts[6] != null ? body.bodyParts[6].position : body.transform.position;
                List<string> near = new List<string>();
                int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
                foreach (Collider c in Physics.OverlapSphere(at, 1f, mask, QueryTriggerInteraction.Ignore))
                {
                    if (c == null || c.GetComponentInParent<DeadBodyInfo>() == body) continue;
                    near.Add(c.name + " (layer " + c.gameObject.layer + ")");
                }
                Plugin.Log.LogInfo("Cocoon dump: within 1 m of the body: " + (near.Count > 0 ? string.Join(", ", near) : "nothing solid") + ".");
            }
            catch (Exception) { }
        }

        // Every game: the cocoon of this body is buried, and its dig spot marked by disturbed earth.
        internal static void MarkBuried(DeadBodyInfo body, SandSpiderAI s)
        {
            MarkState(body, s);
        }

        private static CocoonState MarkState(DeadBodyInfo body, SandSpiderAI s)
        {
            if (body == null || s == null)
                return null;
            CocoonState st = null;
            foreach (CocoonState c in Cocoon.ActiveStates.Values)
            {
                if (c != null && (c.StandIn == body || (c.Player != null && c.Player.deadBody == body)))
                {
                    st = c;
                    break;
                }
            }
            if (st == null)
            {
                Plugin.Dbg("Trapdoor spider: the body it pulled under belongs to no cocoon on this game.");
                return null;
            }
            Mark mk = FindMark(st);
            if (mk != null)
                return st;
            // The burrow's mouth: the owner's home, or where the spider stands on the surface here.
            TD td = s.IsOwner ? Get(s, false) : null;
            Vector3 spot = td != null && td.HasHome ? td.Home : s.transform.position;
            RaycastHit hit;
            if (StartOfRound.Instance != null && Physics.Raycast(spot + Vector3.up * 3f, Vector3.down, out hit, 10f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                spot = hit.point;
            st.Buried = true;
            st.DigSpot = spot;
            if (st.Marker == null)
                st.Marker = MakeMarker(s, spot);
            Marks.Add(new Mark { St = st, Body = body, Spider = s, Since = Time.time });
            Plugin.Log.LogInfo("Player " + (st.Player != null ? st.Player.playerClientId.ToString() : "?") + " is buried by a trapdoor spider; dig spot at " + spot.ToString("F1") + ".");
            return st;
        }

        private static Mark FindMark(CocoonState st)
        {
            if (st == null) return null;
            foreach (Mark m in Marks)
                if (ReferenceEquals(m.St, st)) return m;
            return null;
        }

        // A low mound of dirt beside the lid, on the side it opens to.
        private static GameObject MakeMarker(SandSpiderAI s, Vector3 spot)
        {
            try
            {
                Vector3 away;
                if (!TrapdoorBurrow.AwayFromHinge(s, out away))
                    away = Vector3.forward;
                Vector3 at = spot + away * (TrapdoorBurrow.Radius + 0.75f);
                RaycastHit hit;
                if (StartOfRound.Instance != null && Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out hit, 4f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    at = hit.point;
                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                go.name = "HungToDry_DisturbedEarth";
                Collider c = go.GetComponent<Collider>();
                // Nobody should trip over it.
                if (c != null) UnityEngine.Object.Destroy(c);
                go.transform.position = at;
                go.transform.localScale = new Vector3(1.3f, 0.18f, 1.1f);
                Earthy(go.GetComponent<Renderer>());
                return go;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Trapdoor spider: could not mark the dig spot (" + e.Message + ").");
                return null;
            }
        }

        // Every frame on every game: markers and anchors of cocoons that are over go.
        internal static void TidyMarkers()
        {
            for (int i = Marks.Count - 1; i >= 0; i--)
            {
                Mark m = Marks[i];
                if (Cocoon.StillThere(m.St) && m.St.Buried)
                    continue;
                Forget(m);
                Marks.RemoveAt(i);
            }
        }

        private static void Forget(Mark m)
        {
            if (m.Anchor != null)
                UnityEngine.Object.Destroy(m.Anchor);
            if (m.St != null && m.St.Marker != null)
            {
                UnityEngine.Object.Destroy(m.St.Marker);
                m.St.Marker = null;
            }
        }

        // Every frame on every game: a buried body is held upright down in the tunnel, once it is
        // under, instead of hanging from a spider that will come up again.
        internal static void KeepUpright()
        {
            if (Marks.Count == 0)
                return;
            float full = Plugin.TrapdoorDepth.Value;
            foreach (Mark m in Marks)
            {
                DeadBodyInfo b = m.Body;
                if (m.Released || b == null || b.bodyParts == null || b.bodyParts.Length <= 6 || b.bodyParts[6] == null)
                    continue;
                if (m.Anchor != null && b.attachedTo != m.Anchor.transform)
                {
                    // Taken off the anchor by the cocoon (the victim died or was let go) or by a
                    // thief: the body is their business now.
                    UnityEngine.Object.Destroy(m.Anchor);
                    m.Anchor = null;
                    m.Released = true;
                    continue;
                }
                if (m.Anchor == null)
                {
                    if (m.St.Player == null || m.St.Player.isPlayerDead)
                    {
                        m.Released = true;
                        continue;
                    }
                    bool under = b.bodyParts[6].position.y < m.St.DigSpot.y - full * 0.6f;
                    // Other games see the owner's depth a little late, so time serves as well.
                    if (!under && Time.time - m.Since < full / PullSpeed + 1.5f)
                        continue;
                    Park(m);
                    continue;
                }
                m.Anchor.transform.rotation = Quaternion.identity;
            }
        }

        // Hangs the body from an anchor deep in the burrow and takes it out of the spider's mouth.
        private static void Park(Mark m)
        {
            DeadBodyInfo b = m.Body;
            if (m.Released || b == null || b.bodyParts == null || b.bodyParts.Length <= 6)
                return;
            if (m.Anchor == null)
            {
                m.Anchor = new GameObject("HungToDry_BuriedBody");
                m.Anchor.transform.position = m.St.DigSpot + Vector3.down * Mathf.Max(0.8f, Plugin.TrapdoorDepth.Value * 0.75f);
                m.Anchor.transform.rotation = Quaternion.identity;
            }
            if (b.attachedLimb == null)
                b.attachedLimb = b.bodyParts[6];
            b.attachedTo = m.Anchor.transform;
            b.matchPositionExactly = true;
            // The others never clear the held body at the hang; this does it on every game.
            SandSpiderAI s = m.Spider;
            if (s != null && HeldBody != null && ReferenceEquals(HeldBody.GetValue(s), b))
                HeldBody.SetValue(s, null);
        }

        // ===================== looks =====================

        // A handful of dirt clods thrown up as the lid bursts open; local only, every game runs it.
        internal static void Puff(Vector3 at)
        {
            // A cap, so a burst of bursts does not fill the scene.
            if (puffs >= 4)
                return;
            try
            {
                int n = 7;
                GameObject[] clods = new GameObject[n];
                Vector3[] vel = new Vector3[n];
                for (int i = 0; i < n; i++)
                {
                    float a = i * Mathf.PI * 2f / n + Random.Range(-0.3f, 0.3f);
                    Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    go.name = "HungToDry_DirtPuff";
                    Collider c = go.GetComponent<Collider>();
                    if (c != null) UnityEngine.Object.Destroy(c);
                    go.transform.position = at + dir * 0.6f + Vector3.up * 0.15f;
                    go.transform.localScale = Vector3.one * Random.Range(0.1f, 0.22f);
                    Earthy(go.GetComponent<Renderer>());
                    clods[i] = go;
                    vel[i] = dir * Random.Range(1f, 2.2f) + Vector3.up * Random.Range(2.5f, 4f);
                }
                puffs++;
                CocoonRunner.Run(Fly(clods, vel));
            }
            catch (Exception e)
            {
                Plugin.Dbg("Trapdoor puff failed: " + e.Message);
            }
        }

        private static IEnumerator Fly(GameObject[] clods, Vector3[] vel)
        {
            float t = 0f;
            while (t < 0.9f)
            {
                float dt = Time.deltaTime;
                t += dt;
                for (int i = 0; i < clods.Length; i++)
                {
                    if (clods[i] == null) continue;
                    vel[i] += Vector3.down * 9.8f * dt;
                    clods[i].transform.position += vel[i] * dt;
                    // They shrink away rather than land.
                    clods[i].transform.localScale *= Mathf.Max(0f, 1f - dt * 1.2f);
                }
                yield return null;
            }
            foreach (GameObject go in clods)
                if (go != null) UnityEngine.Object.Destroy(go);
            puffs = Mathf.Max(0, puffs - 1);
        }

        // The game's dirt on a marker or clod, else a plain brown copy of its own material.
        private static void Earthy(Renderer r)
        {
            if (r == null)
                return;
            Material m = DirtMaterial();
            if (m == null)
            {
                if (brown == null && r.sharedMaterial != null)
                {
                    brown = new Material(r.sharedMaterial);
                    brown.color = new Color(0.24f, 0.16f, 0.09f);
                }
                m = brown;
            }
            if (m != null)
                r.sharedMaterial = m;
        }

        /// <summary>The game's dirt, found once per round among the loaded materials, or null.</summary>
        internal static Material DirtMaterial()
        {
            // A cached one destroyed with its level is looked for again.
            if ((object)dirt != null && dirt == null)
            {
                dirt = null;
                dirtSearched = false;
            }
            if (dirt != null || dirtSearched)
                return dirt;
            dirtSearched = true;
            try
            {
                int bestScore = 0;
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (m == null || string.IsNullOrEmpty(m.name)) continue;
                    string n = m.name.ToLowerInvariant();
                    int score = n.Contains("dirt") ? 3 : n.Contains("mud") ? 2 : n.Contains("soil") ? 1 : 0;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        dirt = m;
                    }
                }
            }
            catch (Exception) { }
            Plugin.Dbg("Trapdoor spider: dirt material " + (dirt != null ? "'" + dirt.name + "'" : "not found"));
            return dirt;
        }

        // ===================== round over =====================

        internal static void PruneGone()
        {
            int dropped = 0;
            foreach (KeyValuePair<int, TD> kv in new List<KeyValuePair<int, TD>>(All))
            {
                TD td = kv.Value;
                SandSpiderAI s = td.Spider;
                // Despawned with the round, it is only destroyed at the end of the frame; kept, its
                // LateUpdate would build the burrow again.
                if (s != null && !s.isEnemyDead && s.IsSpawned)
                    continue;
                if (s != null)
                    SetHidden(s, td.Hidden, false);
                All.Remove(kv.Key);
                dropped++;
            }
            foreach (ulong id in new List<ulong>(Remote.Keys))
            {
                if (Spawned(id))
                    continue;
                Remote.Remove(id);
            }
            for (int i = Marks.Count - 1; i >= 0; i--)
            {
                if (Cocoon.StillThere(Marks[i].St))
                    continue;
                Forget(Marks[i]);
                Marks.RemoveAt(i);
            }
            Dumped.Clear();
            // The next moon has its own ground.
            dirt = null;
            dirtSearched = false;
            if (dropped > 0)
                Plugin.Dbg("Round over: forgot " + dropped + " trapdoor spider(s).");
        }
    }
}
