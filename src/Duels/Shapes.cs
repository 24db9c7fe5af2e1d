/*
 * Builds duel arena geometry by sending Box, Ramp and HiddenRamp calls to an Arena, and defines
 * the stages of the vamp 1v1 mode. Shapes holds reusable pieces. Most of them copy a piece by
 * negating x and z, so the copy is the original turned 180 degrees about the vertical axis through
 * the origin. Vamp1v1Maps fills Def once, in its static constructor. Each stage's Build delegate
 * points at a private method that calls Begin, adds pieces through Shapes or Arena, then calls
 * End(outerSides: true). Spawns come in matching ±z pairs.
 */
using System;
using UnityEngine;
using Cymerio.AimTrainer;

namespace Cymerio.Duels
{
    internal static class Shapes
    {
        /// <summary>
        /// Adds the box and its point-mirrored copy. Negating x and z swaps which corner is
        /// smaller, so min and max trade places. For example, min (1.5,0,5.5) and max (4.5,0.4,7.5)
        /// give a copy from (-4.5,0,-7.5) to (-1.5,0.4,-5.5).
        /// </summary>
        public static void Pair(Arena a, Vector3 min, Vector3 max)
        {
            a.Box(min, max);
            a.Box(new Vector3(-max.x, min.y, -max.z), new Vector3(-min.x, max.y, -min.z));
        }

        /// <summary>
        /// Mirrors a ramp the same way as Pair by negating x and z of both ends and keeping the
        /// heights. The last Ramp argument is fixed at 0.6, the same value the other Ramp calls in
        /// these maps pass.
        /// </summary>
        public static void RampPair(Arena a, Vector3 from, Vector3 to, float width)
        {
            a.Ramp(from, to, width, 0.6f);
            a.Ramp(new Vector3(-from.x, from.y, -from.z), new Vector3(-to.x, to.y, -to.z), width, 0.6f);
        }

        /// <summary>
        /// Adds four boxes, one for each sign combination. The (1,1) pass is the box as given. A -1
        /// sign reflects only that axis, using -max as the new min and -min as the new max, so each
        /// copy stays well-formed.
        /// </summary>
        public static void Quad(Arena a, Vector3 min, Vector3 max)
        {
            foreach (float sx in new[] { 1f, -1f })
            {
                foreach (float sz in new[] { 1f, -1f })
                {
                    a.Box(
                        new Vector3(sx > 0f ? min.x : -max.x, min.y, sz > 0f ? min.z : -max.z),
                        new Vector3(sx > 0f ? max.x : -min.x, max.y, sz > 0f ? max.z : -min.z));
                }
            }
        }

        /// <summary>
        /// Adds a slab whose top face sits at y and which extends thick units downward. The corners
        /// may be passed in any order because Min and Max sort them. For example,
        /// Slab(-8,14,8,22,0) adds a box from (-8,-2,14) to (8,0,22).
        /// </summary>
        public static void Slab(Arena a, float x0, float z0, float x1, float z1, float y, float thick = 2f)
        {
            a.Box(new Vector3(Mathf.Min(x0, x1), y - thick, Mathf.Min(z0, z1)),
                new Vector3(Mathf.Max(x0, x1), y, Mathf.Max(z0, z1)));
        }

