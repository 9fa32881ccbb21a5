// Stand-in for UnityEngine (PhysicsModule): BoxCollider, CapsuleCollider, MeshCollider, CharacterController.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        protected override void LocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            s = size;
        }
    }

    /// <summary>A capsule is boxed by its radius across and its height along <c>direction</c> (0 = X, 1 = Y, 2 = Z).</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        protected override void LocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            s = CapsuleSize(radius, height, direction);
        }

        internal static Vector3 CapsuleSize(float radius, float height, int direction)
        {
            float across = radius * 2f;
            float along = height > across ? height : across;
            return new Vector3(direction == 0 ? along : across, direction == 1 ? along : across, direction == 2 ? along : across);
        }
    }

    /// <summary>Boxed by its mesh's bounds; no mesh, no extent.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        protected override void LocalBox(out Vector3 c, out Vector3 s)
        {
            if (sharedMesh == null)
            {
                base.LocalBox(out c, out s);
                return;
            }
            Bounds b = sharedMesh.bounds;
            c = b.center;
            s = b.size;
        }
    }

    /// <summary>An upright capsule; Move shifts the transform by the motion as given.</summary>
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        public CollisionFlags Move(Vector3 motion)
        {
            transform.position = transform.position + motion;
            return CollisionFlags.None;
        }

        protected override void LocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            s = CapsuleCollider.CapsuleSize(radius, height, 1);
        }
    }
}
