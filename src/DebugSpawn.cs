/*
 * Debug key handlers. Three of them only log: a Bracken's bone hierarchy, the labels, world
 * canvases and scan nodes near the local player, and Sand Spider materials. The other two are
 * host-only: one kills or despawns every live enemy, the other spawns an enemy type in front of
 * the host. A spawn is networked and added to RoundManager.SpawnedEnemies, and if the host stands
 * nearer the outside AI nodes, the MakeOutdoors coroutine re-homes it outdoors after a short
 * delay. Each entry point catches its own exceptions and only logs them, so a failed probe never
 * breaks the frame that called it.
 */
using System;
using System.Collections;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace SpiderCocoon;

internal static class DebugSpawn
    {
        /// <summary>
        /// Builds a slash-separated path by walking up the parents, prepending each name. For Hand
        /// under Arm under Root the result is "Root/Arm/Hand".
        /// </summary>
        private static string PathOf(Transform t)
        {
            string path = t.name;
            int guard = 0;
            // guard++ < 8 passes for guard 0 through 7, so at most eight ancestors are added. In a
            // deeper hierarchy the path starts part-way down rather than at the scene root.
            while (t.parent != null && guard++ < 8)
            {
                t = t.parent;
                path = t.name + "/" + path;
            }
            return path;
        }

        /// <summary>
        /// Carry-bone probe (F4, with a Bracken present). Prints each Bracken's hierarchy with
        /// every transform's path, local position and local rotation, marks the arm bones, and
        /// lists the skinned meshes with their root bone and bone count.
        /// </summary>
        internal static void DumpBrackenBones()
        {
            try
            {
                int count = 0;
                // FindObjectsOfType returns only active, loaded objects, so an inactive Bracken is
                // not dumped.
                foreach (FlowermanAI b in UnityEngine.Object.FindObjectsOfType<FlowermanAI>())
                {
                    if (b == null) continue;
                    count++;
                    Plugin.Log.LogInfo("=== Bracken bones (F4) === carrying=" + b.carryingPlayerBody
                        + " scale=" + b.transform.lossyScale.y);

                    Animator anim = b.creatureAnimator;
                    if (anim != null)
                        Plugin.Log.LogInfo("Animator '" + anim.name + "' layers=" + anim.layerCount
                            + " applyRootMotion=" + anim.applyRootMotion);

                    // Passing true includes inactive children, and the list also contains the
                    // Bracken's own root transform.
                    foreach (Transform t in b.GetComponentsInChildren<Transform>(true))
                    {
                        if (t == null) continue;
                        string path = PathOf(t);
                        // A case-insensitive substring test, so any name containing one of these
                        // fragments is flagged, such as a forearm bone through "arm". The flag
                        // only changes the log prefix.
                        bool isArm = t.name.ToLowerInvariant().Contains("arm")
                            || t.name.ToLowerInvariant().Contains("hand")
                            || t.name.ToLowerInvariant().Contains("shoulder")
                            || t.name.ToLowerInvariant().Contains("clav")
                            || t.name.ToLowerInvariant().Contains("finger")
                            || t.name.ToLowerInvariant().Contains("elbow")
                            || t.name.ToLowerInvariant().Contains("wrist");
                        // F2 prints positions to two decimals and F0 prints Euler angles as whole
                        // degrees. The angles are local to each bone's parent.
                        Plugin.Log.LogInfo((isArm ? "Bone [ARM] " : "Bone ") + path
                            + " localPos=" + t.localPosition.ToString("F2")
                            + " localRot=" + t.localEulerAngles.ToString("F0"));
                    }

                    // Report each skinned mesh with its root bone and bone count.
                    foreach (SkinnedMeshRenderer smr in b.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        if (smr == null) continue;
                        Plugin.Log.LogInfo("SkinnedMesh '" + smr.name + "' rootBone="
                            + (smr.rootBone != null ? smr.rootBone.name : "none")
                            + " bones=" + (smr.bones != null ? smr.bones.Length : 0));
                    }
                }
                // count only grows for non-null Brackens, so this message means none was found.
                if (count == 0)
                    Plugin.Log.LogInfo("Bracken bones (F4): no Bracken in the level. Spawn one with F8 first.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Bracken bone dump failed: " + e.Message);
            }
        }

        /// <summary>
        /// In-game probe (F7): dumps the state of each other controlled player's username label,
        /// the active world-space canvases and scan nodes within 20 metres of the local player,
        /// and the materials on every Sand Spider's meshes.
        /// </summary>
        internal static void DumpLabelsNearby()
        {
            try
            {
                // With no local player the dump ends silently before anything is logged, not even
                // the header.
                PlayerControllerB local = GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.localPlayerController : null;
                if (local == null) return;
                Vector3 at = local.transform.position;

                Plugin.Log.LogInfo("=== Label dump (F7) ===");
                foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                {
                    // allPlayerScripts holds every player slot, so slots nobody controls are
                    // skipped along with the local player.
                    if (p == null || p == local || !p.isPlayerControlled) continue;
                    // An alpha of -1 in the log means the player has no usernameAlpha component
                    // rather than a real alpha value.
                    Plugin.Log.LogInfo("Player " + p.playerClientId + " (" + p.playerUsername
                        + ") cocooned=" + Cocoon.IsCocooned(p)
                        + " canvasActive=" + (p.usernameCanvas != null && p.usernameCanvas.gameObject.activeSelf)
                        + " alpha=" + (p.usernameAlpha != null ? p.usernameAlpha.alpha : -1f)
                        + " dist=" + Vector3.Distance(at, p.transform.position));
                }

                // Anything world-space nearby that reads as a label.
                foreach (Canvas c in UnityEngine.Object.FindObjectsOfType<Canvas>())
                {
                    if (c == null || !c.gameObject.activeInHierarchy) continue;
                    // Only world-space canvases are kept, because screen-space ones have no
                    // meaningful distance from the player.
                    if (c.renderMode != RenderMode.WorldSpace) continue;
                    float d = Vector3.Distance(at, c.transform.position);
                    // The 20 m radius is measured to the canvas's transform position, not to its
                    // visible bounds.
                    if (d > 20f) continue;
                    Plugin.Log.LogInfo("WorldCanvas " + PathOf(c.transform) + " dist=" + d);
                }
                foreach (ScanNodeProperties s in UnityEngine.Object.FindObjectsOfType<ScanNodeProperties>())
                {
                    if (s == null || !s.gameObject.activeInHierarchy) continue;
                    float d = Vector3.Distance(at, s.transform.position);
                    if (d > 20f) continue;
                    Plugin.Log.LogInfo("ScanNode '" + s.headerText + "' / '" + s.subText + "' " + PathOf(s.transform) + " dist=" + d);
                }

                // Dump the spider's materials: shader, queue, keywords and the URP surface properties.
                foreach (SandSpiderAI spider in UnityEngine.Object.FindObjectsOfType<SandSpiderAI>())
                {
                    // Both the normal mesh and the safe-mode mesh are checked, and either may be
                    // null.
                    foreach (Renderer r in new Renderer[] { spider.spiderNormalMesh, spider.spiderSafeModeMesh })
                    {
                        if (r == null) continue;
                        foreach (Material mat in r.sharedMaterials)
                        {
                            if (mat == null) continue;
                            // baseColor and alphaCutoff only report whether the property exists.
                            // _SurfaceType is read as a float only when present, and prints "none"
                            // otherwise.
                            Plugin.Log.LogInfo("Spider material '" + mat.name + "' on " + r.name
                                + ": shader=" + (mat.shader != null ? mat.shader.name : "?")
                                + " queue=" + mat.renderQueue
                                + " keywords=[" + string.Join(",", mat.shaderKeywords) + "]"
                                + " baseColor=" + mat.HasProperty("_BaseColor")
                                + " surfaceType=" + (mat.HasProperty("_SurfaceType") ? mat.GetFloat("_SurfaceType").ToString() : "none")
                                + " alphaCutoff=" + mat.HasProperty("_AlphaCutoffEnable"));
                        }
                    }
                }

                Plugin.Log.LogInfo("=== End label dump ===");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Label dump failed: " + e);
            }
        }

        /// <summary>
        /// F5 — Kill or remove every live enemy in the level, host only.
        ///
        /// Walks every live <see cref="EnemyAI"/> in the scene. Anything whose
        /// <see cref="EnemyType.canDie"/> or <see cref="EnemyType.destroyOnDeath"/> is set gets the
        /// game's own <see cref="EnemyAI.KillEnemyOnOwnerClient"/> / <see cref="EnemyAI.KillEnemyServerRpc"/>
        /// call; everything else is dropped from <c>RoundManager.SpawnedEnemies</c> and despawned
        /// through its network object, or destroyed if it has none that is spawned.
        /// </summary>
        internal static void ClearAllEnemies()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // nm is null before networking starts. Killing and despawning need server
                // authority, so clients only get the warning.
                if (nm == null || !nm.IsServer)
                {
                    Plugin.Log.LogWarning("Clear key: only the host can kill enemies.");
                    return;
                }

                RoundManager rm = RoundManager.Instance;
                int killed = 0, removed = 0;

                foreach (EnemyAI ai in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
                {
                    // Enemies already flagged dead are skipped, so a second press does not kill
                    // them again.
                    if (ai == null || ai.isEnemyDead) continue;

                    // An enemy with no enemyType counts as unable to die and takes the removal
                    // route below.
                    bool canDie = ai.enemyType != null
                        && (ai.enemyType.canDie || ai.enemyType.destroyOnDeath);

                    if (canDie)
                    {
                        // The owning side kills directly; otherwise the request goes through the
                        // game's server RPC.
                        if (ai.IsOwner) ai.KillEnemyOnOwnerClient(false);
                        else ai.KillEnemyServerRpc(false);
                        // killed counts requests made, not deaths that were confirmed afterwards.
                        killed++;
                        continue;
                    }

                    // No death route: drop it from the level state and let the network object
                    // close cleanly.
                    if (rm != null && rm.SpawnedEnemies != null)
                        rm.SpawnedEnemies.Remove(ai);

                    NetworkObject no = ai.NetworkObject;
                    // Despawn(true) also destroys the GameObject. An object that was never
                    // network-spawned is simply destroyed locally.
                    if (no != null && no.IsSpawned)
                        no.Despawn(true);
                    else
                        UnityEngine.Object.Destroy(ai.gameObject);
                    removed++;
                }

                Plugin.Log.LogInfo("Clear key: killed " + killed + " enemies, removed " + removed + " that cannot die.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Clear key failed: " + e);
            }
        }

        /// <summary>F8 — Spawn a Sand Spider in front of the host.</summary>
        internal static void SpawnSpiderInFrontOfHost()
        {
            SpawnInFrontOfHost(typeof(SandSpiderAI), "bunker spider");
        }

        /// <summary>Spawn any monster by AI type seven metres in front of the host.</summary>
        internal static void SpawnInFrontOfHost(System.Type aiType, string label)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer)
                {
                    Plugin.Log.LogWarning("Spawn key: only the host can spawn a " + label + ".");
                    return;
                }

                PlayerControllerB local = GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.localPlayerController : null;
                if (local == null)
                {
                    Plugin.Log.LogWarning("Spawn key: no local player yet.");
                    return;
                }

                EnemyType type = null;
                // FindObjectsOfTypeAll also finds loaded assets that are not in the scene. This
                // lets any loaded enemy type be found even when none of it is spawned, and the
                // first prefab carrying the AI component wins.
                foreach (EnemyType t in Resources.FindObjectsOfTypeAll<EnemyType>())
                {
                    if (t == null || t.enemyPrefab == null) continue;
                    // GetComponentInChildren(Type) searches the prefab root and its children for
                    // the requested AI class.
                    if (t.enemyPrefab.GetComponentInChildren(aiType) != null) { type = t; break; }
                }
                if (type == null)
                {
                    Plugin.Log.LogWarning("Spawn key: could not find the " + label + " type.");
                    return;
                }

                // The spawn point is 7 m along the host's facing, before it is snapped to the
                // navmesh.
                Vector3 pos = local.transform.position + local.transform.forward * 7f;
                UnityEngine.AI.NavMeshHit hit;
                // Searches within 8 m on all navmesh areas (mask -1). If no point is found, the
                // raw point is kept even though it may be off the mesh.
                if (UnityEngine.AI.NavMesh.SamplePosition(pos, out hit, 8f, -1))
                    pos = hit.position;

                GameObject go = UnityEngine.Object.Instantiate(type.enemyPrefab, pos, Quaternion.identity);
                // Without a NetworkObject the enemy cannot be replicated, so the local instance is
                // destroyed instead of being left client-invisible.
                NetworkObject no = go.GetComponentInChildren<NetworkObject>();
                if (no == null)
                {
                    UnityEngine.Object.Destroy(go);
                    Plugin.Log.LogWarning("Spawn key: the " + label + " prefab has no network object.");
                    return;
                }
                // Spawning here, on the server, replicates the enemy to every client.
                no.Spawn(true);

                // Track it in the round so the clear key and the level bookkeeping see it.
                EnemyAI ai = go.GetComponentInChildren<EnemyAI>();
                if (ai != null && RoundManager.Instance != null && RoundManager.Instance.SpawnedEnemies != null)
                    RoundManager.Instance.SpawnedEnemies.Add(ai);

                Plugin.Log.LogInfo("Spawn key: " + label + " spawned at " + pos + ".");

                // When the host stands nearer the outside nodes than the inside ones, re-home the
                // monster to the outdoors.
                if (ai != null && RoundManager.Instance != null)
                {
                    // Nearest node distances decide which side the host is on. Inside 40 and
                    // outside 5, for example, gives outdoors; equal distances keep the enemy
                    // inside.
                    float inDist = Cocoon.NearestNodeDistance(RoundManager.Instance.insideAINodes, local.transform.position);
                    float outDist = Cocoon.NearestNodeDistance(RoundManager.Instance.outsideAINodes, local.transform.position);
                    if (outDist < inDist)
                    {
                        // The host's inside flag is corrected so it matches the outdoor re-homing
                        // that follows.
                        if (local.isInsideFactory)
                        {
                            Plugin.Log.LogInfo("Spawn key: you are standing outside but the game still had you flagged as inside; correcting the flag for this test.");
                            local.isInsideFactory = false;
                        }
                        // CocoonRunner runs the re-homing as a coroutine, so it can wait before
                        // acting.
                        CocoonRunner.Run(MakeOutdoors(ai));
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Spawn key failed: " + e);
            }
        }

        /// <summary>
        /// The changes are applied 0.7 s after the spawn, so the AI has already run for some
        /// frames. If the enemy was destroyed in that time, Unity's null check ends the coroutine.
        /// </summary>
        internal static IEnumerator MakeOutdoors(EnemyAI ai)
        {
            yield return new WaitForSeconds(0.7f);
            if (ai == null) yield break;
            try
            {
                // The outside node list is refreshed first so that allAINodes receives the current
                // set.
                RoundManager.Instance.GetOutsideAINodes(true);
                ai.isOutside = true;
                ai.allAINodes = RoundManager.Instance.outsideAINodesUnordered;

                SandSpiderAI spider = ai as SandSpiderAI;
                if (spider != null)
                {
                    // Any patrol or search in progress is stopped, because it would keep walking
                    // the old node set. homeNode is then chosen again from the spider's current
                    // position.
                    if (spider.patrolHomeBase != null && spider.patrolHomeBase.inProgress)
                        spider.StopSearch(spider.patrolHomeBase, true);
                    if (spider.currentSearch != null && spider.currentSearch.inProgress)
                        spider.StopSearch(spider.currentSearch, true);
                    spider.homeNode = spider.ChooseClosestNodeToPosition(spider.transform.position, false, 2);
                }

                Plugin.Log.LogInfo("Spawn key: that monster now treats the outdoors as its home, so it can attack you out here.");
            }
            catch (Exception e)
            {
                // A failure part-way through leaves whatever was already applied, such as
                // isOutside, in place; it is only logged.
                Plugin.Log.LogWarning("Spawn key: could not make it an outdoor monster: " + e.Message);
            }
        }
}
