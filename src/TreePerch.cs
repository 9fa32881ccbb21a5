using System;
using System.Collections;
using UnityEngine;
using UnityEngine.AI;

namespace SpiderCocoon
{
    // Tree spiders: decides which spiders roam or hang their catch from a nearby
    // tree, and performs the tree hang itself.
    internal static class TreePerch
    {
        private static GameObject[] trees;
        private static float builtAt = -999f;
        private static string weatherLogged = "";   // day key already announced, so the line prints once, not every check
        private static int weatherFrame = -1, treesKey = int.MinValue;
        private static bool weatherStop;

        /// <summary>
        /// Bit mixer: a given id always gives the same value on every client, and neighbouring ids
        /// give unrelated ones, so the % 100 rolls spread evenly.
        /// </summary>
        private static ulong Mix(ulong x) { x += 0x9E3779B97F4A7C15UL; x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL; x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL; return x ^ (x >> 31); }

        // Which spiders go out roaming. Deterministic per spider; outdoor and indoor
        // spiders use their own configured chances.
        internal static bool Roams(SandSpiderAI s)
        {
            if (s == null || Spiderling.Is(s)) return false;
            if (TrapdoorMinimum.IsForced(s)) return false;   // never leaves its trapdoor
            if (!Plugin.TreeStalk.Value) return false;
            var nob = s.NetworkObject;
            // With no network object the Unity instance id is used; it is not synchronised, so
            // clients may then disagree.
            ulong id = nob != null ? nob.NetworkObjectId : (ulong)(uint)s.GetInstanceID();
            bool outdoors = Cocoon.SpiderOutdoors(s);
            float chance = outdoors ? Plugin.StalkDirectChance.Value : Plugin.IndoorStalkChance.Value;
            // The salt differs from the tree roll's, so the roam and tree picks are independent.
            // Chance 25 passes values 0..24; 0 never passes, 100 always does.
            if (Mix(id ^ 0x00051A1CUL) % 100UL < (ulong)Mathf.RoundToInt(chance)) return true;
            // on weather that stops trapdoors, an outdoor spider not picked for a tree roams
            return outdoors && Plugin.TrapdoorEnabled.Value
                && WeatherStopsTrapdoors() && !TreeRoll(s, id);
        }

