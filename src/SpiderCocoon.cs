/*
 * Adds buried trapdoor and ceiling ambushes, outdoor handling, extra webs and adjustable body
 * hanging to the sand spider through Harmony patches and two named network messages. Around
 * LateUpdate, a first-priority prefix undoes the roll and pins the model, and a postfix runs the
 * per-frame Trapdoor, Ceiling and web updates; the DoAIInterval prefix lets those ambush modes
 * skip the vanilla AI. DepthSync sends the depth, height, roll and opacity of owned spiders every
 * 0.1 s, and each receiver stores them in Trapdoor.Remote. OutdoorSync runs on the host every 2 s
 * and sends the spiders it treats as outdoors, so clients set isOutside. Laid strands are recorded
 * per spider, and new ones that land too close to them are refused.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SpiderCocoon
{
    /// <summary>
    /// Shifts the mesh container for the duration of the vanilla position sync and puts it back in
    /// the postfix, so the synced value is the unshifted pose rather than the local ambush offset.
    /// </summary>
    [HarmonyPatch(typeof(SandSpiderAI), "SyncMeshContainerPositionToClients")]
    internal static class MeshSyncSurfacePatch
    {
        /// <summary>
        /// Carries the change from Prefix to Postfix; Restore marks the ceiling case with a saved
        /// pose, and Off is the height added in the trapdoor case.
        /// </summary>
        internal sealed class St
        {
            public bool Restore;
            public Vector3 Pos;
            public Quaternion Rot;
            public float Off;
        }

        private static void Prefix(SandSpiderAI __instance, out St __state)
        {
            // A null state tells Postfix there is nothing to undo, which covers every early return
            // and any exception before a state is built.
            __state = null;
            try
            {
                Transform transform = __instance.meshContainer;
                if (transform == null)
                {
                    return;
                }
                Trapdoor.TD trapdoor = Trapdoor.Get(__instance, false);
                Ceiling.CS ceiling = Ceiling.Get(__instance, false);
                // When a spider both hangs from a ceiling and has a trapdoor depth, the ceiling
                // branch wins and the depth is ignored.
                bool hang = ceiling != null && ceiling.Height > 0f;
                float depth = trapdoor != null ? trapdoor.Depth : 0f;
                if (!hang && depth <= 0f)
                {
                    return;
                }
                __state = new St();
                if (hang)
                {
                    __state.Restore = true;
                    __state.Pos = transform.position;
                    __state.Rot = transform.rotation;
                    // The exact position and rotation are saved first, so Postfix can put the pose
                    // back exactly, whatever PreRotation returns.
                    transform.position = __instance.meshContainerPosition;
                    transform.rotation = Ceiling.PreRotation(__instance, transform.rotation);
                }
                else
                {
                    // The trapdoor shift is undone by subtraction rather than by a saved position:
                    // a container at y 3.0 with depth 1.2 is synced at 4.2 and then set back to
                    // 3.0.
                    __state.Off = depth;
                    Vector3 position = transform.position;
                    transform.position = new Vector3(position.x, position.y + depth, position.z);
                }
            }
            catch (Exception)
            {
            }
        }

        private static void Postfix(SandSpiderAI __instance, St __state)
        {
            try
            {
                // The container is checked again because Postfix cannot assume it still exists
                // after the vanilla call.
                if (__state == null || __instance.meshContainer == null)
                {
                    return;
                }
                Transform transform = __instance.meshContainer;
                if (__state.Restore)
                {
                    transform.position = __state.Pos;
                    transform.rotation = __state.Rot;
                }
                else
                {
                    Vector3 position = transform.position;
                    transform.position = new Vector3(position.x, position.y - __state.Off, position.z);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    // Undoes the roll before LateUpdate runs.
    [HarmonyPatch(typeof(SandSpiderAI), "LateUpdate")]
    internal static class CeilingUndoRollPatch
    {
        /// <summary>
        /// First priority makes the roll undo run before the other LateUpdate prefixes and before
        /// the vanilla body, which then sees the unrolled model.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(SandSpiderAI __instance)
        {
            try
            {
                // The roll is removed before the model is pinned, so the pinning works on the
                // unrolled pose.
                Ceiling.UndoRoll(__instance);
                Ceiling.PinModel(__instance);
            }
            catch (Exception)
            {
            }
        }
    }

    // Sends each owned spider's trapdoor and ceiling state to the other players.
    internal static class DepthSync
    {
        /// <summary>
        /// Message name used both when sending and when relaying, so both sides must agree on it.
        /// </summary>
        internal const string Name = "SpiderCocoon.Depth";
        /// <summary>
        /// Holds the ids whose last sent trapdoor value (ActiveCeiling: ceiling value) was
        /// non-zero. When a value drops to about zero, one final zero entry is still sent so that
        /// receivers settle back to rest; after that the spider is left out.
        /// </summary>
        private static readonly HashSet<ulong> Active = new HashSet<ulong>();
        /// <summary>
        /// Kept apart from Active because one spider can appear in both the trapdoor loop and the
        /// ceiling loop.
        /// </summary>
        private static readonly HashSet<ulong> ActiveCeiling = new HashSet<ulong>();
        /// <summary>
        /// Earliest time of the next send, which limits Tick to ten sends a second.
        /// </summary>
        private static float next;
        /// <summary>
        /// Limits the send log to about one line a second across all spiders.
        /// </summary>
        private static float nextLog;

        internal static void Tick()
        {
            NetworkManager manager = NetworkManager.Singleton;
            // Returns quietly until networking and CocoonNet are ready and the 0.1 s interval has
            // passed, so Tick can be called every frame.
            if (manager == null || !manager.IsListening || manager.CustomMessagingManager == null || !CocoonNet.Ready || Time.time < next)
            {
                return;
            }
            next = Time.time + 0.1f;
            // A host alone has no one to send to; a client always has the host.
            if (manager.IsServer && manager.ConnectedClientsIds.Count < 2)
            {
                return;
            }
            // Parallel lists: index i of each list belongs to the same entry, and the write loop
            // below relies on that.
            List<ulong> ids = new List<ulong>();
            List<float> depths = new List<float>();
            List<bool> hiddens = new List<bool>();
            List<float> rolls = new List<float>();
            List<float> opacities = new List<float>();
            // Only spiders this peer owns and that are spawned are sent, so each spider's state
            // comes from exactly one peer.
            foreach (Trapdoor.TD state in Trapdoor.AllStates())
            {
                SandSpiderAI spider = state.Spider;
                if (spider == null || !spider.IsOwner || spider.NetworkObject == null || !spider.NetworkObject.IsSpawned)
                {
                    continue;
                }
                ulong networkObjectId = spider.NetworkObject.NetworkObjectId;
                // With a depth above 0.001 the id stays in Active; once it drops, Remove succeeds
                // once, so a single final near-zero entry goes out, and the next tick skips the
                // spider.
                if (state.Depth > 0.001f)
                {
                    Active.Add(networkObjectId);
                }
                else if (!Active.Remove(networkObjectId))
                {
                    continue;
                }
                ids.Add(networkObjectId);
                depths.Add(state.Depth);
                // A pending hide request counts as hidden, so receivers learn of it before Hidden
                // is filled.
                hiddens.Add(state.Hidden.Count > 0 || state.WantHide);
                // Trapdoor entries carry a neutral roll of 0 and full opacity of 1, so every entry
                // has the same five fields.
                rolls.Add(0f);
                opacities.Add(1f);
                if (Time.time >= nextLog)
                {
                    nextLog = Time.time + 1f;
                    Plugin.Log.LogInfo("Depth message sent: spider " + networkObjectId + " depth " + state.Depth.ToString("F2") + ", hidden " + (state.Hidden.Count > 0));
                }
            }
            foreach (Ceiling.CS ceiling in Ceiling.AllStates())
            {
                SandSpiderAI spider = ceiling.Spider;
                if (spider == null || !spider.IsOwner || spider.NetworkObject == null || !spider.NetworkObject.IsSpawned)
                {
                    continue;
                }
                ulong networkObjectId = spider.NetworkObject.NetworkObjectId;

                if (ceiling.Height > 0.001f)
                {
                    ActiveCeiling.Add(networkObjectId);
                }
                else if (!ActiveCeiling.Remove(networkObjectId))
                {
                    continue;
                }
                ids.Add(networkObjectId);
                // Ceiling height travels in the same field as a negative value, so the sign
                // separates the two kinds: a height of 2.5 is sent as -2.5.
                depths.Add(-ceiling.Height);
                hiddens.Add(ceiling.Hidden.Count > 0);
                rolls.Add(ceiling.Roll);
                opacities.Add(ceiling.Opacity);
            }
            // Nothing is sent when no owned spider has an active or just-ended state.
            if (ids.Count == 0)
            {
                return;
            }
            using FastBufferWriter writer = new FastBufferWriter(16 + 32 * ids.Count, Allocator.Temp);
            // Each entry takes 21 bytes (8 for the id, three 4-byte floats, 1 for the bool), so a
            // buffer of 16 plus 32 per entry is enough: 3 entries need 4 + 63 = 67 of 112 bytes.
            int count = ids.Count;
            // The count goes first so the reader knows how many entries follow, and the field
            // order here must match the reads in OnMessage.
            writer.WriteValueSafe(in count);
            for (int i = 0; i < ids.Count; i++)
            {
                ulong id = ids[i];
                writer.WriteValueSafe(in id);
                float depth = depths[i];
                writer.WriteValueSafe(in depth);
                bool hidden = hiddens[i];
                writer.WriteValueSafe(in hidden);
                float roll = rolls[i];
                writer.WriteValueSafe(in roll);
                float opacity = opacities[i];
                writer.WriteValueSafe(in opacity);
            }
            // A client can only reach the host, which hands it on in OnMessage.
            if (manager.IsServer) manager.CustomMessagingManager.SendNamedMessageToAll(Name, writer, NetworkDelivery.ReliableSequenced);
            else manager.CustomMessagingManager.SendNamedMessage(Name, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Handles DepthSync messages; on the host it also handles those sent by clients.
        /// </summary>
        internal static void OnMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                NetworkManager manager = NetworkManager.Singleton;
                // The host passes a client's states on to everyone, and applies its own copy.
                if (manager != null && manager.IsServer && senderClientId != NetworkManager.ServerClientId)
                {
                    // On the host, a message from a client is only passed on here, and nothing
                    // from it is stored in this call.
                    CocoonNet.Relay(Name, reader);
                    return;
                }
                // Fields are read in the order Tick writes them; a short or malformed message
                // throws into the catch below, and the entries read before that stay applied.
                reader.ReadValueSafe(out int count);
                for (int i = 0; i < count; i++)
                {
                    reader.ReadValueSafe(out ulong id);
                    reader.ReadValueSafe(out float depth);
                    reader.ReadValueSafe(out bool hidden);
                    reader.ReadValueSafe(out float roll);
                    reader.ReadValueSafe(out float opacity);
                    // A record is created the first time an id is seen, keyed by the network
                    // object id, and is then overwritten by each later message.
                    if (!Trapdoor.Remote.TryGetValue(id, out Trapdoor.RemoteInfo info))
                    {
                        info = new Trapdoor.RemoteInfo();
                        Trapdoor.Remote[id] = info;
                    }
                    // Logs only for a change of more than 0.05 that starts or ends at about zero:
                    // going from 0 to 0.8 logs, going from 0.8 to 1.0 does not.
                    if (Mathf.Abs(info.Target - depth) > 0.05f && (Mathf.Abs(depth) <= 0.001f || Mathf.Abs(info.Target) <= 0.001f))
                    {
                        Plugin.Log.LogInfo("Depth message received: spider " + id + " depth " + depth.ToString("F2") + ", hidden " + hidden);
                    }
                    info.Target = depth;
                    info.Hidden = hidden;
                    // Stamp records when the last update arrived for this id.
                    info.Stamp = Time.time;
                    info.RollTarget = roll;
                    info.OpTarget = opacity;
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so a bad message cannot break the messaging
                // callback.
                Plugin.Log.LogError("Depth sync failed: " + e);
            }
        }
    }

    // Keeps a monster's outdoor flag in step with where the spider really stands.
    [HarmonyPatch(typeof(SandSpiderAI), "Update")]
    internal static class SpiderSideSyncPatch
    {
        /// <summary>
        /// Instance ids already logged as indoors, so the verbose line appears once per spider;
        /// nothing here ever clears the set.
        /// </summary>
        private static readonly HashSet<int> Reported = new HashSet<int>();

        private static void Prefix(SandSpiderAI __instance)
        {
            try
            {
                // Only living spiders not yet flagged outside are checked, and the flag is only
                // ever set to true.
                if (__instance == null || __instance.isOutside || __instance.isEnemyDead)
                {
                    return;
                }
                if (!Cocoon.SpiderOutdoors(__instance))
                {
                    if (Reported.Add(__instance.GetInstanceID()) && RoundManager.Instance != null)
                    {
                        Vector3 position = __instance.transform.position;
                        // The distances to the nearest inside and outside AI nodes are logged to
                        // show why the spider was judged to be indoors.
                        Plugin.Verbose("Spider side check: at " + position + " this spider counts as indoors (nearest inside node " + Cocoon.NearestNodeDistance(RoundManager.Instance.insideAINodes, position).ToString("F0") + " m, nearest outside node " + Cocoon.NearestNodeDistance(RoundManager.Instance.outsideAINodes, position).ToString("F0") + " m).");
                    }
                    return;
                }
                // Once set, this flag is not reset here, even if the spider later walks back in.
                __instance.isOutside = true;
                Plugin.Log.LogInfo("Spider side sync: this spider stands outdoors, so it is now treated as an outdoor monster on this game too.");
            }
            catch (Exception)
            {
            }
        }
    }

    // Tells the clients which spiders the host treats as outdoors.
    internal static class OutdoorSync
    {
        internal const string Name = "SpiderCocoon.Outdoor";
        /// <summary>
        /// Earliest time of the next host broadcast, two seconds apart.
        /// </summary>
        private static float next;
        /// <summary>
        /// Counts broadcast attempts, so that every 30th one can use the full scene search.
        /// </summary>
        private static int scans;

        internal static void Tick()
        {
            NetworkManager manager = NetworkManager.Singleton;
            // Only the host sends this message.
            if (manager == null || !manager.IsListening || !manager.IsServer || manager.CustomMessagingManager == null || !CocoonNet.Ready || Time.time < next)
            {
                return;
            }
            next = Time.time + 2f;
            // A host with no connected clients has nobody to tell.
            if (manager.ConnectedClientsIds.Count < 2)
            {
                return;
            }
            List<ulong> ids = new List<ulong>();
            scans++;
            // Scans 1, 31, 61 and so on (about once a minute at 2 s intervals), or any scan
            // without a spawned-enemy list, search the whole scene; the others use the cheaper
            // SpawnedEnemies list.
            if (scans % 30 == 1 || RoundManager.Instance == null || RoundManager.Instance.SpawnedEnemies == null)
            {
                foreach (SandSpiderAI spider in UnityEngine.Object.FindObjectsOfType<SandSpiderAI>())
                {
                    if (spider != null && !spider.isEnemyDead && spider.isOutside)
                    {
                        NetworkObject network = spider.NetworkObject;
                        if (network != null && network.IsSpawned)
                        {
                            ids.Add(network.NetworkObjectId);
                        }
                    }
                }
            }
            else
            {
                foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
                {
                    if (enemy is SandSpiderAI spider && !spider.isEnemyDead && spider.isOutside)
                    {
                        NetworkObject network = spider.NetworkObject;
                        if (network != null && network.IsSpawned)
                        {
                            ids.Add(network.NetworkObjectId);
                        }
                    }
                }
            }
            if (ids.Count == 0)
            {
                return;
            }
            using FastBufferWriter writer = new FastBufferWriter(16 + 8 * ids.Count, Allocator.Temp);
            // Each id takes 8 bytes plus the 4-byte count, well inside 16 + 8 per id.
            int count = ids.Count;
            writer.WriteValueSafe(in count);
            foreach (ulong id in ids)
            {
                writer.WriteValueSafe(in id);
            }
            // The full list is resent every time; because clients only set the flag to true,
            // repeats do no harm.
            manager.CustomMessagingManager.SendNamedMessageToAll(Name, writer, NetworkDelivery.ReliableSequenced);
        }

        internal static void OnMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                NetworkManager manager = NetworkManager.Singleton;
                // The host ignores this message, since it is the source of the list.
                if (manager == null || manager.IsServer || manager.SpawnManager == null)
                {
                    return;
                }
                reader.ReadValueSafe(out int count);
                for (int i = 0; i < count; i++)
                {
                    reader.ReadValueSafe(out ulong id);
                    // Ids not spawned on this client are skipped rather than treated as errors.
                    if (!manager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject network))
                    {
                        continue;
                    }
                    // Unity's bool conversion also catches a network object that was destroyed but
                    // is still in the table.
                    if (!network)
                    {
                        continue;
                    }
                    SandSpiderAI spider = network.GetComponent<SandSpiderAI>();
                    if (spider != null && !spider.isOutside)
                    {
                        spider.isOutside = true;
                        Plugin.Log.LogInfo("Outdoor sync: the host says this spider is outdoors, so it is now treated as an outdoor monster on this game too.");
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Outdoor sync failed: " + e);
            }
        }
    }

    /// <summary>
    /// Vanilla DoAIInterval runs only when both Trapdoor.Interval and Ceiling.Interval return true;
    /// because of the short-circuit, Ceiling.Interval is not called when Trapdoor returns false,
    /// and an exception falls back to running vanilla.
    /// </summary>
    [HarmonyPatch(typeof(SandSpiderAI), "DoAIInterval")]
    internal static class TrapdoorIntervalPatch
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(SandSpiderAI __instance)
        {
            try
            {
                return Trapdoor.Interval(__instance) && Ceiling.Interval(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Trapdoor interval failed: " + e);
                return true;
            }
        }
    }

    /// <summary>
    /// Runs after vanilla LateUpdate in a fixed order (trapdoor, ceiling, web, diagnostics), and is
    /// skipped entirely once all players are dead.
    /// </summary>
    [HarmonyPatch(typeof(SandSpiderAI), "LateUpdate")]
    internal static class TrapdoorFramePatch
    {
        private static void Postfix(SandSpiderAI __instance)
        {
            if (StartOfRound.Instance != null && StartOfRound.Instance.allPlayersDead)
            {
                return;
            }
            try
            {
                Trapdoor.Frame(__instance);
                Ceiling.Frame(__instance);
                SpiderWeb.Tick(__instance);
                Ceiling.Diag(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Trapdoor frame failed: " + e);
            }
        }
    }

    /// <summary>
    /// Patches the shared EnemyAI check, so every enemy passes through; only a spider that is
    /// ambushing or stalking gets "no line of sight" without the vanilla check running.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAI), "CheckLineOfSightForPosition")]
    internal static class TrapdoorNoSpottingPatch
    {
        private static bool Prefix(EnemyAI __instance, ref bool __result)
        {
            if (__instance is SandSpiderAI s && (
                Trapdoor.Ambushing(s)
                || Ceiling.Ambushing(s)
                || Ceiling.Stalker(s)))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    internal static class AdvancedHider
    {
        /// <summary>
        /// Hides advanced entries from the LethalConfig menu only when ShowAdvancedInMenu is off
        /// and that plugin is loaded, which is checked by its plugin id.
        /// </summary>
        internal static void Apply(ConfigFile cfg)
        {
            try
            {
                if (Plugin.ShowAdvancedInMenu != null && Plugin.ShowAdvancedInMenu.Value)
                {
                    return;
                }
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("ainavt.lc.lethalconfig"))
                {
                    return;
                }
                Hide(cfg);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not hide advanced settings from the LethalConfig menu: " + e.Message);
            }
        }

        /// <summary>
        /// Kept out of line so the references to LethalConfig types stay in Hide, and Apply can run
        /// its checks without that assembly being loaded.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Hide(ConfigFile cfg)
        {
            int hidden = 0;
            int shown = 0;
            foreach (ConfigDefinition key in cfg.Keys)
            {
                ConfigEntryBase entry = cfg[key];
                string desc = entry.Description?.Description ?? "";
                // An entry counts as advanced when it is in the Testing section, when its
                // description starts with "Advanced. ", or when it mentions "Testing only".
                if (key.Section == "Testing" || desc.StartsWith("Advanced. ") || desc.Contains("Testing only"))
                {
                    LethalConfig.LethalConfigManager.SkipAutoGenFor(entry);
                    hidden++;
                }
                else
                {
                    shown++;
                }
            }
            Plugin.Log.LogInfo("LethalConfig menu: " + shown + " settings shown, " + hidden + " advanced/testing settings hidden (set ShowAdvancedInMenu = true to show them).");
        }
    }

    internal static class WebSpacing
    {
        internal sealed class Laid
        {
            public List<Vector3[]> Strands = new List<Vector3[]>();
        }

        /// <summary>
        /// Strands laid per spider; the weak table drops an entry when its spider is collected, and
        /// nothing here removes single strands.
        /// </summary>
        internal static readonly ConditionalWeakTable<SandSpiderAI, Laid> Table = new ConditionalWeakTable<SandSpiderAI, Laid>();

        /// <summary>
        /// A new strand is too close when its midpoint lies within the gap of an existing midpoint,
        /// or when any of its ends lies within half the gap of an existing end: with a gap of 2,
        /// midpoints 1.5 m apart fail, and ends 0.8 m apart fail because 0.8 is under 1.
        /// </summary>
        internal static bool TooClose(SandSpiderAI s, Vector3 a, Vector3 b)
        {
            float gap = Plugin.WebMinSpacing.Value;
            // A gap of 0.01 or less turns the check off, and a spider with no recorded strands is
            // never too close.
            if (gap <= 0.01f || s == null || !Table.TryGetValue(s, out Laid laid))
            {
                return false;
            }
            Vector3 mid = (a + b) * 0.5f;
            for (int w = 0; w < laid.Strands.Count; w++)
            {
                Vector3 otherStart = laid.Strands[w][0];
                Vector3 otherEnd = laid.Strands[w][1];
                Vector3 otherMid = (otherStart + otherEnd) * 0.5f;
                if (Vector3.Distance(mid, otherMid) < gap)
                {
                    return true;
                }
                float endGap = gap * 0.5f;
                if (Vector3.Distance(a, otherStart) < endGap || Vector3.Distance(a, otherEnd) < endGap || Vector3.Distance(b, otherStart) < endGap || Vector3.Distance(b, otherEnd) < endGap)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// On the owner, skips the server RPC call for a strand that is too close, so the strand is
    /// never requested; any error lets the call go ahead.
    /// </summary>
    [HarmonyPatch(typeof(SandSpiderAI), "SpawnWebTrapServerRpc")]
    internal static class WebSpacingPatch
    {
        private static bool Prefix(SandSpiderAI __instance, Vector3 startPosition, Vector3 endPosition)
        {
            try
            {
                if (__instance != null && __instance.IsOwner && WebSpacing.TooClose(__instance, startPosition, endPosition))
                {
                    return false;
                }
            }
            catch (Exception)
            {
            }
            return true;
        }
    }

    /// <summary>
    /// Records every strand after the client RPC on each peer where it runs, so the spacing table
    /// follows what was actually laid.
    /// </summary>
    [HarmonyPatch(typeof(SandSpiderAI), "SpawnWebTrapClientRpc")]
    internal static class WebSpacingRecordPatch
    {
        private static void Postfix(SandSpiderAI __instance, Vector3 startPosition, Vector3 endPosition)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }
                WebSpacing.Laid laid = WebSpacing.Table.GetValue(__instance, (SandSpiderAI k) => new WebSpacing.Laid());
                laid.Strands.Add(new Vector3[] { startPosition, endPosition });
                // For strands with more than 2 m of height difference, the newest trap in webTraps
                // is taken as this strand and given an extra trigger.
                if (Mathf.Abs(startPosition.y - endPosition.y) > 2f && __instance.webTraps != null && __instance.webTraps.Count > 0)
                {
                    SandSpiderWebTrap trap = __instance.webTraps[__instance.webTraps.Count - 1];
                    if (trap != null && trap.GetComponent<CapsuleCollider>() == null)
                    {
                        CapsuleCollider c = trap.gameObject.AddComponent<CapsuleCollider>();
                        c.isTrigger = true;
                        // Direction 2 is the local Z axis, so this 4 m capsule centred at z 2
                        // covers z from 0 to 4 along the strand.
                        c.direction = 2;
                        c.radius = 0.45f;
                        c.height = 4f;
                        c.center = new Vector3(0f, 0f, 2f);
                        Plugin.Dbg("Ceiling web: added a trigger along the whole strand (" + Vector3.Distance(startPosition, endPosition).ToString("0.0") + " m).");
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }

    [HarmonyPatch(typeof(SandSpiderAI), "AttemptPlaceWebTrap")]
    internal static class CeilingWebPatch
    {
        /// <summary>
        /// After each vanilla placement attempt, the owner may also hang a vertical strand from the
        /// ceiling above the spider.
        /// </summary>
        private static void Postfix(SandSpiderAI __instance)
        {
            try
            {
                SandSpiderAI spider = __instance;
                if (spider == null || spider.isEnemyDead || !spider.IsOwner || spider.abdomen == null)
                {
                    return;
                }
                float chance = Plugin.CeilingWebChance.Value;
                if (chance <= 0.01f)
                {
                    return;
                }
                if (Trapdoor.Ambushing(spider) || Ceiling.Ambushing(spider))
                {
                    return;
                }
                // The chance is a percentage: at 25, only random values below 25 carry on.
                if (UnityEngine.Random.Range(0f, 100f) >= chance)
                {
                    return;
                }
                int mask = StartOfRound.Instance.collidersAndRoomMask;
                Vector3 body = spider.abdomen.position;
                // Gives up if an existing web's centre lies within 1.5 m horizontally of the
                // spider.
                foreach (SandSpiderWebTrap web in spider.webTraps)
                {
                    if (web == null || web.centerOfWeb == null)
                    {
                        continue;
                    }
                    Vector3 at = web.centerOfWeb.position;
                    if (Vector2.Distance(new Vector2(at.x, at.z), new Vector2(body.x, body.z)) < 1.5f)
                    {
                        return;
                    }
                }
                // The ceiling must be hit within 9 m above a point 0.4 m over the abdomen, and it
                // must be at least 2.5 m away.
                if (!Physics.Raycast(body + Vector3.up * 0.4f, Vector3.up, out RaycastHit ceiling, 9f, mask))
                {
                    return;
                }
                if (ceiling.distance < 2.5f)
                {
                    return;
                }
                // The top of the strand is set 5 cm below the hit point, so it starts just under
                // the surface.
                Vector3 start = ceiling.point + Vector3.down * 0.05f;
                float azimuth = UnityEngine.Random.Range(0f, 360f);
                float reach = UnityEngine.Random.Range(1.5f, 4f);
                // Picks a random horizontal offset of 1.5 to 4 m in a random direction for the
                // lower end.
                Vector3 sideways = Quaternion.Euler(0f, azimuth, 0f) * Vector3.forward * reach;
                // Casts down from just below the ceiling at that offset, far enough to reach 6 m
                // below the spider's body.
                if (!Physics.Raycast(new Vector3(body.x + sideways.x, start.y - 0.3f, body.z + sideways.z), Vector3.down, out RaycastHit ground, start.y - body.y + 6f, mask))
                {
                    return;
                }
                Vector3 end = ground.point + Vector3.up * 0.2f;
                // An obstacle within 2 m of the top cancels the strand; a farther one shortens it
                // to end at the obstacle.
                if (Physics.Linecast(start, end, out RaycastHit blocked, mask))
                {
                    if (blocked.distance < 2f)
                    {
                        return;
                    }
                    end = blocked.point;
                }
                // A strand shorter than 2.5 m after shortening is dropped.
                if (Vector3.Distance(start, end) < 2.5f)
                {
                    return;
                }
                // Goes through the server RPC, so the WebSpacingPatch prefix also applies to these
                // strands.
                spider.SpawnWebTrapServerRpc(start, end);
                Plugin.Dbg("Spider web: hung a strand from the ceiling (" + Vector3.Distance(start, end).ToString("0.0") + " m long).");
            }
            catch (Exception)
            {
            }
        }
    }

    [HarmonyPatch(typeof(SandSpiderAI), "AttemptPlaceWebTrap")]
    internal static class TrapdoorNoWebPatch
    {
        /// <summary>
        /// Blocks every placement while ambushing and reports failure; Harmony still runs postfixes
        /// after a skipped original, which is why CeilingWebPatch repeats this check.
        /// </summary>
        private static bool Prefix(SandSpiderAI __instance, ref bool __result)
        {
            if (Trapdoor.Ambushing(__instance) || Ceiling.Ambushing(__instance))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    // A living local player stays in an outdoor spider's web when the web's death callback runs.
    [HarmonyPatch(typeof(SandSpiderWebTrap), "CallPlayerLeaveWebOnDeath")]
    internal static class OutdoorWebHoldPatch
    {
        /// <summary>
        /// Skips the callback only for an outdoor spider with a living local player; an indoor
        /// spider, a dead player or an error runs vanilla.
        /// </summary>
        private static bool Prefix(SandSpiderWebTrap __instance)
        {
            try
            {
                SandSpiderAI spider = __instance.mainScript;
                if (spider == null || !Cocoon.SpiderOutdoors(spider))
                {
                    return true;
                }
                PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                if (local != null && !local.isPlayerDead)
                {
                    return false;
                }
            }
            catch (Exception)
            {
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(SandSpiderAI), "HangBodyFromCeiling")]
    internal static class SpiderHangPatch
    {
        /// <summary>
        /// The two triple-underscore parameters are private spider fields that Harmony passes by
        /// reference, so setting them here changes the spider.
        /// </summary>
        private static bool Prefix(SandSpiderAI __instance, ref DeadBodyInfo ___currentlyHeldBody, ref bool ___decidedChanceToHangBodyEarly)
        {
            try
            {
                // Outdoor spiders never run vanilla hanging: a trapdoor spider's owner starts the
                // pull while other peers apply its local effects, and any other spider tries a
                // tree hang and drops the body if that fails.
                if (Cocoon.SpiderOutdoors(__instance))
                {
                    if (Trapdoor.Applies(__instance))
                    {
                        if (__instance.IsOwner)
                        {
                            Trapdoor.BeginPull(__instance, ___currentlyHeldBody);
                        }
                        else
                        {
                            Trapdoor.NoCollide(___currentlyHeldBody);
                            Cocoon.OnBodyHung(___currentlyHeldBody, __instance);
                            Trapdoor.MarkBuried(___currentlyHeldBody, __instance);
                        }
                    }
                    else if (!(
                        (TreePerch.Chosen(__instance) || TreePerch.Roams(__instance))
                        && TreePerch.TryHang(__instance, ref ___currentlyHeldBody, ref ___decidedChanceToHangBodyEarly)))
                    {
                        Cocoon.OutdoorDrop(___currentlyHeldBody, __instance);
                    }
                    return false;
                }
                // Indoors, Cocoon is told about the hang first, whether vanilla or the custom rope
                // does the hanging.
                Cocoon.OnBodyHung(___currentlyHeldBody, __instance);
                float wanted = Plugin.HangHeightAboveGround.Value;
                DeadBodyInfo body = ___currentlyHeldBody;
                // Vanilla hanging is used when the setting is off, the body lacks the hips part at
                // index 6, or there is no rope prefab.
                if (wanted <= 0f || body == null || body.bodyParts == null || body.bodyParts.Length <= 6 || __instance.hangBodyPhysicsPrefab == null)
                {
                    return true;
                }
                if (!Physics.Raycast(__instance.abdomen.position, Vector3.up, out RaycastHit ceiling, 25f, StartOfRound.Instance.collidersAndRoomMaskAndDefault))
                {
                    return true;
                }
                Vector3 hips = body.bodyParts[6].transform.position;
                if (!Physics.Raycast(hips + Vector3.up * 0.3f, Vector3.down, out RaycastHit ground, 30f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                {
                    return true;
                }
                // Rooms with less than 3.2 m between floor and ceiling use vanilla hanging.
                if (ceiling.point.y - ground.point.y < 3.2f)
                {
                    return true;
                }
                // The anchor height is the wanted height, kept 0.5 m under the ceiling and 0.5 m
                // over the floor, and never below the hips: with floor 0 and ceiling 5, a wanted 2
                // gives 2, a wanted 6 gives 4.5, and hips at 3 with a wanted 2 give 3.
                float anchorY = Mathf.Min(ground.point.y + wanted, ceiling.point.y - 0.5f);
                anchorY = Mathf.Max(anchorY, ground.point.y + 0.5f);
                anchorY = Mathf.Max(anchorY, hips.y);
                // The rope is created at the ceiling hit and parented under the map props
                // container.
                GameObject rope = UnityEngine.Object.Instantiate(__instance.hangBodyPhysicsPrefab, ceiling.point, Quaternion.identity, RoundManager.Instance.mapPropsContainer.transform);
                SetLineRendererPoints line = rope.GetComponent<SetLineRendererPoints>();
                line.target.position = new Vector3(hips.x, anchorY, hips.z);
                body.attachedTo = line.target;
                ___decidedChanceToHangBodyEarly = false;
                body.bodyAudio.volume = 0.8f;
                body.bodyAudio.PlayOneShot(__instance.hangPlayerSFX);
                // Clearing the held body after it is attached releases it from the spider;
                // returning false skips vanilla so the body is not hung twice.
                ___currentlyHeldBody = null;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("SpiderHangPatch failed: " + e);
                // Any error falls back to vanilla hanging.
                return true;
            }
        }
    }
}