        // open staircase, tread tops on the from-to line, with a hidden ramp along it
        public static void Stairs(Arena a, Vector3 from, Vector3 to, float width)
        {
            Vector3 horiz = new Vector3(to.x - from.x, 0f, to.z - from.z);
            float rise = to.y - from.y;
            float length = horiz.magnitude;
            // A horizontal run under 0.5 adds nothing, not even the hidden ramp. This also guards
            // the division by length on the next lines.
            if (length < 0.5f)
            {
                return;
            }
            Vector3 outward = horiz / length;
            // A horizontal unit vector perpendicular to outward, used to spread each tread across
            // its width.
            Vector3 across = new Vector3(outward.z, 0f, -outward.x);
            // Uses one step per 0.3 of height, with at least two. A rise of 1.5 gives 5 steps, and
            // a rise of 0 still gives 2 flat treads.
            int steps = Mathf.Max(2, Mathf.CeilToInt(Mathf.Abs(rise) / 0.3f));
            float run = length / steps;
            float stepRise = rise / steps;
            for (int s = 0; s < steps; s++)
            {
                // The first tread's top is already one stepRise above from.y, and the last one
                // lands exactly on to.y.
                float top = from.y + stepRise * (s + 1);
                Vector3 start = from + outward * (run * s);
                Vector3 end = from + outward * (run * (s + 1));
                // Min and Max of two opposite corners give the exact tread only when the from-to
                // line runs along x or z. Along a diagonal, the box is the axis-aligned bound of
                // those two corners.
                Vector3 min = Vector3.Min(start - across * (width * 0.5f), end + across * (width * 0.5f));
                Vector3 max = Vector3.Max(start - across * (width * 0.5f), end + across * (width * 0.5f));
                // Each tread is a 0.35-thick plate, so the steps stay open underneath.
                a.Box(new Vector3(min.x, top - 0.35f, min.z), new Vector3(max.x, top, max.z));
            }
            // Both ramp ends are shifted back by one run. At distance run*s along the line, the
            // ramp's height is from.y + stepRise*(s+1), so it passes through the near edge of
            // every tread top.
            a.HiddenRamp(from - outward * run, new Vector3(to.x, to.y, to.z) - outward * run, width, 0.3f);
        }

        // same treads, but each one is filled down to the starting height
        public static void SolidStairs(Arena a, Vector3 from, Vector3 to, float width)
        {
            Vector3 horiz = new Vector3(to.x - from.x, 0f, to.z - from.z);
            float rise = to.y - from.y;
            float length = horiz.magnitude;
            if (length < 0.5f)
            {
                return;
            }
            Vector3 outward = horiz / length;
            Vector3 across = new Vector3(outward.z, 0f, -outward.x);
            // The step count, run and rise follow the same rules as Stairs, so the treads line up
            // with that method.
            int steps = Mathf.Max(2, Mathf.CeilToInt(Mathf.Abs(rise) / 0.3f));
            float run = length / steps;
            float stepRise = rise / steps;
            for (int s = 0; s < steps; s++)
            {
                float top = from.y + stepRise * (s + 1);
                Vector3 start = from + outward * (run * s);
                Vector3 end = from + outward * (run * (s + 1));
                Vector3 min = Vector3.Min(start - across * (width * 0.5f), end + across * (width * 0.5f));
                Vector3 max = Vector3.Max(start - across * (width * 0.5f), end + across * (width * 0.5f));
                // Unlike Stairs, each box reaches down to from.y, which fills the space under the
                // flight.
                a.Box(new Vector3(min.x, from.y, min.z), new Vector3(max.x, top, max.z));
            }
            // This is the same offset hidden ramp as in Stairs.
            a.HiddenRamp(from - outward * run, new Vector3(to.x, to.y, to.z) - outward * run, width, 0.3f);
        }
    }

    /// <summary>
    /// Holds the vamp 1v1 mode. Def lists nine stages, matching the "9 events" tag, so that text
    /// must change if the stage count does.
    /// </summary>
    internal static class Vamp1v1Maps
    {
        /// <summary>
        /// One offset array is shared by the three island stages; they are the only stages here
        /// that set SpawnOffsets, and they also set Open.
        /// </summary>
        private static readonly Vector3[] IslandOffsets = { new Vector3(-3f, 0f, 1f), new Vector3(0f, 0f, -0.8f), new Vector3(3f, 0f, 0.4f) };

        public static readonly ModeDef Def;

