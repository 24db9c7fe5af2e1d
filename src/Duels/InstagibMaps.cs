using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Cymerio.AimTrainer;

namespace Cymerio.Duels
{
    // Hand-built instagib arenas, shared by the instagib and instagib bounce modes.
    internal static class InstagibMaps
    {
        // mirrored spawn pairs along the walls
        private static readonly Vector3[] CitadelSpawns = AlongWalls(31f, 31f,
            new[] { 20f, -8f, 4f, -24f, 26f }, new[] { -20f, 8f, -4f, 24f, -26f });

        /// <summary>
        /// With alongX empty, only the 8 x-wall spawns at x = ±33 are made. The 8 inner spawns
        /// stand 3.5 units in front of the mezzanine edges at z = ±20, for 16 in all.
        /// </summary>
        private static readonly Vector3[] QuarrySpawns = Join(AlongWalls(33f, 99f,
            new float[0], new[] { -12f, 4f, 12f, -4f }), new[]
        {
            // inner spawns in front of the two mezzanines
            new Vector3(-22f, 0f, 16.5f), new Vector3(22f, 0f, -16.5f),
            new Vector3(8f, 0f, 16.5f), new Vector3(-8f, 0f, -16.5f),
            new Vector3(22f, 0f, 16.5f), new Vector3(-22f, 0f, -16.5f),
            new Vector3(-8f, 0f, 16.5f), new Vector3(8f, 0f, -16.5f),
        });

        private static readonly Vector3[] BastionSpawns = AlongWalls(33f, 33f,
            new[] { 27f, -5f, 16f, -27f, 5f, -16f }, new[] { -27f, 5f, -16f, 27f, -5f, 16f });

        /// <summary>
        /// Def and BounceDef are filled in the static constructor, which runs after every field
        /// initializer above. The spawn arrays it reads are therefore already built. Moving this
        /// setup into a field initializer placed above those arrays would read nulls.
        /// </summary>
        public static readonly ModeDef Def;
        public static readonly ModeDef BounceDef;

        // ---- 1. crossfire (small): four raised corner nooks with ramps, low pillars, side
        //      perches and connectors, a central hub block with two ramps.
        private static void Crossfire(Arena a)
        {
            a.Begin();
            a.Room(26f, 26f, 26f, 16f);
            foreach (float sx in new[] { -1f, 1f })
            {
                foreach (float sz in new[] { -1f, 1f })
                {
                    // raised corner nook (floor y=3) + a short ramp to it
                    a.Box(new Vector3(sx > 0f ? 14f : -26f, 0f, sz > 0f ? 14f : -26f),
                          new Vector3(sx > 0f ? 26f : -14f, 3f, sz > 0f ? 26f : -14f));
                    // This ramp leaves the nook's inner edge at x = ±14, height 3, and lands at x
                    // = ±8. The corner spawns at (±20, 3, ±20) stand on these nook tops.
                    a.Ramp(new Vector3(14f * sx, 3f, 18f * sz), new Vector3(8f * sx, 0f, 18f * sz),
                        4f, 0.6f);
                    // low cover pillar
                    a.Box(new Vector3(8f * sx - 1f, 0f, 8f * sz - 1f), new Vector3(8f * sx + 1f, 6f, 8f * sz + 1f));
                }
                // side perch + north/south connector
                a.Box(new Vector3(sx > 0f ? 12f : -13f, 0f, -4f), new Vector3(sx > 0f ? 13f : -12f, 2.5f, 4f));
                // Here the outer sx picks the z side: +1 gives the connector at z 17..18, -1 gives
                // z -18..-17, with the lower value first.
                a.Box(new Vector3(-4f, 0f, sx > 0f ? 17f : -18f), new Vector3(4f, 2.5f, sx > 0f ? 18f : -17f));
            }
            // central hub block (top y=4) + two ramps
            a.Box(new Vector3(-4f, 0f, -4f), new Vector3(4f, 4f, 4f));
            a.Ramp(new Vector3(0f, 4f, 4f), new Vector3(0f, 0f, 12f), 4f, 0.6f);
            a.Ramp(new Vector3(0f, 4f, -4f), new Vector3(0f, 0f, -12f), 4f, 0.6f);
            a.End(true);
        }

