using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SpiderCocoon;

/// <summary>
/// The burrow geometry from a Wavefront OBJ file: "trapdoor_burrow.obj" next to the mod DLL,
/// with parts named by <c>o</c> lines (Burrow_Lid, Burrow_Rim, Burrow_Tunnel, Burrow_Silk, Burrow_Root…),
/// loaded once and cached. No file means the hole made in code.
/// </summary>
internal static class BurrowModel
{
    internal const string FileName = "trapdoor_burrow.obj";

    /// <summary>One parsed part: vertices, normals and one triangle list per material group.</summary>
    internal sealed class P
    {
        public List<Vector3> V = new List<Vector3>();
        public List<Vector3> N = new List<Vector3>();
        public List<List<int>> Subs = new List<List<int>>();
        public List<string> Mats = new List<string>();
    }
    private static Dictionary<string, P> parts;   // parsed OBJ (OBJ coordinates)
    /// <summary>
    /// Loading is tried only once. After a missing or bad file, parts stays null and Ready stays
    /// false.
    /// </summary>
    private static bool tried;

    /// <summary>True when the file loaded with at least the lid and the rim present.</summary>
    internal static bool Ready() { Load(); return parts != null && parts.ContainsKey("Burrow_Lid") && parts.ContainsKey("Burrow_Rim"); }
    internal static bool Has(string name) { Load(); return parts != null && parts.ContainsKey(name); }
    /// <summary>Part names starting with a prefix.</summary>
    internal static IEnumerable<string> Names(string prefix) { Load(); if (parts != null) foreach (string k in parts.Keys) if (k.StartsWith(prefix)) yield return k; }