        // The level's weather matched against the configured list. The setting is
        // read fresh each frame - the config may be edited on a running lobby.
        internal static bool WeatherStopsTrapdoors()
        {
            // Computed once per frame; later calls in the same frame get the cached answer.
            if (Time.frameCount == weatherFrame) return weatherStop;   // several callers ask every frame
            weatherFrame = Time.frameCount;
            weatherStop = WeatherStopsNow();
            return weatherStop;
        }
        private static bool WeatherStopsNow()
        {
            // Any failure reads as "weather does not stop trapdoors".
            try
            {
                var list = Plugin.TrapdoorNoSpawnWeather.Value;
                if (string.IsNullOrEmpty(list)) return false;
                var w = TimeOfDay.Instance != null ? TimeOfDay.Instance.currentLevelWeather
                      : StartOfRound.Instance != null && StartOfRound.Instance.currentLevel != null
                        ? StartOfRound.Instance.currentLevel.currentWeather : (LevelWeatherType)(-1);
                // A fallback or unknown value prints as a number, so it matches only a list entry
                // written as that number.
                var name = w.ToString();
                bool stop = false;
                // Entries are trimmed and compared case-insensitively: "Rainy, foggy" matches
                // Foggy.
                foreach (var piece in list.Split(','))
                    if (string.Equals(piece.Trim(), name, StringComparison.OrdinalIgnoreCase)) { stop = true; break; }
                // With the map seed in the key, the same weather on a new day logs again.
                var dayKey = name + stop + (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0);   // key on the day too
                if (stop && dayKey != weatherLogged) { weatherLogged = dayKey; Plugin.Log.LogInfo($"Trapdoor spiders: none today (weather {name}); they stalk instead."); }
                return stop;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Must keep the same salt and formula as Chosen's last roll, or a spider could roam for
        /// lack of a tree that Chosen then gives it.
        /// </summary>
        private static bool TreeRoll(SandSpiderAI s, ulong id)
        {
            if (!Plugin.TreeEnabled.Value) return false;
            if (Trees().Length == 0) return false;
            return Mix(id ^ 0x7EE5UL) % 100UL < (ulong)Mathf.RoundToInt(Plugin.TreeChance.Value);
        }

        // Deterministic per spider - every client computes the same answer, so the
        // instance needs no network state of its own.
        internal static bool Chosen(SandSpiderAI s)
        {
            if (s == null || Spiderling.Is(s) || !Plugin.TreeEnabled.Value) return false;
            if (TrapdoorMinimum.IsForced(s)) return false;
            // Roaming wins over the tree when both rolls pass.
            if (Roams(s)) return false;   // roaming spiders take no tree path
            var nob = s.NetworkObject;
            ulong id = nob != null ? nob.NetworkObjectId : (ulong)(uint)s.GetInstanceID();
            if (Trees().Length == 0) return false;
            return Mix(id ^ 0x7EE5UL) % 100UL < (ulong)Mathf.RoundToInt(Plugin.TreeChance.Value);
        }

        // Every object tagged "Tree" on this level. Re-gathered when the level or map
        // seed changes, when a listed tree is gone, or every 30 s while none were found.
        internal static GameObject[] Trees()
        {
            try
            {
                // Multiplication binds before XOR: level 3, seed 100 gives 23757 ^ 100 = 23721. A
                // change in either forces a rebuild.
                int key = StartOfRound.Instance != null
                    ? StartOfRound.Instance.currentLevelID * 7919 ^ StartOfRound.Instance.randomMapSeed : 0;
                // Only the first entry is checked for destruction; a destroyed tree elsewhere
                // stays listed until a rebuild, so callers must skip null entries.
                if (trees == null || key != treesKey
                    || (trees.Length > 0 && trees[0] == null)
                    || (trees.Length == 0 && Time.time - builtAt > 30f))
                {
                    trees = GameObject.FindGameObjectsWithTag("Tree");
                    builtAt = Time.time;
                    treesKey = key;
                    Plugin.Dbg($"Tree perch: found {trees.Length} trees on this level.");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Tree perch: could not list the trees: " + e.Message); trees = new GameObject[0]; }
            return trees;
        }

        // Two extra web strands from the rope top toward the trunk, drawn with the
        // rope's own line material.
        private static void AddStrands(SetLineRendererPoints rope, Vector3 anchor, Vector3 trunkPoint)
        {
            try
            {
                var line = rope.GetComponent<LineRenderer>();
                if (line == null) line = rope.GetComponentInChildren<LineRenderer>();
                if (line == null) { Plugin.Dbg("Tree spider: the rope has no line renderer to copy; no strands drawn."); return; }
                var offsets = new[] { 0.8f, -0.3f };   // strand end heights relative to the anchor
                for (int i = 0; i < offsets.Length; i++)
                {
                    var go = new GameObject("TreeWebStrand");
                    // Parenting ties the strands' lifetime to the rope; with world-space points
                    // they do not follow it.
                    go.transform.SetParent(rope.transform, true);
                    var lr = go.AddComponent<LineRenderer>();
                    lr.useWorldSpace = true;
                    lr.positionCount = 2;
                    lr.SetPosition(0, anchor);
                    // The strand ends at the trunk's x and z, 0.8 m above and 0.3 m below the
                    // anchor.
                    lr.SetPosition(1, new Vector3(trunkPoint.x, anchor.y + offsets[i], trunkPoint.z));
                    lr.sharedMaterial = line.sharedMaterial;   // the rope's web texture, so it reads as the same silk
                    lr.startWidth = line.startWidth;
                    lr.endWidth = line.endWidth;
                    lr.textureMode = line.textureMode;
                    lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Tree spider: could not draw the web strands: " + e.Message); }
        }

        // The body's weight stretches the rope, so once it has settled, move the rope
        // top by whatever the hang is still off - a first longer wait, then quick
        // corrections.
        private static IEnumerator SettleTreeHang(SetLineRendererPoints line, float groundY, float h)
        {
            float want = groundY + h;
            for (int pass = 0; pass < 3; pass++)
            {
                yield return new WaitForSeconds(pass == 0 ? 1.2f : 0.8f);
                // The rope may be destroyed while this waits.
                if (line == null || line.target == null) yield break;
                float off = line.target.position.y - want;
                // Within 0.2 m counts as settled; at most three corrections are made.
                if (Mathf.Abs(off) < 0.2f) break;
                // the rope top is the rope object's transform; never move it below
                // 2 m over the wanted height
                var p = line.transform.position;
                // Rope top 10, wanted 1.5, cocoon at 0.5: off is -1, so the top rises to max(11,
                // 3.5) = 11.
                float anchorY = Mathf.Max(p.y - off, want + 2f);
                line.transform.position = new Vector3(p.x, anchorY, p.z);
                Plugin.Dbg($"Tree hang: cocoon settled {off:0.0} m off its height; rope top moved to {anchorY - groundY:0.0} m up.");
            }
            yield return new WaitForSeconds(0.8f);
            if (line != null && line.target != null)
                Plugin.Log.LogInfo($"Tree hang: cocoon now {line.target.position.y - groundY:0.0} m above the ground (wanted {h:0.0}).");
        }

        internal static bool TryHang(SandSpiderAI s, ref DeadBodyInfo held, ref bool decided)
        {
            try
            {
                // bodyParts[6] is read below, so at least seven parts are needed.
                if (s == null || held == null || held.bodyParts == null || held.bodyParts.Length <= 6 || s.hangBodyPhysicsPrefab == null)
                    return false;

                var skullPos = held.bodyParts[6].transform.position;
                // Only trees under 30 m count; bestDist ends as the chosen tree's distance.
                GameObject best = null; float bestDist = 30f;          // within 30 m, judged in the floor plane
                foreach (var t in Trees())
                {
                    if (t == null) continue;
                    var d = t.transform.position - skullPos; d.y = 0f;
                    if (d.magnitude < bestDist) { bestDist = d.magnitude; best = t; }
                }
                if (best == null) return false;

                // Out-point: a ray from just above the skull toward the tree; its first
                // hit is taken as the trunk's surface.
                var startPos = new Vector3(skullPos.x, skullPos.y + 1f, skullPos.z);
                var dir = new Vector3(best.transform.position.x, startPos.y, best.transform.position.z) - startPos;
                // The skull is within 0.1 m of the tree's pivot horizontally; there is no usable
                // direction.
                if (dir.sqrMagnitude < 0.01f) return false;
                dir.Normalize();

                RaycastHit look;
                // The ray reaches 8 m past the pivot distance; with no hit there is no hang.
                if (!Physics.Raycast(new Ray(startPos, dir), out look, bestDist + 8f, 1 << 25, QueryTriggerInteraction.Ignore))
                    return false;
                // Positive values move the point back toward the skull.
                var outPoint = look.point - dir * Plugin.TreeHangOut.Value;   // how far in front of the surface the catch hangs

                // Ground under the out-point
                float groundY = s.transform.position.y;
                // Finds ground from 2 m above down to 6 m below the spider's own height.
                var drop = new Ray(new Vector3(outPoint.x, groundY + 2f, outPoint.z), Vector3.down);
                RaycastHit ground;
                if (!Physics.Raycast(drop, out ground, 8f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                {
                    NavMeshHit near;
                    if (!NavMesh.SamplePosition(new Vector3(outPoint.x, groundY, outPoint.z), out near, 4f, NavMesh.AllAreas))
                        return false;   // no ground under the out-point
                    // Only the point is filled; nothing else from this hit is read.
                    ground = new RaycastHit { point = near.position };   // a navmesh point with no collider
                }
                // Heights are measured from the ground point at the out-point, not the skull.
                float clear = Mathf.Max(Plugin.HangHeightAboveGround.Value, 0.5f);
                // Rope top at least 2.5 m above the victim: clear 1, TreeHeight 2 gives 3.5 m.
                var hangPoint = new Vector3(outPoint.x, ground.point.y + Mathf.Max(Plugin.TreeHeight.Value, clear + 2.5f), outPoint.z);
                var attach = new Vector3(outPoint.x, ground.point.y + clear, outPoint.z);

                Cocoon.OnBodyHung(held, s);

                var rope = UnityEngine.Object.Instantiate(s.hangBodyPhysicsPrefab, hangPoint, Quaternion.identity,
                    RoundManager.Instance.mapPropsContainer.transform).GetComponent<SetLineRendererPoints>();
                float ropeLen = rope.anchor != null && rope.target != null ? Vector3.Distance(rope.anchor.position, rope.target.position) : 0f;
                if (ropeLen < 2f) ropeLen = 8f;   // unmeasurable
                // keep the rope top within the rope's reach above the attach point
                float lift = Mathf.Min(hangPoint.y - ground.point.y, clear + ropeLen - 0.4f);
                // The 0.01 m tolerance leaves the rope where it was when nothing was cut.
                if (lift < hangPoint.y - ground.point.y - 0.01f)
                {
                    hangPoint = new Vector3(hangPoint.x, ground.point.y + lift, hangPoint.z);
                    rope.transform.position = hangPoint;
                }
                rope.target.position = attach;
                held.attachedTo = rope.target;
                decided = false;
                // Strands end 0.3 m past the hit point, further still by any negative TreeGap.
                AddStrands(rope, hangPoint, look.point + dir * (0.3f + Mathf.Max(0f, -Plugin.TreeGap.Value)));   // the strands end just past the trunk surface

                held.bodyAudio.volume = 0.8f;
                held.bodyAudio.PlayOneShot(s.hangPlayerSFX);

                // the spider no longer carries the body
                held = null;
                // Settling aims the victim at the clear height, not the rope top.
                CocoonRunner.Run(SettleTreeHang(rope, ground.point.y, clear));
                Plugin.Log.LogInfo($"Tree spider: hangs its catch from '{best.name}' ({bestDist.ToString("0")} m away), rope top {hangPoint.y - ground.point.y:0.0} m up (rope {ropeLen:0.0} m), victim {clear:0.0} m above the ground at y {ground.point.y:0.0}.");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Tree hang failed: " + e);
                return false;
            }
        }
    }
}