        // mirrored spawn pairs along the x walls (alongZ) and the z walls (alongX)
        private static Vector3[] AlongWalls(float halfX, float halfZ, float[] alongX, float[] alongZ)
        {
            var list = new List<Vector3>();
            int n = Mathf.Max(alongX.Length, alongZ.Length);
            // Each round adds the alongZ pair first and then the alongX pair, each reflected
            // through the center as (x, z) and (-x, -z). The result holds 2 * (alongX.Length +
            // alongZ.Length) points: Citadel's 5 + 5 values give 20 spawns, Bastion's 6 + 6 give
            // 24. A shorter array stops contributing once i passes its length.
            for (int i = 0; i < n; i++)
            {
                if (i < alongZ.Length) { list.Add(new Vector3(halfX, 0f, alongZ[i])); list.Add(new Vector3(-halfX, 0f, -alongZ[i])); }
                if (i < alongX.Length) { list.Add(new Vector3(-alongX[i], 0f, halfZ)); list.Add(new Vector3(alongX[i], 0f, -halfZ)); }
            }
            return list.ToArray();
        }

        // a low 0.8u-thick cover wall between each spawn and the center
        private static void Nooks(Arena a, Vector3[] spawns)
        {
            foreach (Vector3 sp in spawns)
            {
                // The wall goes on whichever axis the spawn lies farther out on, and ties take the
                // x branch. For spawn (31, 0, 20), bx = 28.8, so the wall spans x 28.4..29.2, z
                // 17.8..22.2, y 0..2.4. Quarry's inner spawn (-8, 0, 16.5) takes the z branch,
                // giving a wall at z 13.9..14.7.
                if (Mathf.Abs(sp.x) >= Mathf.Abs(sp.z))
                {
                    float bx = sp.x - Mathf.Sign(sp.x) * 2.2f;
                    a.Box(new Vector3(bx - 0.4f, 0f, sp.z - 2.2f), new Vector3(bx + 0.4f, 2.4f, sp.z + 2.2f));
                }
                else
                {
                    float bz = sp.z - Mathf.Sign(sp.z) * 2.2f;
                    a.Box(new Vector3(sp.x - 2.2f, 0f, bz - 0.4f), new Vector3(sp.x + 2.2f, 2.4f, bz + 0.4f));
                }
            }
        }

        // ---- 2. citadel (medium): 12x12 keep 4.5u high + 4 approach ramps, corner perches
        //      and steps, cover walls at the spawns.
        private static void Citadel(Arena a)
        {
            a.Begin();
            a.Room(34f, 34f, 34f, 16f);
            a.Box(new Vector3(-6f, 0f, -6f), new Vector3(6f, 4.5f, 6f));
            // The keep's faces are at ±6 with a top of 4.5, and each ramp lands 8 units out at
            // ±14.
            a.Ramp(new Vector3(0f, 4.5f, 6f), new Vector3(0f, 0f, 14f), 4f, 0.6f);
            a.Ramp(new Vector3(0f, 4.5f, -6f), new Vector3(0f, 0f, -14f), 4f, 0.6f);
            a.Ramp(new Vector3(6f, 4.5f, 0f), new Vector3(14f, 0f, 0f), 4f, 0.6f);
            a.Ramp(new Vector3(-6f, 4.5f, 0f), new Vector3(-14f, 0f, 0f), 4f, 0.6f);
            // lip on the keep + corner pillar
            Shapes.Quad(a, new Vector3(3.5f, 4.5f, 3.5f), new Vector3(6f, 5.7f, 4.3f));
            Shapes.Quad(a, new Vector3(13f, 0f, 13f), new Vector3(15f, 6f, 15f));
            // L-shaped perch + corner step
            Shapes.Quad(a, new Vector3(9f, 0f, 20f), new Vector3(16f, 2.5f, 21f));
            Shapes.Quad(a, new Vector3(20f, 0f, 9f), new Vector3(21f, 2.5f, 16f));
            Shapes.Quad(a, new Vector3(23f, 0f, 23f), new Vector3(26f, 1.5f, 26f));
            // two extra steps near the walls
            Shapes.Quad(a, new Vector3(3f, 0f, 22f), new Vector3(5f, 3.5f, 24f));
            Shapes.Quad(a, new Vector3(22f, 0f, 3f), new Vector3(24f, 3.5f, 5f));
            Nooks(a, CitadelSpawns);
            a.End(true);
        }

