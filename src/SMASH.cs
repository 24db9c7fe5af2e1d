/*
 * Builds the definition of the smash mode. A static constructor fills one ModeDef with its name,
 * five lives, tags and twelve Stage entries, then publishes it through Def. Each Stage pairs fixed
 * numbers (half size, KillY, blast limits, eight spawn points) with a Build method that draws its
 * geometry on an Arena between Begin and End(true). Jump pads and moving platforms come from
 * helper methods. Mirrored geometry comes from loops over the sign values 1 and -1, or over an
 * index 0 to 3 handed to the MapKit helpers. Polar, ToEdge and Beam are shared math for the
 * circular clockwork layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Cymerio.AimTrainer;
using UnityEngine;
using UnityEngine.UI;

namespace Cymerio.Duels
{
    // SMASH! - KO mode. Hits raise your percent and the higher it is the further
    // you get knocked. Blow someone off the arena or off the world to end them.
    // Five lives, last one standing.
    internal static class SmashMaps
    {
        /// <summary>
        /// Assigned once, as the last step of the static constructor, so any read of Def sees the
        /// finished definition with all twelve stages already in place.
        /// </summary>
        public static readonly ModeDef Def;

        /// <summary>
        /// Runs once, before Def is first read. Helpers such as SpirePads, OrbitSpawns and
        /// ClockworkStage are called inside the array initializer, so their arrays are built here.
        /// The Build entries are stored as method delegates, so no geometry is drawn until one of
        /// them is invoked.
        /// </summary>
        static SmashMaps()
        {
            ModeDef def = new ModeDef();
            def.Id = DuelMode.Smash;
            def.Name = "smash";
            def.Smash = true;
            def.Lives = 5;
            def.Desc = "hits raise your percent, the higher it is the further you fly. last one standing wins. double jump in the air.";
            // The map count in the tags matches the Stages array below, which has twelve entries,
            // and every stage lists eight spawns, matching the player tag; keep the tags in step
            // when stages change.
            def.Tags = new string[] { "knockback", "up to 8 players", "ffa or teams", "5 lives", "12 maps" };
            // A lambda, so Cfg.SmashMap is read each time MapSetting is invoked, not once while
            // this constructor runs.
            def.MapSetting = () => Cfg.SmashMap;
            def.Stages = new Stage[]
            {
                new Stage
                {
                    // The spawns come in pairs on opposite sides of the centre, e.g. (10,0,10)
                    // then (-10,0,-10), and (0,0,13) then (0,0,-13); most stages below follow the
                    // same pairing.
                    Name = "apex", Rec = "small", Gun = GunKind.None,
                    Half = new Vector3(30f, 12f, 30f), Open = true, KillY = -14f,
                    BlastSide = 50f, BlastTop = 40f,
                    Spawns = new Vector3[]
                    {
                        new Vector3(10f, 0f, 10f), new Vector3(-10f, 0f, -10f), new Vector3(-10f, 0f, 10f), new Vector3(10f, 0f, -10f),
                        new Vector3(0f, 0f, 13f), new Vector3(0f, 0f, -13f), new Vector3(13f, 0f, 0f), new Vector3(-13f, 0f, 0f)
                    },
                    Build = Apex
                },
                new Stage
                {
                    Name = "foundry", Rec = "medium", Gun = GunKind.None,
                    Half = new Vector3(30f, 12f, 28f), Open = true, KillY = -19f,
                    BlastSide = 52f, BlastTop = 42f,
                    Spawns = new Vector3[]
                    {
                        new Vector3(-20f, 0f, -11f), new Vector3(20f, 0f, 11f), new Vector3(-20f, 0f, 11f), new Vector3(20f, 0f, -11f),
                        new Vector3(0f, 2.5f, 22f), new Vector3(0f, 2.5f, -22f), new Vector3(-13f, -8f, 4f), new Vector3(13f, -8f, -4f)
                    },
                    Pads = new Pad[]
                    {
                        new Pad { Center = new Vector3(2.25f, -8f, 9f), Half = new Vector2(0.7f, 1f), Launch = new Vector3(0f, 26f, -3f) },
                        new Pad { Center = new Vector3(-2.25f, -8f, 9f), Half = new Vector2(0.7f, 1f), Launch = new Vector3(0f, 26f, -3f) },
                        new Pad { Center = new Vector3(2.25f, -8f, -9f), Half = new Vector2(0.7f, 1f), Launch = new Vector3(0f, 26f, 3f) },
                        new Pad { Center = new Vector3(-2.25f, -8f, -9f), Half = new Vector2(0.7f, 1f), Launch = new Vector3(0f, 26f, 3f) }
                    },
                    Build = Foundry
                },
                new Stage
                {
                    Name = "spire", Rec = "medium", Gun = GunKind.None,
                    Half = new Vector3(30f, 14f, 24f), Open = true, KillY = -15f,
                    BlastSide = 52f, BlastTop = 44f,
                    Spawns = new Vector3[]
                    {
                        new Vector3(21f, 0f, -2f), new Vector3(-21f, 0f, 2f), new Vector3(21f, 0f, 2f), new Vector3(-21f, 0f, -2f),
                        new Vector3(24.5f, 0f, -3f), new Vector3(-24.5f, 0f, 3f), new Vector3(24.5f, 0f, 3f), new Vector3(-24.5f, 0f, -3f)
                    },
                    Pads = SpirePads(),
                    Build = Spire
                },
                new Stage
                {
                    Name = "skyline", Rec = "large", Gun = GunKind.None,
                    Half = new Vector3(42f, 16f, 42f), Open = true, KillY = -18f,
                    BlastSide = 64f, BlastTop = 50f,
                    Spawns = new Vector3[]
                    {
                        new Vector3(-7f, 0f, 33f), new Vector3(7f, 0f, -33f), new Vector3(33f, 0f, 7f), new Vector3(-33f, 0f, -7f),
                        new Vector3(7f, 0f, 33f), new Vector3(-7f, 0f, -33f), new Vector3(33f, 0f, -7f), new Vector3(-33f, 0f, 7f)
                    },
                    Pads = SkylinePads(),
                    Build = Skyline
                },
                new Stage
                {
                    Name = "strata", Rec = "large", Gun = GunKind.None,
                    Half = new Vector3(36f, 16f, 28f), Open = true, KillY = -16f,
                    BlastSide = 62f, BlastTop = 50f,
                    Spawns = new Vector3[]
                    {
                        new Vector3(20f, 0f, -6f), new Vector3(-20f, 0f, 6f), new Vector3(20f, 0f, 6f), new Vector3(-20f, 0f, -6f),
                        new Vector3(29f, 0f, -5f), new Vector3(-29f, 0f, 5f), new Vector3(29f, 0f, 5f), new Vector3(-29f, 0f, -5f)
                    },
                    Pads = StrataPads(),
                    Build = Strata
                },
                new Stage
                {
                    Name = "orbit", Rec = "large", Gun = GunKind.None,
                    Half = new Vector3(46f, 20f, 46f), Open = true, KillY = -22f,
                    BlastSide = 68f, BlastTop = 58f,
                    Spawns = OrbitSpawns(),
                    Pads = OrbitPads(),
                    Build = Orbit
                },
                new Stage
                {
                    Name = "cascade", Rec = "large", Gun = GunKind.None,
                    Half = new Vector3(36f, 20f, 54f), Open = true, KillY = -22f,
                    BlastSide = 70f, BlastTop = 58f,
                    Spawns = new Vector3[]
                    {
                        new Vector3(4f, 5f, 35f), new Vector3(-4f, 5f, -35f), new Vector3(-4f, 5f, 35f), new Vector3(4f, 5f, -35f),
                        new Vector3(15.5f, 5f, 35f), new Vector3(-15.5f, 5f, -35f), new Vector3(-15.5f, 5f, 35f), new Vector3(15.5f, 5f, -35f)
                    },
                    Pads = CascadePads(),
                    Build = Cascade
                },
                new Stage
                {
                    Name = "scaffold", Rec = "large", Gun = GunKind.None,
                    Half = new Vector3(44f, 20f, 30f), Open = true, KillY = -20f,
                    BlastSide = 66f, BlastTop = 56f,
                    Spawns = new Vector3[]
                    {
                        new Vector3(33f, 5f, -3.5f), new Vector3(-33f, 5f, 3.5f), new Vector3(33f, 5f, 3.5f), new Vector3(-33f, 5f, -3.5f),
                        new Vector3(37.5f, 5f, -6f), new Vector3(-37.5f, 5f, 6f), new Vector3(37.5f, 5f, 6f), new Vector3(-37.5f, 5f, -6f)
                    },
                    Pads = ScaffoldPads(),
                    Build = Scaffold
                },
                new Stage
                {
                    Name = "bastion", Rec = "large", Gun = GunKind.None,
                    Half = new Vector3(41f, 22f, 41f), Open = true, KillY = -22f,
                    BlastSide = 66f, BlastTop = 58f,
                    Spawns = new Vector3[]
                    {
                        new Vector3(5f, 0f, 35.5f), new Vector3(-5f, 0f, -35.5f), new Vector3(35.5f, 0f, -5f), new Vector3(-35.5f, 0f, 5f),
                        new Vector3(-5f, 0f, 35.5f), new Vector3(5f, 0f, -35.5f), new Vector3(35.5f, 0f, 5f), new Vector3(-35.5f, 0f, -5f)
                    },
                    Pads = BastionPads(),
                    Build = Bastion
                },
                new Stage
                {
                    Name = "drift", Rec = "large", Gun = GunKind.None,
                    Half = new Vector3(63f, 22f, 63f), Open = true, KillY = -24f,
                    BlastSide = 67f, BlastTop = 58f,
                    Spawns = new Vector3[]
                    {
                        new Vector3(5f, 0f, 39.5f), new Vector3(-5f, 0f, -39.5f), new Vector3(39.5f, 0f, -5f), new Vector3(-39.5f, 0f, 5f),
                        new Vector3(-5f, 0f, 39.5f), new Vector3(5f, 0f, -39.5f), new Vector3(39.5f, 0f, 5f), new Vector3(-39.5f, 0f, -5f)
                    },
                    Movers = DriftMovers(),
                    Build = Drift
                },
                ClockworkStage(),
                GalleonStage()
            };
            Def = def;
        }

        /// <summary>
        /// Draws the small stage: a 32 by 32 slab at height 0, a low centre block, four corner
        /// platforms at heights 2 to 3.5 reached by diagonal ramps, and four edge ledges at 1.2.
        /// Like every Build method here, all calls sit between a.Begin() and a.End(true).
        /// </summary>
        private static void Apex(Arena a)
        {
            a.Begin();
            Shapes.Slab(a, -16f, -16f, 16f, 16f, 0f, 3f);
            a.Box(new Vector3(-3f, 0f, -3f), new Vector3(3f, 1.2f, 3f));
            Shapes.Quad(a, new Vector3(18f, 2f, 18f), new Vector3(26f, 3.5f, 26f));
            // The nested sign loops give all four (sx, sz) combinations, so one Ramp call yields
            // four ramps. For sx=1, sz=-1 the ramp runs from (13.5,0,-13.5) up to
            // (19.5,3.5,-19.5), toward a corner platform.
            foreach (float sx in new float[] { 1f, -1f })
            {
                foreach (float sz in new float[] { 1f, -1f })
                {
                    a.Ramp(new Vector3(13.5f * sx, 0f, 13.5f * sz), new Vector3(19.5f * sx, 3.5f, 19.5f * sz), 3f, 0.6f);
                }
            }
            // Four ledges just past the slab edges at ±16, spanning 19.5 to 24.5 on one axis and
            // -4 to 4 on the other, all at height 1.2.
            Shapes.Slab(a, -4f, 19.5f, 4f, 24.5f, 1.2f, 1.2f);
            Shapes.Slab(a, -4f, -24.5f, 4f, -19.5f, 1.2f, 1.2f);
            Shapes.Slab(a, 19.5f, -4f, 24.5f, 4f, 1.2f, 1.2f);
            Shapes.Slab(a, -24.5f, -4f, -19.5f, 4f, 1.2f, 1.2f);
            a.End(true);
        }

        private static void Foundry(Arena a)
        {
            a.Begin();
            // Two side floors with a 12-wide gap between x -6 and 6; the centre bridge at height 4
            // spans that gap, and the ramps from x ±14 climb to it.
            Shapes.Slab(a, -28f, -26f, -6f, 26f, 0f, 3f);
            Shapes.Slab(a, 6f, -26f, 28f, 26f, 0f, 3f);
            Shapes.Slab(a, -6f, -6f, 6f, 6f, 4f, 1.5f);
            a.Ramp(new Vector3(-14f, 0f, 0f), new Vector3(-6f, 4f, 0f), 4f, 0.6f);
            a.Ramp(new Vector3(14f, 0f, 0f), new Vector3(6f, 4f, 0f), 4f, 0.6f);
            // s runs 1 then -1, so each call in the body is placed once on the +z side and once on
            // the -z side.
            foreach (float s in new float[] { 1f, -1f })
            {
                Shapes.Slab(a, -10f, 20f * s, 10f, 24f * s, 2.5f, 0.6f);
                a.Ramp(new Vector3(-16f, 0f, 22f * s), new Vector3(-10f, 2.5f, 22f * s), 4f, 0.6f);
                a.Ramp(new Vector3(16f, 0f, 22f * s), new Vector3(10f, 2.5f, 22f * s), 4f, 0.6f);
                Shapes.Slab(a, -3f, 12f * s, 3f, 17f * s, 7f, 1f);
                // Rises from the bridge top at height 4 to the perch at height 7, so the perch is
                // reached through the bridge.
                a.Ramp(new Vector3(0f, 4f, 6f * s), new Vector3(0f, 7f, 12f * s), 3f, 0.6f);
            }
            Shapes.Pair(a, new Vector3(-22f, 0f, -4f), new Vector3(-20.5f, 1.4f, 4f));
            Shapes.Pair(a, new Vector3(-17f, 0f, 12f), new Vector3(-14f, 1.3f, 15f));
            Shapes.Pair(a, new Vector3(-25f, 0f, -16f), new Vector3(-22f, 2.5f, -13f));
            // The lower floor at height -8. Two spawns and all four foundry pads sit at y -8, and
            // the RampPair calls lead from it back up to height 0 at z 18.
            Shapes.Slab(a, -20f, -16f, 20f, 16f, -8f, 1.5f);
            Shapes.RampPair(a, new Vector3(-4.5f, -8f, 4f), new Vector3(-4.5f, 0f, 18f), 3f);
            Shapes.RampPair(a, new Vector3(4.5f, -8f, 4f), new Vector3(4.5f, 0f, 18f), 3f);
            // The Quad call starts at y -8, so whatever it places rises from the lower floor up to
            // height -3.
            Shapes.Quad(a, new Vector3(11f, -8f, 7f), new Vector3(12.5f, -3f, 8.5f));
            Shapes.Pair(a, new Vector3(-17f, -8f, -3f), new Vector3(-15.5f, -6.6f, 3f));
            Shapes.Pair(a, new Vector3(-9f, -8f, 11f), new Vector3(-6.5f, -6.8f, 13.5f));
            Shapes.Pair(a, new Vector3(6.5f, -8f, 1f), new Vector3(8f, -5.8f, 2.5f));
            a.End(true);
        }

        /// <summary>
        /// Draws four outer slabs at ±28 to ±38 along both axes, each with a ramp up to a raised
        /// slab at height 3 and a second ramp to the centre slab at height 6. A small top slab sits
        /// at 11. The s loop mirrors across the centre, and the inner q loop adds two small ledges
        /// per side.
        /// </summary>
        private static void Skyline(Arena a)
        {
            a.Begin();
            foreach (float s in new float[] { 1f, -1f })
            {
                // The slab and the line after it are the same shape with x and z swapped, which
                // gives the four outer slabs from two calls per sign.
                Shapes.Slab(a, -14f, 28f * s, 14f, 38f * s, 0f, 2.5f);
                Shapes.Slab(a, 28f * s, -14f, 38f * s, 14f, 0f, 2.5f);
                a.Ramp(new Vector3(0f, 0f, 28f * s), new Vector3(0f, 3f, 22f * s), 4f, 0.6f);
                a.Ramp(new Vector3(28f * s, 0f, 0f), new Vector3(22f * s, 3f, 0f), 4f, 0.6f);
                Shapes.Slab(a, -4f, 16f * s, 4f, 22f * s, 3f, 1f);
                Shapes.Slab(a, 16f * s, -4f, 22f * s, 4f, 3f, 1f);
                // Continues the climb: the raised slab ends at 16 and this ramp reaches height 6
                // at 8, the edge of the centre slab from -8 to 8.
                a.Ramp(new Vector3(0f, 3f, 16f * s), new Vector3(0f, 6f, 8f * s), 4f, 0.6f);
                a.Ramp(new Vector3(16f * s, 3f, 0f), new Vector3(8f * s, 6f, 0f), 4f, 0.6f);
                foreach (float q in new float[] { 1f, -1f })
                {
                    Shapes.Slab(a, 18f * q, 30f * s, 21f * q, 33f * s, 1f, 1f);
                    Shapes.Slab(a, 30f * s, 18f * q, 33f * s, 21f * q, 1f, 1f);
                }
            }
            Shapes.Quad(a, new Vector3(3.5f, 0f, 34f), new Vector3(5f, 1.4f, 36.5f));
            Shapes.Quad(a, new Vector3(34f, 0f, 3.5f), new Vector3(36.5f, 1.4f, 5f));
            Shapes.Quad(a, new Vector3(24f, 0f, 24f), new Vector3(32f, 2f, 32f));
            Shapes.Quad(a, new Vector3(29f, 2f, 29f), new Vector3(31f, 3.6f, 31f));
            Shapes.Quad(a, new Vector3(10f, 1.5f, 10f), new Vector3(18f, 3f, 18f));
            Shapes.Quad(a, new Vector3(15.5f, 3f, 15.5f), new Vector3(17f, 4.3f, 17f));
            Shapes.Slab(a, -8f, -8f, 8f, 8f, 6f, 2f);
            Shapes.Slab(a, -3f, -3f, 3f, 3f, 11f, 1f);
            // Rises from the centre slab top at 6 to height 10, under the small slab placed at 11.
            Shapes.Quad(a, new Vector3(2.2f, 6f, 2.2f), new Vector3(3f, 10f, 3f));
            a.End(true);
        }

        /// <summary>
        /// Returns 20 pads: the 2 by 2 sign loop adds 4 per pass, then 4 more sit on the centre
        /// slab at height 6. On the first pad type the z launch opposes the pad's z while x keeps
        /// its sign; e.g. sx=1, sz=1 puts a pad at (11,0,30) launching (3.5,17,-13), back toward
        /// the middle.
        /// </summary>
        private static Pad[] SkylinePads()
        {
            List<Pad> p = new List<Pad>();
            foreach (float sz in new float[] { 1f, -1f })
            {
                foreach (float sx in new float[] { 1f, -1f })
                {
                    p.Add(new Pad { Center = new Vector3(11f * sx, 0f, 30f * sz), Half = new Vector2(1.2f, 1.2f), Launch = new Vector3(3.5f * sx, 17f, -13f * sz) });
                    p.Add(new Pad { Center = new Vector3(30f * sz, 0f, 11f * sx), Half = new Vector2(1.2f, 1.2f), Launch = new Vector3(-13f * sz, 17f, 3.5f * sx) });
                    // The corner pad and the next one launch with both horizontal parts opposite
                    // the position, e.g. (26.5,2,26.5) gives (-8.4,16,-8.4), straight toward the
                    // centre.
                    p.Add(new Pad { Center = new Vector3(26.5f * sx, 2f, 26.5f * sz), Half = new Vector2(1.2f, 1.2f), Launch = new Vector3(-8.4f * sx, 16f, -8.4f * sz) });
                    p.Add(new Pad { Center = new Vector3(12f * sx, 3f, 12f * sz), Half = new Vector2(1.2f, 1.2f), Launch = new Vector3(-5f * sx, 16f, -5f * sz) });
                }
            }
            foreach (float sz in new float[] { 1f, -1f })
            {
                // Four smaller pads on the centre slab (y 6), each pushing 3.2 back across the
                // middle as it throws upward.
                p.Add(new Pad { Center = new Vector3(0f, 6f, 5.5f * sz), Half = new Vector2(0.9f, 0.9f), Launch = new Vector3(0f, 17f, -3.2f * sz) });
                p.Add(new Pad { Center = new Vector3(5.5f * sz, 6f, 0f), Half = new Vector2(0.9f, 0.9f), Launch = new Vector3(-3.2f * sz, 17f, 0f) });
            }
            return p.ToArray();
        }

        /// <summary>
        /// Draws two end platforms at x ±17 to ±27, linked by long walkways at z ±11 to ±14, and a
        /// sunken basin at height -3 between them. A central tower rises from the basin to a small
        /// top at 8. The s loop mirrors in x, and the q loop mirrors each side's details in z.
        /// </summary>
        private static void Spire(Arena a)
        {
            a.Begin();
            foreach (float s in new float[] { 1f, -1f })
            {
                Shapes.Slab(a, 17f * s, -11f, 27f * s, 11f, 0f, 2.5f);
                foreach (float q in new float[] { 1f, -1f })
                {
                    // The ternaries swap the mirrored coordinates so the first corner stays below
                    // the second on every axis; for s=-1, q=-1 this gives (-20,0,-5.5) to
                    // (-19,1.6,-4). Multiplying by s alone would invert the box.
                    a.Box(new Vector3(s > 0f ? 19f : -20f, 0f, q > 0f ? 4f : -5.5f), new Vector3(s > 0f ? 20f : -19f, 1.6f, q > 0f ? 5.5f : -4f));
                    Shapes.Slab(a, 23.5f * s, 5f * q, 27f * s, 14f * q, 2.5f, 1f);
                    a.Ramp(new Vector3(18f * s, 0f, 8f * q), new Vector3(23.5f * s, 2.5f, 8f * q), 3f, 0.6f);
                    // Descends from the end platform edge at 17 to the basin floor at height -3 at
                    // 11.
                    a.Ramp(new Vector3(17f * s, 0f, 7f * q), new Vector3(11f * s, -3f, 7f * q), 4f, 0.6f);
                }
                Shapes.Slab(a, -23.5f, 11f * s, 23.5f, 14f * s, 2.5f, 0.6f);
                Shapes.Slab(a, -1.5f, 4.5f * s, 1.5f, 11f * s, 2.5f, 0.6f);
            }
            Shapes.Slab(a, -11f, -10f, 11f, 10f, -3f, 2f);
            Shapes.Pair(a, new Vector3(6f, -3f, 6f), new Vector3(7.5f, -1.6f, 8f));
            Shapes.Pair(a, new Vector3(-7.5f, -3f, 6f), new Vector3(-6f, -1.6f, 8f));
            // A block filling the basin centre up to 2.5, then a thin pillar to 7 under the top
            // slab at 8.
            a.Box(new Vector3(-4.5f, -3f, -4.5f), new Vector3(4.5f, 2.5f, 4.5f));
            a.Box(new Vector3(-0.6f, 2.5f, -0.6f), new Vector3(0.6f, 7f, 0.6f));
            Shapes.Slab(a, -2.5f, -2.5f, 2.5f, 2.5f, 8f, 1f);
            a.End(true);
        }

        /// <summary>
        /// Returns 8 pads, four per side. The first launches across the map toward the other
        /// platform (-18 per s in x), the second lifts from the basin floor at -3, and the small
        /// ones on the centre block top at 2.5 throw almost straight up at 21.
        /// </summary>
        private static Pad[] SpirePads()
        {
            List<Pad> p = new List<Pad>();
            foreach (float s in new float[] { 1f, -1f })
            {
                p.Add(new Pad { Center = new Vector3(18.5f * s, 0f, 0f), Half = new Vector2(1.2f, 1.2f), Launch = new Vector3(-18f * s, 15f, 0f) });
                p.Add(new Pad { Center = new Vector3(8.5f * s, -3f, 0f), Half = new Vector2(1f, 1f), Launch = new Vector3(-7f * s, 17f, 0f) });
                foreach (float q in new float[] { 1f, -1f })
                {
                    p.Add(new Pad { Center = new Vector3(4f * s, 2.5f, 4f * q), Half = new Vector2(0.5f, 0.5f), Launch = new Vector3(-2.6f * s, 21f, -2.6f * q) });
                }
            }
            return p.ToArray();
        }

        /// <summary>
        /// Draws two wide floors at x ±16 to ±32, each with two six-high blocks reached by ramps
        /// and long ramps from those blocks up to a central slab at height 8. Below is a basin at
        /// -3, and the floors are joined by slabs along z ±14 to ±18.
        /// </summary>
        private static void Strata(Arena a)
        {
            a.Begin();
            foreach (float s in new float[] { 1f, -1f })
            {
                Shapes.Slab(a, 16f * s, -22f, 32f * s, 22f, 0f, 3f);
                foreach (float q in new float[] { 1f, -1f })
                {
                    // Same swapped-corner mirroring as the other boxes: for s=1, q=1 the block
                    // spans (24,0,12) to (30,6,18).
                    a.Box(new Vector3(s > 0f ? 24f : -30f, 0f, q > 0f ? 12f : -18f), new Vector3(s > 0f ? 30f : -24f, 6f, q > 0f ? 18f : -12f));
                    a.Ramp(new Vector3(25.5f * s, 0f, 1f * q), new Vector3(25.5f * s, 6f, 12f * q), 3f, 0.6f);
                    a.Ramp(new Vector3(16f * s, 0f, 6f * q), new Vector3(10f * s, -3f, 6f * q), 4f, 0.6f);
                    a.Box(new Vector3(s > 0f ? 17f : -18.2f, 0f, q > 0f ? 9f : -12f), new Vector3(s > 0f ? 18.2f : -17f, 1.4f, q > 0f ? 12f : -9f));
                    // Starts on the six-high block top and ends at height 8 at (5,8,5) per
                    // quadrant, the corner of the central slab from -5 to 5.
                    a.Ramp(new Vector3(24f * s, 6f, 15f * q), new Vector3(5f * s, 8f, 5f * q), 2f, 0.6f);
                }
                Shapes.Slab(a, -16f, 14f * s, 16f, 18f * s, 0f, 1f);
            }
            Shapes.Slab(a, -10f, -10f, 10f, 10f, -3f, 2f);
            Shapes.Pair(a, new Vector3(5f, -3f, -8.5f), new Vector3(8f, -1.6f, -7f));
            Shapes.Pair(a, new Vector3(-8f, -3f, -8.5f), new Vector3(-5f, -1.6f, -7f));
            Shapes.Slab(a, -5f, -5f, 5f, 5f, 8f, 1f);
            Shapes.Quad(a, new Vector3(3.5f, -3f, 3.5f), new Vector3(4.5f, 7f, 4.5f));
            a.End(true);
        }

        /// <summary>
        /// Returns 6 pads. One sits on the basin floor at z ±9.2 and launches back across the
        /// middle. The four floor pads launch +7 in x per s, toward the six-high blocks at 24 to
        /// 30.
        /// </summary>
        private static Pad[] StrataPads()
        {
            List<Pad> p = new List<Pad>();
            foreach (float s in new float[] { 1f, -1f })
            {
                p.Add(new Pad { Center = new Vector3(0f, -3f, 9.2f * s), Half = new Vector2(0.8f, 0.8f), Launch = new Vector3(0f, 25f, -6.8f * s) });
                foreach (float q in new float[] { 1f, -1f })
                {
                    p.Add(new Pad { Center = new Vector3(20f * s, 0f, 15f * q), Half = new Vector2(1.2f, 1.2f), Launch = new Vector3(7f * s, 19f, 0f) });
                }
            }
            return p.ToArray();
        }

        /// <summary>
        /// Draws a round ring of radius 38, four spokes up to a centre slab at height 4, eight low
        /// bumpers along the ring, four corner platforms at height 6, a stacked tower to 15 and a
        /// basin slab at -8.
        /// </summary>
        private static void Orbit(Arena a)
        {
            a.Begin();
            // Sixteen segments of 22.5 degrees close the full circle. Each chord is about 2 × 38 ×
            // sin(11.25°) ≈ 14.8 long.
            for (int i = 0; i < 16; i++)
            {
                float a0 = i * 22.5f * Mathf.Deg2Rad;
                float a1 = (i + 1) * 22.5f * Mathf.Deg2Rad;
                Vector3 p0 = new Vector3(Mathf.Sin(a0), 0f, Mathf.Cos(a0)) * 38f;
                Vector3 p1 = new Vector3(Mathf.Sin(a1), 0f, Mathf.Cos(a1)) * 38f;
                Vector3 u = (p1 - p0).normalized;
                // Each segment is stretched 0.6 past both ends along its own direction so
                // neighbours overlap and leave no gap at the joints; both endpoints are at y 0.
                a.Ramp(p0 - u * 0.6f, p1 + u * 0.6f, 7f, 2f);
            }
            for (int w = 0; w < 4; w++)
            {
                float wa = w * 90f * Mathf.Deg2Rad;
                Vector3 u = new Vector3(Mathf.Sin(wa), 0f, Mathf.Cos(wa));
                // A spoke from radius 35 at height 0 to radius 9 at height 4, the same height and
                // half-width as the centre Slab below.
                a.Ramp(u * 35f, u * 9f + Vector3.up * 4f, 4f, 0.6f);
                for (int j = 0; j < 2; j++)
                {
                    // Angles 22.5 + 90w + 45j give eight bumpers at 22.5, 67.5 and so on, halfway
                    // between spokes and at the same angles as OrbitSpawns.
                    float ba = (w * 90f + 22.5f + j * 45f) * Mathf.Deg2Rad;
                    Vector3 bc = new Vector3(Mathf.Sin(ba), 0f, Mathf.Cos(ba)) * 35.6f;
                    // (cos, 0, -sin) is perpendicular to the radial (sin, 0, cos), so the bumper
                    // runs 3.2 along the ring rather than across it.
                    Vector3 tg = new Vector3(Mathf.Cos(ba), 0f, -Mathf.Sin(ba));
                    a.Ramp(bc - tg * 1.6f + Vector3.up * 1.3f, bc + tg * 1.6f + Vector3.up * 1.3f, 0.8f, 1.3f);
                }
            }
            foreach (float s in new float[] { 1f, -1f })
            {
                foreach (float q in new float[] { 1f, -1f })
                {
                    Shapes.Slab(a, 12f * s, 12f * q, 19f * s, 19f * q, 6f, 1.5f);
                    a.Box(new Vector3(s > 0f ? 16.5f : -18f, 6f, q > 0f ? 16.5f : -18f), new Vector3(s > 0f ? 18f : -16.5f, 7.3f, q > 0f ? 18f : -16.5f));
                    // Links each corner platform at height 6 down to the centre slab corner at
                    // (8.6, 4, 8.6).
                    a.Ramp(new Vector3(12.3f * s, 6f, 12.3f * q), new Vector3(8.6f * s, 4f, 8.6f * q), 1.6f, 0.6f);
                }
            }
            Shapes.Slab(a, -9f, -9f, 9f, 9f, 4f, 1.5f);
            Shapes.Quad(a, new Vector3(7f, -8f, 7f), new Vector3(9f, 2.5f, 9f));
            a.Box(new Vector3(5f, 4f, -1.2f), new Vector3(6.5f, 5.3f, 1.2f));
            a.Box(new Vector3(-6.5f, 4f, -1.2f), new Vector3(-5f, 5.3f, 1.2f));
            a.Box(new Vector3(-1.2f, 4f, 5f), new Vector3(1.2f, 5.3f, 6.5f));
            a.Box(new Vector3(-1.2f, 4f, -6.5f), new Vector3(1.2f, 5.3f, -5f));
            // The central column and the slabs at 10 and 15 stack into a tower, with a thinner
            // post from 10 to 14.2 between them.
            a.Box(new Vector3(-1f, 4f, -1f), new Vector3(1f, 9f, 1f));
            Shapes.Slab(a, -5f, -5f, 5f, 5f, 10f, 1f);
            a.Box(new Vector3(-0.5f, 10f, -0.5f), new Vector3(0.5f, 14.2f, 0.5f));
            Shapes.Slab(a, -2f, -2f, 2f, 2f, 15f, 0.8f);
            // The basin floor at -8 holds the four lower OrbitPads.
            Shapes.Slab(a, -14f, -14f, 14f, 14f, -8f, 2f);
            a.End(true);
        }

        /// <summary>
        /// Places the eight spawns on a circle of radius 38.3, on the ring near its centreline at
        /// 38. The angles are listed so each consecutive pair is 180 degrees apart, e.g. 22.5 then
        /// 202.5.
        /// </summary>
        private static Vector3[] OrbitSpawns()
        {
            float[] degs = new float[] { 22.5f, 202.5f, 67.5f, 247.5f, 112.5f, 292.5f, 157.5f, 337.5f };
            Vector3[] s = new Vector3[degs.Length];
            for (int i = 0; i < degs.Length; i++)
            {
                float u = degs[i] * Mathf.Deg2Rad;
                s[i] = new Vector3(Mathf.Sin(u), 0f, Mathf.Cos(u)) * 38.3f;
            }
            return s;
        }

        /// <summary>
        /// Returns 12 pads: in each quadrant one on the ring at (±26.2, 0, ±26.2) and one small one
        /// near the centre slab at height 4, both launching toward the middle, plus four on the
        /// basin floor.
        /// </summary>
        private static Pad[] OrbitPads()
        {
            List<Pad> p = new List<Pad>();
            foreach (float s in new float[] { 1f, -1f })
            {
                foreach (float q in new float[] { 1f, -1f })
                {
                    p.Add(new Pad { Center = new Vector3(26.2f * s, 0f, 26.2f * q), Half = new Vector2(1.2f, 1.2f), Launch = new Vector3(-12.374249f * s, 17f, -12.374249f * q) });
                    p.Add(new Pad { Center = new Vector3(6.5f * s, 4f, 6.5f * q), Half = new Vector2(0.6f, 0.6f), Launch = new Vector3(-3.39408f * s, 21f, -3.39408f * q) });
                }
            }
            for (int i = 0; i < 4; i++)
            {
                float rad = (22.5f + i * 90f) * Mathf.Deg2Rad;
                Vector3 u = new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad));
                // For i=0, u ≈ (0.383,0,0.924), so the pad sits at about (4.97,-8,12.01) and
                // launches about (-1.91,26,-4.62): mostly upward, drifting back toward the axis.
                p.Add(new Pad { Center = u * 13f + Vector3.down * 8f, Half = new Vector2(0.8f, 0.8f), Launch = -u * 5f + Vector3.up * 26f });
            }
            return p.ToArray();
        }

        /// <summary>
        /// Draws stepped tiers on both z ends, at height 10 for z 40 to 50, 5 for 30 to 40 and 0
        /// for 18 to 30, linked by ramps. A centre slab at height 9 is reached by long ramps, side
        /// walls run at x ±27 to ±31 at height 2, and a basin sits at -6.
        /// </summary>
        private static void Cascade(Arena a)
        {
            a.Begin();
            foreach (float s in new float[] { 1f, -1f })
            {
                Shapes.Slab(a, -12f, 40f * s, 12f, 50f * s, 10f, 5f);
                // Two low blocks on the front edge of the top tier; the z ternary keeps the first
                // corner below the second when s is -1.
                a.Box(new Vector3(-6f, 10f, s > 0f ? 40f : -40.8f), new Vector3(-2f, 11.2f, s > 0f ? 40.8f : -40f));
                a.Box(new Vector3(2f, 10f, s > 0f ? 40f : -40.8f), new Vector3(6f, 11.2f, s > 0f ? 40.8f : -40f));
                Shapes.Slab(a, -18f, 30f * s, 18f, 40f * s, 5f, 5f);
                Shapes.Slab(a, -24f, 18f * s, 24f, 30f * s, 0f, 3f);
                foreach (float q in new float[] { 1f, -1f })
                {
                    a.Ramp(new Vector3(9f * q, 5f, 30f * s), new Vector3(9f * q, 10f, 40f * s), 3f, 0.6f);
                    a.Ramp(new Vector3(14f * q, 0f, 20f * s), new Vector3(14f * q, 5f, 30f * s), 3.5f, 0.6f);
                    // Runs from the height 0 tier at z 20 down to the basin level at -6 near z 8.
                    a.Ramp(new Vector3(10f * q, 0f, 20f * s), new Vector3(10f * q, -6f, 8f * s), 4f, 0.6f);
                    a.Ramp(new Vector3(22f * q, 0f, 24f * s), new Vector3(27.5f * q, 2f, 24f * s), 3f, 0.6f);
                    a.Box(new Vector3(q > 0f ? 3f : -5f, 0f, s > 0f ? 22f : -23.2f), new Vector3(q > 0f ? 5f : -3f, 1.4f, s > 0f ? 23.2f : -22f));
                    a.Box(new Vector3(q > 0f ? 11.5f : -13f, 5f, s > 0f ? 33f : -34.2f), new Vector3(q > 0f ? 13f : -11.5f, 6.4f, s > 0f ? 34.2f : -33f));
                }
                // A long ramp from the middle tier edge at (0,5,30) to (0,9,6), reaching the
                // centre slab edge at z 6 at its height of 9.
                a.Ramp(new Vector3(0f, 5f, 30f * s), new Vector3(0f, 9f, 6f * s), 2f, 0.6f);
                Shapes.Slab(a, 27f * s, -30f, 31f * s, 30f, 2f, 1f);
                a.Box(new Vector3(s > 0f ? 27f : -31f, 2f, -3f), new Vector3(s > 0f ? 31f : -27f, 6f, 3f));
                a.Ramp(new Vector3(29f * s, 2f, 11f), new Vector3(29f * s, 6f, 3f), 4f, 0.6f);
                a.Ramp(new Vector3(29f * s, 2f, -11f), new Vector3(29f * s, 6f, -3f), 4f, 0.6f);
            }
            Shapes.Slab(a, -16f, -12f, 16f, 12f, -6f, 2f);
            Shapes.Quad(a, new Vector3(6f, -6f, 4f), new Vector3(8f, -2f, 6f));
            a.Box(new Vector3(-3f, -6f, -0.6f), new Vector3(3f, -4.8f, 0.6f));
            Shapes.Slab(a, -6f, -6f, 6f, 6f, 9f, 1.5f);
            a.End(true);
        }

        /// <summary>
        /// Two pads on the basin floor at x ±11, each launching 28 up and 7.25 back toward x 0.
        /// </summary>
        private static Pad[] CascadePads()
        {
            return new Pad[]
            {
                new Pad { Center = new Vector3(11f, -6f, 0f), Half = new Vector2(1f, 1f), Launch = new Vector3(-7.25f, 28f, 0f) },
                new Pad { Center = new Vector3(-11f, -6f, 0f), Half = new Vector2(1f, 1f), Launch = new Vector3(7.25f, 28f, 0f) }
            };
        }

        /// <summary>
        /// Draws a central deck at 0 with a gate frame on each side, side decks at height 5 for x
        /// ±30 to ±40 reached by stairs, catwalks at height 5 along z ±24, a row of posts and lower
        /// slabs at -6 on both z sides.
        /// </summary>
        private static void Scaffold(Arena a)
        {
            a.Begin();
            Shapes.Slab(a, -20f, -14f, 20f, 14f, 0f, 2.5f);
            foreach (float s in new float[] { 1f, -1f })
            {
                // The x pair is swapped for s=-1 so the first corner stays below the second; the
                // next three boxes form two uprights and a lintel at 4 to 4.8.
                float x0 = s > 0f ? 11.4f : -12.6f;
                float x1 = s > 0f ? 12.6f : -11.4f;
                a.Box(new Vector3(x0, 0f, -5.2f), new Vector3(x1, 4f, -4f));
                a.Box(new Vector3(x0, 0f, 4f), new Vector3(x1, 4f, 5.2f));
                a.Box(new Vector3(x0, 4f, -5.2f), new Vector3(x1, 4.8f, 5.2f));
                a.Box(new Vector3(s > 0f ? 16f : -17.2f, 0f, -1.5f), new Vector3(s > 0f ? 17.2f : -16f, 1.4f, 1.5f));
                foreach (float q in new float[] { 1f, -1f })
                {
                    // Supports hang from -11 up to -2.5 under the corners of the central deck.
                    a.Box(new Vector3(s > 0f ? 19.2f : -20f, -11f, q > 0f ? 10f : -10.8f), new Vector3(s > 0f ? 20f : -19.2f, -2.5f, q > 0f ? 10.8f : -10f));
                }
            }
            Shapes.Quad(a, new Vector3(4.5f, 0f, 3f), new Vector3(5.7f, 1.4f, 4.2f));
            Shapes.Slab(a, -6f, -6f, 6f, 6f, 10f, 1.2f);
            foreach (float s in new float[] { 1f, -1f })
            {
                Shapes.Slab(a, 30f * s, -11f, 40f * s, 11f, 5f, 2f);
                float x0 = s > 0f ? 30.6f : -31.8f;
                float x1 = s > 0f ? 31.8f : -30.6f;
                a.Box(new Vector3(x0, 5f, -10.7f), new Vector3(x1, 9f, -9.5f));
                a.Box(new Vector3(x0, 5f, 9.5f), new Vector3(x1, 9f, 10.7f));
                a.Box(new Vector3(x0, 9f, -10.7f), new Vector3(x1, 9.8f, 10.7f));
                a.Box(new Vector3(s > 0f ? 35.5f : -36.5f, 5f, -2f), new Vector3(s > 0f ? 36.5f : -35.5f, 6.4f, 2f));
                foreach (float q in new float[] { 1f, -1f })
                {
                    a.Box(new Vector3(s > 0f ? 30f : -30.8f, -11f, q > 0f ? 1f : -1.8f), new Vector3(s > 0f ? 30.8f : -30f, 3f, q > 0f ? 1.8f : -1f));
                    // Stairs from the central deck edge at x 20 up to height 5 at x 30, the inner
                    // edge of the side deck.
                    Shapes.Stairs(a, new Vector3(20f * s, 0f, 7f * q), new Vector3(30f * s, 5f, 7f * q), 3f);
                }
                a.Box(new Vector3(-0.7f, 0f, s > 0f ? 10.3f : -11.7f), new Vector3(0.7f, 4.2f, s > 0f ? 11.7f : -10.3f));
                Shapes.Slab(a, -4f, 8.5f * s, 4f, 13.5f * s, 5f, 0.8f);
                foreach (float q in new float[] { 1f, -1f })
                {
                    Shapes.Stairs(a, new Vector3(14f * q, 0f, 11f * s), new Vector3(4f * q, 5f, 11f * s), 2.5f);
                }
                // A strip along x=0 from z 13.5 to 23.4, then a long strip at z 23.4 to 24.6 and
                // two strips back at x ±32, forming a height-5 frame on each z side.
                Shapes.Slab(a, -0.6f, 13.5f * s, 0.6f, 23.4f * s, 5f, 0.6f);
                Shapes.Slab(a, -32f, 23.4f * s, 32f, 24.6f * s, 5f, 0.6f);
                Shapes.Slab(a, 31.4f, 11f * s, 32.6f, 23.4f * s, 5f, 0.6f);
                Shapes.Slab(a, -32.6f, 11f * s, -31.4f, 23.4f * s, 5f, 0.6f);
                // Stepping by 8 from -28 gives x = -28, -20, -12, -4, 4, 12, 20, 28: eight posts.
                // The 28.1 limit lets the last post through even if the float sum lands a little
                // above 28.
                for (float x = -28f; x <= 28.1f; x += 8f)
                {
                    a.Box(new Vector3(x - 0.45f, -11f, 24f * s - 0.45f), new Vector3(x + 0.45f, 4.4f, 24f * s + 0.45f));
                }
                Shapes.Slab(a, -16f, 17f * s, 16f, 22f * s, -6f, 1.5f);
                foreach (float q in new float[] { 1f, -1f })
                {
                    a.Box(new Vector3(q > 0f ? 5f : -6.2f, -6f, s > 0f ? 18.5f : -20f), new Vector3(q > 0f ? 6.2f : -5f, -4.6f, s > 0f ? 20f : -18.5f));
                }
            }
            a.End(true);
        }

        /// <summary>
        /// Returns 8 pads. The inner ones at (±8.5,0,±8.5) launch diagonally inward; the lower ones
        /// sit on the slabs at -6 and throw back toward z 0 by 11.5.
        /// </summary>
        private static Pad[] ScaffoldPads()
        {
            List<Pad> p = new List<Pad>();
            foreach (float s in new float[] { 1f, -1f })
            {
                foreach (float q in new float[] { 1f, -1f })
                {
                    p.Add(new Pad { Center = new Vector3(8.5f * s, 0f, 8.5f * q), Half = new Vector2(0.7f, 0.7f), Launch = new Vector3(-4.772925f * s, 26f, -4.772925f * q) });
                    p.Add(new Pad { Center = new Vector3(15f * s, -6f, 19.5f * q), Half = new Vector2(1f, 1f), Launch = new Vector3(0f, 19f, -11.5f * q) });
                }
            }
            return p.ToArray();
        }

        /// <summary>
        /// Draws a thick core slab, then per quarter index 0 to 3 a wall with a gate, battlements,
        /// stairs, an outer court and a corner tower. A central keep to height 7 has two stair sets
        /// and a top slab at 12.
        /// </summary>
        private static void Bastion(Arena a)
        {
            a.Begin();
            Shapes.Slab(a, -16f, -16f, 16f, 16f, 0f, 10f);
            for (int q = 0; q < 4; q++)
            {
                // Every call in this loop passes q, so one set of coordinates near +z feeds all
                // four indices.
                MapKit.TBox(a, q, new Vector3(-20f, -10f, 16f), new Vector3(-13.4f, 5f, 20f));
                MapKit.TBox(a, q, new Vector3(-13.4f, -10f, 16f), new Vector3(-8.6f, 1.2f, 20f));
                MapKit.TBox(a, q, new Vector3(-8.6f, -10f, 16f), new Vector3(-2.5f, 5f, 20f));
                MapKit.TBox(a, q, new Vector3(-13.1f, 1.2f, 16.6f), new Vector3(-11.8f, 2.4f, 19.4f));
                MapKit.TBox(a, q, new Vector3(-10.2f, 1.2f, 16.6f), new Vector3(-8.9f, 3.8f, 19.4f));
                MapKit.TBox(a, q, new Vector3(2.5f, -10f, 16f), new Vector3(16f, 5f, 20f));
                MapKit.TBox(a, q, new Vector3(-2.5f, 3.5f, 16f), new Vector3(2.5f, 5f, 20f));
                MapKit.TBox(a, q, new Vector3(-2.5f, -10f, 16f), new Vector3(2.5f, 0f, 20f));
                // Five battlement x positions on the wall top at height 5.
                foreach (float sx in new float[] { 7.4f, 12.6f, 15f, -7.4f, -15f })
                {
                    MapKit.TBox(a, q, new Vector3(sx - 0.6f, 5f, 19.2f), new Vector3(sx + 0.6f, 6.3f, 20f));
                }
                MapKit.TStairs(a, q, new Vector3(5f, 0f, 14.75f), new Vector3(16f, 5f, 14.75f), 2.5f);
                foreach (float s in new float[] { 1f, -1f })
                {
                    // Min and Max keep the corners ordered when s flips the x values, the same job
                    // the ternaries do elsewhere; for s=-1 this gives x -6 to -2.5.
                    MapKit.TBox(a, q, new Vector3(Mathf.Min(2.5f * s, 6f * s), -3f, 20f), new Vector3(Mathf.Max(2.5f * s, 6f * s), 8f, 23f));
                    MapKit.TBox(a, q, new Vector3(Mathf.Min(4.6f * s, 6f * s), 8f, 22.2f), new Vector3(Mathf.Max(4.6f * s, 6f * s), 9.2f, 23f));
                    MapKit.TBox(a, q, new Vector3(Mathf.Min(6.5f * s, 9f * s), 0f, 38.2f), new Vector3(Mathf.Max(6.5f * s, 9f * s), 1.3f, 39f));
                }
                MapKit.TSlab(a, q, -1.75f, 20f, 1.75f, 30f, 0f, 0.6f);
                MapKit.TSlab(a, q, -11f, 30f, 11f, 39f, 0f, 3f);
                MapKit.TBox(a, q, new Vector3(-3f, 0f, 31.2f), new Vector3(3f, 1.4f, 32f));
                // A corner tower slab at height 9, reached by the ramp below from the wall top at
                // 5.
                MapKit.TSlab(a, q, 23.5f, 23.5f, 30.5f, 30.5f, 9f, 21f);
                MapKit.TRamp(a, q, new Vector3(19.2f, 5f, 19.2f), new Vector3(23.9f, 9f, 23.9f), 2.2f);
                MapKit.TBox(a, q, new Vector3(28.3f, 9f, 29.7f), new Vector3(30.5f, 10.2f, 30.5f));
                MapKit.TBox(a, q, new Vector3(29.7f, 9f, 25f), new Vector3(30.5f, 10.2f, 27.2f));
                MapKit.TBox(a, q, new Vector3(25f, 9f, 29.7f), new Vector3(27.2f, 10.2f, 30.5f));
                MapKit.TBox(a, q, new Vector3(10f, 0f, 1f), new Vector3(11.4f, 1.4f, 4.5f));
            }
            a.Box(new Vector3(-6f, 0f, -6f), new Vector3(6f, 7f, 6f));
            // Steps by 2, so only indices 0 and 2 get keep stairs, a ramp from the wall top and
            // keep battlements.
            for (int q = 0; q < 4; q += 2)
            {
                // Stairs climbing from the core floor to height 7, the top of the central keep box
                // from -6 to 6.
                MapKit.TStairs(a, q, new Vector3(7.25f, 0f, 6.5f), new Vector3(7.25f, 7f, -5.5f), 2.5f);
                MapKit.TRamp(a, q, new Vector3(0f, 5f, 16f), new Vector3(0f, 7f, 6f), 1.6f);
                MapKit.TBox(a, q, new Vector3(-3.2f, 7f, 5.2f), new Vector3(-1.8f, 8.1f, 6f));
                MapKit.TBox(a, q, new Vector3(1.8f, 7f, 5.2f), new Vector3(3.2f, 8.1f, 6f));
                MapKit.TBox(a, q, new Vector3(5.2f, 7f, -1.6f), new Vector3(6f, 8.1f, 0f));
            }
            a.Box(new Vector3(-2f, 7f, -2f), new Vector3(2f, 11f, 2f));
            Shapes.Slab(a, -3f, -3f, 3f, 3f, 12f, 1f);
            a.End(true);
        }

        /// <summary>
        /// Returns 10 pads: two per quarter index (the outer court and the tower top at height 9),
        /// plus two on the keep top at height 7 for indices 0 and 2, matching the two keep stair
        /// sets.
        /// </summary>
        private static Pad[] BastionPads()
        {
            List<Pad> p = new List<Pad>();
            for (int q = 0; q < 4; q++)
            {
                p.Add(MapKit.TPad(q, new Vector3(9.5f, 0f, 31.6f), 0.8f, new Vector3(0f, 20f, -12.5f)));
                p.Add(MapKit.TPad(q, new Vector3(27.8f, 9f, 27.8f), 0.5f, new Vector3(-19.44525f, 20f, -19.44525f)));
            }
            for (int q = 0; q < 4; q += 2)
            {
                p.Add(MapKit.TPad(q, new Vector3(5f, 7f, 1.2f), 0.4f, new Vector3(-3.5f, 22f, 0f)));
            }
            return p.ToArray();
        }

        /// <summary>
        /// Draws a central slab with a block and ramps to its top at 4, and for each index 0 to 3
        /// an outer island at distance 34 to 46 with a back wall. There are no pads; the moving
        /// platforms from DriftMovers carry players between the pieces.
        /// </summary>
        private static void Drift(Arena a)
        {
            a.Begin();
            Shapes.Slab(a, -18f, -18f, 18f, 18f, 0f, 3f);
            a.Box(new Vector3(-5f, 0f, -5f), new Vector3(5f, 4f, 5f));
            for (int q = 0; q < 4; q++)
            {
                MapKit.TRamp(a, q, new Vector3(0f, 0f, 13f), new Vector3(0f, 4f, 5f), 3f);
                MapKit.TBox(a, q, new Vector3(7f, 0f, 11f), new Vector3(12f, 1.4f, 12f));
                MapKit.TBox(a, q, new Vector3(-14f, 0f, 4f), new Vector3(-13f, 1.4f, 8f));
                MapKit.TSlab(a, q, -11f, 34f, 11f, 46f, 0f, 3f);
                MapKit.TBox(a, q, new Vector3(-11f, 0f, 43f), new Vector3(11f, 2.5f, 46f));
                foreach (float s in new float[] { 1f, -1f })
                {
                    MapKit.TRamp(a, q, new Vector3(9.5f * s, 0f, 39f), new Vector3(9.5f * s, 2.5f, 43f), 2.5f);
                }
                MapKit.TBox(a, q, new Vector3(-3f, 0f, 35f), new Vector3(3f, 1.4f, 35.8f));
            }
            a.End(true);
        }

        /// <summary>
        /// Returns 21 movers: four per quarter index in the first loop, one per index in the
        /// second, and one central orbiter. Each At takes time t and returns a Vector3.
        /// </summary>
        private static Mover[] DriftMovers()
        {
            List<Mover> m = new List<Mover>();
            for (int q = 0; q < 4; q++)
            {
                // Alternating phase, 0 for even q and 0.5 for odd, passed as the last PingPong
                // argument.
                double ph = (q % 2 == 0) ? 0d : 0.5d;
                // ph, off and wp are declared inside the loop body, so each lambda keeps its own
                // values; declaring them outside the loop would make every mover share the last
                // q's phase.
                m.Add(MapKit.TMover(q, new Vector3(-2.5f, -1f, 18f), new Vector3(2.5f, 0f, 23f), t => new Vector3(0f, 0f, 11f * (float)MapKit.PingPong(t, 12d, 2.5d, ph))));
                double off = q / 4.0d;
                m.Add(new Mover
                {
                    Min = new Vector3(-2.5f, -2f, -2.5f), Max = new Vector3(2.5f, -1f, 2.5f),
                    At = t =>
                    {
                        // Four orbiters on a radius 53 circle with period 70, spaced by off = q/4.
                        // At t=0, q=0 sits at (0,0,53) and q=1 at (53,0,0).
                        double a = 2d * Math.PI * (t / 70d + off);
                        return new Vector3((float)(53d * Math.Sin(a)), 0f, (float)(53d * Math.Cos(a)));
                    }
                });
                double wp = q * 0.25d;
                // This wall and the next are mirror images in x: -25 + 18 sin(...) ranges -43 to
                // -7, while 25 - 18 sin(...) ranges 7 to 43. Both use period 24 and the phase wp =
                // q × 0.25.
                m.Add(MapKit.TMover(q, new Vector3(-5f, -10f, 59.5f), new Vector3(5f, 8f, 60.5f), t => new Vector3((float)(-25d + 18d * Math.Sin(2d * Math.PI * (t / 24d + wp))), 0f, 0f)));
                m.Add(MapKit.TMover(q, new Vector3(-5f, -10f, 59.5f), new Vector3(5f, 8f, 60.5f), t => new Vector3((float)(25d - 18d * Math.Sin(2d * Math.PI * (t / 24d + wp))), 0f, 0f)));
            }
            for (int q = 0; q < 4; q++)
            {
                double ph = (q % 2 == 0) ? 0d : 0.5d;
                // The offset d goes equally into x and z, so these platforms slide along the
                // diagonal out from (21..25, 21..25).
                m.Add(MapKit.TMover(q, new Vector3(21f, -1f, 21f), new Vector3(25f, 0f, 25f), t => { float d = 9f * (float)MapKit.PingPong(t, 14d, 2d, ph); return new Vector3(d, 0f, d); }));
            }
            m.Add(new Mover
            {
                Min = new Vector3(-4f, 6.4f, -4f), Max = new Vector3(4f, 7f, 4f),
                At = t =>
                {
                    // A centre orbiter of radius 11 and period 34, starting at (0,0,11) at t=0.
                    double a = 2d * Math.PI * t / 34d;
                    return new Vector3((float)(11d * Math.Sin(a)), 0f, (float)(11d * Math.Cos(a)));
                }
            });
            return m.ToArray();
        }

        /// <summary>
        /// Builds the clockwork stage with spawns pairwise opposite at distance 37.5 and its pads,
        /// movers and Build delegate attached.
        /// </summary>
        private static Stage ClockworkStage()
        {
            Stage s = new Stage();
            s.Name = "clockwork"; s.Rec = "large"; s.Gun = GunKind.None;
            s.Half = new Vector3(44f, 16f, 44f); s.Open = true; s.KillY = -18f;
            s.BlastSide = 64f; s.BlastTop = 52f;
            s.Spawns = new Vector3[]
            {
                new Vector3(2.5f, 0f, 37.5f), new Vector3(-2.5f, 0f, -37.5f), new Vector3(37.5f, 0f, -2.5f), new Vector3(-37.5f, 0f, 2.5f),
                new Vector3(-2.5f, 0f, 37.5f), new Vector3(2.5f, 0f, -37.5f), new Vector3(37.5f, 0f, 2.5f), new Vector3(-37.5f, 0f, -2.5f)
            };
            s.Pads = ClockworkPads(); s.Movers = ClockworkMovers(); s.Build = Clockwork;
            return s;
        }

        /// <summary>
        /// Returns a point at radius r, measuring the angle from +z toward +x. Polar(37, 30, 1.5)
        /// gives (18.5, 1.5, 32.04).
        /// </summary>
        private static Vector3 Polar(float r, float deg, float y)
        {
            float u = deg * Mathf.Deg2Rad;
            return new Vector3(r * Mathf.Sin(u), y, r * Mathf.Cos(u));
        }

        /// <summary>
        /// Distance from a rectangle's centre along the flat unit direction u to its edge, given
        /// half sizes hx and hz. The 10000 fallback stands in when a component is near zero, so the
        /// other axis decides. For u=(0.6,0,0.8), hx=hz=2.25: 2.25/0.6 = 3.75 and 2.25/0.8 =
        /// 2.8125, so the result is 2.8125.
        /// </summary>
        private static float ToEdge(Vector3 u, float hx, float hz)
        {
            return Mathf.Min(Mathf.Abs(u.x) > 0.0001f ? hx / Mathf.Abs(u.x) : 10000f, Mathf.Abs(u.z) > 0.0001f ? hz / Mathf.Abs(u.z) : 10000f);
        }

        /// <summary>
        /// Draws a hub slab and, per index k 0 to 3, an arm slab, a platform at radius 37 on the 0
        /// degree line, two stepping platforms at 30 and 60 degrees, three beams linking them and a
        /// small box near the hub.
        /// </summary>
        private static void Clockwork(Arena a)
        {
            a.Begin();
            Shapes.Slab(a, -10.6f, -10.6f, 10.6f, 10.6f, 0f, 2f);
            a.Box(new Vector3(-4.5f, 0f, -4.5f), new Vector3(4.5f, 1.2f, 4.5f));
            for (int k = 0; k < 4; k++)
            {
                MapKit.TSlab(a, k, -6.2f, 10.6f, 6.2f, 15f, 0f, 2f);
                MapKit.TSlab(a, k, -4.5f, 33.5f, 4.5f, 40.5f, 0f, 3f);
                foreach (float deg in new float[] { 30f, 60f })
                {
                    Vector3 c = Polar(37f, deg, 1.5f);
                    // The stepping platform is centred on the Polar point with half size 2.25, the
                    // same sizes Beam gets for the 30 and 60 degree ends.
                    MapKit.TSlab(a, k, c.x - 2.25f, c.z - 2.25f, c.x + 2.25f, c.z + 2.25f, 1.5f, 2.5f);
                }
                // The first beam's 0 degree end uses half sizes 4.5 and 3.5 and height 0, matching
                // the TSlab centred at (0,37) above. The 90 degree end of the third beam uses them
                // swapped, 3.5 and 4.5.
                Beam(a, k, 0f, 0f, 4.5f, 3.5f, 30f, 1.5f, 2.25f, 2.25f);
                Beam(a, k, 30f, 1.5f, 2.25f, 2.25f, 60f, 1.5f, 2.25f, 2.25f);
                Beam(a, k, 60f, 1.5f, 2.25f, 2.25f, 90f, 0f, 3.5f, 4.5f);
                // Polar(9.5, 45, 0) ≈ (6.72, 0, 6.72), a diagonal point just inside the hub slab
                // at 10.6.
                Vector3 m = Polar(9.5f, 45f, 0f);
                MapKit.TBox(a, k, new Vector3(m.x - 1f, 0f, m.z - 1f), new Vector3(m.x + 1f, 1.2f, m.z + 1f));
            }
            a.End(true);
        }

        /// <summary>
        /// Links two platforms centred at radius 37 with a ramp. It finds the flat direction u
        /// between the centres, moves each end from its centre toward the other by that platform's
        /// ToEdge distance minus 0.3, then ramps between those points. The ramp ends 0.3 inside
        /// each platform edge, so it overlaps both.
        /// </summary>
        private static void Beam(Arena a, int k, float deg1, float y1, float hx1, float hz1, float deg2, float y2, float hx2, float hz2)
        {
            Vector3 p1 = Polar(37f, deg1, y1);
            Vector3 p2 = Polar(37f, deg2, y2);
            Vector3 d = new Vector3(p2.x - p1.x, 0f, p2.z - p1.z);
            Vector3 u = d / d.magnitude;
            Vector3 e1 = p1 + u * (ToEdge(u, hx1, hz1) - 0.3f);
            Vector3 e2 = p2 - u * (ToEdge(u, hx2, hz2) - 0.3f);
            MapKit.TRamp(a, k, new Vector3(e1.x, y1, e1.z), new Vector3(e2.x, y2, e2.z), 1.2f);
        }

        /// <summary>
        /// Returns 8 pads, two per index k. The outer one at (0,0,34.8) launches back toward the
        /// hub. The inner one at Polar(11.5,30) ≈ (5.75,0,9.96) launches outward along the same 30
        /// degree line, about (11.75,18,20.35).
        /// </summary>
        private static Pad[] ClockworkPads()
        {
            List<Pad> p = new List<Pad>();
            for (int k = 0; k < 4; k++)
            {
                p.Add(MapKit.TPad(k, new Vector3(0f, 0f, 34.8f), 0.9f, new Vector3(0f, 20f, -22.44f)));
                Vector3 c = Polar(11.5f, 30f, 0f);
                Vector3 u = Polar(1f, 30f, 0f);
                p.Add(MapKit.TPad(k, c, 0.8f, new Vector3(u.x * 23.5f, 18f, u.z * 23.5f)));
            }
            return p.ToArray();
        }

        private static Mover[] ClockworkMovers()
        {
            List<Mover> m = new List<Mover>();
            // Four platforms at radii 18.5 to 30.5, all at the same angle with period 60, so they
            // sweep together in one straight line; at t=15 each sits at (rr,0,0). rr is a foreach
            // variable, fresh per pass, so each lambda keeps its own radius.
            foreach (float rr in new float[] { 18.5f, 22.5f, 26.5f, 30.5f })
            {
                m.Add(new Mover
                {
                    Min = new Vector3(-1.3f, -1.3f, -1.3f), Max = new Vector3(1.3f, -0.3f, 1.3f),
                    At = t =>
                    {
                        double a = 2d * Math.PI * t / 60d;
                        return new Vector3((float)(rr * Math.Sin(a)), 0f, (float)(rr * Math.Cos(a)));
                    }
                });
            }
            foreach (float rr in new float[] { 19.5f, 24f, 28.5f })
            {
                m.Add(new Mover
                {
                    Min = new Vector3(-1.5f, 2.4f, -1.5f), Max = new Vector3(1.5f, 3f, 1.5f),
                    At = t =>
                    {
                        // Three higher platforms with a slow 150 period and a half-turn offset, so
                        // at t=0 they start opposite the low ones at (0,0,-rr).
                        double a = 2d * Math.PI * (t / 150d + 0.5d);
                        return new Vector3((float)(rr * Math.Sin(a)), 0f, (float)(rr * Math.Cos(a)));
                    }
                });
            }
            // This mover and the next share period 16 and amplitude 30, one on x with sine and one
            // on z with cosine. Since sin² + cos² = 1 they are never both at the centre: at t=0
            // this one is at x 0 and the other at z 30; at t=4 they swap.
            m.Add(new Mover
            {
                Min = new Vector3(-3f, -7f, -2f), Max = new Vector3(3f, -6f, 2f),
                At = t => new Vector3((float)(30d * Math.Sin(2d * Math.PI * t / 16d)), 0f, 0f)
            });
            m.Add(new Mover
            {
                Min = new Vector3(-2f, -7f, -3f), Max = new Vector3(2f, -6f, 3f),
                At = t => new Vector3(0f, 0f, (float)(30d * Math.Cos(2d * Math.PI * t / 16d)))
            });
            return m.ToArray();
        }

        /// <summary>
        /// Builds the galleon stage: spawns on the bow deck at height 3 and the stern deck at 3.5,
        /// plus pads, movers and geometry.
        /// </summary>
        private static Stage GalleonStage()
        {
            Stage s = new Stage();
            s.Name = "galleon"; s.Rec = "large"; s.Gun = GunKind.None;
            s.Half = new Vector3(40f, 20f, 50f); s.Open = true; s.KillY = -20f;
            s.BlastSide = 64f; s.BlastTop = 56f;
            s.Spawns = new Vector3[]
            {
                new Vector3(4.5f, 3f, 28f), new Vector3(-4f, 3.5f, -21f), new Vector3(-4.5f, 3f, 28f), new Vector3(4f, 3.5f, -21f),
                new Vector3(2.5f, 3f, 31.5f), new Vector3(-7f, 3.5f, -25.5f), new Vector3(-2.5f, 3f, 31.5f), new Vector3(7f, 3.5f, -25.5f)
            };
            // Three offsets along z, -1.5, 0 and +1.5, stored with the stage next to its spawns.
            s.SpawnOffsets = new Vector3[] { new Vector3(0f, 0f, -1.5f), Vector3.zero, new Vector3(0f, 0f, 1.5f) };
            s.Pads = GalleonPads(); s.Movers = GalleonMovers(); s.Build = Galleon;
            return s;
        }

        /// <summary>
        /// Draws a hull deck at height 0 from z -18 to 26, a raised stern at 3.5 with a quarterdeck
        /// at 7, a bow at 3 stepping down toward z 36, stairs between levels, three masts with
        /// platforms and thin panels, a bowsprit ramp and low rail blocks along both sides.
        /// </summary>
        private static void Galleon(Arena a)
        {
            a.Begin();
            a.Box(new Vector3(-9f, -4f, -18f), new Vector3(9f, 0f, 26f));
            a.Box(new Vector3(-9f, -4f, -36f), new Vector3(9f, 3.5f, -18f));
            a.Box(new Vector3(-9f, -4f, 26f), new Vector3(9f, 3f, 30f));
            a.Box(new Vector3(-6.5f, -3f, 30f), new Vector3(6.5f, 3f, 33f));
            a.Box(new Vector3(-3.5f, -2f, 33f), new Vector3(3.5f, 3f, 36f));
            // Stairs from the deck at z -12 up to the stern deck top at 3.5 at z -18; the next
            // call does the same for the bow at height 3.
            Shapes.SolidStairs(a, new Vector3(0f, 0f, -12f), new Vector3(0f, 3.5f, -18f), 18f);
            Shapes.SolidStairs(a, new Vector3(0f, 0f, 20f), new Vector3(0f, 3f, 26f), 18f);
            a.Box(new Vector3(-5f, 3.5f, -36f), new Vector3(5f, 7f, -29f));
            Shapes.SolidStairs(a, new Vector3(0f, 3.5f, -23f), new Vector3(0f, 7f, -29f), 10f);
            // The three tall boxes are masts at z 12.5, 0 and -20, each with a thin platform: at
            // 9.4 to 10, 12.4 to 13 and 10.4 to 11.
            a.Box(new Vector3(-1f, 0f, 11.5f), new Vector3(1f, 17f, 13.5f));
            a.Box(new Vector3(-3f, 9.4f, 9.5f), new Vector3(3f, 10f, 15.5f));
            a.Box(new Vector3(-8f, 4.5f, 12.2f), new Vector3(8f, 9f, 12.8f));
            a.Box(new Vector3(-1f, 0f, -1f), new Vector3(1f, 21f, 1f));
            a.Box(new Vector3(-3.5f, 12.4f, -3.5f), new Vector3(3.5f, 13f, 3.5f));
            a.Box(new Vector3(-8.5f, 4.5f, -0.3f), new Vector3(8.5f, 12f, 0.3f));
            a.Box(new Vector3(-0.8f, 3.5f, -20.8f), new Vector3(0.8f, 16f, -19.2f));
            a.Box(new Vector3(-2.8f, 10.4f, -22.8f), new Vector3(2.8f, 11f, -17.2f));
            // A narrow ramp from the bow tip at height 3 out and up to height 8 at z 46.
            a.Ramp(new Vector3(0f, 3f, 35.5f), new Vector3(0f, 8f, 46f), 1.2f, 0.6f);
            // Rail blocks at three z positions on both hull sides at x ±7.4 to ±8.6.
            foreach (float z in new float[] { -6f, 6f, 17f })
            {
                foreach (float sx in new float[] { 1f, -1f })
                {
                    a.Box(new Vector3(sx > 0f ? 7.4f : -8.6f, 0f, z - 1f), new Vector3(sx > 0f ? 8.6f : -7.4f, 1.1f, z + 1f));
                }
            }
            a.End(true);
        }

        /// <summary>
        /// Two deck pads launch mostly upward with a slight push toward -z; the third sits on the
        /// stern deck at height 3.5 and throws toward -x, toward the stern mast at x ±0.8.
        /// </summary>
        private static Pad[] GalleonPads()
        {
            return new Pad[]
            {
                new Pad { Center = new Vector3(0f, 0f, 8f), Half = new Vector2(0.8f, 0.8f), Launch = new Vector3(0f, 25f, -4.94f) },
                new Pad { Center = new Vector3(0f, 0f, 18.2f), Half = new Vector2(0.6f, 0.6f), Launch = new Vector3(0f, 24f, -3.09f) },
                new Pad { Center = new Vector3(6f, 3.5f, -19f), Half = new Vector2(0.7f, 0.7f), Launch = new Vector3(-4.05f, 20f, -0.99f) }
            };
        }

        /// <summary>
        /// Two side platforms outside the hull (x ±13.5 to ±20.5) swing along z with period 26 in
        /// opposite directions: at t=6.5 the +x one is at z +24 and the -x one at -24. A third,
        /// below the hull at -8 to -7, swings ±30 in x with period 22.
        /// </summary>
        private static Mover[] GalleonMovers()
        {
            return new Mover[]
            {
                new Mover
                {
                    Min = new Vector3(13.5f, -2f, -4.5f), Max = new Vector3(20.5f, -1f, 4.5f),
                    At = t => new Vector3(0f, 0f, (float)(24d * Math.Sin(2d * Math.PI * t / 26d)))
                },
                new Mover
                {
                    Min = new Vector3(-20.5f, -2f, -4.5f), Max = new Vector3(-13.5f, -1f, 4.5f),
                    At = t => new Vector3(0f, 0f, (float)(-24d * Math.Sin(2d * Math.PI * t / 26d)))
                },
                new Mover
                {
                    Min = new Vector3(-3f, -8f, 1.5f), Max = new Vector3(3f, -7f, 6.5f),
                    At = t => new Vector3((float)(30d * Math.Sin(2d * Math.PI * t / 22d)), 0f, 0f)
                }
            };
        }
    }
}
