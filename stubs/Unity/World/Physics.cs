// Stand-in for UnityEngine (Unity engine): Physics as geometric queries over the colliders, RaycastHit, LayerMask, QueryTriggerInteraction.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    public struct LayerMask
    {
        private int mask;
        public int value { get => mask; set => mask = value; }
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int v) => new LayerMask { mask = v };
    }

    public static class Physics
    {
        private const int DefaultRaycastLayers = ~(1 << 2);
        private static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        // every live, enabled collider on an active object that the mask and the trigger rule let in
        internal static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q)
        {
            // UseGlobal always lets triggers in here, while Unity follows
            // Physics.queriesHitTriggers, which is true unless it is changed.
            Collider.Made.RemoveAll(c => c.destroyed);
            foreach (Collider c in Collider.Made.ToArray())
                if (c.enabled && c.gameObject != null && ((1 << c.gameObject.layer) & mask) != 0 && (!c.isTrigger || q != QueryTriggerInteraction.Ignore)
                    && c.gameObject.activeInHierarchy) yield return c;
        }

        internal static bool Ignoring(Collider a, Collider b) => ignored.Contains((a, b)) || ignored.Contains((b, a));

        // a sphere of radius r (0 for a ray) along dir: one hit per collider; raycasts leave out the colliders they start in
        private static List<RaycastHit> Sweep(Vector3 o, Vector3 dir, float r, float max, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            float len = dir.magnitude;
            if (len < 1e-9f) return hits;
            dir /= len;
            Bounds reach = Reach(o, o + dir * Math.Min(max, 1e6f), r);
            foreach (Collider c in Live(mask, q))
            {
                if (!c.Shape(out Solid s) || !s.Aabb().Intersects(reach)) continue;
                if (r == 0f && s.M == null)
                {
                    s.Closest(o, out float inside);
                    if (inside <= 0f) continue;
                }
                if (!s.Cast(o, dir, r, max, out float t, out Vector3 n) || t > max) continue;
                Vector3 at = o + dir * t;
                hits.Add(new RaycastHit { m_Collider = c, distance = t, normal = n, point = t == 0f && r > 0f ? Vector3.zero : at - n * r });
            }
            return hits;
        }

        internal static Bounds Reach(Vector3 a, Vector3 b, float r)
        {
            Vector3 lo = Vector3.Min(a, b) - Vector3.one * r, hi = Vector3.Max(a, b) + Vector3.one * r;
            return new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default;
            if (hits.Count == 0) return false;
            hit = hits[0];
            foreach (RaycastHit h in hits) if (h.distance < hit.distance) hit = h;
            return true;
        }

        private static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Sweep(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), results);

        // a capsule swept as a row of spheres along its core, close enough that the gaps stay under a percent of the radius
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(CapsuleSweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, null), results);

        internal static List<RaycastHit> CapsuleSweep(Vector3 p1, Vector3 p2, float r, Vector3 dir, float max, int mask,
            QueryTriggerInteraction q, Func<Collider, bool> skip)
        {
            var best = new Dictionary<Collider, RaycastHit>();
            var order = new List<Collider>();
            int steps = Math.Max(1, (int)Math.Ceiling((p2 - p1).magnitude / Math.Max(r * 0.25f, 1e-3f)));
            float len = dir.magnitude;
            if (len < 1e-9f) return new List<RaycastHit>();
            dir /= len;
            Vector3 far = dir * Math.Min(max, 1e6f);
            Bounds reach = Reach(Vector3.Min(Vector3.Min(p1, p2), Vector3.Min(p1 + far, p2 + far)),
                Vector3.Max(Vector3.Max(p1, p2), Vector3.Max(p1 + far, p2 + far)), r);
            foreach (Collider c in Live(mask, q))
            {
                if ((skip != null && skip(c)) || !c.Shape(out Solid s) || !s.Aabb().Intersects(reach)) continue;
                for (int i = 0; i <= steps; i++)
                {
                    Vector3 o = Vector3.Lerp(p1, p2, i / (float)steps);
                    if (!s.Cast(o, dir, r, max, out float t, out Vector3 n) || t > max) continue;
                    // for a moving controller a touch that the motion leaves is no hit
                    if (skip != null && t == 0f && Vector3.Dot(dir, n) >= -1e-5f) continue;
                    if (best.TryGetValue(c, out RaycastHit had) && had.distance <= t) continue;
                    if (!best.ContainsKey(c)) order.Add(c);
                    best[c] = new RaycastHit { m_Collider = c, distance = t, normal = n, point = t == 0f ? Vector3.zero : o + dir * t - n * r };
                }
            }
            var hits = new List<RaycastHit>();
            foreach (Collider c in order) hits.Add(best[c]);
            return hits;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsuleNonAlloc(position, position, radius, results, layerMask, queryTriggerInteraction);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            Bounds reach = Reach(point0, point1, radius);
            foreach (Collider c in Live(layerMask, queryTriggerInteraction))
                if (c.Shape(out Solid s) && s.Aabb().Intersects(reach) && s.SegmentDistance(point0, point1, out _, radius) <= radius) found.Add(c);
            return Fill(found, results);
        }

        private const int AllLayers = ~0;

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (colliderA == null || colliderB == null || !colliderA.ShapeAt(positionA, rotationA, out Solid a)
                || !colliderB.ShapeAt(positionB, rotationB, out Solid b)) return false;
            bool aPill = !a.Box && a.M == null, bPill = !b.Box && b.M == null;
            if (!aPill && bPill)
            {
                // the other way round, then turned back
                if (!a.PushOut(b.A, b.B, b.Rad, out Vector3 d, out distance)) return false;
                direction = -d;
                return true;
            }
            // no capsule on either side: a box stands as the largest ball inside it, a mesh as nothing
            if (a.M != null) return false;
            // The ball inside a box is smaller than the box, so two boxes that overlap only near
            // an edge or a corner give false here, where Unity reports a penetration.
            if (a.Box) a = Solid.Pill(a.C, a.C, Math.Min(a.H.x, Math.Min(a.H.y, a.H.z)));
            return b.PushOut(a.A, a.B, a.Rad, out direction, out distance);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) ignored.Add((collider1, collider2));
            else
            {
                ignored.Remove((collider1, collider2));
                ignored.Remove((collider2, collider1));
            }
        }

        // The queries read the transforms as they stand, so there is nothing to bring up to date.
        public static void SyncTransforms()
        {
        }
    }
}
