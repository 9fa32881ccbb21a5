// Stand-in for UnityEngine (CoreModule): Renderer and its kinds; they draw nothing and remember
// what was set.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private bool instanced;

        public bool enabled { get; set; } = true;

        public uint renderingLayerMask { get; set; } = 1u;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set
            {
                if (shared.Length == 0)
                {
                    shared = new Material[1];
                }
                shared[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set
            {
                shared = value != null ? (Material[])value.Clone() : new Material[0];
                instanced = false;
            }
        }

        // Like Unity: the first read makes this renderer its own copies of its materials.
        public Material material
        {
            get
            {
                Instance();
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                instanced = true;
            }
        }

        public Material[] materials
        {
            get
            {
                Instance();
                return (Material[])shared.Clone();
            }
            set
            {
                sharedMaterials = value;
                instanced = true;
            }
        }

        private void Instance()
        {
            if (instanced)
            {
                return;
            }
            instanced = true;
            for (int i = 0; i < shared.Length; i++)
            {
                if (shared[i] != null)
                {
                    Material copy = new Material(shared[i]);
                    copy.name = shared[i].name + " (Instance)";
                    shared[i] = copy;
                }
            }
        }

        // World-space box around what this renderer draws.
        public Bounds bounds
        {
            get
            {
                Bounds local;
                if (!LocalBounds(out local))
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                return WorldBox(transform, local);
            }
        }

        internal virtual bool LocalBounds(out Bounds local)
        {
            MeshFilter mf = GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                local = mf.sharedMesh.bounds;
                return true;
            }
            local = default;
            return false;
        }

        // The axis-aligned world box around a local box carried by t.
        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            Matrix4x4 m = t.localToWorldMatrix;
            Vector3 lo = local.min;
            Vector3 hi = local.max;
            Bounds b = new Bounds(m.MultiplyPoint3x4(lo), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                Vector3 c = new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z);
                b.Encapsulate(m.MultiplyPoint3x4(c));
            }
            return b;
        }
    }

    public class MeshRenderer : Renderer
    {
        public bool receiveShadows { get; set; } = true;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }

        /// <summary>
        /// The box is the mesh's own bounds carried by this transform; Unity's SkinnedMeshRenderer
        /// bounds follow the skinned pose and the root bone instead.
        /// </summary>
        internal override bool LocalBounds(out Bounds local)
        {
            if (sharedMesh != null)
            {
                local = sharedMesh.bounds;
                return true;
            }
            local = default;
            return false;
        }
    }

    public class LineRenderer : Renderer
    {
        internal Vector3[] positions = new Vector3[0];

        public int positionCount
        {
            get => positions.Length;
            set
            {
                Vector3[] p = positions;
                System.Array.Resize(ref p, System.Math.Max(0, value));
                positions = p;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            positions[index] = position;
        }

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public LineTextureMode textureMode { get; set; }
        public bool useWorldSpace { get; set; } = true;

        internal override bool LocalBounds(out Bounds local)
        {
            // No box is ever reported, so bounds is a zero-size box at transform.position; in
            // Unity a LineRenderer's bounds enclose its line points.
            local = default;
            return false;
        }
    }

    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1,
        DistributePerSegment = 2,
        RepeatPerSegment = 3
    }

    public class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
    }
}