        static Vamp1v1Maps()
        {
            // Every stage keeps its two spawns on the z axis at ±z, matching the point mirroring
            // of the geometry.
            Def = new ModeDef
            {
                Id = DuelMode.Vamp1v1,
                Name = "vamp 1v1",
                Vamp = 1f,
                MaxPlayers = 2,
                KillLimit = 10,
                Rounds = true,
                Desc = "first to the round limit. each kill ends the round, the next one starts on a new event. the host picks who plays.",
                Tags = new[] { "2 players", "spectators", "first to 10-30", "9 events" },
                Stages = new[]
                {
                    new Stage
                    {
                        // The island spawns sit at the centre of each slab. Here z=18 is the
                        // middle of the 14 to 22 slab. The silenzzio (14.5 in 11 to 18) and webley
                        // (13.5 in 10 to 17) stages follow the same rule.
                        Name = "kusma islands",
                        Rec = "large",
                        Gun = GunKind.Kusma,
                        Half = new Vector3(12f, 10f, 26f),
                        Open = true,
                        SpawnOffsets = IslandOffsets,
                        Spawns = new[] { new Vector3(0f, 0f, 18f), new Vector3(0f, 0f, -18f) },
                        Build = KusmaIslands,
                    },
                    new Stage
                    {
                        Name = "silenzzio islands",
                        Rec = "large",
                        Gun = GunKind.Click,
                        Half = new Vector3(11f, 10f, 22f),
                        Open = true,
                        SpawnOffsets = IslandOffsets,
                        Spawns = new[] { new Vector3(0f, 0f, 14.5f), new Vector3(0f, 0f, -14.5f) },
                        Build = SilenzzioIslands,
                    },
                    new Stage
                    {
                        Name = "yangtse pit",
                        Rec = "small",
                        Gun = GunKind.Yangtse,
                        Half = new Vector3(9.5f, 6f, 9.5f),
                        Spawns = new[] { new Vector3(0f, 0f, 5.5f), new Vector3(0f, 0f, -5.5f) },
                        Build = YangtseBox,
                    },
                    new Stage
                    {
                        Name = "yangtse rubble",
                        Rec = "medium",
                        Gun = GunKind.Yangtse,
                        Half = new Vector3(13f, 7f, 13f),
                        Spawns = new[] { new Vector3(0f, 0f, 9.5f), new Vector3(0f, 0f, -9.5f) },
                        Build = SmgRubble,
                    },
                    new Stage
                    {
                        Name = "silenzzio pillars",
                        Rec = "medium",
                        Gun = GunKind.Click,
                        Half = new Vector3(12f, 7f, 14f),
                        Spawns = new[] { new Vector3(0f, 0f, 10f), new Vector3(0f, 0f, -10f) },
                        Build = SilenzzioPillars,
                    },
                    new Stage
                    {
                        Name = "havoc courtyard",
                        Rec = "small",
                        Gun = GunKind.Havoc,
                        Half = new Vector3(12f, 6f, 14f),
                        Spawns = new[] { new Vector3(0f, 0f, 10f), new Vector3(0f, 0f, -10f) },
                        Build = HavocCourtyard,
                    },
                    new Stage
                    {
                        Name = "havoc bunker",
                        Rec = "medium",
                        Gun = GunKind.Havoc,
                        Half = new Vector3(12.5f, 6f, 14.5f),
                        Spawns = new[] { new Vector3(0f, 0f, 10.5f), new Vector3(0f, 0f, -10.5f) },
                        Build = HavocBunker,
                    },
                    new Stage
                    {
                        Name = "webley islands",
                        Rec = "large",
                        Gun = GunKind.Webley,
                        Half = new Vector3(11f, 10f, 21f),
                        Open = true,
                        SpawnOffsets = IslandOffsets,
                        Spawns = new[] { new Vector3(0f, 0f, 13.5f), new Vector3(0f, 0f, -13.5f) },
                        Build = WebleyIslands,
                    },
                    new Stage
                    {
                        Name = "webley pillars",
                        Rec = "medium",
                        Gun = GunKind.Webley,
                        Half = new Vector3(12f, 7f, 14f),
                        Spawns = new[] { new Vector3(0f, 0f, 10.5f), new Vector3(0f, 0f, -10.5f) },
                        Build = WebleyPillars,
                    },
                },
            };
        }

        /// <summary>
        /// Maps two stage names to names that appear in Def. Any other name, including null, comes
        /// back unchanged through the default case.
        /// </summary>
        public static string Renamed(string name)
        {
            switch (name)
            {
                case "kusma towers": return "kusma islands";
                case "silenzzio ledges": return "silenzzio islands";
                default: return name;
            }
        }