        private static Vector3[] Join(Vector3[] a, Vector3[] b)
        {
            var list = new List<Vector3>(a); list.AddRange(b); return list.ToArray();
        }

        // ---- 3. quarry (medium, 72x60): two 3u mezzanines running the whole long axis, ramp
        //      pairs up to them, a center bridge, cover in the middle, perches on the mezzanine.
        private static void Quarry(Arena a)
        {
            a.Begin();
            a.Room(36f, 30f, 30f, 16f);
            // mezzanines with the inner edge at z=+/-20
            a.Box(new Vector3(-36f, 0f, 20f), new Vector3(36f, 3f, 30f));
            a.Box(new Vector3(-36f, 0f, -30f), new Vector3(36f, 3f, -20f));
            // Each ramp runs from the mezzanine edge at z = 20, height 3, down to the floor at z =
            // 12.
            Shapes.RampPair(a, new Vector3(28f, 3f, 20f), new Vector3(28f, 0f, 12f), 4f);
            Shapes.RampPair(a, new Vector3(-28f, 3f, 20f), new Vector3(-28f, 0f, 12f), 4f);
            Shapes.RampPair(a, new Vector3(15f, 3f, 20f), new Vector3(15f, 0f, 13f), 3f);
            // This bridge spans z -20..20 at y 2.5..3, so its top is flush with both mezzanine
            // tops at 3.
            a.Box(new Vector3(-2f, 2.5f, -20f), new Vector3(2f, 3f, 20f));
            // center cover
            a.Box(new Vector3(-1f, 0f, -1f), new Vector3(1f, 2.5f, 1f));
            Shapes.Pair(a, new Vector3(-1f, 0f, 9f), new Vector3(1f, 2.5f, 11f));
            // cover blocks and ledges
            Shapes.Pair(a, new Vector3(-17f, 0f, -6f), new Vector3(-11f, 2f, 0f));
            Shapes.Pair(a, new Vector3(-24f, 0f, 3f), new Vector3(-21f, 3.5f, 7f));
            Shapes.Pair(a, new Vector3(-8f, 0f, 6f), new Vector3(-4f, 1.2f, 7f));
            Shapes.Pair(a, new Vector3(5f, 0f, 2f), new Vector3(7f, 3.5f, 4f));
            // perches on the mezzanines
            Shapes.Pair(a, new Vector3(-14f, 3f, 21f), new Vector3(-12f, 5f, 23f));
            Shapes.Pair(a, new Vector3(4f, 3f, 25f), new Vector3(6f, 5f, 27f));
            Nooks(a, QuarrySpawns);
            a.End(true);
        }

        // ---- 4. bastion (large): 14x14 keep 3.5u high, 4 cardinal ramps, low walls on the
        //      four axes, corner steps and towers, cover walls at the spawns.
        private static void Bastion(Arena a)
        {
            a.Begin();
            a.Room(36f, 36f, 36f, 16f);
            a.Box(new Vector3(-7f, 0f, -7f), new Vector3(7f, 3.5f, 7f));
            // The keep's faces are at ±7 with a top of 3.5, so these ramps are 7 long, landing at
            // ±14.
            a.Ramp(new Vector3(0f, 3.5f, 7f), new Vector3(0f, 0f, 14f), 4f, 0.6f);
            a.Ramp(new Vector3(0f, 3.5f, -7f), new Vector3(0f, 0f, -14f), 4f, 0.6f);
            a.Ramp(new Vector3(7f, 3.5f, 0f), new Vector3(14f, 0f, 0f), 4f, 0.6f);
            a.Ramp(new Vector3(-7f, 3.5f, 0f), new Vector3(-14f, 0f, 0f), 4f, 0.6f);
            Shapes.Quad(a, new Vector3(4.5f, 3.5f, 4.5f), new Vector3(7f, 4.7f, 5.3f));
            Shapes.Quad(a, new Vector3(11f, 0f, 11f), new Vector3(13f, 6f, 13f));
            // low walls across the four axes
            a.Box(new Vector3(17f, 0f, -4f), new Vector3(18f, 2.5f, 4f));
            a.Box(new Vector3(-18f, 0f, -4f), new Vector3(-17f, 2.5f, 4f));
            a.Box(new Vector3(-4f, 0f, 17f), new Vector3(4f, 2.5f, 18f));
            a.Box(new Vector3(-4f, 0f, -18f), new Vector3(4f, 2.5f, -17f));
            // low steps
            Shapes.Quad(a, new Vector3(20f, 0f, 8f), new Vector3(23f, 1.5f, 11f));
            Shapes.Quad(a, new Vector3(8f, 0f, 20f), new Vector3(11f, 1.5f, 23f));
            // corner tower + 1.2u step
            Shapes.Quad(a, new Vector3(19f, 0f, 19f), new Vector3(22f, 4f, 22f));
            Shapes.Quad(a, new Vector3(24f, 0f, 24f), new Vector3(28f, 1.2f, 25f));
            Shapes.Quad(a, new Vector3(15f, 0f, 27f), new Vector3(17f, 3f, 29f));
            Shapes.Quad(a, new Vector3(27f, 0f, 15f), new Vector3(29f, 3f, 17f));
            Nooks(a, BastionSpawns);
            a.End(true);
        }

