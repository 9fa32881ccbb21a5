// Stand-in for UnityEngine (CoreModule): GameObject.CreatePrimitive's objects and their meshes
// (cube 1 m, sphere 1 m across, cylinder 2 m tall and 1 m across).
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// Builds CreatePrimitive's objects: a MeshFilter with a mesh cached per type, a MeshRenderer
    /// sharing one default material, and a collider. Meshes come from six cube faces or from Lathe,
    /// which turns a profile around the Y axis.
    /// </summary>
    internal static class Primitives
    {
        private static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material defaultMaterial;

        internal static GameObject Create(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = MeshOf(type);
            if (!Object.Alive(defaultMaterial))
            {
                defaultMaterial = new Material(Shader.Find("Standard"));
                defaultMaterial.name = "Default-Material";
            }
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Sphere:
                    // No sphere collider here: a capsule as tall as it is wide has the same box.
                    CapsuleCollider ball = go.AddComponent<CapsuleCollider>();
                    ball.height = 1f;
                    break;
                // Capsule, Plane and Quad also land here and get the flat-capped cylinder mesh and
                // a capsule collider, unlike Unity, which gives the capsule rounded ends and gives
                // Plane and Quad flat meshes with mesh colliders.
                default:
                    go.AddComponent<CapsuleCollider>();
                    break;
            }
            return go;
        }

        private static Mesh MeshOf(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out Mesh m) && Object.Alive(m))
            {
                return m;
            }
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    Cube(v, t);
                    break;
                case PrimitiveType.Sphere:
                    Lathe(v, t, 12, 16, a => new Vector2(0.5f * Mathf.Sin(a * Mathf.PI), -0.5f * Mathf.Cos(a * Mathf.PI)));
                    break;
                default:
                    // Side from bottom to top, with the caps as rings shrinking to the axis.
                    Lathe(v, t, 5, 16, a =>
                    {
                        float[] r = { 0f, 0.5f, 0.5f, 0.5f, 0.5f, 0f };
                        float[] y = { -1f, -1f, -1f, 1f, 1f, 1f };
                        int i = (int)Math.Round(a * 5f);
                        return new Vector2(r[i], y[i]);
                    });
                    break;
            }
            // These meshes get positions, triangles and normals but no uvs, while Unity's
            // primitive meshes come with texture coordinates.
            m = new Mesh();
            m.name = type.ToString();
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            meshes[type] = m;
            return m;
        }

        private static void Cube(List<Vector3> v, List<int> t)
        {
            Vector3[] n = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 normal in n)
            {
                Vector3 a = Math.Abs(normal.y) > 0.5f ? Vector3.forward : Vector3.up;
                Vector3 b = Vector3.Cross(normal, a);
                int start = v.Count;
                Vector3 c = normal * 0.5f;
                v.Add(c - a * 0.5f - b * 0.5f);
                v.Add(c + a * 0.5f - b * 0.5f);
                v.Add(c + a * 0.5f + b * 0.5f);
                v.Add(c - a * 0.5f + b * 0.5f);
                t.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
        }

        // A surface of revolution about Y: profile(s) gives (radius, height) for s from 0 to 1.
        private static void Lathe(List<Vector3> v, List<int> t, int rings, int segments, Func<float, Vector2> profile)
        {
            for (int i = 0; i <= rings; i++)
            {
                Vector2 p = profile(i / (float)rings);
                for (int j = 0; j < segments; j++)
                {
                    float ang = j * 2f * Mathf.PI / segments;
                    v.Add(new Vector3(p.x * Mathf.Cos(ang), p.y, p.x * Mathf.Sin(ang)));
                }
            }
            for (int i = 0; i < rings; i++)
            {
                for (int j = 0; j < segments; j++)
                {
                    int a = i * segments + j;
                    int b = i * segments + (j + 1) % segments;
                    int c = a + segments;
                    int d = b + segments;
                    t.AddRange(new[] { a, c, b, b, c, d });
                }
            }
        }
    }
}
