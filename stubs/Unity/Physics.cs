// Stand-in for UnityEngine's physics queries: rays and sphere casts against box colliders (any collider is
// treated as its box), layer masks, and Rigidbody as a plain holder of its state.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        private static readonly string[] Names =
            { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Player", "PhysGrabObject", "Enemy", "StaticGrabObject" };

        public static int NameToLayer(string n) => System.Array.IndexOf(Names, n);
        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (string n in names) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public class Collider : Component
    {
        private bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.one);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 linearVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default;
            RaycastHit[] all = Cast(origin, direction, 0f, maxDistance, layerMask, false);
            if (all.Length == 0) return false;
            hit = all[0];
            return true;
        }

        /// <summary>
        /// Hits come back nearest first here; Unity's RaycastAll gives them in no set order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, false);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Cast(origin, direction, radius, maxDistance, layerMask, true);

        /// <summary>Hits sorted nearest first (there are no triggers to skip). A sphere cast is a ray against each box grown by the radius.</summary>
        private static RaycastHit[] Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, bool sphere)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            if (dir == Vector3.zero) return hits.ToArray();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (mask & (1 << c.gameObject.layer)) == 0) continue;
                Matrix4x4 inv = c.transform.worldToLocalMatrix;
                Vector3 o = inv.MultiplyPoint3x4(origin), d = inv.MultiplyVector(dir);
                Bounds box = c.LocalBox;
                if (radius > 0f)
                {
                    Vector3 s = c.transform.lossyScale;
                    box.extents += new Vector3(radius / Mathf.Max(1E-6f, Mathf.Abs(s.x)), radius / Mathf.Max(1E-6f, Mathf.Abs(s.y)), radius / Mathf.Max(1E-6f, Mathf.Abs(s.z)));
                }
                float tIn = float.NegativeInfinity, tOut = float.PositiveInfinity;
                int axis = -1;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    float lo = box.min[i], hi = box.max[i];
                    if (Mathf.Abs(d[i]) < 1E-9f) { if (o[i] < lo || o[i] > hi) miss = true; continue; }
                    float t1 = (lo - o[i]) / d[i], t2 = (hi - o[i]) / d[i];
                    if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                    if (t1 > tIn) { tIn = t1; axis = i; }
                    if (t2 < tOut) tOut = t2;
                    if (tIn > tOut) miss = true;
                }
                if (miss || tOut < 0f) continue;
                if (tIn < 0f)
                {
                    // The cast starts inside: a ray ignores that collider, a sphere cast reports it at distance 0.
                    if (!sphere) continue;
                    // The point is the cast origin here; for a collider overlapped at the start
                    // Unity returns the zero vector as the point.
                    hits.Add(new RaycastHit { point = origin, normal = -dir, distance = 0f, collider = c });
                    continue;
                }
                if (tIn > maxDistance) continue;
                Vector3 n = Vector3.zero;
                n[axis] = d[axis] > 0f ? -1f : 1f;
                hits.Add(new RaycastHit { point = origin + dir * tIn, normal = (c.transform.rotation * n).normalized, distance = tIn, collider = c });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }
    }
}
