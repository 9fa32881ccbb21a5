/*
 * Keeps a per-save, per-moon count of cocoons left behind at round end in a text file. On the next
 * landing on that moon, the host hangs up to two of them from indoor ceilings and tells every
 * client to build the same props. A prop falls from its strand when a living player comes within
 * 12 m, and the local player cuts the nearest one open by holding a key. The cut goes to the host,
 * which spawns either one valuable scrap item at once or, after a shaking warning, shrunken
 * spiders that chase the nearest player. Each opening removes the prop on all machines and lowers
 * the moon's count by one, and the static Props dictionary, keyed by a host-chosen id, is the
 * state every step reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace SpiderCocoon
{
    /// <summary>
    /// Cocoons left behind on a moon between rounds.
    /// They hang there on the next landing, and cutting one open gives loot or spiders.
    /// </summary>
    internal static class AbandonedCocoons
    {
        /// <summary>
        /// These are the named-message channels: the host sends spawn, open, warn and shrink, and
        /// clients send the cut request. Both sides must use exactly the same strings for a message
        /// to arrive.
        /// </summary>
        internal const string SpawnName   = "HungToDry.AbSpawn";
        internal const string RequestName = "HungToDry.AbCutReq";
        internal const string OpenName    = "HungToDry.AbOpen";

        // Shrinks a spider that came out of a cocoon.
        internal const string SmallName = "HungToDry.AbSmall";

        // Two cocoons about a moon, tops — enough to find, not enough to fill the level.
        private const int MaxPerMoon = 2;

        // How close you have to stand to cut one open.
        private const float CutRange = 3.2f;

        /// <summary>
        /// Everything one hung cocoon needs on this machine: where it stands (Pos is the floor
        /// point, Ceil the height above it), the objects built for it, and how far it has got
        /// through dropping and opening. Loot is only ever set on the host, so on a client it stays
        /// false.
        /// </summary>
        private class Prop
        {
            /// <summary>
            /// The host's id, carried in every message so that host and clients name the same
            /// cocoon.
            /// </summary>
            public int Id;
            /// <summary>
            /// Parent of everything built for the prop, so destroying it removes the whole prop.
            /// </summary>
            public GameObject Root;
            public Vector3 Pos;
            public float Yaw;
            /// <summary>
            /// Height of the ceiling hit above Pos, which is between 2.4 and 12 m when the host
            /// picks the spot.
            /// </summary>
            public float Ceil;
            public Transform Body;     // the cocoon proper
            public Transform Strand;   // the pale strand holding it up
            /// <summary>
            /// Set locally once the drop has started, so CheckDrop starts it at most once per
            /// machine.
            /// </summary>
            public bool Fallen;
            public float Len;          // the cocoon's length
            public bool Loot;          // false => a spider cocoon: it WARNS first, then the spiders come
            public bool Opening;       // already being resolved, so one cut is not rolled for twice
            /// <summary>
            /// 1 is the heavy tell and 0 the moving one. It drives the scan text and can disagree
            /// with Loot.
            /// </summary>
            public byte Tell;          // what you hear or see at it
        }

        /// <summary>
        /// Cocoons currently built on this machine, by id. It is emptied at round end and before a
        /// new placement.
        /// </summary>
        private static readonly Dictionary<int, Prop> Props = new Dictionary<int, Prop>();
        /// <summary>
        /// Only the host draws ids from this counter; clients use the ids they receive.
        /// </summary>
        private static int nextId = 1;
        /// <summary>
        /// Seconds the cut key has been held on the current target. It resets on release, on a
        /// change of target, and after a cut is sent.
        /// </summary>
        private static float prog;
        /// <summary>
        /// Time of the last cut sent, starting well in the past so the first cut is never held
        /// back.
        /// </summary>
        private static float lastReq = -10f;
        /// <summary>
        /// Id of the cocoon being cut, or -1 for none.
        /// </summary>
        private static int tgt = -1;
        /// <summary>
        /// Whether the cursor tip currently shows this code's text, so it is cleared once when the
        /// player leaves reach.
        /// </summary>
        private static bool shown;
        /// <summary>
        /// Key of the level load last placed for. int.MinValue lets the first PlaceAll after a
        /// round end go through.
        /// </summary>
        private static int lastLevelKey = int.MinValue;

        // The record of how many cocoons wait on each moon of each save.
        private static string FilePath()
        {
            // The record lives in the BepInEx config folder, so it survives closing the game.
            return Path.Combine(BepInEx.Paths.ConfigPath, "Landevia.HungToDry.Abandoned.txt");
        }

        /// <summary>
        /// Falls back to "save" when the manager or its file name is unavailable, so records still
        /// get a save part.
        /// </summary>
        private static string SaveName()
        {
            try
            {
                GameNetworkManager gm = GameNetworkManager.Instance;
                return gm != null && !string.IsNullOrEmpty(gm.currentSaveFileName) ? gm.currentSaveFileName : "save";
            }
            catch (Exception) { return "save"; }
        }

        /// <summary>
        /// Returns null when no level is loaded, and every caller skips its record work on null.
        /// </summary>
        private static string MoonName()
        {
            StartOfRound s = StartOfRound.Instance;
            if (s != null && s.currentLevel != null) return s.currentLevel.PlanetName;
            return null;
        }

        // One line per moon: save;moon;count
        private static Dictionary<string, int> Load()
        {
            // Builds a dictionary keyed "save;moon" from the file's lines; a missing file gives an
            // empty one.
            Dictionary<string, int> d = new Dictionary<string, int>();
            try
            {
                if (!File.Exists(FilePath())) return d;
                foreach (string ln in File.ReadAllLines(FilePath()))
                {
                    string[] p = ln.Split(';');
                    int v;
                    // Skips lines that do not split into exactly three parts, whose count is not a
                    // number, or whose count is zero or less. A repeated key keeps the last line's
                    // count.
                    if (p.Length == 3 && int.TryParse(p[2], out v) && v > 0) d[p[0] + ";" + p[1]] = v;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Abandoned cocoons: could not read the record: " + e.Message); }
            // On a read error the dictionary comes back empty or partial, and callers carry on
            // with it.
            return d;
        }

        /// <summary>
        /// Rewrites the whole file from the dictionary and leaves out counts at zero or below, so a
        /// moon that reaches zero disappears from the record.
        /// </summary>
        private static void Save(Dictionary<string, int> d)
        {
            try
            {
                List<string> o = new List<string>();
                foreach (KeyValuePair<string, int> kv in d) if (kv.Value > 0) o.Add(kv.Key + ";" + kv.Value);
                File.WriteAllLines(FilePath(), o.ToArray());
            }
            catch (Exception e) { Plugin.Log.LogWarning("Abandoned cocoons: could not write the record: " + e.Message); }
        }

        /// <summary>
        /// True only on the server side of the session, and false when there is no network manager.
        /// </summary>
        private static bool IsHost()
        {
            NetworkManager n = NetworkManager.Singleton;
            return n != null && n.IsServer;
        }

        /// <summary>Host: on the way back to the ship, this moon is told how many cocoons were left on it.</summary>
        internal static void RoundOver()
        {
            // Host only: starts from the Cocoon.Dormants count, adds each hung active state, adds
            // what already waits here and caps the sum at MaxPerMoon. Example: 1 waiting and 3
            // left now give min(2, 4) = 2.
            try
            {
                if (IsHost() && Plugin.AbandonedCocoons.Value)
                {
                    string moon = MoonName();
                    int n = Cocoon.Dormants.Count;
                    // ...and every cocoon still hanging on this moon counts as left behind too.
                    foreach (CocoonState c in Cocoon.ActiveStates.Values) if (c.Hung) n++;
                    if (moon != null && n > 0)
                    {
                        Dictionary<string, int> d = Load();
                        string k = SaveName() + ";" + moon;
                        int old;
                        d.TryGetValue(k, out old);
                        // The cap applies to the stored total, so however many are left, no more
                        // than two are ever stored for one moon.
                        int total = Mathf.Min(MaxPerMoon, old + n);
                        d[k] = total;
                        Save(d);
                        Plugin.Log.LogInfo("Abandoned cocoons: " + n +
                            " left behind on " + moon + " (now " + total + " waiting there).");
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Abandoned cocoons: round-end record failed: " + e.Message); }
            // Runs on every machine, host or client, even when the record step failed, so no prop
            // outlives the round.
            ClearProps();
            // Forgets the last level key so the next landing places cocoons again, even with the
            // same seed and moon.
            lastLevelKey = int.MinValue;
        }

        /// <summary>Host: a fresh run — empty every moon of it.</summary>
        internal static void ResetRecord()
        {
            // Removes every entry of the current save and keeps the entries of other saves.
            try
            {
                if (!IsHost()) return;
                Dictionary<string, int> d = Load();
                string pre = SaveName() + ";";
                // The keys are copied to a list first, because removing from a dictionary while
                // enumerating it throws.
                foreach (string k in new List<string>(d.Keys)) if (k.StartsWith(pre)) d.Remove(k);
                Save(d);
                Plugin.Log.LogInfo("Abandoned cocoons: the run was reset, the record is cleared.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Abandoned cocoons: reset failed: " + e.Message); }
        }

        // ---------------------------------------------------------------- placing them

        /// <summary>Host: on landing, hang up to two on THIS moon if it has any waiting.</summary>
        internal static void PlaceAll()
        {
            try
            {
                StartOfRound s = StartOfRound.Instance;
                // Host only, with the feature on, and only on a level that spawns enemies and
                // scrap; other levels never get cocoons.
                if (!IsHost() || !Plugin.AbandonedCocoons.Value || s == null ||
                    s.currentLevel == null || !s.currentLevel.spawnEnemiesAndScrap) return;

                string moon = MoonName();
                if (moon == null) return;

                // Once per level load, however often this is called for it.
                int key = s.randomMapSeed * 31 + s.currentLevelID;
                // Example: seed 1000 on level 5 gives key 31005, and a repeat call with that same
                // seed and level returns here.
                if (key == lastLevelKey) return;
                lastLevelKey = key;

                int alive;
                // Nothing is cleared or placed when this save has no positive count for this moon.
                if (!Load().TryGetValue(SaveName() + ";" + moon, out alive) || alive <= 0) return;

                // The count is capped again here, so no more than MaxPerMoon are placed whatever
                // the file holds.
                alive = Mathf.Min(alive, MaxPerMoon);
                // Old props are cleared only once a count is found. Clearing also empties the list
                // that Clear checks spacing against.
                ClearProps();

                // Each pass needs its own spot, and Clear keeps each new one at least 10 m from
                // those placed earlier in this loop.
                for (int i = 0; i < alive; i++)
                {
                    Vector3 spot;
                    float ceil;
                    if (!PickIndoor(out spot, out ceil))
                    {
                        Plugin.Log.LogInfo("Abandoned cocoons: no free spot inside for cocoon " + (i + 1) + " of " + alive + ".");
                        // One failed pick ends the loop, so fewer cocoons than the count may hang;
                        // the record is not changed here.
                        break;
                    }

                    float yaw = UnityEngine.Random.Range(0f, 360f);
                    int id = nextId++;

                    // Each cocoon is EITHER loot OR spiders. Its tell matches what is inside, except that
                    // three times in ten it is the other one.
                    bool loot = UnityEngine.Random.Range(0, 100) < Mathf.Clamp(Plugin.AbandonedCocoonLootChance.Value, 0, 100);
                    byte tell = (byte)(loot ? 1 : 0);
                    if (UnityEngine.Random.value < 0.3f) tell = (byte)(1 - tell);

                    // Create builds the prop with Loot false, so Loot is set afterwards, on the
                    // host's copy only. The spawn message carries the tell but never the contents.
                    Create(id, spot, yaw, ceil, tell);
                    Prop p;
                    if (Props.TryGetValue(id, out p)) p.Loot = loot;
                    // A null target sends to every client, and OnSpawn drops any copy that reaches
                    // the host.
                    SendSpawn(id, spot, yaw, ceil, tell, null);

                    Plugin.Log.LogInfo("Abandoned cocoons: cocoon " + id + " is hanging inside on " + moon +
                        " at " + spot.ToString("F1") + " (ceiling " + ceil.ToString("0.0") + " m up).");
                }
            }
            catch (Exception e) { Plugin.Log.LogError("Abandoned cocoons: placing failed: " + e); }
        }

        // An indoor AI node with a real ceiling above it.
        private static bool PickIndoor(out Vector3 spot, out float ceil)
        {
            // The outputs stay at zero when no spot is found.
            spot = Vector3.zero;
            ceil = 0f;
            // The AINode-tagged objects are the candidate spots; if there are none, nothing is
            // placed.
            GameObject[] nodes = GameObject.FindGameObjectsWithTag("AINode");
            if (nodes == null || nodes.Length == 0) return false;

            // Tries up to 60 random nodes, with repeats possible. Each must pass a navmesh snap, a
            // ceiling hit and the spacing check.
            for (int t = 0; t < 60; t++)
            {
                GameObject g = nodes[UnityEngine.Random.Range(0, nodes.Length)];
                if (g == null) continue;
                NavMeshHit hit;
                // The node is snapped to the navmesh within 2 m, so the cocoon stands where the
                // navmesh reaches.
                if (!UnityEngine.AI.NavMesh.SamplePosition(g.transform.position, out hit, 2f, -1)) continue;

                RaycastHit rh;
                // The ray starts half a metre up, reaches 14 m and ignores triggers, so it stops
                // at the first solid surface overhead.
                if (!Physics.Raycast(hit.position + Vector3.up * 0.5f, Vector3.up, out rh, 14f,
                        StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    continue;

                // Height is measured from the floor point, not from the ray start. Example: a
                // floor at y 10 and a hit at y 14.5 give 4.5 m, which is inside the 2.4–12 m band;
                // 2.4 m is exactly the top of a 1.9 m cocoon hung 0.5 m up.
                float height = rh.point.y - hit.position.y;
                if (height < 2.4f || height > 12f) continue;

                if (!Clear(hit.position)) continue;

                spot = hit.position;
                ceil = height;
                return true;
            }
            return false;
        }

        // Not on top of anything already hanging here, or standing in the middle of a fight.
        private static bool Clear(Vector3 spot)
        {
            // A spot within 10 m of a prop already on this machine is rejected.
            foreach (Prop p in Props.Values) if (Vector3.Distance(p.Pos, spot) < 10f) return false;

            // A living SandSpiderAI within 10 m also rejects the spot; dead ones do not count.
            SandSpiderAI[] sp = UnityEngine.Object.FindObjectsOfType<SandSpiderAI>();
            for (int i = 0; i < sp.Length; i++)
            {
                if (sp[i] != null && !sp[i].isEnemyDead && Vector3.Distance(sp[i].transform.position, spot) < 10f)
                    return false;
            }
            return true;
        }

        /// <summary>Host: tell a joiner which cocoons are already hanging here.</summary>
        internal static void SendAllTo(ulong client)
        {
            try
            {
                // Skips client 0, which is the server's own client id in Netcode for GameObjects,
                // and does nothing when no props hang.
                if (!IsHost() || Props.Count == 0 || client == 0) return;
                // Each prop is resent with its own id, so the joiner's Create builds the same set.
                foreach (Prop p in Props.Values) SendSpawn(p.Id, p.Pos, p.Yaw, p.Ceil, p.Tell, client);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Abandoned cocoons: could not tell a joiner: " + e.Message); }
        }

        private static void SendSpawn(int id, Vector3 pos, float yaw, float ceil, byte tell, ulong? only)
        {
            // Without a network manager or its messaging manager, the spawn is silently not sent.
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;
            // Writes the id, floor position, yaw, ceiling height and tell, 25 bytes in a 48-byte
            // buffer. OnSpawn must read them in this same order.
            using (FastBufferWriter w = new FastBufferWriter(48, Allocator.Temp))
            {
                w.WriteValueSafe(id);
                w.WriteValueSafe(pos);
                w.WriteValueSafe(yaw);
                w.WriteValueSafe(ceil);
                w.WriteValueSafe(tell);
                // A value in only sends to that one client, which is how joiners are served;
                // otherwise the message goes to everyone.
                if (only.HasValue) nm.CustomMessagingManager.SendNamedMessage(SpawnName, only.Value, w, NetworkDelivery.ReliableSequenced);
                else nm.CustomMessagingManager.SendNamedMessageToAll(SpawnName, w, NetworkDelivery.ReliableSequenced);
            }
        }

        internal static void OnSpawn(ulong sender, FastBufferReader reader)
        {
            try
            {
                int id;
                Vector3 pos;
                float yaw;
                float ceil;
                byte tell;
                // Reads the fields in the order SendSpawn wrote them.
                reader.ReadValueSafe(out id);
                reader.ReadValueSafe(out pos);
                reader.ReadValueSafe(out yaw);
                reader.ReadValueSafe(out ceil);
                reader.ReadValueSafe(out tell);
                // The host built its own prop in PlaceAll. Create also ignores an id it already
                // has, so a repeat of the same spawn does nothing on a client.
                if (IsHost()) return;            // the host already hung its own
                Create(id, pos, yaw, ceil, tell);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Abandoned cocoons: spawn message failed: " + e.Message); }
        }

        // ---------------------------------------------------------------- cutting them open

        /// <summary>Host: a client has cut a cocoon open — open it for everyone.</summary>
        internal static void OnRequest(ulong sender, FastBufferReader reader)
        {
            try
            {
                int id;
                reader.ReadValueSafe(out id);
                // Only the host opens. Open ignores unknown ids and cocoons already opening, so
                // several requests for one cocoon resolve it once.
                if (IsHost()) Open(id);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Abandoned cocoons: cut request failed: " + e.Message); }
        }

        /// <summary>Host: shrink a spider that came out of a cocoon, here and on every client.</summary>
        internal static void SendSmall(ulong id, float scale)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // The host shrinks its own copy directly; OnSmall skips the host, so the scale is
                // not applied twice.
                CocoonRunner.Run(ApplySmall(id, scale));
                // Writes 12 bytes: the 8-byte object id and the 4-byte scale.
                using (FastBufferWriter w = new FastBufferWriter(16, Allocator.Temp))
                {
                    w.WriteValueSafe(id);
                    w.WriteValueSafe(scale);
                    nm.CustomMessagingManager.SendNamedMessageToAll(SmallName, w, NetworkDelivery.ReliableSequenced);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Abandoned cocoons: could not shrink a spider: " + e.Message); }
        }

        internal static void OnSmall(ulong sender, FastBufferReader reader)
        {
            try
            {
                ulong id;
                float scale;
                reader.ReadValueSafe(out id);
                reader.ReadValueSafe(out scale);
                // Clients apply the scale they receive; the host applied it when sending.
                if (!IsHost()) CocoonRunner.Run(ApplySmall(id, scale));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Abandoned cocoons: shrink message failed: " + e.Message); }
        }

        private static IEnumerator ApplySmall(ulong id, float scale)
        {
            // Spiderling.Mark is called with the id at once, before the object has been found.
            Spiderling.Mark(id);
            // Spawned over the network, and the NetworkObject can be a moment behind the message.
            for (int t = 0; t < 100; t++)
            {
                // Polls the spawned-object table up to 100 times, 0.1 s apart, and after about 10
                // s without the object it gives up.
                NetworkManager nm = NetworkManager.Singleton;
                NetworkObject no;
                if (nm != null && nm.SpawnManager != null && nm.SpawnManager.SpawnedObjects.TryGetValue(id, out no) && no != null)
                {
                    // The scale is uniform: 0.5 gives half size on every axis.
                    no.transform.localScale = Vector3.one * scale;
                    Plugin.Dbg("Abandoned cocoons: spider " + id + " shrunk to " + scale.ToString("0.00") + ".");
                    yield break;
                }
                yield return new WaitForSeconds(0.1f);
            }
        }

        internal static void OnOpen(ulong sender, FastBufferReader reader)
        {
            try
            {
                int id;
                reader.ReadValueSafe(out id);
                // Clients drop their prop; the host already removed its own in Resolve before
                // sending this.
                if (!IsHost()) Remove(id);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Abandoned cocoons: open message failed: " + e.Message); }
        }

        private static void Open(int id)
        {
            Prop p;
            // Unknown ids and cocoons already opening are ignored. Opening is never cleared,
            // because the prop is removed once it is resolved.
            if (!Props.TryGetValue(id, out p) || p.Opening) return;
            p.Opening = true;

            // Only the host's props can have Loot true, and only the host calls Open.
            if (p.Loot)
            {
                // Loot opens at once.
                CocoonRunner.Run(Resolve(id, 0f));
                return;
            }

            // A SPIDER cocoon — warn, then the spiders.
            NetworkManager nm = NetworkManager.Singleton;
            // The warning goes out first so every client shakes its copy. The host then shakes its
            // own and schedules the spiders for the moment the shake ends.
            using (FastBufferWriter w = new FastBufferWriter(8, Allocator.Temp))
            {
                w.WriteValueSafe(id);
                nm.CustomMessagingManager.SendNamedMessageToAll(WarnName, w, NetworkDelivery.ReliableSequenced);
            }
            Plugin.Log.LogInfo("Abandoned cocoons: cocoon " + id + " is wriggling: spiders are coming.");
            Warn(id);
            // Resolve waits WarnSeconds, the same span Shake runs, so the cocoon vanishes as the
            // shaking stops.
            CocoonRunner.Run(Resolve(id, WarnSeconds));
        }

        /// <summary>
        /// Shake and the spider delay both use WarnSeconds, which keeps them in step.
        /// </summary>
        internal const string WarnName = "HungToDry.AbWarn";
        private const float WarnSeconds = 1.3f;

        internal static void OnWarn(ulong sender, FastBufferReader reader)
        {
            try
            {
                int id;
                reader.ReadValueSafe(out id);
                // The host already ran Warn in Open.
                if (!IsHost()) Warn(id);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Abandoned cocoons: warning message failed: " + e.Message); }
        }

        // The cocoon shakes and rattles twice during the warning, then comes back to rest.
        private static void Warn(int id)
        {
            Prop p;
            // A machine that never built this id ignores the warning.
            if (!Props.TryGetValue(id, out p)) return;
            CocoonRunner.Run(Shake(p));
        }

        private static IEnumerator Shake(Prop p)
        {
            // Keeps the current rotation, hanging or lying, and returns the body to it at the end.
            Quaternion home = p.Body != null ? p.Body.localRotation : Quaternion.identity;
            Vector3 at = p.Pos + Vector3.up * 1f;
            // The first rattle plays at pitch 0.6 and the second, halfway through, at 0.5.
            Sfx(rattleClip, at, 1f, 0.6f);

            float t = 0f;
            bool second = false;
            while (t < WarnSeconds)
            {
                t += Time.deltaTime;
                // Resolve destroys the prop's objects; Unity then reports the body as null and the
                // shake stops.
                if (p.Body == null) yield break;
                if (!second && t > WarnSeconds * 0.5f) { second = true; Sfx(rattleClip, at, 1f, 0.5f); }

                // k rises from 0 at the start to 1 at 0.65 s and falls back to 0 at 1.3 s, so the
                // wobble starts and ends at rest.
                float k = Mathf.Sin(Mathf.Clamp01(t / WarnSeconds) * Mathf.PI);   // eased in and out
                // Two sine waves of different speeds, up to 7° and 5°, make the motion irregular
                // rather than a plain swing.
                float a = Mathf.Sin(t * 8f) * 7f * k;
                float b = Mathf.Sin(t * 5.5f + 1.2f) * 5f * k;
                p.Body.localRotation = home * Quaternion.Euler(a, b, a * 0.6f);
                yield return null;
            }
            if (p.Body != null) p.Body.localRotation = home;
        }

        // ---------------------------------------------------------------- loot

        // Choose a random scrap item from the moon's own list, among its more valuable half, and spawn it
        // ON the cocoon.
        private static void SpawnLoot(Vector3 pos, int id)
        {
            try
            {
                RoundManager rm = RoundManager.Instance;
                // The current level's scrap list is the only source, and nothing spawns without
                // it.
                List<SpawnableItemWithRarity> all = (rm != null && rm.currentLevel != null) ? rm.currentLevel.spawnableScrap : null;
                if (all == null || all.Count == 0)
                {
                    Plugin.Log.LogWarning("Abandoned cocoons: this moon has no scrap list; the cocoon is empty.");
                    return;
                }
                List<SpawnableItemWithRarity> pool = new List<SpawnableItemWithRarity>();
                foreach (SpawnableItemWithRarity c in all)
                    if (c != null && c.spawnableItem != null && c.spawnableItem.spawnPrefab != null) pool.Add(c);
                if (pool.Count == 0) return;
                // Sorts by minimum plus maximum value, highest first.
                pool.Sort(delegate(SpawnableItemWithRarity x, SpawnableItemWithRarity y)
                {
                    return (y.spawnableItem.minValue + y.spawnableItem.maxValue).CompareTo(
                           x.spawnableItem.minValue + x.spawnableItem.maxValue);
                });
                // The valuable half of the list, then a weighted roll among those alone.
                int take = Mathf.Max(1, pool.Count / 2);
                int tot = 0;
                // Rarity is floored at 1, so a zero-rarity entry can still be picked. Example:
                // rarities 30 and 10 give a total of 40; a roll of 0–29 picks the first and 30–39
                // the second.
                for (int i = 0; i < take; i++) tot += Mathf.Max(1, pool[i].rarity);
                int rnd = UnityEngine.Random.Range(0, tot);
                Item chosen = null;
                for (int i = 0; i < take; i++)
                {
                    rnd -= Mathf.Max(1, pool[i].rarity);
                    if (rnd < 0) { chosen = pool[i].spawnableItem; break; }
                }
                if (chosen == null) return;

                // The item's own range is raised by 25 and 35, then multiplied by the level's
                // scrap multiplier and a further 1.25. Example: range 40–80, a roll of 100 and a
                // multiplier of 0.4 give round(100 × 0.4 × 1.25) = 50.
                int val = Mathf.RoundToInt(UnityEngine.Random.Range(chosen.minValue + 25, chosen.maxValue + 35)
                                           * rm.scrapValueMultiplier * 1.25f);
                // Spawns 0.6 m above the floor point, under the level's scrap container.
                GameObject go = UnityEngine.Object.Instantiate(chosen.spawnPrefab,
                    pos + Vector3.up * 0.6f, Quaternion.identity, rm.spawnedScrapContainer);
                GrabbableObject g = go.GetComponent<GrabbableObject>();
                g.transform.rotation = Quaternion.Euler(g.itemProperties.restingRotation);
                g.fallTime = 0f;
                NetworkObject net = go.GetComponent<NetworkObject>();
                // Spawn(false) means the object is not destroyed with the scene.
                net.Spawn(false);
                // The value is set on the host, added to the level total and then sent to clients
                // through the game's scrap-value RPC.
                g.SetScrapValue(val);
                rm.totalScrapValueInLevel += val;
                rm.SyncScrapValuesClientRpc(new NetworkObjectReference[] { net }, new int[] { val });
                Plugin.Log.LogInfo("Abandoned cocoons: cocoon " + id + " was cut open; it held " +
                    chosen.itemName + " worth " + val + " at " + pos.ToString("F1") + ".");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Abandoned cocoons: could not spawn the loot: " + e.Message); }
        }

        private static void Sfx(AudioClip c, Vector3 at, float vol, float pitch)
        {
            try
            {
                // With no clip, for example when no spider was found for the look, nothing plays.
                if (c == null) return;
                // Each sound gets its own temporary object at the point, so several sounds can
                // overlap.
                GameObject go = new GameObject("HungToDry.CocoonSfx");
                go.transform.position = at;
                AudioSource a = go.AddComponent<AudioSource>();
                a.clip = c;
                a.volume = vol;
                a.pitch = pitch;
                // Full 3D sound: full volume within 4 m, fading linearly to silence at 40 m.
                a.spatialBlend = 1f;
                a.minDistance = 4f;
                a.maxDistance = 40f;
                a.rolloffMode = AudioRolloffMode.Linear;
                a.Play();
                // Destroyed once the clip ends: its length divided by the pitch, floored at 0.3,
                // plus half a second. Example: a 1 s clip at pitch 0.5 is kept for 2.5 s.
                UnityEngine.Object.Destroy(go, c.length / Mathf.Max(0.3f, pitch) + 0.5f);
            }
            catch (Exception) { }
        }

        // A landing sound for the cocoon hitting the floor, taken from the game's own footstep surfaces.
        private static AudioClip ThudClip()
        {
            try
            {
                StartOfRound s = StartOfRound.Instance;
                if (s == null || s.footstepSurfaces == null) return null;
                // Tries these tags in order, and the first surface with a landing clip wins.
                foreach (string want in new string[] { "Concrete", "Dirt", "Grass", "Gravel" })
                {
                    foreach (FootstepSurface f in s.footstepSurfaces)
                        if (f != null && f.surfaceTag == want && f.jumpLandSFX != null && f.jumpLandSFX.Length > 0 && f.jumpLandSFX[0] != null)
                            return f.jumpLandSFX[0];
                }
                // If none of the tags matched, any surface with a landing clip is used; otherwise
                // null is returned, which Sfx skips.
                foreach (FootstepSurface f in s.footstepSurfaces)
                    if (f != null && f.jumpLandSFX != null && f.jumpLandSFX.Length > 0 && f.jumpLandSFX[0] != null)
                        return f.jumpLandSFX[0];
            }
            catch (Exception) { }
            return null;
        }

        private static void Remove(int id)
        {
            Prop p;
            if (!Props.TryGetValue(id, out p)) return;
            // Destroying the root takes every child object with it.
            if (p.Root != null) UnityEngine.Object.Destroy(p.Root);
            Props.Remove(id);
        }

        private static void ClearProps()
        {
            // Destroys all props and resets the cut state, so no cut target points at an id that
            // is gone.
            foreach (Prop p in Props.Values)
                if (p.Root != null) UnityEngine.Object.Destroy(p.Root);
            Props.Clear();
            prog = 0f;
            tgt = -1;
        }

        // The cocoon LOOK and sounds, borrowed from the game's own spider: its playerBodyWebMesh is the
        // wrapped-up body it leaves on a player, and its web sounds are the rustle and the rattle.
        private static Mesh cocoonMesh;
        private static Material cocoonMat;
        private static Material strandMat;
        /// <summary>
        /// Off-white material used for the ceiling blob, the fallback sphere and a mesh that has no
        /// material of its own.
        /// </summary>
        private static Material fallbackMat;
        /// <summary>
        /// Set by the first search, even a failed one, so the search runs once and is never
        /// retried.
        /// </summary>
        private static bool cocoonLooked;
        private static AudioClip rustleClip;
        private static AudioClip rattleClip;

        private static void FindCocoonLook()
        {
            if (cocoonLooked) return;
            cocoonLooked = true;
            // The first enemy type whose prefab holds a SandSpiderAI supplies the mesh, the
            // material and both clips.
            foreach (EnemyType t in Resources.FindObjectsOfTypeAll<EnemyType>())
            {
                if (t == null || t.enemyPrefab == null) continue;
                SandSpiderAI spider = t.enemyPrefab.GetComponentInChildren<SandSpiderAI>();
                if (spider == null) continue;
                cocoonMesh = spider.playerBodyWebMesh;
                cocoonMat = spider.playerBodyWebMat;
                rustleClip = spider.breakWebSFX;
                rattleClip = spider.hitWebSFX;
                break;
            }
            Plugin.Log.LogInfo("Abandoned cocoons: cocoon look " +
                (cocoonMesh != null ? "found, mesh '" + cocoonMesh.name + "' bounds " + cocoonMesh.bounds.size.ToString("F2") + " centre " + cocoonMesh.bounds.center.ToString("F2") : "NOT found (plain fallback)") + ".");
        }

        // HDRP's Lit wants its colour in _BaseColor, the built-in one in _Color — set both,
        // or the "cocoon" comes out white on whichever pipeline the shader did not expect.
        private static Material Plain(Color c)
        {
            // Tries HDRP Lit first and falls back to Standard.
            Shader sh = Shader.Find("HDRP/Lit");
            if (sh == null) sh = Shader.Find("Standard");
            Material m = new Material(sh);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            // Material.color writes _Color, which covers the built-in pipeline.
            m.color = c;
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.1f);
            return m;
        }

        private static void Create(int id, Vector3 pos, float yaw, float ceil, byte tell)
        {
            // An id that is already built is left alone, which makes repeated spawn messages
            // harmless.
            if (Props.ContainsKey(id)) return;

            FindCocoonLook();

            // Both plain materials are made once and shared by every prop.
            if (strandMat == null)
            {
                // Bright off-white, so the strand is seen against a dark ceiling.
                strandMat = Plain(new Color(0.9f, 0.9f, 0.87f, 1f));
                fallbackMat = Plain(new Color(0.9f, 0.89f, 0.85f, 1f));
            }

            GameObject root = new GameObject("HungToDry.AbandonedCocoon");
            root.transform.position = pos;
            // Only yaw is applied, so every prop hangs straight down.
            root.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            Transform rt = root.transform;

            // The cocoon, hanging: the mesh's longest axis is laid up and down, whatever that axis is on the
            // mesh, and the mesh is centred on its own middle.
            float len = 1.8f;
            // The body object is what later falls, shakes and turns; the mesh under it only holds
            // the fixed orientation and centring. len is 1.8 m for the sphere and becomes 1.9 m
            // for the mesh.
            GameObject bodyGo = new GameObject("Cocoon");
            bodyGo.transform.SetParent(rt, false);

            if (cocoonMesh != null)
            {
                Bounds b = cocoonMesh.bounds;
                Vector3 s = b.size;
                Quaternion r = Quaternion.identity;
                // If Z is longest, -90° about X stands it upright; if X is longest, 90° about Z
                // does; if Y is longest, the mesh stays as it is. Ties go to Z, then to X.
                if (s.z >= s.x && s.z >= s.y) r = Quaternion.Euler(-90f, 0f, 0f);      // long axis Z -> World Y
                else if (s.x >= s.y && s.x >= s.z) r = Quaternion.Euler(0f, 0f, 90f);

                // Scaled so its longest side is 1.9 m.
                float longest = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
                // Example: a mesh whose longest side is 0.95 m is scaled by 2.
                float scale = 1.9f / longest;
                len = 1.9f;

                GameObject m = new GameObject("Mesh");
                m.transform.SetParent(bodyGo.transform, false);
                m.transform.localRotation = r;
                m.transform.localScale = Vector3.one * scale;
                // Subtracts the bounds centre, scaled and turned like the mesh, so the mesh's
                // middle sits on the body's origin wherever the mesh's pivot is.
                m.transform.localPosition = -(r * (b.center * scale));   // its centre on the body's origin
                m.AddComponent<MeshFilter>().sharedMesh = cocoonMesh;
                m.AddComponent<MeshRenderer>().sharedMaterial = cocoonMat != null ? cocoonMat : fallbackMat;
            }
            else
            {
                // No mesh to be had: a stretched sphere, at least, so it reads as a cocoon and not a strand.
                GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Collider sphereCol = sphere.GetComponent<Collider>();
                // Colliders are removed from the built pieces so nothing here blocks movement or
                // raycasts.
                if (sphereCol != null) UnityEngine.Object.Destroy(sphereCol);
                sphere.transform.SetParent(bodyGo.transform, false);
                // Unity's sphere primitive is 1 m across, so this makes it 0.5 × 1.8 × 0.45 m.
                sphere.transform.localScale = new Vector3(0.5f, len, 0.45f);
                sphere.GetComponent<Renderer>().sharedMaterial = fallbackMat;
            }

            // Hanging half a metre above the floor.
            float floorGap = 0.5f;
            // Example: for the 1.9 m mesh the body's centre is 1.45 m up and its top is at 2.4 m.
            float centre = floorGap + len * 0.5f;
            bodyGo.transform.localPosition = new Vector3(0f, centre, 0f);

            // The strand runs from the top of the cocoon up to the ceiling.
            float foot = floorGap + len;   // height of the cocoon's top
            // The strand fills the gap to the ceiling and is at least 5 cm long. Example: a 4 m
            // ceiling over a 2.4 m top gives 1.6 m; a 2.4 m ceiling gives the 5 cm minimum.
            float strandLen = Mathf.Max(0.05f, ceil - foot);
            Vector3 hook = new Vector3(0f, foot, 0f);
            Vector3 end = new Vector3(0f, foot + strandLen, 0f);

            Transform holder = new GameObject("Strand").transform;
            holder.SetParent(rt, false);
            // The holder sits at the ceiling end, so scaling it later shrinks the strand up toward
            // the ceiling.
            holder.localPosition = end;

            // Two thin strands twisted round each other, built from short cylinders, and a small blob where
            // they meet the ceiling. All of it is cosmetic: no collider.
            int segs = Mathf.Max(2, Mathf.CeilToInt(strandLen / 0.2f));
            for (int s = 0; s < 2; s++)
            {
                Vector3 prev = Vector3.zero;
                for (int i = 0; i <= segs; i++)
                {
                    float f = (float)i / segs;
                    // The two strands wind round the same line (0.018 m), opposite each other.
                    float k = f * strandLen * 9f + s * Mathf.PI;
                    // The end points have no offset, so both strands meet at the cocoon's top and
                    // at the ceiling.
                    float wobble = (i == 0 || i == segs) ? 0f : 0.018f;
                    Vector3 off = new Vector3(Mathf.Cos(k) * wobble, 0f, Mathf.Sin(k) * wobble);
                    Vector3 p = Vector3.Lerp(hook, end, f) + off;
                    if (i > 0)
                    {
                        Vector3 d = p - prev;
                        float dist = d.magnitude;
                        GameObject str = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                        Collider c = str.GetComponent<Collider>();
                        if (c != null) UnityEngine.Object.Destroy(c);
                        str.transform.SetParent(holder, false);
                        // A unit cylinder is 2 high, so half the segment length spans it.
                        str.transform.localPosition = (p + prev) * 0.5f - end;
                        str.transform.localRotation = Quaternion.FromToRotation(Vector3.up, d / dist);
                        // The unit cylinder is 1 m across, so 0.011 makes each strand 1.1 cm
                        // thick.
                        str.transform.localScale = new Vector3(0.011f, dist * 0.5f, 0.011f);
                        str.GetComponent<Renderer>().sharedMaterial = strandMat;
                    }
                    prev = p;
                }
            }

            GameObject drop = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Collider dropCol = drop.GetComponent<Collider>();
            if (dropCol != null) UnityEngine.Object.Destroy(dropCol);
            drop.transform.SetParent(holder, false);
            // The blob sits just under the ceiling point where the strands end.
            drop.transform.localPosition = Vector3.down * 0.02f;
            drop.transform.localScale = new Vector3(0.12f, 0.07f, 0.12f);
            drop.GetComponent<Renderer>().sharedMaterial = fallbackMat;

            // A scan node inside the cocoon, on the game's own ScanNode layer, so the scanner shows it.
            try
            {
                // Without a layer of that name there is no scan node, and errors here are
                // swallowed so the prop is still built.
                int layer = LayerMask.NameToLayer("ScanNode");
                if (layer >= 0)
                {
                    GameObject node = new GameObject("CocoonScanNode");
                    node.layer = layer;
                    // Parented to the body, so the node follows the cocoon as it falls.
                    node.transform.SetParent(bodyGo.transform, false);

                    BoxCollider box = node.AddComponent<BoxCollider>();
                    box.size = new Vector3(0.7f, 2f, 0.7f);
                    box.isTrigger = true;

                    ScanNodeProperties snp = node.AddComponent<ScanNodeProperties>();
                    snp.headerText = "Cocoon";
                    // The text follows the tell, not the contents, so roughly three scans in ten
                    // point the wrong way.
                    snp.subText = tell == 1 ? "Something heavy inside." : "Something is moving inside.";
                    snp.minRange = 1;
                    snp.maxRange = 14;
                    snp.requiresLineOfSight = false;
                    // A moving one scans as a danger, a heavy one as a plain point of interest.
                    snp.nodeType = tell == 1 ? 0 : 1;
                }
            }
            catch (Exception) { }

            // The prop is registered last, with Loot, Fallen and Opening all false.
            Props[id] = new Prop { Id = id, Root = root, Pos = pos, Yaw = yaw, Ceil = ceil,
                Body = bodyGo.transform, Strand = holder, Len = len, Tell = tell };
        }

        // ---------------------------------------------------------------- dropping and cutting

        // A cocoon falls from its strand the first time a living player comes within 12 m of it.
        private static void CheckDrop()
        {
            StartOfRound s = StartOfRound.Instance;
            if (s == null || s.allPlayerScripts == null) return;
            // Runs on every machine from Tick, with no message, so each machine starts the drop
            // from the player positions it sees.
            foreach (Prop p in Props.Values)
            {
                if (p.Fallen) continue;
                foreach (PlayerControllerB pc in s.allPlayerScripts)
                {
                    if (pc == null || !pc.isPlayerControlled || pc.isPlayerDead) continue;
                    // Distance is measured to the floor point under the cocoon, and any living
                    // player counts, not only the local one.
                    if (Vector3.Distance(pc.transform.position, p.Pos) > 12f) continue;
                    // Fallen is set before the animation starts, so later frames do not start it
                    // again.
                    p.Fallen = true;
                    CocoonRunner.Run(Drop(p));
                    break;
                }
            }
        }

        // The strand snaps up to the ceiling, the cocoon falls, lands with a thud and tips over on its side.
        private static IEnumerator Drop(Prop p)
        {
            Plugin.Dbg("Abandoned cocoons: the strand holding cocoon " + p.Id + " snaps.");
            // Squashes the holder at the ceiling to 22% of its height, which pulls the strand's
            // lower end up.
            if (p.Strand != null) p.Strand.localScale = new Vector3(1f, 0.22f, 1f);
            // The rustle plays near the ceiling, and at least 1 m up.
            Sfx(rustleClip, p.Pos + Vector3.up * Mathf.Max(1f, p.Ceil - 0.4f), 1f, 0.9f);

            Vector3 from = p.Body != null ? p.Body.localPosition : Vector3.zero;
            float lieY = 0.3f;
            float t = 0f;
            while (t < 0.6f)
            {
                t += Time.deltaTime;
                if (p.Body == null) yield break;
                float k = Mathf.Clamp01(t / 0.6f);
                // Squaring k makes the fall speed up. It ends with the body's centre at half its
                // length, and at least 0.3 m up. Example: 1.9 m ends at 0.95 m.
                p.Body.localPosition = Vector3.Lerp(from, new Vector3(0f, Mathf.Max(lieY, p.Len * 0.5f), 0f), k * k);
                yield return null;
            }
            // The thud plays once the fall ends, and ThudClip is looked up each time.
            Sfx(ThudClip(), p.Pos + Vector3.up * 0.3f, 1f, 0.7f);

            t = 0f;
            Vector3 up = p.Body != null ? p.Body.localPosition : Vector3.zero;
            while (t < 0.45f)
            {
                t += Time.deltaTime;
                if (p.Body == null) yield break;
                // SmoothStep eases the 90° roll about the body's Z axis. Meanwhile the body slides
                // to 0.3 m high and, by the end, len × 0.25 to the side, which is 0.475 m for the
                // mesh.
                float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.45f));
                p.Body.localRotation = Quaternion.Euler(0f, 0f, 90f * k);
                p.Body.localPosition = Vector3.Lerp(up, new Vector3(p.Len * 0.5f * k * 0.5f, lieY, 0f), k);
                yield return null;
            }
        }

        /// <summary>Local player, every frame: drops cocoons players come near, and cuts the nearest one
        /// open while the key is held. True while a cocoon is in reach.</summary>
        internal static bool Tick(PlayerControllerB me, bool canAct)
        {
            // Drops are checked every frame before reach is tested, even while the player cannot
            // act.
            if (Props.Count > 0) CheckDrop();

            Prop near = null;
            // When canAct is false, near stays null, which clears the tip and the progress below.
            if (canAct && Props.Count > 0)
            {
                float best = CutRange;
                foreach (Prop p in Props.Values)
                {
                    // Reach is measured to a point 1.3 m up for a hanging cocoon and 0.3 m up for
                    // a fallen one. The nearest within 3.2 m wins.
                    float d = Vector3.Distance(me.transform.position, p.Pos + Vector3.up * (p.Fallen ? 0.3f : 1.3f));
                    if (d < best) { best = d; near = p; }
                }
            }

            if (near == null)
            {
                // Clears the tip only if this code wrote it.
                if (shown) { me.cursorTip.text = ""; shown = false; }
                prog = 0f;
                tgt = -1;
                return false;
            }

            // Moving to another cocoon starts the cut over.
            if (near.Id != tgt) { tgt = near.Id; prog = 0f; }

            Keyboard kb = Keyboard.current;
            bool held = kb != null && kb[Plugin.CutDownKey.Value].isPressed;
            // Letting go resets progress to zero rather than pausing it.
            prog = held ? prog + Time.deltaTime : 0f;
            float need = Mathf.Max(0.5f, Plugin.CutDownSeconds.Value);
            // A knife shortens the cut only when the multiplier is below 0.99 and a KnifeItem is
            // in hand, and the result is still at least 0.5 s. Example: 3 s with a multiplier of
            // 0.5 gives 1.5 s.
            bool knife = Plugin.KnifeCutMultiplier.Value < 0.99f && me.isHoldingObject && me.currentlyHeldObjectServer is KnifeItem;
            if (knife) need = Mathf.Max(0.5f, need * Plugin.KnifeCutMultiplier.Value);
            // The percentage is capped at 100, whatever prog has reached.
            int pct = Mathf.Min(100, Mathf.RoundToInt(prog / need * 100f));
            me.cursorTip.text = held
                ? "Cutting the cocoon open... " + pct + "%" + (knife ? " (knife)" : "")
                : "[Hold " + Plugin.CutDownKey.Value + "] Cut the cocoon open";
            shown = true;

            // After a cut, progress restarts and another cut waits at least 2 s, so holding the
            // key does not send a stream of requests.
            if (prog >= need && Time.time - lastReq > 2f)
            {
                prog = 0f;
                lastReq = Time.time;
                int id = near.Id;
                if (IsHost()) Open(id);
                else
                {
                    NetworkManager nm = NetworkManager.Singleton;
                    using (FastBufferWriter w = new FastBufferWriter(8, Allocator.Temp))
                    {
                        w.WriteValueSafe(id);
                        // The request goes to client id 0, the server.
                        nm.CustomMessagingManager.SendNamedMessage(RequestName, 0ul, w, NetworkDelivery.ReliableSequenced);
                    }
                }
            }
            return true;
        }

        private static IEnumerator Resolve(int id, float delay)
        {
            // Loot is resolved with no delay, and spiders after the warning.
            if (delay > 0f) yield return new WaitForSeconds(delay);

            Prop p;
            // The prop may be gone by then, for example cleared at round end, and then nothing
            // happens.
            if (!Props.TryGetValue(id, out p)) yield break;

            // Position, yaw and contents are copied before Remove destroys the prop.
            Vector3 cocoon = p.Pos;
            float yaw = p.Yaw;
            bool loot = p.Loot;
            Remove(id);

            NetworkManager nm = NetworkManager.Singleton;
            using (FastBufferWriter w = new FastBufferWriter(8, Allocator.Temp))
            {
                w.WriteValueSafe(id);
                // Clients remove their copies when this message arrives.
                nm.CustomMessagingManager.SendNamedMessageToAll(OpenName, w, NetworkDelivery.ReliableSequenced);
            }

            // One fewer waiting on this moon, whatever came out of it.
            string moon = MoonName();
            // The count drops by one and never below zero, and a count of zero leaves the file
            // when it is saved. Example: 2 waiting become 1.
            if (moon != null)
            {
                Dictionary<string, int> d = Load();
                string key = SaveName() + ";" + moon;
                int waiting;
                d.TryGetValue(key, out waiting);
                d[key] = Mathf.Max(0, waiting - 1);
                Save(d);
            }

            // Loot spawns at the cocoon's floor point, and no spiders come.
            if (loot) { SpawnLoot(cocoon, id); yield break; }

            // Find a bunker spider type: it must carry SandSpiderAI.
            EnemyType t = null;
            // Takes the first enemy type whose prefab has a SandSpiderAI.
            foreach (EnemyType x in Resources.FindObjectsOfTypeAll<EnemyType>())
            {
                if (x != null && x.enemyPrefab != null &&
                    x.enemyPrefab.GetComponentInChildren<SandSpiderAI>() != null)
                {
                    t = x;
                    break;
                }
            }
            if (t == null)
            {
                Plugin.Log.LogWarning("Abandoned cocoons: no bunker spider type found; the cocoon is empty.");
                yield break;
            }

            // Who is alive here, for the log and for aiming the spiders straight away.
            PlayerControllerB target = null;
            float best = 1e9f;
            int crew = 0;
            // Counts every living, controlled player and keeps the nearest as the target.
            foreach (PlayerControllerB pc in StartOfRound.Instance.allPlayerScripts)
            {
                if (pc == null || !pc.isPlayerControlled || pc.isPlayerDead) continue;
                crew++;
                float d = Vector3.Distance(pc.transform.position, cocoon);
                if (d < best) { best = d; target = pc; }
            }

            // At least the configured number, and, when scaled to the crew, at most two more than twice
            // however many are alive: a lone player is never met by ten.
            int lo = Mathf.Clamp(Plugin.AbandonedCocoonSpiders.Value, 1, 10);
            // Example: configured 2 to 8 with one player alive gives hi = min(8, 4) = 4.
            // Random.Range with ints excludes its top, so 2, 3 or 4 spiders come. With nobody
            // alive the crew counts as one.
            int hi = Mathf.Clamp(Plugin.AbandonedCocoonSpidersMax.Value, lo, 10);
            if (Plugin.AbandonedCocoonScaleToCrew.Value) hi = Mathf.Min(hi, 2 + 2 * Mathf.Max(1, crew));
            // lo never ends above hi, so the range is never empty.
            lo = Mathf.Min(lo, hi);
            int count = UnityEngine.Random.Range(lo, hi + 1);

            Plugin.Log.LogInfo("Abandoned cocoons: cocoon " + id + " was cut open; " + count +
                " spider(s) burst out at " + cocoon.ToString("F1") + " (range " + lo + "-" + hi +
                ", " + crew + " alive).");

            for (int n = 0; n < count; n++)
            {
                try
                {
                    Vector3 spot = cocoon + new Vector3(UnityEngine.Random.Range(-0.8f, 0.8f), 0f,
                        UnityEngine.Random.Range(-0.8f, 0.8f));
                    NavMeshHit nh;
                    // Each spider lands within 0.8 m of the cocoon on each axis, moved onto the
                    // navmesh within 3 m when possible.
                    if (UnityEngine.AI.NavMesh.SamplePosition(spot, out nh, 3f, -1)) spot = nh.position;

                    // Every spider faces the cocoon's yaw.
                    NetworkObjectReference r = RoundManager.Instance.SpawnEnemyGameObject(spot, yaw, -1, t);
                    NetworkObject spawned;
                    if (r.TryGet(out spawned))
                    {
                        // The scale is clamped to 0.15–1, so the shrink never enlarges a spider.
                        float scale = Mathf.Clamp(Plugin.AbandonedCocoonSpiderScale.Value, 0.15f, 1f);
                        SendSmall(spawned.NetworkObjectId, scale);

                        SandSpiderAI spider = spawned.GetComponentInChildren<SandSpiderAI>();
                        // Only runs when someone is alive, and all spiders chase the same player,
                        // picked once before spawning.
                        if (spider != null && target != null)
                        {
                            try
                            {
                                spider.SetMovingTowardsTargetPlayer(target);
                                spider.SwitchToBehaviourState(1);
                            }
                            catch (Exception) { }
                        }
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("Abandoned cocoons: a spider did not spawn: " + e.Message); }

                // A spider that fails to spawn is logged and the loop goes on, with 0.2 s between
                // spawns.
                yield return new WaitForSeconds(0.2f);
            }
        }
    }
}
