// Stand-in for UnityEngine (Unity engine): the solid shapes behind colliders, for the physics queries (no part of Unity's API).
using System;

namespace UnityEngine
{
    // A collider in world space: an oriented box, or a capsule (a sphere when its ends meet).
    internal struct Solid
    {
        public bool Box;
        public Vector3 C, H;          // box: centre and half sizes along its own axes
        public Quaternion R;          // box: rotation
        public Vector3 A, B;          // capsule: the ends of its core segment
        public float Rad;             // capsule: radius

        public static Solid Cube(Vector3 c, Quaternion r, Vector3 h) => new Solid { Box = true, C = c, R = r, H = Abs(h) };
        public static Solid Pill(Vector3 a, Vector3 b, float rad) => new Solid { A = a, B = b, Rad = Math.Abs(rad), R = Quaternion.identity };

        public static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        public Bounds Aabb()
        {
            if (!Box) return Around(Vector3.Min(A, B) - Vector3.one * Rad, Vector3.Max(A, B) + Vector3.one * Rad);
            Vector3 x = Abs(R * new Vector3(H.x, 0, 0)), y = Abs(R * new Vector3(0, H.y, 0)), z = Abs(R * new Vector3(0, 0, H.z));
            return new Bounds(C, (x + y + z) * 2f);
        }

        private static Bounds Around(Vector3 lo, Vector3 hi) => new Bounds((lo + hi) * 0.5f, hi - lo);

        // The nearest point of the solid to p (p itself inside) and its distance.
        public Vector3 Closest(Vector3 p, out float d)
        {
            if (Box)
            {
                Quaternion inv = Quaternion.Inverse(R);
                Vector3 l = inv * (p - C);
                var q = new Vector3(Mathf.Clamp(l.x, -H.x, H.x), Mathf.Clamp(l.y, -H.y, H.y), Mathf.Clamp(l.z, -H.z, H.z));
                d = (l - q).magnitude;
                return C + R * q;
            }
            Vector3 s = OnSegment(A, B, p);
            float k = (p - s).magnitude;
            d = Math.Max(0f, k - Rad);
            return k <= Rad ? p : s + (p - s) * (Rad / k);
        }

        public static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = Vector3.Dot(ab, ab);
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        // The least distance from the segment a-b to the solid and the segment point that has it
        // (distance to a convex solid is convex along a segment, so a ternary search finds it).
        public float SegmentDistance(Vector3 a, Vector3 b, out Vector3 at)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40 && (b - a).sqrMagnitude > 1e-12f; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                Closest(a + (b - a) * m1, out float d1);
                Closest(a + (b - a) * m2, out float d2);
                if (d1 <= d2) hi = m2; else lo = m1;
            }
            at = a + (b - a) * ((lo + hi) * 0.5f);
            Closest(at, out float d);
            return d;
        }

        // A ray from o along the unit direction dir, fattened to a sphere of radius r: the first
        // distance where it touches the solid and the solid's normal there. Starting in touch: t = 0.
        public bool Cast(Vector3 o, Vector3 dir, float r, out float t, out Vector3 n)
        {
            t = 0f;
            Vector3 near = Closest(o, out float d0);
            n = d0 > 1e-6f ? (o - near) / (o - near).magnitude : -dir;
            if (d0 <= r) return true;
            if (!Box) return PillCast(o, dir, A, B, Rad + r, out t, out n);
            // the box grown by r is the union of the box grown along each axis and the capsules round its edges
            Quaternion inv = Quaternion.Inverse(R);
            Vector3 lo = inv * (o - C), ld = inv * dir;
            bool hit = false;
            t = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                Vector3 g = H;
                g[axis] += r;
                if (SlabCast(lo, ld, g, out float u, out Vector3 un) && u < t) { t = u; n = un; hit = true; }
            }
            if (r > 0f)
            {
                for (int axis = 0; axis < 3; axis++)
                {
                    int p = (axis + 1) % 3, q = (axis + 2) % 3;
                    for (int sp = -1; sp <= 1; sp += 2)
                        for (int sq = -1; sq <= 1; sq += 2)
                        {
                            Vector3 e = Vector3.zero;
                            e[p] = sp * H[p];
                            e[q] = sq * H[q];
                            Vector3 ea = e, eb = e;
                            ea[axis] = -H[axis];
                            eb[axis] = H[axis];
                            if (PillCast(lo, ld, ea, eb, r, out float u, out Vector3 un) && u < t) { t = u; n = un; hit = true; }
                        }
                }
            }
            if (hit) n = R * n;
            return hit;
        }

        private static bool SlabCast(Vector3 o, Vector3 d, Vector3 h, out float t, out Vector3 n)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int face = 0;
            t = 0f;
            n = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -h[i] || o[i] > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; face = i; }
                far = Math.Min(far, t2);
                if (near > far) return false;
            }
            if (near < 0f || far < 0f) return false;
            t = near;
            n[face] = d[face] > 0 ? -1f : 1f;
            return true;
        }

        // first entry of a ray into the capsule a-b of radius r: the tube or either end ball
        private static bool PillCast(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity;
            bool hit = false;
            if (Ball(o, d, a, r, out float u)) { t = u; hit = true; }
            if (Ball(o, d, b, r, out u) && u < t) { t = u; hit = true; }
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector3 ax = ab / len, oa = o - a;
                Vector3 dp = d - ax * Vector3.Dot(d, ax), op = oa - ax * Vector3.Dot(oa, ax);
                float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(dp, op), qc = Vector3.Dot(op, op) - r * r;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    u = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(oa + d * u, ax);
                    if (u >= 0f && along >= 0f && along <= len && u < t) { t = u; hit = true; }
                }
            }
            if (!hit)
            {
                n = Vector3.zero;
                return false;
            }
            Vector3 at = o + d * t;
            n = (at - OnSegment(a, b, at)).normalized;
            return true;
        }

        private static bool Ball(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), k = Vector3.Dot(oc, oc) - r * r;
            float disc = b * b - k;
            t = disc < 0f ? 0f : -b - (float)Math.Sqrt(disc);
            return disc >= 0f && t >= 0f;
        }

        // How far, and which way, a capsule a-b of radius r must move to leave this solid.
        public bool PushOut(Vector3 a, Vector3 b, float r, out Vector3 dir, out float depth)
        {
            float d = SegmentDistance(a, b, out Vector3 at);
            dir = Vector3.up;
            depth = 0f;
            if (d >= r) return false;
            if (d > 1e-5f)
            {
                Vector3 q = Closest(at, out _);
                dir = (at - q).normalized;
                depth = r - d;
                return true;
            }
            if (!Box)
            {
                // the core segment runs into this capsule's core: out the way the two cores part
                Vector3 s = OnSegment(A, B, at);
                Vector3 away = at - s;
                if (away.sqrMagnitude < 1e-10f) away = Vector3.Cross(B - A, Vector3.up);
                if (away.sqrMagnitude < 1e-10f) away = Vector3.up;
                dir = away.normalized;
                depth = r + Rad - away.magnitude;
                return true;
            }
            // inside the box: the face that the whole capsule leaves by with the least travel
            Quaternion inv = Quaternion.Inverse(R);
            Vector3 la = inv * (a - C), lb = inv * (b - C);
            depth = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
                for (int s = -1; s <= 1; s += 2)
                {
                    float need = Math.Max(H[i] - s * la[i], H[i] - s * lb[i]) + r;
                    if (need >= depth) continue;
                    depth = need;
                    Vector3 f = Vector3.zero;
                    f[i] = s;
                    dir = R * f;
                }
            return true;
        }
    }
}
