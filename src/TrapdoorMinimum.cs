/*
 * On the server, tops up each level to a configured number of trapdoor spiders. It spawns
 * networked sand spiders at burrow spots and records each one's network object id in Forced. Each
 * id is sent to all clients as a named message with one ulong. Players who join later get the
 * whole set through SendAllTo, and OnMessage adds received ids on the receiving side. The
 * level-generation patch triggers placement, and RoundOver clears the ids and the once-per-level
 * guard.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace SpiderCocoon
{
    // A guaranteed number of trapdoor spiders on each outdoor moon, placed by
    // the server; each placed one is recorded by its network id and the ids
    // are sent to the clients.
    internal static class TrapdoorMinimum
    {
        /// <summary>
        /// Message name shared by both senders and by the reader in OnMessage; each message carries
        /// a single ulong id.
        /// </summary>
        internal const string Name = "HungToDry.TdForce";

        internal static readonly HashSet<ulong> Forced = new HashSet<ulong>();

        /// <summary>
        /// Returns false straight away when nothing is recorded, before looking up the network
        /// object.
        /// </summary>
        internal static bool IsForced(SandSpiderAI s)
        {
            if (s == null || Forced.Count == 0) return false;
            NetworkObject no = s.NetworkObject;
            return no != null && Forced.Contains(no.NetworkObjectId);
        }
        /// <summary>
        /// Key of the level already handled by PlaceAll, so it places only once per level.
        /// </summary>
        private static int lastLevelKey = int.MinValue;

        internal static void OnMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out ulong id);
                // Adding an id already present changes nothing, so repeated messages are harmless.
                Forced.Add(id);
                Plugin.Dbg("Guaranteed trapdoor spider: told that spider " + id + " is one.");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Guaranteed trapdoor spider message failed: " + e.Message); }
        }

        private static void Send(ulong id)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null) return;
                // 16 bytes is room for the 8-byte id. The using block disposes the temporary
                // buffer once the message is sent.
                using (var writer = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
                {
                    writer.WriteValueSafe(id);
                    nm.CustomMessagingManager.SendNamedMessageToAll(Name, writer, NetworkDelivery.ReliableSequenced);
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Guaranteed trapdoor spider: could not send: " + e.Message); }
        }

        // Everything already placed, sent to a player who joined later.
        internal static void SendAllTo(ulong client)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null) return;
                // Client id 0 is skipped, as Netcode gives that id to the host.
                if (Forced.Count == 0 || client == 0UL) return;
                foreach (ulong id in Forced)
                {
                    // One message per id, each in a fresh buffer.
                    using (var writer = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
                    {
                        writer.WriteValueSafe(id);
                        nm.CustomMessagingManager.SendNamedMessage(Name, client, writer, NetworkDelivery.ReliableSequenced);
                    }
                }
                Plugin.Log.LogInfo("Guaranteed trapdoor spiders: told player (client " + client
                    + ") which " + Forced.Count + " spider(s) are guaranteed ones.");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Guaranteed trapdoor spider: could not send to a joiner: " + e.Message); }
        }

        internal static void RoundOver()
        {
            // Clearing the key lets the next level's PlaceAll run even if its seed and id repeat.
            Forced.Clear();
            lastLevelKey = int.MinValue;
        }

        // Places the missing guaranteed ones, on the server only.
        internal static void PlaceAll()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                StartOfRound sor = StartOfRound.Instance;
                if (nm == null || !nm.IsServer || sor == null || sor.currentLevel == null) return;
                int wanted = Plugin.TrapdoorMinimumPerMoon.Value;
                if (wanted <= 0 || !Plugin.TrapdoorEnabled.Value) return;
                // Once per level.
                int levelKey = sor.randomMapSeed * 31 + sor.currentLevelID;
                if (levelKey == lastLevelKey) return;
                lastLevelKey = levelKey;

                if (!sor.currentLevel.spawnEnemiesAndScrap)
                {
                    Plugin.Log.LogInfo("Guaranteed trapdoor spiders: none on " + sor.currentLevel.PlanetName + " (no monsters there).");
                    return;
                }
                if (TreePerch.WeatherStopsTrapdoors()) { Plugin.Log.LogInfo("Guaranteed trapdoor spiders: none today (weather)."); return; }

                // The spider's enemy type, found among all loaded assets.
                EnemyType trapdoor = null;
                foreach (EnemyType et in Resources.FindObjectsOfTypeAll<EnemyType>())
                    if (et != null && et.enemyPrefab != null && et.enemyPrefab.GetComponentInChildren<SandSpiderAI>() != null) { trapdoor = et; break; }
                if (trapdoor == null) { Plugin.Log.LogWarning("Guaranteed trapdoor spiders: no bunker spider type found."); return; }

                // How many are already there.
                int there = 0;
                foreach (SandSpiderAI s in Object.FindObjectsOfType<SandSpiderAI>())
                    if (s != null && !s.isEnemyDead && Trapdoor.Applies(s)) there++;

                List<Vector3> spots = Plugin.TrapdoorHandPickedSpots.Value ? BurrowSpots.ForCurrentMoon() : null;
                int placed = 0;
                // Places only the shortfall: wanting 3 with 1 already there makes at most two
                // attempts, and stops early if no spot is found.
                for (int i = there; i < wanted; i++)
                {
                    if (!PickSpot(spots, out Vector3 spot)) { Plugin.Log.LogInfo("Guaranteed trapdoor spiders: no free burrow spot left after " + placed + "."); break; }
                    GameObject go = Object.Instantiate(trapdoor.enemyPrefab, spot,
                        Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                    NetworkObject no = go.GetComponentInChildren<NetworkObject>();
                    // Without a NetworkObject the copy cannot be spawned for clients, so it is
                    // removed and placement stops.
                    if (no == null) { Object.Destroy(go); break; }
                    no.Spawn(destroyWithScene: true);
                    // The server records the id too, so IsForced works on the host as well.
                    Forced.Add(no.NetworkObjectId);
                    Send(no.NetworkObjectId);
                    SandSpiderAI spider = go.GetComponentInChildren<SandSpiderAI>();
                    if (spider != null)
                    {
                        if (RoundManager.Instance != null && RoundManager.Instance.SpawnedEnemies != null)
                            RoundManager.Instance.SpawnedEnemies.Add(spider);
                        // Starts the spider walking with the chosen spot as its node; Crowded
                        // reads that node, which keeps later spots at least 8 m away.
                        Trapdoor.TD st = Trapdoor.Get(spider, create: true);
                        st.Node = spot;
                        st.HasNode = true;
                        st.M = Trapdoor.Mode.Walk;
                        st.Since = Time.time;

                        CocoonRunner.Run(DebugSpawn.MakeOutdoors(spider));
                    }
                    placed++;
                    Plugin.Log.LogInfo("Guaranteed trapdoor spider " + (there + placed) + " of " + wanted
                        + " placed at " + spot.ToString("F1") + (spots != null ? " (a hand-picked spot)." : " (an automatic spot)."));
                }
            }
            catch (System.Exception e) { Plugin.Log.LogError("Guaranteed trapdoor spiders failed: " + e); }
        }

        // A place for one: a hand-picked spot if there are any, otherwise the
        // best burrow site near random outdoor nodes away from the ship; the
        // first one not crowded by another burrow is taken.
        internal static bool PickSpot(List<Vector3> spots, out Vector3 spot)
        {
            // Stays zero when false is returned.
            spot = Vector3.zero;
            // The pool to draw from.
            List<Vector3> pool = new List<Vector3>();
            if (spots != null && spots.Count > 0)
                pool.AddRange(spots);
            else
            {
                Vector3 elev = StartOfRound.Instance.elevatorTransform != null ? StartOfRound.Instance.elevatorTransform.position : Vector3.zero;
                GameObject[] nodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
                // Up to 20 random node draws, skipping nodes within 40 m of the ship; the same
                // node can be drawn more than once.
                for (int tries = 0; tries < 20 && nodes.Length > 0; tries++)
                {
                    GameObject n = nodes[Random.Range(0, nodes.Length)];
                    if (n == null || Vector3.Distance(n.transform.position, elev) < 40f) continue;
                    pool.Add(BurrowSite.Best(n.transform.position, null));
                }
            }
            // A shuffle so that one drawn over is not always the same one.
            for (int i = pool.Count - 1; i > 0; i--)
            {
                int k = Random.Range(0, i + 1);
                Vector3 tmp = pool[i]; pool[i] = pool[k]; pool[k] = tmp;
            }
            foreach (Vector3 g in pool)
            {
                if (BurrowSite.Crowded(g, null)) continue;
                // The spot finally used is the nearest navmesh point within 2 m; a spot with none
                // is passed over.
                if (NavMesh.SamplePosition(g, out NavMeshHit nh, 2f, NavMesh.AllAreas))
                { spot = nh.position; return true; }
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
    internal static class TrapdoorMinimumPatch
    {
        /// <summary>
        /// Runs after every machine finishes generating a level. CocoonRunner.Ensure runs on each
        /// one, but placement only runs on the server.
        /// </summary>
        private static void Postfix()
        {
            try { CocoonRunner.Ensure(); } catch (System.Exception) { }
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer) return;
                // One try covers all three, so an exception in one skips those after it.
                TrapdoorMinimum.PlaceAll();
                AbandonedCocoons.PlaceAll();
                Jumper.PlaceAll();
            }
            catch (System.Exception e) { Plugin.Log.LogError("Guaranteed trapdoor spiders (level loaded) failed: " + e); }
        }
    }
}
