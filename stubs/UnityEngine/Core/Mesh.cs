// Stand-in for UnityEngine (CoreModule): Mesh (vertex data kept on the CPU side), MeshFilter and
// GraphicsBuffer.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Mesh keeps positions, normals, uvs and one triangle array per sub-mesh in memory.
    /// GetVertexBuffer packs them into bytes in a GraphicsBuffer that only AsyncGPUReadback reads
    /// back.
    /// </summary>
    public class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private List<int[]> subMeshes = new List<int[]> { new int[0] };

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set => verts = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector3[] normals { get; set; } = new Vector3[0];

        public Vector2[] uv { get; set; } = new Vector2[0];

        public Bounds bounds { get; set; }

        /// <summary>
        /// This is always true here, while in Unity it depends on whether the mesh's data was kept
        /// readable.
        /// </summary>
        public bool isReadable => true;

        public int vertexCount => verts.Length;

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count < value)
                {
                    subMeshes.Add(new int[0]);
                }
                if (value >= 1 && subMeshes.Count > value)
                {
                    subMeshes.RemoveRange(value, subMeshes.Count - value);
                }
            }
        }

        // All sub-meshes' triangles in order; setting it makes a single sub-mesh.
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] s in subMeshes)
                {
                    all.AddRange(s);
                }
                return all.ToArray();
            }
            set
            {
                subMeshes = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] };
                RecalculateBounds();
            }
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            verts = inVertices.ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            subMeshes[submesh] = triangles.ToArray();
            RecalculateBounds();
        }

        /// <summary>
        /// Only channel 0 is stored; uvs for any other channel are dropped, while Unity keeps
        /// several uv channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0)
            {
                uv = uvs.ToArray();
            }
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0)
            {
                bounds = default;
                return;
            }
            Bounds b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }

        // Per-vertex normals: the area-weighted sum of the faces around each vertex.
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[verts.Length];
            foreach (int[] tris in subMeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 face = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    n[a] += face;
                    n[b] += face;
                    n[c] += face;
                }
            }
            for (int i = 0; i < n.Length; i++)
            {
                n[i] = n[i].normalized;
            }
            normals = n;
        }

        // The vertex buffer layout: stream 0 holds position (float3), then normal (float3) when
        // there are normals, then uv (float2) when there are uvs, per vertex.
        public bool HasVertexAttribute(VertexAttribute attr) => attr == VertexAttribute.Position && verts.Length > 0;

        /// <summary>
        /// Format, stream and offset are the same for every attribute, and HasVertexAttribute
        /// reports only Position, whereas Unity answers each attribute from the mesh's real layout,
        /// such as normals at offset 12 after a float3 position.
        /// </summary>
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => VertexAttributeFormat.Float32;

        public int GetVertexAttributeStream(VertexAttribute attr) => 0;

        public int GetVertexAttributeOffset(VertexAttribute attr) => 0;

        public int GetVertexBufferStride(int stream)
        {
            return 12 + (HasNormals ? 12 : 0) + (HasUv ? 8 : 0);
        }

        private bool HasNormals => normals != null && normals.Length == verts.Length && verts.Length > 0;

        private bool HasUv => uv != null && uv.Length == verts.Length && verts.Length > 0;

        public GraphicsBuffer GetVertexBuffer(int index)
        {
            int stride = GetVertexBufferStride(index);
            byte[] data = new byte[stride * verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                int at = i * stride;
                Put(data, ref at, verts[i].x, verts[i].y, verts[i].z);
                if (HasNormals)
                {
                    Put(data, ref at, normals[i].x, normals[i].y, normals[i].z);
                }
                if (HasUv)
                {
                    Put(data, ref at, uv[i].x, uv[i].y);
                }
            }
            return new GraphicsBuffer(data);
        }

        private static void Put(byte[] data, ref int at, params float[] values)
        {
            foreach (float f in values)
            {
                BitConverter.TryWriteBytes(new Span<byte>(data, at, 4), f);
                at += 4;
            }
        }

        internal override Object CloneSelf()
        {
            Mesh m = new Mesh();
            m.name = name;
            m.verts = (Vector3[])verts.Clone();
            m.normals = normals != null ? (Vector3[])normals.Clone() : null;
            m.uv = uv != null ? (Vector2[])uv.Clone() : null;
            m.subMeshes = new List<int[]>();
            foreach (int[] s in subMeshes)
            {
                m.subMeshes.Add((int[])s.Clone());
            }
            m.bounds = bounds;
            return m;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    // A buffer's bytes; AsyncGPUReadback reads them back.
    public sealed class GraphicsBuffer : IDisposable
    {
        internal byte[] data;

        internal GraphicsBuffer(byte[] data)
        {
            this.data = data;
        }

        public void Dispose()
        {
            data = null;
        }
    }
}