        /// <summary>
        /// Two floating slabs with their tops at y=0, facing each other across the z gap. There is
        /// no Room, so nothing else encloses the stage.
        /// </summary>
        private static void KusmaIslands(Arena a)
        {
            a.Begin();
            Shapes.Slab(a, -8f, 14f, 8f, 22f, 0f);
            Shapes.Slab(a, -8f, -22f, 8f, -14f, 0f);
            a.End(outerSides: true);
        }

        private static void SilenzzioIslands(Arena a)
        {
            a.Begin();
            Shapes.Slab(a, -7f, 11f, 7f, 18f, 0f);
            Shapes.Slab(a, -7f, -18f, 7f, -11f, 0f);
            a.End(outerSides: true);
        }

        private static void WebleyIslands(Arena a)
        {
            a.Begin();
            Shapes.Slab(a, -7f, 10f, 7f, 17f, 0f);
            Shapes.Slab(a, -7f, -17f, 7f, -10f, 0f);
            a.End(outerSides: true);
        }

        /// <summary>
        /// The 1-thick lid is placed at y 7, the same value given as Room's last argument, and it
        /// is wider (±8.5) than Room's 7.5 arguments. Roofed is set before End.
        /// </summary>
        private static void YangtseBox(Arena a)
        {
            a.Begin();
            a.Room(7.5f, 7.5f, 7.5f, 7f);
            a.Box(new Vector3(-8.5f, 7f, -8.5f), new Vector3(8.5f, 8f, 8.5f));
            a.Roofed = true;
            a.End(outerSides: true);
        }

        private static void SmgRubble(Arena a)
        {
            a.Begin();
            a.Room(11f, 11f, 11f, 10f);
            // Adds a centre hump 3 wide and 1 high, with ramps out along x.
            Mound(a, 0f, 0f, 3f, 1f, true);
            // four cover humps
            foreach (float sign in new[] { 1f, -1f })
            {
                // Sign ±1 places each hump and its point-mirrored twin, for example (-6,4.5) and
                // (6,-4.5).
                Mound(a, -6f * sign, 4.5f * sign, 2.5f, 0.8f, false);
                Mound(a, 6f * sign, 4f * sign, 2f, 1.2f, true);
            }
            // small mirrored crates
            Shapes.Pair(a, new Vector3(1.5f, 0f, 5.5f), new Vector3(4.5f, 0.4f, 7.5f));
            // These are low crates near the ±x walls, about 2 units square.
            Shapes.Pair(a, new Vector3(-9.5f, 0f, -1f), new Vector3(-7.5f, 0.6f, 1f));
            a.End(outerSides: true);
        }

        /// <summary>
        /// Adds a w-by-w block of height h centred at (cx, cz), plus two ramps that fall from its
        /// top edges to the floor over 2.5*h. For example, with cx=0, w=3, h=1 and alongX set, the
        /// block spans -1.5..1.5 and the ramps run from x=1.5 out to 4, and from x=-1.5 out to -4.
        /// </summary>
        private static void Mound(Arena a, float cx, float cz, float w, float h, bool alongX)
        {
            float half = w * 0.5f;
            float run = h * 2.5f;
            // The block's floor is fixed at y=0, and cz is used as a half-depth the same as cx.
            a.Box(new Vector3(cx - half, 0f, cz - half), new Vector3(cx + half, h, cz + half));
            if (alongX)
            {
                a.Ramp(new Vector3(cx + half, h, cz), new Vector3(cx + half + run, 0f, cz), w, 0.6f);
                a.Ramp(new Vector3(cx - half, h, cz), new Vector3(cx - half - run, 0f, cz), w, 0.6f);
            }
            else
            {
                a.Ramp(new Vector3(cx, h, cz + half), new Vector3(cx, 0f, cz + half + run), w, 0.6f);
                a.Ramp(new Vector3(cx, h, cz - half), new Vector3(cx, 0f, cz - half - run), w, 0.6f);
            }
        }

