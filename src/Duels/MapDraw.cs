using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cymerio.Duels
{
    // The drawing helpers the gun game maps share. A map sets S, draws one side in the map's own
    // coordinates, and k quarter turns about Y lay the same part out on the other sides.
    internal static class MapDraw
    {
        // Where the map being drawn goes.
        public static IMapSink S;

        // Two colours of one texture id.
        public static Color[] P(float r, float g, float b, float r2, float g2, float b2)
        {
            return new[] { new Color(r, g, b), new Color(r2, g2, b2) };
        }

        /// Rotates v by k quarter turns about Y.
        public static Vector3 Turn(Vector3 v, int k)
        {
            for (int i = 0; i < (k & 3); i++)
                v = new Vector3(v.z, v.y, -v.x);
            return v;
        }

        public static void B(int k, float x0, float y0, float z0, float x1, float y1, float z1, int m)
        {
            Vector3 a = Turn(new Vector3(x0, y0, z0), k);
            Vector3 b = Turn(new Vector3(x1, y1, z1), k);
            S.Box(Vector3.Min(a, b), Vector3.Max(a, b), m);
        }

        public static void Tn(int k, float cx, float cy, float cz, float yaw, float sx, float sy, float sz, int m)
        {
            S.Turned(Turn(new Vector3(cx, cy, cz), k), yaw + 90f * k, new Vector3(sx, sy, sz), m);
        }

        /// A wall running along x; holes are (x0, x1, y0, y1) quadruples.
        public static void WallX(int k, float x0, float x1, float z0, float z1, float y0, float y1, int m, params float[] holes)
        {
            Cut(x0, x1, y0, y1, holes, (a0, a1, b0, b1) => B(k, a0, b0, z0, a1, b1, z1, m));
        }

        /// A wall running along z; holes are (z0, z1, y0, y1) quadruples.
        public static void WallZ(int k, float z0, float z1, float x0, float x1, float y0, float y1, int m, params float[] holes)
        {
            Cut(z0, z1, y0, y1, holes, (a0, a1, b0, b1) => B(k, x0, b0, a0, x1, b1, a1, m));
        }

        /// Splits the span a0..a1 x y0..y1 around the holes and hands each solid piece to emit,
        /// merging neighbouring strips whose solid spans are the same.
        static void Cut(float a0, float a1, float y0, float y1, float[] holes, Action<float, float, float, float> emit)
        {
            var edges = new List<float> { a0, a1 };
            for (int i = 0; i + 3 < holes.Length; i += 4)
            {
                edges.Add(Mathf.Clamp(holes[i], a0, a1));
                edges.Add(Mathf.Clamp(holes[i + 1], a0, a1));
            }
            edges.Sort();

            List<float> run = null;
            float runStart = a0;
            for (int e = 0; e + 1 < edges.Count; e++)
            {
                float lo = edges[e], hi = edges[e + 1];
                if (hi - lo < 0.001f) continue;
                float mid = (lo + hi) * 0.5f;

                var solid = new List<float> { y0, y1 };
                for (int i = 0; i + 3 < holes.Length; i += 4)
                {
                    if (mid <= holes[i] || mid >= holes[i + 1]) continue;
                    var next = new List<float>();
                    for (int j = 0; j + 1 < solid.Count; j += 2)
                    {
                        float bottom = solid[j], top = solid[j + 1];
                        if (holes[i + 2] > bottom)
                        {
                            next.Add(bottom);
                            next.Add(Mathf.Min(top, holes[i + 2]));
                        }
                        if (holes[i + 3] < top)
                        {
                            next.Add(Mathf.Max(bottom, holes[i + 3]));
                            next.Add(top);
                        }
                    }
                    solid = next;
                }
                for (int j = solid.Count - 2; j >= 0; j -= 2)
                    if (solid[j + 1] - solid[j] < 0.001f)
                        solid.RemoveRange(j, 2);

                if (run == null || !Same(run, solid))
                {
                    if (run != null) Emit(run, runStart, lo, emit);
                    run = solid;
                    runStart = lo;
                }
            }
            if (run != null) Emit(run, runStart, a1, emit);
        }

        static bool Same(List<float> a, List<float> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (Mathf.Abs(a[i] - b[i]) > 0.001f) return false;
            return true;
        }

        static void Emit(List<float> solid, float from, float to, Action<float, float, float, float> emit)
        {
            for (int i = 0; i + 1 < solid.Count; i += 2)
                emit(from, to, solid[i], solid[i + 1]);
        }

        /// A slab laid from one point to the other, an awning or a roof.
        public static void Ramp(int k, Vector3 from, Vector3 to, float width, float thick, int m)
        {
            S.Tilt(Turn(from, k), Turn(to, k), width, thick, m);
        }

        /// A flight of steps from one level to the other, with a walkable slope laid over it.
        public static void Stairs(int k, Vector3 from, Vector3 to, float width, int m)
        {
            float rise = to.y - from.y;
            int steps = Mathf.Max(2, Mathf.CeilToInt(rise / 0.3f));
            Vector3 flat = new Vector3(to.x - from.x, 0f, to.z - from.z);
            float length = flat.magnitude;
            Vector3 dir = flat / length;
            Vector3 side = new Vector3(dir.z, 0f, -dir.x) * (width * 0.5f);
            float tread = length / steps;
            for (int i = 0; i < steps; i++)
            {
                Vector3 p0 = from + dir * (tread * i);
                Vector3 p1 = from + dir * (tread * (i + 1));
                Vector3 lo = Vector3.Min(Vector3.Min(p0 - side, p0 + side), Vector3.Min(p1 - side, p1 + side));
                Vector3 hi = Vector3.Max(Vector3.Max(p0 - side, p0 + side), Vector3.Max(p1 - side, p1 + side));
                B(k, lo.x, from.y, lo.z, hi.x, from.y + rise * (i + 1) / steps, hi.z, m);
            }
            S.Slope(Turn(from - dir * tread, k), Turn(to - dir * tread, k), width);
        }

        /// A railing along x at z, standing on y: posts, a top rail and a middle one.
        public static void RailX(int k, float x0, float x1, float z, float y, int m)
        {
            int posts = Mathf.Max(1, Mathf.CeilToInt((x1 - x0) / 1.5f));
            for (int i = 0; i <= posts; i++)
            {
                float x = Mathf.Lerp(x0, x1, i / (float)posts);
                B(k, x - 0.04f, y, z - 0.04f, x + 0.04f, y + 1f, z + 0.04f, m);
            }
            B(k, x0, y + 1f, z - 0.05f, x1, y + 1.08f, z + 0.05f, m);
            B(k, x0, y + 0.5f, z - 0.03f, x1, y + 0.56f, z + 0.03f, m);
        }

        /// A railing along z at x, standing on y.
        public static void RailZ(int k, float z0, float z1, float x, float y, int m)
        {
            RailX(k + 1, -z1, -z0, x, y, m);
        }

        public static void Tree(int k, float x, float z, float y0, float h, float crown, int bark, int leaves)
        {
            B(k, x - 0.25f, y0, z - 0.25f, x + 0.25f, y0 + h, z + 0.25f, bark);
            B(k, x - crown, y0 + h - 0.6f, z - crown, x + crown, y0 + h + crown * 1.1f, z + crown, leaves);
        }

        /// The ring of walls round the map, wallH high, with invisible walls above them up to the ceiling.
        public static void Boundary(float halfX, float halfZ, float wallH, float ceiling, int m)
        {
            S.Invisible(new Vector3(-halfX - 1, wallH, -halfZ - 1), new Vector3(halfX + 1, ceiling, -halfZ));
            S.Invisible(new Vector3(-halfX - 1, wallH, halfZ), new Vector3(halfX + 1, ceiling, halfZ + 1));
            S.Invisible(new Vector3(-halfX - 1, wallH, -halfZ), new Vector3(-halfX, ceiling, halfZ));
            S.Invisible(new Vector3(halfX, wallH, -halfZ), new Vector3(halfX + 1, ceiling, halfZ));
            B(0, -halfX - 1, -1, -halfZ - 1, halfX + 1, wallH, -halfZ, m);
            B(0, -halfX - 1, -1, halfZ, halfX + 1, wallH, halfZ + 1, m);
            B(0, -halfX - 1, -1, -halfZ, -halfX, wallH, halfZ, m);
            B(0, halfX, -1, -halfZ, halfX + 1, wallH, halfZ, m);
        }
    }
}