        // ---- 6. atrium (medium): a roofed hall split by tall divider walls, with a central
        //      wall-top plank, mezzanine decks and a catwalk. X +right, Z +forward, Y +up.
        private static Stage AtriumStage()
        {
            // In every stage, Half's x and z sit 2 units past the first two Room values (atrium
            // 28, 22 gives 30, 24). Keep that margin when resizing a Room.
            return new Stage
            {
                Name = "atrium", Rec = "medium", Gun = GunKind.Smith,
                Half = new Vector3(30f, 7f, 24f),
                Spawns = AtriumSpawns(),
                Build = Atrium,
            };
        }

        // eight right-side spawns, each mirrored through the center.
        private static Vector3[] AtriumSpawns()
        {
            var right = new[]
            {
                new Vector3( 26f, 0f, -19f),   // rear ground floor
                new Vector3(25.5f, 8f, 19f),   // catwalk platform (y=8.0)
                new Vector3(  5f, 0f, 20f),    // ground floor
                new Vector3( 17f, 4.5f, 11f),  // mezzanine deck (y=4.5)
                new Vector3( 17f, 0f, -19f),   // ground floor
                new Vector3(  8f, 4.5f, 19.5f),// connector slab (y=4.5)
                new Vector3( 21f, 0f, 18f),    // ground floor
                new Vector3( 26f, 0f, -11f),   // ground floor by the east wall
            };
            var list = new List<Vector3>();
            // Each spawn is followed by its reflection through the center with y kept, so deck and
            // catwalk heights hold on the mirrored side. The single ramps and stairs below are
            // mirrored by hand the same (-x, -z) way.
            foreach (Vector3 r in right) { list.Add(r); list.Add(new Vector3(-r.x, r.y, -r.z)); }
            return list.ToArray();
        }