    private static void Load()
    {
        if (tried)
            return;
        tried = true;
        // Gives the warning a value if building the path itself throws.
        string path = "?";
        try
        {
            path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), FileName);
            if (!File.Exists(path))
            {
                Plugin.Log.LogInfo($"Trapdoor burrow model: no {FileName} next to the mod; using the burrow made in code.");
                return;
            }
            var inv = CultureInfo.InvariantCulture;
            var ov = new List<Vector3>();
            var on = new List<Vector3>();
            var p = new Dictionary<string, P>();
            P cur = null;
            Dictionary<long, int> map = null;
            List<int> tris = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string l = raw.Trim();
                // Requiring at least 2 characters guarantees that t[0] exists.
                if (l.Length < 2 || l[0] == '#')
                    continue;
                string[] t = l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                switch (t[0])
                {
                    case "v":
                        // Negating X turns the right-handed OBJ into Unity's left-handed space.
                        // That mirroring is why faces are wound in reverse below.
                        ov.Add(new Vector3(-float.Parse(t[1], inv), float.Parse(t[2], inv), float.Parse(t[3], inv)));
                        break;
                    case "vn":
                        on.Add(new Vector3(-float.Parse(t[1], inv), float.Parse(t[2], inv), float.Parse(t[3], inv)));
                        break;
                    // Vertex and normal lists stay file-wide because OBJ indices count across all
                    // parts. A repeated part name replaces the earlier part.
                    case "o":
                        cur = new P();
                        p[t[1]] = cur;
                        // Resetting this per part gives each part its own compact vertex list.
                        map = new Dictionary<long, int>(); // per-part dedup: a shared vertex carries different normals across groups
                        tris = null;
                        break;
                    case "usemtl":
                        if (cur != null)
                        {
                            tris = new List<int>();
                            cur.Subs.Add(tris);
                            cur.Mats.Add(t.Length > 1 ? t[1] : "");
                        }
                        break;
                    case "f":
                    {
                        if (cur == null)
                            break;
                        // Faces before any usemtl go into an unnamed group.
                        if (tris == null)
                        {
                            tris = new List<int>();
                            cur.Subs.Add(tris);
                            cur.Mats.Add("");
                        }
                        int[] fi = new int[t.Length - 1];
                        for (int k = 1; k < t.Length; k++)
                        {
                            string[] s = t[k].Split('/');
                            // OBJ indices are 1-based. A texture index in the middle field is
                            // ignored, since UVs come from Build's uv function.
                            int vi = int.Parse(s[0], inv) - 1;
                            int ni = s.Length > 2 && s[2].Length > 0 ? int.Parse(s[2], inv) - 1 : -1;
                            // Example: vi 2 and ni 5 give 2000011. Keys stay distinct while there
                            // are fewer than 1000002 normals; a missing normal uses -1.
                            long key = vi * 1000003L + ni;
                            if (!map.TryGetValue(key, out int v))
                            {
                                v = cur.V.Count;
                                map[key] = v;
                                cur.V.Add(ov[vi]);
                                cur.N.Add(ni >= 0 ? on[ni] : Vector3.up);
                            }
                            fi[k - 1] = v;
                        }
                        // fan triangulation, flip the winding from the file's to Unity's
                        for (int k = 1; k + 1 < fi.Length; k++)
                        {
                            tris.Add(fi[0]);
                            tris.Add(fi[k + 1]);
                            tris.Add(fi[k]);
                        }
                        break;
                    }
                }
            }
            // Assigned only after the whole file parses, so any error leaves no partial model.
            parts = p;
            int tot = 0;
            foreach (P o in p.Values)
                tot += o.V.Count;
            Plugin.Log.LogInfo($"Trapdoor burrow model: loaded {FileName} ({p.Count} parts: {string.Join(", ", new List<string>(p.Keys).ToArray())}; {tot} vertices).");
        }
        catch (Exception e)
        {
            parts = null;
            Plugin.Log.LogWarning($"Trapdoor burrow model: could not read {path} ({e.Message}); using the burrow made in code.");
        }
    }

    /// <summary>One part as a mesh (sub-mesh s carries the s-th usemtl group of the part).
    /// <paramref name="warp"/> maps an OBJ-coordinates vertex (already Unity handedness) to the
    /// mesh space, <paramref name="uv"/> derives a UV from it.</summary>
    internal static Mesh Build(string name, Func<Vector3, Vector3> warp, Func<Vector3, Vector2> uv)
    {
        // A missing part throws, so callers check Has or Ready first. Each call returns a new
        // Mesh. Normals are not passed through warp, and uv sees the unwarped vertex.
        P o = parts[name];
        var verts = new Vector3[o.V.Count];
        var uvs = new Vector2[o.V.Count];
        for (int i = 0; i < verts.Length; i++)
        {
            verts[i] = warp != null ? warp(o.V[i]) : o.V[i];
            uvs[i] = uv != null ? uv(o.V[i]) : Vector2.zero;
        }
        var m = new Mesh { name = "HungToDry_" + name };
        m.vertices = verts;
        m.normals = o.N.ToArray();
        m.uv = uvs;
        // The sub-mesh count must be set before SetTriangles addresses each index.
        m.subMeshCount = o.Subs.Count;
        for (int s = 0; s < o.Subs.Count; s++)
            m.SetTriangles(o.Subs[s], s);
        m.RecalculateBounds();
        return m;
    }

    /// <summary>OBJ material name of sub-mesh <paramref name="sub"/> of a part ("" when missing).</summary>
    internal static string MatOf(string name, int sub) { P o = parts[name]; return sub < o.Mats.Count ? o.Mats[sub] : ""; }
    internal static int SubCount(string name) => parts[name].Subs.Count;

    /// <summary>Hinge edge of the lid (OBJ coordinates): at the smallest Z of its vertices.</summary>
    internal static Vector3 Hinge()
    {
        P o = parts["Burrow_Lid"];
        float z = float.MaxValue;
        foreach (Vector3 v in o.V)
            if (v.z < z)
                z = v.z;
        return new Vector3(0f, 0.02f, z);
    }
}
