// Stand-in for UnityEngine (PhysicsModule): RaycastHit, what a physics query hit.
namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }

        /// <summary>For a MeshCollider: where on the hit face the point lies, 0..1 across its two axes; zero for other colliders.</summary>
        public Vector2 textureCoord { get; set; }
    }
}
