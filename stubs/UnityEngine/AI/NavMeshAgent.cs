// Stand-in for UnityEngine.AI (AIModule): NavMeshAgent, walking its transform to its destination.
namespace UnityEngine.AI
{
    /// <summary>
    /// Each frame (the engine's Tick) an enabled agent on an active object with a path walks its
    /// transform straight toward its destination at <c>speed</c>, kept on the ground under it, and
    /// turns toward where it walks at <c>angularSpeed</c>. It halts within stoppingDistance; on
    /// reaching the end of the path the path is done (hasPath false). Paths are found at once.
    /// </summary>
    public class NavMeshAgent : Behaviour
    {
        static NavMeshAgent()
        {
            StandIn.Engine.Tick += TickAll;
        }

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public bool isStopped { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 desiredVelocity { get; private set; }
        public bool hasPath { get; private set; }
        public bool pathPending => false;
        public NavMeshPathStatus pathStatus { get; private set; } = NavMeshPathStatus.PathComplete;

        Vector3 target;

        public Vector3 destination
        {
            get { return hasPath ? target : transform.position; }
            set { SetDestination(value); }
        }

        public Vector3 steeringTarget => hasPath ? target : transform.position;

        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy
            && NavMesh.SamplePosition(transform.position, out NavMeshHit _, NavMesh.EndTolerance, areaMask);

        /// <summary>Heads for the ground under the target; false when the agent or the target is off the ground.</summary>
        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            if (!NavMesh.SamplePosition(target, out NavMeshHit hit, NavMesh.EndTolerance * 2f, areaMask))
            {
                hasPath = false;
                pathStatus = NavMeshPathStatus.PathInvalid;
                return false;
            }
            this.target = hit.position;
            hasPath = true;
            pathStatus = NavMeshPathStatus.PathComplete;
            return true;
        }

        /// <summary>Puts the agent on the ground at the position and drops its path.</summary>
        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out NavMeshHit hit, NavMesh.EndTolerance, areaMask)) return false;
            transform.position = hit.position;
            hasPath = false;
            velocity = Vector3.zero;
            desiredVelocity = Vector3.zero;
            return true;
        }

        static void TickAll(float dt)
        {
            foreach (NavMeshAgent a in Object.FindObjectsOfType<NavMeshAgent>())
            {
                if (a.enabled) a.Step(dt);
            }
        }

        void Step(float dt)
        {
            Vector3 pos = transform.position;
            Vector3 to = target - pos;
            float dist = to.magnitude;
            if (hasPath && dist < 1e-3f) hasPath = false;
            if (!hasPath || dist <= stoppingDistance || dt <= 0f)
            {
                velocity = Vector3.zero;
                desiredVelocity = Vector3.zero;
                return;
            }
            Vector3 dir = to / dist;
            desiredVelocity = dir * speed;
            if (isStopped || !updatePosition)
            {
                velocity = Vector3.zero;
                return;
            }
            float step = speed * dt;
            Vector3 next;
            if (step >= dist)
            {
                next = target;
                hasPath = false;
                desiredVelocity = Vector3.zero;
            }
            else
            {
                next = pos + dir * step;
                if (NavMesh.SamplePosition(next, out NavMeshHit ground, NavMesh.EndTolerance, areaMask)) next = ground.position;
            }
            transform.position = next;
            velocity = (next - pos) / dt;
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            if (updateRotation && flat.sqrMagnitude > 1e-6f)
            {
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
            }
        }
    }
}
