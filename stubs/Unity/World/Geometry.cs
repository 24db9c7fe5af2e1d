// Stand-in for UnityEngine (Unity engine): the solid shapes behind colliders, for the physics queries (no part of Unity's API).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // A collider in world space: an oriented box, a capsule (a sphere when its ends meet) or a mesh's triangles.
    internal struct Solid
    {
        public bool Box;
        public Tris M;                // mesh: its triangles
        public Vector3 C, H;          // box: centre and half sizes along its own axes
        public Quaternion R;          // box: rotation
        public Vector3 A, B;          // capsule: the ends of its core segment
        public float Rad;             // capsule: radius

        public static Solid Cube(Vector3 c, Quaternion r, Vector3 h) => new Solid { Box = true, C = c, R = r, H = Abs(h) };
        public static Solid Pill(Vector3 a, Vector3 b, float rad) => new Solid { A = a, B = b, Rad = Math.Abs(rad), R = Quaternion.identity };

        public static Solid Mesh(Tris m) => new Solid { M = m, R = Quaternion.identity };

        public static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        public Bounds Aabb()
        {
            if (M != null) return M.All;
            if (!Box) return Around(Vector3.Min(A, B) - Vector3.one * Rad, Vector3.Max(A, B) + Vector3.one * Rad);
            Vector3 x = Abs(R * new Vector3(H.x, 0, 0)), y = Abs(R * new Vector3(0, H.y, 0)), z = Abs(R * new Vector3(0, 0, H.z));
            return new Bounds(C, (x + y + z) * 2f);
        }

        private static Bounds Around(Vector3 lo, Vector3 hi) => new Bounds((lo + hi) * 0.5f, hi - lo);

        // The nearest point of the solid to p (p itself inside) and its distance.
        public Vector3 Closest(Vector3 p, out float d)
        {
            if (M != null) return M.Closest(p, out d, out _);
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
        public float SegmentDistance(Vector3 a, Vector3 b, out Vector3 at, float limit = float.PositiveInfinity)
        {
            if (M != null) return M.SegmentDistance(a, b, limit, out at);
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
        public bool Cast(Vector3 o, Vector3 dir, float r, float max, out float t, out Vector3 n)
        {
            t = 0f;
            float d0;
            Vector3 near = M != null ? M.Closest(o, out d0, out _, r) : Closest(o, out d0);
            n = d0 > 1e-6f && !float.IsInfinity(d0) ? (o - near) / (o - near).magnitude : -dir;
            // Touching at the start counts as a hit at t = 0 here, whereas Unity's Raycast and
            // SphereCast report nothing for a collider whose inside holds their starting point.
            if (d0 <= r) return true;
            if (M != null) return M.Cast(o, dir, r, max, out t, out n);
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
        internal static bool PillCast(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 n)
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
            float d = SegmentDistance(a, b, out Vector3 at, r);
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
            if (M != null)
            {
                // through a triangle: out on the side where the capsule's middle is
                Vector3 q = M.Closest(at, out _, out int tri);
                Vector3 fn = M.Normal(tri);
                dir = Vector3.Dot((a + b) * 0.5f - q, fn) >= 0f ? fn : -fn;
                depth = r;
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

    // A mesh collider's triangles in world space, in runs of 32 with the bounds of each run, so that a query looks only near itself.
    internal sealed class Tris
    {
        private const int Run = 32;
        private readonly Vector3[] ta, tb, tc, lo, hi, rlo, rhi;
        public readonly Bounds All;

        public Tris(Vector3[] verts, List<int[]> subs, Matrix4x4 m)
        {
            var w = new Vector3[verts.Length];
            for (int i = 0; i < w.Length; i++) w[i] = m.MultiplyPoint3x4(verts[i]);
            int n = 0;
            foreach (int[] s in subs) n += s.Length / 3;
            ta = new Vector3[n]; tb = new Vector3[n]; tc = new Vector3[n]; lo = new Vector3[n]; hi = new Vector3[n];
            int k = 0;
            foreach (int[] s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3, k++)
                {
                    ta[k] = w[s[i]]; tb[k] = w[s[i + 1]]; tc[k] = w[s[i + 2]];
                    lo[k] = Vector3.Min(ta[k], Vector3.Min(tb[k], tc[k]));
                    hi[k] = Vector3.Max(ta[k], Vector3.Max(tb[k], tc[k]));
                }
            int runs = (n + Run - 1) / Run;
            rlo = new Vector3[runs]; rhi = new Vector3[runs];
            Vector3 all0 = n > 0 ? lo[0] : Vector3.zero, all1 = n > 0 ? hi[0] : Vector3.zero;
            for (int r = 0; r < runs; r++)
            {
                rlo[r] = lo[r * Run]; rhi[r] = hi[r * Run];
                for (int i = r * Run; i < Math.Min(n, (r + 1) * Run); i++) { rlo[r] = Vector3.Min(rlo[r], lo[i]); rhi[r] = Vector3.Max(rhi[r], hi[i]); }
                all0 = Vector3.Min(all0, rlo[r]);
                all1 = Vector3.Max(all1, rhi[r]);
            }
            All = new Bounds((all0 + all1) * 0.5f, all1 - all0);
        }

        public Vector3 Normal(int i) => Vector3.Cross(tb[i] - ta[i], tc[i] - ta[i]).normalized;

        private static bool Meets(Vector3 alo, Vector3 ahi, Vector3 blo, Vector3 bhi, float g)
            => alo.x - g <= bhi.x && ahi.x + g >= blo.x && alo.y - g <= bhi.y && ahi.y + g >= blo.y && alo.z - g <= bhi.z && ahi.z + g >= blo.z;

        // the triangles whose bounds come within g of the box qlo..qhi
        private IEnumerable<int> Near(Vector3 qlo, Vector3 qhi, float g)
        {
            for (int r = 0; r < rlo.Length; r++)
            {
                if (!Meets(rlo[r], rhi[r], qlo, qhi, g)) continue;
                for (int i = r * Run; i < Math.Min(ta.Length, (r + 1) * Run); i++)
                    if (Meets(lo[i], hi[i], qlo, qhi, g)) yield return i;
            }
        }

        // the nearest point on the triangles, looked for in widening boxes, never further than limit (d infinite when none is that near)
        public Vector3 Closest(Vector3 p, out float d, out int tri, float limit = float.PositiveInfinity)
        {
            d = float.PositiveInfinity;
            tri = -1;
            Vector3 best = p;
            float g = Math.Min(0.5f, limit);
            while (ta.Length > 0)
            {
                foreach (int i in Near(p, p, g))
                {
                    Vector3 q = OnTriangle(p, ta[i], tb[i], tc[i]);
                    float e = (p - q).magnitude;
                    if (e < d) { d = e; best = q; tri = i; }
                }
                // what lies within g is all seen; a nearer one may still lie within d
                if ((tri >= 0 && d <= g) || g >= limit) break;
                g = Math.Min(limit, tri >= 0 ? d : g * 4f);
            }
            if (d > limit) { d = float.PositiveInfinity; tri = -1; best = p; }
            return best;
        }

        // the least distance from the segment to the triangles within limit of it (infinity when none is)
        public float SegmentDistance(Vector3 a, Vector3 b, float limit, out Vector3 at)
        {
            float d = float.PositiveInfinity;
            at = a;
            float g = float.IsInfinity(limit) ? 1e6f : limit;
            foreach (int i in Near(Vector3.Min(a, b), Vector3.Max(a, b), g))
            {
                float l = 0f, h = 1f;
                for (int k = 0; k < 30 && (b - a).sqrMagnitude > 1e-12f; k++)
                {
                    float m1 = l + (h - l) / 3f, m2 = h - (h - l) / 3f;
                    Vector3 p1 = a + (b - a) * m1, p2 = a + (b - a) * m2;
                    if ((p1 - OnTriangle(p1, ta[i], tb[i], tc[i])).sqrMagnitude <= (p2 - OnTriangle(p2, ta[i], tb[i], tc[i])).sqrMagnitude) h = m2;
                    else l = m1;
                }
                Vector3 p = a + (b - a) * ((l + h) * 0.5f);
                float e = (p - OnTriangle(p, ta[i], tb[i], tc[i])).magnitude;
                if (e < d) { d = e; at = p; }
            }
            return d;
        }

        // the first touch of a sphere of radius r (0: a ray) going along dir: a face's plane moved out by r, or an edge's capsule
        public bool Cast(Vector3 o, Vector3 dir, float r, float max, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity;
            n = -dir;
            Vector3 end = o + dir * Math.Min(max, 1e6f);
            foreach (int i in Near(Vector3.Min(o, end), Vector3.Max(o, end), r))
            {
                Vector3 fn = Normal(i);
                float facing = Vector3.Dot(dir, fn);
                // a ray meets a triangle from its front only, as Unity's queries do by default
                if (r <= 0f && facing >= 0f) continue;
                if (Math.Abs(facing) > 1e-9f)
                {
                    Vector3 side = facing < 0f ? fn : -fn;
                    float u = (r - Vector3.Dot(o - ta[i], side)) / -Math.Abs(facing);
                    Vector3 on = o + dir * u - side * r;
                    if (u >= 0f && u < t && (OnTriangle(on, ta[i], tb[i], tc[i]) - on).sqrMagnitude < 1e-8f) { t = u; n = side; }
                }
                if (r <= 0f) continue;
                if (Solid.PillCast(o, dir, ta[i], tb[i], r, out float v, out Vector3 vn) && v < t) { t = v; n = vn; }
                if (Solid.PillCast(o, dir, tb[i], tc[i], r, out v, out vn) && v < t) { t = v; n = vn; }
                if (Solid.PillCast(o, dir, tc[i], ta[i], r, out v, out vn) && v < t) { t = v; n = vn; }
            }
            return !float.IsInfinity(t);
        }

        // the nearest point of triangle abc to p (Ericson, Real-Time Collision Detection 5.1.5)
        private static Vector3 OnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }
    }
}
