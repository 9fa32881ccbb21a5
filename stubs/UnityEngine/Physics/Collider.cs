// Stand-in for UnityEngine (PhysicsModule): Collider, the base of every collider, as an axis-aligned box.
namespace UnityEngine
{
    /// <summary>
    /// A collider is the axis-aligned world box that encloses its local box (LocalBox) carried
    /// through its transform. Physics queries test these boxes.
    /// </summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Bounds bounds
        {
            get
            {
                LocalBox(out Vector3 center, out Vector3 size);
                return WorldBox(transform, center, size);
            }
        }

        /// <summary>The box in the transform's own space. A bare Collider is a point at its pivot.</summary>
        protected virtual void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = Vector3.zero;
            size = Vector3.zero;
        }

        /// <summary>World axis-aligned box around the eight transformed corners of a local box.</summary>
        internal static Bounds WorldBox(Transform t, Vector3 center, Vector3 size)
        {
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            bool carried = t != null;
            Matrix4x4 m = carried ? t.localToWorldMatrix : default;
            for (int i = 0; i < 8; i++)
            {
                Vector3 local = new Vector3(
                    center.x + size.x * ((i & 1) == 0 ? -0.5f : 0.5f),
                    center.y + size.y * ((i & 2) == 0 ? -0.5f : 0.5f),
                    center.z + size.z * ((i & 4) == 0 ? -0.5f : 0.5f));
                Vector3 w = carried ? m.MultiplyPoint3x4(local) : local;
                if (w.x < minX) minX = w.x;
                if (w.y < minY) minY = w.y;
                if (w.z < minZ) minZ = w.z;
                if (w.x > maxX) maxX = w.x;
                if (w.y > maxY) maxY = w.y;
                if (w.z > maxZ) maxZ = w.z;
            }
            return new Bounds(new Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, (minZ + maxZ) * 0.5f),
                new Vector3(maxX - minX, maxY - minY, maxZ - minZ));
        }
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    [System.Flags]
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4
    }
}
