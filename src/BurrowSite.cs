/*
 * Picks where a spider should dig its burrow near a given point by scoring candidate floor spots
 * around it. BuildGrid scans the level's enabled Foliage-layer meshes once per map seed and level.
 * It counts their world-space vertices as leaf points per 1 m ground cell. Meshes it cannot read,
 * if their footprint is under 40 m on each side, are kept as boxes instead. Best samples rings of
 * spots, scores each from those counts, nearby colliders, sunlight and other spiders' homes, and
 * returns the cheapest. It leaves a readable summary of that choice in Last.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace SpiderCocoon
{
    internal static class BurrowSite
    {
        /// <summary>
        /// Seed of the level the grid was last built for; MinValue makes the first call build
        /// unless the computed seed happens to equal it.
        /// </summary>
        private static int gridSeed = int.MinValue;
        /// <summary>
        /// Leaf-point count per 1 m × 1 m cell, keyed by Cell.
        /// </summary>
        private static readonly Dictionary<long, int> Leaves = new Dictionary<long, int>();
        private static readonly List<Bounds> Clumps = new List<Bounds>();

        /// <summary>
        /// Packs the floored x into the high 32 bits and the floored z into the low bits, so each
        /// whole-metre square gets one key; x = 3.7, z = 5.2 gives (3 &lt;&lt; 32) ^ 5.
        /// </summary>
        private static long Cell(float x, float z)
        {
            return ((long)Mathf.FloorToInt(x) << 32) ^ (uint)Mathf.FloorToInt(z);
        }

        /// <summary>
        /// Rebuilds Leaves and Clumps only when the level seed changes, so repeated calls in one
        /// level cost nothing after the first.
        /// </summary>
        private static void BuildGrid()
        {
            // Mixing in the level id makes the same map seed on two moons still count as different
            // levels; with no StartOfRound the seed is 0.
            int seed = StartOfRound.Instance != null
                ? StartOfRound.Instance.randomMapSeed ^ (StartOfRound.Instance.currentLevelID * 7919)
                : 0;
            if (seed == gridSeed) return;
            gridSeed = seed;
            Leaves.Clear();
            Clumps.Clear();
            int read = 0, unreadable = 0, leaves = 0;
            // A failure part-way keeps whatever was counted so far, and gridSeed is already set,
            // so the scan is not retried on this level.
            try
            {
                int foliage = LayerMask.NameToLayer("Foliage");
                foreach (MeshRenderer mr in Object.FindObjectsOfType<MeshRenderer>())
                {
                    if (mr == null || mr.gameObject.layer != foliage || !mr.enabled) continue;
                    MeshFilter mf = mr.GetComponent<MeshFilter>();
                    Mesh mm = mf != null ? mf.sharedMesh : null;
                    // Meshes whose vertices cannot be read, or that have over 200000 vertices,
                    // skip the per-vertex count.
                    if (mm == null || !mm.isReadable || mm.vertexCount > 200000)
                    {
                        // Judged by its own box instead, if it is small enough.
                        unreadable++;
                        Bounds bb = mr.bounds;
                        if (bb.size.x < 40f && bb.size.z < 40f) Clumps.Add(bb);
                        continue;
                    }
                    // Vertices are local to the mesh, so each is moved into world space before its
                    // x and z pick a cell.
                    Matrix4x4 m = mr.transform.localToWorldMatrix;
                    Vector3[] v = mm.vertices;
                    for (int i = 0; i < v.Length; i++)
                    {
                        Vector3 w = m.MultiplyPoint3x4(v[i]);
                        long c = Cell(w.x, w.z);
                        int now;
                        Leaves.TryGetValue(c, out now);
                        Leaves[c] = now + 1;
                    }
                    read++;
                    leaves += v.Length;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Burrow site: foliage scan failed: " + e.Message);
            }
            Plugin.Log.LogInfo("Burrow site: " + read + " foliage meshes scanned (" + leaves
                + " leaf points), " + unreadable + " could not be read (" + Clumps.Count
                + " judged by their size instead).");
        }

        // How many unreadable bushes' own boxes contain a point just above the ground.
        private static int InClumps(Vector3 p)
        {
            // Only the inner 80% of each box's width and depth counts. The height band runs from 1
            // m below the box's bottom up to its top.
            int n = 0;
            for (int i = 0; i < Clumps.Count; i++)
            {
                Bounds b = Clumps[i];
                Vector3 e = b.extents * 0.8f;
                if (Mathf.Abs(p.x - b.center.x) < e.x && Mathf.Abs(p.z - b.center.z) < e.z
                    && p.y < b.max.y && p.y > b.min.y - 1f)
                    n++;
            }
            return n;
        }

        // How many leaf points lie in the cells within about `r` of `p`.
        private static int LeavesNear(Vector3 p, float r)
        {
            int n = 0;
            // Looks at the square of cells ceil(r) wide each way and drops corners beyond r + 0.7.
            // For r = 1.85 the limit is about 6.5, so the four (±2, ±2) corners (8) are dropped
            // and 21 of 25 cells are summed.
            int span = Mathf.CeilToInt(r);
            for (int x = -span; x <= span; x++)
                for (int z = -span; z <= span; z++)
                {
                    if (x * x + z * z > (r + 0.7f) * (r + 0.7f)) continue;
                    int l;
                    if (Leaves.TryGetValue(Cell(p.x + x, p.z + z), out l))
                        n += l;
                }
            return n;
        }

        // True when another living spider's burrow or node is within 8 m.
        internal static bool Crowded(Vector3 p, SandSpiderAI self)
        {
            // Distances are compared flat on x and z, so height differences are ignored. A null
            // self means no spider is excluded.
            const float MinD2 = 8f * 8f;
            foreach (Trapdoor.TD t in Trapdoor.AllStates())
            {
                if (t == null || t.Spider == null || t.Spider == self || t.Spider.isEnemyDead) continue;
                if (t.HasHome && (new Vector2(t.Home.x - p.x, t.Home.z - p.z).sqrMagnitude) < MinD2) return true;
                if (t.HasNode && (new Vector2(t.Node.x - p.x, t.Node.z - p.z).sqrMagnitude) < MinD2) return true;
            }
            return false;
        }

        /// <summary>
        /// Text describing the spot Best chose last, for logging.
        /// </summary>
        internal static string Last = "";

        // The lowest-scoring spot on rings around the node, or the node itself.
        internal static Vector3 Best(Vector3 node, SandSpiderAI self)
        {
            // If anything below throws, this stays the text and the node is returned.
            Last = "the node itself";
            try
            {
                BuildGrid();
                int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
                Light sun = TimeOfDay.Instance != null ? TimeOfDay.Instance.sunDirect : null;
                Vector3 best = node;
                float bestScore = float.MaxValue;
                string bestNote = "";
                // Stays MaxValue if the node itself fails the navmesh, floor or slope checks.
                float nodeScore = float.MaxValue;
                for (int ring = 0; ring <= 3; ring++)
                {
                    // Ring 0 is the node alone; rings 1 to 3 have radii 3, 5 and 7 m with 8 spots
                    // each, 25 candidates in all, each ring turned by 0.4 rad more so spots do not
                    // line up.
                    float radius = ring == 0 ? 0f : 1f + ring * 2f;
                    int spots = ring == 0 ? 1 : 8;
                    for (int s = 0; s < spots; s++)
                    {
                        float a = s * Mathf.PI / 4f + ring * 0.4f;
                        Vector3 c = node + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
                        if (!NavMesh.SamplePosition(c, out NavMeshHit nh, 1.2f, NavMesh.AllAreas)) continue;
                        // Casts from 2 m above the navmesh point down 4 m to find the real floor
                        // and its slope.
                        if (!Physics.Raycast(nh.position + Vector3.up * 2f, Vector3.down, out RaycastHit floor, 4f, mask, QueryTriggerInteraction.Ignore)) continue;
                        if (floor.normal.y < 0.82f) continue; // not a place a spider stops on

                        // A cramped spot has any collider other than its own floor within 1.25 m
                        // of a point 0.9 m up.
                        int leaves = LeavesNear(floor.point, 1.85f), cl = InClumps(floor.point);
                        bool cramped = false;
                        foreach (Collider col in Physics.OverlapSphere(floor.point + Vector3.up * 0.9f, 1.25f, mask, QueryTriggerInteraction.Ignore))
                            if (col != null && col != floor.collider) { cramped = true; break; }
                        // Shaded means something blocks the line toward the sun within 80 m.
                        bool shaded = sun != null && sun.enabled
                            && Physics.Raycast(floor.point + Vector3.up * 0.3f, -sun.transform.forward, 80f, mask, QueryTriggerInteraction.Ignore);
                        bool crowded = Crowded(floor.point, self);
                        // Lower is better. For example, 30 leaves, shaded, at 3 m, with no other
                        // penalty, gives 30 + 150 + 18 = 198. Being near another burrow adds 1000,
                        // enough to outweigh most other terms. Distance adds 6 per metre, so
                        // nearer spots win ties in the rest.
                        float score = leaves + cl * 80 + (cramped ? 400 : 0) + (shaded ? 150 : 0) + (crowded ? 1000 : 0) + radius * 6;
                        if (ring == 0) nodeScore = score;
                        // Strict less-than keeps the earlier candidate on equal scores, so the
                        // node wins any tie.
                        if (score < bestScore)
                        {
                            bestScore = score;
                            best = floor.point;
                            bestNote = ring == 0 ? "the node itself" : radius.ToString("0") + " m from the node";
                            bestNote += ": leaves " + leaves;
                            bestNote += cl > 0 ? ", in " + cl + " bush clump(s)" : "";
                            bestNote += cramped ? ", cramped" : "";
                            bestNote += crowded ? ", next to another burrow" : "";
                            bestNote += shaded ? ", shaded" : ", in the sun";
                        }
                    }
                }
                // When no candidate passes its checks, bestNote is empty and the node is returned
                // with an empty Last.
                Last = bestNote + (nodeScore < float.MaxValue && nodeScore != bestScore
                    ? " (node scored " + nodeScore.ToString("0") + ")" : "");
                return best;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Burrow site choice failed: " + e.Message);
                return node;
            }
        }
    }
}
