// Stand-in for UnityEngine (PhysicsModule): Physics queries against the colliders' world boxes.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Queries test the enabled colliders of active objects as axis-aligned boxes. A collider is
    /// seen when its object's layer is in the mask; triggers are seen unless the query says
    /// Ignore. A ray that starts inside a box does not hit that box. Hits come nearest first.
    /// </summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Linecast(start, end, out RaycastHit _, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        /// <summary>
        /// Unity leaves the order of RaycastAll results undefined; this stub sorts them nearest
        /// first.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        /// <summary>Colliders whose box comes within radius of the position, nearest first.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<KeyValuePair<float, Collider>>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                Vector3 min = b.min, max = b.max;
                Vector3 closest = new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y), Mathf.Clamp(position.z, min.z, max.z));
                float d = (closest - position).magnitude;
                if (d <= radius) found.Add(new KeyValuePair<float, Collider>(d, c));
            }
            found.Sort((a, b) => a.Key.CompareTo(b.Key));
            var result = new Collider[found.Count];
            for (int i = 0; i < result.Length; i++) result[i] = found[i].Value;
            return result;
        }

        /// <summary>Queries read the transforms as they are, so there is nothing to sync.</summary>
        public static void SyncTransforms()
        {
        }

        /// <summary>Every hit along the ray within maxDistance, nearest first.</summary>
        internal static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-12f || !(maxDistance >= 0f)) return hits;
            Vector3 dir = direction / len;
            foreach (Collider c in Candidates(layerMask, q))
            {
                if (HitBox(c, origin, dir, maxDistance, out RaycastHit hit)) hits.Add(hit);
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        /// <summary>Enabled colliders on active objects, on a layer in the mask, triggers as the query says.</summary>
        internal static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                // UseGlobal always counts triggers here, whereas Unity follows
                // Physics.queriesHitTriggers.
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                yield return c;
            }
        }

        /// <summary>Slab test of a unit-direction ray against the collider's world box.</summary>
        static bool HitBox(Collider c, Vector3 o, Vector3 d, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            // Unity tests the collider's real shape; only its world bounds box is tested here.
            Bounds b = c.bounds;
            Vector3 min = b.min, max = b.max;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float oi = Get(o, i), di = Get(d, i), lo = Get(min, i), hi = Get(max, i);
                if (System.Math.Abs(di) < 1e-12f)
                {
                    if (oi < lo || oi > hi) return false;
                    continue;
                }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                float near = System.Math.Min(t1, t2), far = System.Math.Max(t1, t2);
                if (near > enter) { enter = near; axis = i; }
                if (far < exit) exit = far;
            }
            if (axis < 0 || enter > exit || enter < 0f || enter > maxDistance) return false;
            float sign = Get(d, axis) > 0f ? -1f : 1f;
            Vector3 point = o + d * enter;
            hit.point = point;
            hit.distance = enter;
            // This is the normal of the box face that was entered, not the collider's surface
            // normal as in Unity.
            hit.normal = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            hit.collider = c;
            if (c is MeshCollider)
            {
                // Unity reads a MeshCollider's texture coordinate from the mesh's UVs. Here it is
                // the hit point's fraction across the box face: a hit along y at a quarter of the
                // way along x gives u = 0.25.
                int u = axis == 0 ? 2 : 0, v = axis == 2 ? 1 : (axis == 0 ? 1 : 2);
                hit.textureCoord = new Vector2(Fraction(point, min, max, u), Fraction(point, min, max, v));
            }
            return true;
        }

        static float Fraction(Vector3 p, Vector3 min, Vector3 max, int i)
        {
            float span = Get(max, i) - Get(min, i);
            return span > 0f ? (Get(p, i) - Get(min, i)) / span : 0f;
        }

        static float Get(Vector3 v, int i)
        {
            return i == 0 ? v.x : (i == 1 ? v.y : v.z);
        }
    }
}
