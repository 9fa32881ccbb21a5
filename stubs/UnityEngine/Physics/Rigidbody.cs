// Stand-in for UnityEngine (PhysicsModule, TerrainModule): Rigidbody and Terrain, data holders.
namespace UnityEngine
{
    /// <summary>Remembers what was set; position and rotation are the transform's (no simulation runs).</summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public bool freezeRotation { get; set; }
        public float maxDepenetrationVelocity { get; set; } = 1e10f;

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }
    }

    public class Terrain : Behaviour
    {
        public Material materialTemplate { get; set; }
    }
}