        private static void Atrium(Arena a)
        {
            a.Begin();
            // atrium shell (x±28 z±22 y 0..12)
            a.Room(28f, 22f, 22f, 12f);
            // roof slab at y12..13
            a.Box(new Vector3(-29f, 12f, -23f), new Vector3(29f, 13f, 23f));
            // This is set once the roof slab exists. The slab reaches one unit past the shell's 28
            // and 22 half sizes on x and z.
            a.Roofed = true;

            float hw = 13.5f;
            float px = 14.5f;

            // divider wall at x=13.5..14.5, built in z strips with openings
            Shapes.Pair(a, new Vector3(hw, 0f, -22f), new Vector3(px, 12f, -12f));
            Shapes.Pair(a, new Vector3(hw, 3.5f, -12f), new Vector3(px, 12f, -8f));  // opening below
            Shapes.Pair(a, new Vector3(hw, 0f, -8f), new Vector3(px, 12f, 4f));
            Shapes.Pair(a, new Vector3(hw, 3.5f, 4f), new Vector3(px, 12f, 8f));     // opening below
            Shapes.Pair(a, new Vector3(hw, 0f, 8f), new Vector3(px, 12f, 14f));
            Shapes.Pair(a, new Vector3(hw, 0f, 14f), new Vector3(px, 4.5f, 20f));    // lower part
            // The gap at y 4.5..8 lines up with the 4.5 tops of the connector slab and the
            // mezzanine deck on either side of the divider, so the two decks join through it.
            Shapes.Pair(a, new Vector3(hw, 8f, 14f), new Vector3(px, 12f, 20f));     // upper part, opening at y 4.5..8
            Shapes.Pair(a, new Vector3(hw, 0f, 20f), new Vector3(px, 12f, 22f));

            // connector slab across the hall (top y=4.5) + two low rails on it
            Shapes.Pair(a, new Vector3(-hw, 3.9f, 14f), new Vector3(hw, 4.5f, 22f));
            Shapes.Pair(a, new Vector3(3f, 4.5f, 14f), new Vector3(hw, 5.6f, 14.4f));
            Shapes.Pair(a, new Vector3(-hw, 4.5f, 14f), new Vector3(-6f, 5.6f, 14.4f));
            // stairs up to the connector level
            Shapes.SolidStairs(a, new Vector3(-9f, 0f, 6.5f), new Vector3(-9f, 4.5f, 14f), 3f);
            Shapes.SolidStairs(a, new Vector3(9f, 0f, -6.5f), new Vector3(9f, 4.5f, -14f), 3f);

            // central wall top plank (y4..4.5)
            a.Box(new Vector3(-1.5f, 4f, -14f), new Vector3(1.5f, 4.5f, 14f));
            // low cover blocks
            Shapes.Pair(a, new Vector3(4.5f, 0f, -3.5f), new Vector3(7.5f, 1.4f, -2f));
            Shapes.Pair(a, new Vector3(-8.5f, 0f, -1f), new Vector3(-6.5f, 2.6f, 1f));
            Shapes.Pair(a, new Vector3(3f, 0f, 8f), new Vector3(4.5f, 1.4f, 11f));

            // mezzanine deck (top y=4.5) with a 1.1u rail, ramps down the side walls
            Shapes.Pair(a, new Vector3(px, 3.9f, 8f), new Vector3(28f, 4.5f, 22f));   // mezzanine deck block
            Shapes.Pair(a, new Vector3(px, 4.5f, 8f), new Vector3(23f, 5.6f, 8.4f));  // 1.1u rail
            a.Ramp(new Vector3(25.5f, 4.5f, 8f), new Vector3(25.5f, 0f, -5f), 4f, 0.6f);
            a.Ramp(new Vector3(-25.5f, 4.5f, -8f), new Vector3(-25.5f, 0f, 5f), 4f, 0.6f);

            // upper catwalk platform (top y=8) + stairs from the mezzanine
            Shapes.Pair(a, new Vector3(22f, 7.4f, 16f), new Vector3(28f, 8f, 22f));
            // This climbs from the mezzanine top 4.5 at x = 16 to the catwalk top 8 at x = 22,
            // where the catwalk platform begins.
            Shapes.Stairs(a, new Vector3(16f, 4.5f, 18.5f), new Vector3(22f, 8f, 18.5f), 3f);
            Shapes.Stairs(a, new Vector3(-16f, 4.5f, -18.5f), new Vector3(-22f, 8f, -18.5f), 3f);

            // small perches and a pillar
            Shapes.Pair(a, new Vector3(18f, 0f, -14f), new Vector3(21f, 1.4f, -12.5f));    // ground perch
            Shapes.Pair(a, new Vector3(23f, 0f, -16f), new Vector3(24.5f, 2.6f, -14.5f)); // step perch
            Shapes.Pair(a, new Vector3(16f, 0f, -4f), new Vector3(17.5f, 1.4f, -1f));    // low cove block
            // The top at 3.9 meets the underside of the deck block, which spans y 3.9..4.5.
            Shapes.Pair(a, new Vector3(18.5f, 0f, 8f), new Vector3(19.3f, 3.9f, 8.8f)); // pillar below the deck
            a.End(true);
        }

        // ---- 5. canyon (large): 80x64 floor under a ceiling, stepped decks on both long
        //      sides, perches, a center block with stairs. X +right, Z +forward, Y +up.
        private static Stage CanyonStage()
        {
            return new Stage
            {
                Name = "canyon", Rec = "large", Gun = GunKind.Smith,
                Half = new Vector3(42f, 9f, 34f),
                Spawns = CanyonSpawns(),
                Build = Canyon,
            };
        }

