// Stand-in for UnityEngine physics queries: Physics.Raycast and RaycastAll over the world's box,
// sphere, capsule and mesh (taken as its box) colliders, honouring layer masks and triggers.
// Bodies are not simulated: a Rigidbody keeps the forces added to it.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static bool queriesHitTriggers = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] all = RaycastAll(origin, direction, maxDistance, layerMask, query);
            hitInfo = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized;
            bool triggers = query == QueryTriggerInteraction.Collide || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var hits = new List<RaycastHit>();
            if (dir.sqrMagnitude < 0.5f) return hits.ToArray();
            foreach (var col in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!col.enabled || (layerMask & (1 << col.gameObject.layer)) == 0) continue;
                if (col.isTrigger && !triggers) continue;
                if (col.Intersect(origin, dir, out float t, out Vector3 normal) && t <= maxDistance)
                    hits.Add(new RaycastHit { collider = col, point = origin + dir * t, normal = normal, distance = t });
            }
            return hits.ToArray();
        }
    }

    public class Rigidbody : Component
    {
        /// <summary>Every force added, kept for whoever reads it back.</summary>
        public readonly List<Vector3> forces = new List<Vector3>();
        /// <summary>
        /// Writing here moves the transform at once, whereas in Unity a new Rigidbody.position
        /// reaches the transform only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public void AddForce(Vector3 force) => forces.Add(force);
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // Distance along the unit direction to where the ray enters, from outside only.
        internal abstract bool Intersect(Vector3 origin, Vector3 dir, out float t, out Vector3 normal);

        internal float MaxScale()
        {
            Vector3 s = transform.lossyScale;
            return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }

        internal static bool Sphere(Vector3 c, float r, Vector3 o, Vector3 d, out float t)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - r * r;
            t = 0f;
            if (cc <= 0f) return false; // starts inside
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            return t >= 0f;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Intersect(Vector3 origin, Vector3 dir, out float t, out Vector3 normal)
        {
            Transform tr = transform;
            // Affine maps keep the ray parameter, so the slab test runs in local space.
            Vector3 localOrigin = tr.InverseTransformPoint(origin);
            Vector3 lo = localOrigin - center;
            Vector3 ld = tr.InverseTransformPoint(origin + dir) - localOrigin;
            Vector3 half = size * 0.5f;
            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            t = 0f; normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float o = i == 0 ? lo.x : i == 1 ? lo.y : lo.z;
                float d = i == 0 ? ld.x : i == 1 ? ld.y : ld.z;
                float h = i == 0 ? half.x : i == 1 ? half.y : half.z;
                if (Mathf.Abs(d) < 1e-9f)
                {
                    if (o < -h || o > h) return false;
                    continue;
                }
                float t1 = (-h - o) / d, t2 = (h - o) / d;
                float s = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tNear) { tNear = t1; axis = i; sign = s; }
                if (t2 < tFar) tFar = t2;
                if (tNear > tFar) return false;
            }
            if (axis < 0 || tNear < 0f) return false; // starts inside or behind
            t = tNear;
            Vector3 ln = axis == 0 ? new Vector3(sign, 0f, 0f) : axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign);
            Vector3 ls = tr.lossyScale;
            normal = (tr.rotation * new Vector3(ln.x / Nz(ls.x), ln.y / Nz(ls.y), ln.z / Nz(ls.z))).normalized;
            return true;
        }

        static float Nz(float v) => Mathf.Abs(v) < 1e-6f ? 1e-6f : v;
    }

    /// <summary>A mesh collider, tested as the box of its mesh.</summary>
    public class MeshCollider : BoxCollider { }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool Intersect(Vector3 origin, Vector3 dir, out float t, out Vector3 normal)
        {
            Vector3 c = transform.TransformPoint(center);
            normal = Vector3.zero;
            if (!Sphere(c, radius * MaxScale(), origin, dir, out t)) return false;
            normal = (origin + dir * t - c).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0 = X, 1 = Y, 2 = Z axis.</summary>
        public int direction { get; set; } = 1;

        internal override bool Intersect(Vector3 origin, Vector3 dir, out float t, out Vector3 normal)
        {
            Vector3 axisLocal = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            Vector3 s = transform.lossyScale;
            float along = direction == 0 ? s.x : direction == 2 ? s.z : s.y;
            float across = direction == 0 ? Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)) : direction == 2 ? Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y)) : Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            float r = radius * across;
            float halfSeg = Mathf.Max(0f, height * Mathf.Abs(along) * 0.5f - r);
            Vector3 c = transform.TransformPoint(center);
            Vector3 ax = (transform.rotation * axisLocal).normalized;
            Vector3 a = c - ax * halfSeg, b = c + ax * halfSeg;
            normal = Vector3.zero;
            t = float.PositiveInfinity;

            // Inside test: distance from the origin to the segment.
            if ((origin - Closest(a, b, origin)).sqrMagnitude <= r * r) return false;

            // Side of the cylinder between the end caps.
            Vector3 oa = origin - a;
            Vector3 dPerp = dir - ax * Vector3.Dot(dir, ax), oPerp = oa - ax * Vector3.Dot(oa, ax);
            float qa = dPerp.sqrMagnitude, qb = 2f * Vector3.Dot(dPerp, oPerp), qc = oPerp.sqrMagnitude - r * r;
            float disc = qb * qb - 4f * qa * qc;
            if (qa > 1e-9f && disc >= 0f)
            {
                float tc = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                float h = Vector3.Dot(oa + dir * tc, ax);
                if (tc >= 0f && h >= 0f && h <= 2f * halfSeg) t = tc;
            }
            if (Sphere(a, r, origin, dir, out float ta) && ta < t) t = ta;
            if (Sphere(b, r, origin, dir, out float tb) && tb < t) t = tb;
            if (float.IsPositiveInfinity(t)) return false;
            Vector3 p = origin + dir * t;
            normal = (p - Closest(a, b, p)).normalized;
            return true;
        }

        static Vector3 Closest(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            if (len < 1e-9f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }
    }
}