        private static void SilenzzioPillars(Arena a)
        {
            a.Begin();
            a.Room(10f, 12f, 12f, 10f);
            // Places three pillars 1.2 wide and 5 tall at z 3.4 to 4.6; Pair adds their copies
            // near z -4.
            foreach (float cx in new[] { -5f, 0f, 5f })
            {
                Shapes.Pair(a, new Vector3(cx - 0.6f, 0f, 3.4f), new Vector3(cx + 0.6f, 5f, 4.6f));
            }
            a.Box(new Vector3(-2f, 0f, -0.4f), new Vector3(2f, 1f, 0.4f));
            a.End(outerSides: true);
        }

        private static void WebleyPillars(Arena a)
        {
            a.Begin();
            a.Room(10f, 12f, 12f, 6f);
            // a row of three and a row of two, mirrored to the other half
            foreach (float cx in new[] { -6f, 0f, 6f })
            {
                // The row of three stands at z 6 to 7.4, and the row of two at z 2.3 to 3.7. Every
                // pillar is 6 tall, which matches Room's height argument.
                Shapes.Pair(a, new Vector3(cx - 0.7f, 0f, 6f), new Vector3(cx + 0.7f, 6f, 7.4f));
            }
            foreach (float cx in new[] { -3f, 3f })
            {
                Shapes.Pair(a, new Vector3(cx - 0.7f, 0f, 2.3f), new Vector3(cx + 0.7f, 6f, 3.7f));
            }
            // A single pillar pair sits on the x axis, at x 7.3 to 8.7 and its mirror.
            Shapes.Pair(a, new Vector3(7.3f, 0f, -0.7f), new Vector3(8.7f, 6f, 0.7f));
            a.Box(new Vector3(-1.5f, 0f, -0.5f), new Vector3(1.5f, 1.1f, 0.5f));
            a.End(outerSides: true);
        }

        private static void HavocCourtyard(Arena a)
        {
            a.Begin();
            a.Room(10f, 12f, 12f, 8f);
            // low crate pair
            Shapes.Pair(a, new Vector3(2.5f, 0f, 4f), new Vector3(6.5f, 1.2f, 4.8f));
            // tall wall pair, good for peeking with havoc
            Shapes.Pair(a, new Vector3(-7.5f, 0f, 6.5f), new Vector3(-6f, 3.2f, 8f));
            // These two pairs, together with the one above, are 3.2 tall. The boxes at y 1.1 to
            // 1.2 elsewhere are the low cover.
            Shapes.Pair(a, new Vector3(6.5f, 0f, -1.2f), new Vector3(8f, 3.2f, 1.2f));
            Shapes.Pair(a, new Vector3(-4f, 0f, 1f), new Vector3(-2.6f, 3.2f, 2.4f));
            a.Box(new Vector3(-1f, 0f, -1f), new Vector3(1f, 1.1f, 1f));
            a.End(outerSides: true);
        }

        private static void HavocBunker(Arena a)
        {
            a.Begin();
            a.Room(11f, 13f, 13f, 6f);
            // two long walls, mirrored, and a pillar in the middle
            Shapes.Pair(a, new Vector3(-11f, 0f, -0.4f), new Vector3(-5.5f, 6f, 0.4f));
            a.Box(new Vector3(-0.8f, 0f, -0.8f), new Vector3(0.8f, 6f, 0.8f));
            // low platform in two corners, with a ramp up to each
            Shapes.Pair(a, new Vector3(6f, 0f, 8f), new Vector3(11f, 1.5f, 13f));
            // The ramp starts at the platform edge, x=6, at the platform height of 1.5, and falls
            // to the floor at x=2.5. RampPair gives the mirrored platform the same ramp.
            Shapes.RampPair(a, new Vector3(6f, 1.5f, 10.5f), new Vector3(2.5f, 0f, 10.5f), 2.5f);
            // crates and pillars
            Shapes.Pair(a, new Vector3(-8f, 0f, 4.5f), new Vector3(-4f, 1.2f, 5.3f));
            Shapes.Pair(a, new Vector3(2f, 0f, -6f), new Vector3(2.8f, 1.2f, -2.5f));
            Shapes.Pair(a, new Vector3(7.5f, 0f, 3f), new Vector3(8.7f, 6f, 4.2f));
            Shapes.Pair(a, new Vector3(-3.5f, 0f, 7.5f), new Vector3(-2.3f, 6f, 8.7f));
            a.End(outerSides: true);
        }
    }
}