        // spots in one quadrant, mirrored x4.
        private static Vector3[] CanyonSpawns()
        {
            var nw = new[]
            {
                new Vector3( 37f, 0f,  5f),    // ground floor
                new Vector3( 30f, 6f, 29f),    // upper deck corner
                new Vector3(  6f, 3f, 19f),    // lower deck
                new Vector3( 37f, 3f, 16f),    // lower deck by the side wall
                new Vector3(  5f, 6f, 29f),    // upper deck
            };
            var list = new List<Vector3>();
            // Each spot yields four spawns: itself, its reflection through the center, then its
            // reflections across x = 0 and z = 0. Five spots give 20. The y values sit on the deck
            // tops (3 and 6) and must follow any change to those heights.
            foreach (Vector3 v in nw)
            {
                list.Add(v);
                list.Add(new Vector3(-v.x, v.y, -v.z));
                list.Add(new Vector3(-v.x, v.y,  v.z));
                list.Add(new Vector3( v.x, v.y, -v.z));
            }
            return list.ToArray();
        }

        private static void Canyon(Arena a)
        {
            a.Begin();

            // full room + ceiling slab at y=16..17
            a.Room(40f, 32f, 32f, 16f);
            a.Box(new Vector3(-41f, 16f, -33f), new Vector3(41f, 17f, 33f));
            a.Roofed = true;

            foreach (float s in new[] { 1f, -1f })
            {
                // lower deck (top 3) + upper deck (top 6) on each long side, stairs up to both
                Shapes.Slab(a, -40f, 9f * s,  40f, 32f * s, 3f, 3f);
                // The upper deck band |z| 24..32 lies inside the lower band 9..32, and its top of
                // 6 is 3 above the lower top. The stairs climbing 3 to 6 from z = 17 to 24 match
                // this.
                Shapes.Slab(a, -40f, 24f * s, 40f, 32f * s, 6f, 3f);
                // These stairs rise from the floor at |z| = 3 to the lower deck edge at |z| = 9
                // and height 3.
                foreach (float sx in new[] { 1f, -1f })
                    Shapes.SolidStairs(a, new Vector3(24f * sx, 0f, 3f * s), new Vector3(24f * sx, 3f, 9f * s), 3f);
                Shapes.SolidStairs(a, new Vector3(0f, 3f, 17f * s), new Vector3(0f, 6f, 24f * s), 4f);

                // perches at x=+/-11 and a rail along the upper deck edge
                foreach (float px in new[] { 1f, -1f })
                {
                    float x = 11f * px;
                    Shapes.Slab(a, x - 3f, 9f * s, x + 3f, 15f * s, 6f, 3f);               // x=8..14, tops at 6
                    Shapes.Slab(a, x - 1.5f, 15f * s, x + 1.5f, 24f * s, 6f, 0.6f);       // tops at 6
                    // Min and Max put the lower corner first on every axis when px or s is
                    // negative, as the other Box calls here do by hand. For px = 1, s = -1 this
                    // gives x 4..20, y 6..7.1, z -24.4..-24.
                    a.Box(new Vector3(Mathf.Min(4f * px, 20f * px), 6f, Mathf.Min(24f * s, 24.4f * s)), new Vector3(Mathf.Max(4f * px, 20f * px), 7.1f, Mathf.Max(24f * s, 24.4f * s)));
                }
            }

            // thin bench planks at x=+/-11, z=-9..9, y=5.4..6.0
            foreach (float k in new[] { 1f, -1f })
                a.Box(new Vector3(11f * k - 1.5f, 5.4f, -9f), new Vector3(11f * k + 1.5f, 6f, 9f));

            // center block (top 4.5)
            a.Box(new Vector3(-3f, 0f, -3f), new Vector3(3f, 4.5f, 3f));

            // two stairs up to the center block
            Shapes.SolidStairs(a, new Vector3(10.5f, 0f, 0f), new Vector3(3f, 4.5f, 0f), 3f);
            Shapes.SolidStairs(a, new Vector3(-10.5f, 0f, 0f), new Vector3(-3f, 4.5f, 0f), 3f);

            // low riser on x=17..20
            Shapes.Quad(a, new Vector3(17f, 0f, 2.5f), new Vector3(20f, 2f, 4f));

            // low cover pillar at x=31..33
            Shapes.Quad(a, new Vector3(31f, 0f, -1f), new Vector3(33f, 2.6f, 1f));

            // step block x=5..7
            Shapes.Quad(a, new Vector3(5f, 0f, 5.5f), new Vector3(7f, 1.4f, 7f));

            // pillar on the lower deck x=30..32, top 4.4
            Shapes.Quad(a, new Vector3(30f, 3f, 12f), new Vector3(32f, 4.4f, 14f));

            // steps on the lower deck: 5.6 top on x=18..21, 4.4 top on x=4..6
            Shapes.Quad(a, new Vector3(18f, 3f, 18f), new Vector3(21f, 5.6f, 20f));
            Shapes.Quad(a, new Vector3(4f, 3f, 12f), new Vector3(6f, 4.4f, 13.5f));

            // block on the upper deck in the far corner
            Shapes.Quad(a, new Vector3(36f, 6f, 26f), new Vector3(38f, 7.4f, 28f));
            a.End(true);
        }

