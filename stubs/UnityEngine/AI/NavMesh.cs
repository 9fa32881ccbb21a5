// Stand-in for UnityEngine.AI (AIModule): NavMesh, the ground under a point, and straight paths.
namespace UnityEngine.AI
{
    /// <summary>
    /// The walkable surface is the top of any solid collider (not a trigger, nor part of a character,
    /// an agent or a rigid body): a point samples to the ground found by a ray straight down from
    /// slightly above it, or from the point itself.
    /// </summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>How far above the point the downward ray starts first.</summary>
        const float Lift = 0.5f;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default(NavMeshHit);
            if (areaMask == 0 || !(maxDistance >= 0f)) return false;
            foreach (float lift in new[] { Lift, 0f })
            {
                Vector3 from = sourcePosition + Vector3.up * lift;
                foreach (RaycastHit h in Physics.Cast(from, Vector3.down, lift + maxDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                {
                    if (!IsGround(h.collider)) continue;
                    float d = (h.point - sourcePosition).magnitude;
                    if (d > maxDistance) continue;
                    hit.position = h.point;
                    hit.normal = h.normal;
                    hit.distance = d;
                    hit.hit = true;
                    return true;
                }
            }
            return false;
        }

        /// <summary>The straight line between the ground under each end: corners [from, to].</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null) return false;
            if (!SamplePosition(sourcePosition, out NavMeshHit a, EndTolerance, areaMask)
                || !SamplePosition(targetPosition, out NavMeshHit b, EndTolerance, areaMask))
            {
                path.corners = new Vector3[0];
                path.status = NavMeshPathStatus.PathInvalid;
                return false;
            }
            path.corners = new[] { a.position, b.position };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        /// <summary>How far from the surface a path end or an agent may be and still count as on it.</summary>
        internal const float EndTolerance = 1f;

        static bool IsGround(Collider c)
        {
            if (c.GetComponentInParent<CharacterController>() != null) return false;
            if (c.GetComponentInParent<NavMeshAgent>() != null) return false;
            if (c.GetComponentInParent<Rigidbody>() != null) return false;
            return true;
        }
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathPartial = 1,
        PathInvalid = 2
    }
}