        static InstagibMaps()
        {
            // The "6 maps" tag is plain text matching the six Stages below. BounceDef reuses those
            // stages and repeats the tag, so both need updating if a stage is added or removed.
            Def = new ModeDef
            {
                Id = DuelMode.Instagib, Name = "instagib", OneShot = true,
                TimeLimit = 600f, KillLimit = 30,
                Desc = "every hit kills, with the smith. first to the frag limit, or most kills"
                     + " when time runs out.",
                Tags = new[] { "clicking", "up to 8 players", "time and frag limit", "6 maps" },
                MapSetting = () => Cfg.InstagibMap,
                Stages = new[]
                {
                    new Stage { Name = "crossfire", Rec = "small", Gun = GunKind.Smith,
                        Half = new Vector3(28f, 10f, 28f), Build = Crossfire,
                        Spawns = new[]
                        {
                            new Vector3(20f, 3f, 20f), new Vector3(-20f, 3f, -20f),
                            new Vector3(-20f, 3f, 20f), new Vector3(20f, 3f, -20f),
                            new Vector3(22f, 0f, 0f), new Vector3(-22f, 0f, 0f),
                            new Vector3(0f, 0f, 22f), new Vector3(0f, 0f, -22f),
                            new Vector3(22f, 0f, 9f), new Vector3(-22f, 0f, -9f),
                            new Vector3(-9f, 0f, 22f), new Vector3(9f, 0f, -22f),
                            new Vector3(22f, 0f, -9f), new Vector3(-22f, 0f, 9f),
                            new Vector3(9f, 0f, 22f), new Vector3(-9f, 0f, -22f),
                        } },
                    new Stage { Name = "citadel", Rec = "medium", Gun = GunKind.Smith,
                        Half = new Vector3(36f, 10f, 36f), Build = Citadel, Spawns = CitadelSpawns },
                    new Stage { Name = "quarry", Rec = "medium", Gun = GunKind.Smith,
                        Half = new Vector3(38f, 10f, 32f), Build = Quarry, Spawns = QuarrySpawns },
                    AtriumStage(),
                    new Stage { Name = "bastion", Rec = "large", Gun = GunKind.Smith,
                        Half = new Vector3(38f, 10f, 38f), Build = Bastion, Spawns = BastionSpawns },
                    CanyonStage(),
                },
            };
            // This must run after Def is built, because it takes Def.Stages as the same array, not
            // a copy. Both modes share every Stage, so changing one mode's stage list changes the
            // other's.
            BounceDef = new ModeDef
            {
                Id = DuelMode.InstagibBounce, Name = "instagib bounce", OneShot = true,
                Bounce = true, TimeLimit = 600f, KillLimit = 30,
                Desc = "instagib where right click fires a rocket that only launches you.",
                Tags = new[] { "clicking", "rocket jumps", "up to 8 players", "6 maps" },
                MapSetting = () => Cfg.InstagibMap,
                Stages = Def.Stages,
            };
        }
    }
}
