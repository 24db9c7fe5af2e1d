/*
 * Describes a snowy duel arena as a fixed set of shapes and hands them to an IMapSink. Build
 * stores the sink in the shared static MapDraw.S, draws the ground slab, boundary and centre pond
 * once, then runs the pond-side, lodge, walkway deck, cabin and outdoor builders for turn 0 and
 * again for turn 2, so each of those pieces is repeated at a half turn. Every helper reads
 * MapDraw.S directly, so they only work while Build is running. Material slots are plain ints that
 * index Palette and Skins in step, and Spawns lists points in mirrored pairs.
 */
using UnityEngine;

namespace Cymerio.Duels
{
    // Snowy lodge map. Every part except the centre pond is drawn twice,
    // at quarter turns 0 and 2.
    internal static class LodgeMap
    {
        /// <summary>
        /// Half extents of the play area; the ground slab spans -HalfX..HalfX and -HalfZ..HalfZ,
        /// and props such as the deck cables stop just inside, at z -29.9.
        /// </summary>
        public const float HalfX = 30f;
        public const float HalfZ = 30f;

        /// <summary>
        /// Both heights go only to MapDraw.Boundary, with the stone slot.
        /// </summary>
        public const float WallH = 6f;
        public const float Ceiling = 18f;

        // Every prop shape resolves to one of these slots.
        public const int Snow = 0;
        public const int Ice = 1;
        public const int Log = 2;
        public const int Stone = 3;
        public const int Roof = 4;
        public const int Pine = 5;
        public const int Bark = 6;
        public const int Red = 7;
        public const int Glass = 8;
        public const int Metal = 9;
        public const int Fire = 10;
        public const int Floor = 11;
        public const int Orange = 12;
        public const int Dark = 13;
        public const int Deck = 14;
        public const int Fabric = 15;
        /// <summary>
        /// Indexed by the slot constants above, so entries must stay in the same order; each slot
        /// gets two colour triples through MapDraw.P.
        /// </summary>
        public static readonly Color[][] Palette =
        {
            MapDraw.P(0.92f, 0.94f, 0.97f, 0.84f, 0.87f, 0.91f), // 0 Snow
            MapDraw.P(0.70f, 0.82f, 0.90f, 0.64f, 0.76f, 0.84f), // 1 Ice
            MapDraw.P(0.52f, 0.36f, 0.24f, 0.48f, 0.33f, 0.22f), // 2 Log
            MapDraw.P(0.58f, 0.58f, 0.60f, 0.52f, 0.52f, 0.54f), // 3 Stone
            MapDraw.P(0.90f, 0.92f, 0.95f, 0.40f, 0.28f, 0.20f), // 4 Roof
            MapDraw.P(0.20f, 0.36f, 0.26f, 0.18f, 0.32f, 0.23f), // 5 Pine
            MapDraw.P(0.38f, 0.28f, 0.20f, 0.35f, 0.26f, 0.18f), // 6 Bark
            MapDraw.P(0.70f, 0.18f, 0.16f, 0.64f, 0.16f, 0.14f), // 7 Red
            MapDraw.P(0.32f, 0.40f, 0.48f, 0.29f, 0.36f, 0.44f), // 8 Glass
            MapDraw.P(0.50f, 0.52f, 0.55f, 0.45f, 0.47f, 0.50f), // 9 Metal
            MapDraw.P(1.00f, 0.55f, 0.18f, 1.00f, 0.45f, 0.12f), // 10 Fire
            MapDraw.P(0.56f, 0.42f, 0.28f, 0.52f, 0.39f, 0.26f), // 11 Floor
            MapDraw.P(0.95f, 0.55f, 0.15f, 0.95f, 0.55f, 0.15f), // 12 Orange
            MapDraw.P(0.16f, 0.16f, 0.17f, 0.14f, 0.14f, 0.15f), // 13 Dark
            MapDraw.P(0.48f, 0.36f, 0.25f, 0.44f, 0.33f, 0.23f), // 14 Deck
            MapDraw.P(0.30f, 0.40f, 0.62f, 0.27f, 0.36f, 0.56f), // 15 Fabric
        };

        /// <summary>
        /// Same index order as Palette; several slots share one string, e.g. Ice and Glass both use
        /// "glass".
        /// </summary>
        public static readonly string[] Skins =
        {
            "grain",           // 0 Snow
            "glass",           // 1 Ice
            "siding",          // 2 Log
            "stone",           // 3 Stone
            "grain|wood",      // 4 Roof
            "leaves",          // 5 Pine
            "bark",            // 6 Bark
            "paint",           // 7 Red
            "glass",           // 8 Glass
            "metal",           // 9 Metal
            "plain+glow",      // 10 Fire
            "planks",          // 11 Floor
            "paint",           // 12 Orange
            "metal",           // 13 Dark
            "planks",          // 14 Deck
            "fabric",          // 15 Fabric
        };
        /// <summary>
        /// Sixteen points in pairs where the second is the first with x and z negated, matching the
        /// half-turn copy. Heights follow the surface below: 2.6 is the deck top at (12,-23), 3.7
        /// is F2 on the lodge upper floor, and 0.1 is the cabin floor top.
        /// </summary>
        public static readonly Vector3[] Spawns =
        {
            new Vector3(-19.5f, 0.2f, -20.5f),
            new Vector3(19.5f, 0.2f, 20.5f),
            new Vector3(12f, 2.6f, -23f),
            new Vector3(-12f, 2.6f, 23f),
            new Vector3(-27f, 0f, -6f), new Vector3(27f, 0f, 6f),
            new Vector3(8f, 0f, -9f), new Vector3(-8f, 0f, 9f),
            new Vector3(-12.5f, 3.7f, -18f), new Vector3(12.5f, 3.7f, 18f),
            new Vector3(23.5f, 0.1f, -9.5f), new Vector3(-23.5f, 0.1f, 9.5f),
            new Vector3(-20f, 0f, -28f), new Vector3(20f, 0f, 28f),
            new Vector3(3f, 0f, -18f), new Vector3(-3f, 0f, 18f),
        };

        // ----- plan (lodge quarter, main corner x in [-24,-10], z in [-26,-16]) -----
        const float LX0 = -24f, LX1 = -10f, LZ0 = -26f, LZ1 = -16f, T = 0.35f;
        /// <summary>
        /// F1 is the ground-floor top, C1..F2 the 0.3-thick upper floor slab, and Top the height
        /// where the walls end and the roof slabs start; T above is the wall thickness.
        /// </summary>
        const float F1 = 0.20f, C1 = 3.40f, F2 = 3.70f, Top = 6.60f;

        public static void Build(IMapSink sink)
        {
            // Every helper below draws through this static, so it must be set before any of them
            // runs.
            MapDraw.S = sink;
            // The finally block clears MapDraw.S even if a sink call throws, so later code never
            // sees a stale sink.
            try
            {
                // Ground slab under the whole map, y -1..0; the lodge and cabin floors start at
                // -0.5 so they sit partly inside it.
                MapDraw.B(0, -HalfX, -1f, -HalfZ, HalfX, 0f, HalfZ, Snow);
                MapDraw.Boundary(HalfX, HalfZ, WallH, Ceiling, Stone);
                Pond();
                // Only q = 0 and q = 2 run, so each builder runs exactly twice.
                for (int q = 0; q <= 2; q += 2)
                {
                    PondSide(q);
                    Lodge(q);
                    LiftStation(q);
                    Cabin(q);
                    Outside(q);
                }
            }
            finally
            {
                MapDraw.S = null;
            }
        }

        // Gabled shell given in the frame of turn 0, turned by k.
        static void GableK(int k, float x0, float x1, float z0, float z1, float apexZ,
            float y0, float y1, int m)
        {
            // Turning the two corners can swap their order, so the bounds are rebuilt with Min and
            // Max before Gable gets them.
            Vector3 a = MapDraw.Turn(new Vector3(x0, 0f, z0), k);
            Vector3 b = MapDraw.Turn(new Vector3(x1, 0f, z1), k);
            // Only the apex z is passed on; the apex x of 0 is there only to make a point that
            // Turn accepts.
            Vector3 c = MapDraw.Turn(new Vector3(0f, 0f, apexZ), k);
            MapDraw.S.Gable(Mathf.Min(a.x, b.x), Mathf.Max(a.x, b.x),
                Mathf.Min(a.z, b.z), Mathf.Max(a.z, b.z), c.z, y0, y1, m);
        }

        // ----- frozen pond at the map centre -----
        static void Pond()
        {
            MapDraw.S.Octagon(Vector3.zero, 6.5f, 0f, 0.05f, Ice);
        }

        // ----- rocks and props around the pond -----
        static void PondSide(int k)
        {
            MapDraw.Tn(k, -6.8f, 0.5f, -3.2f, 25f, 1.8f, 1f, 1.4f, Stone);
            MapDraw.Tn(k, 4.5f, 0.6f, -6f, -15f, 2.2f, 1.2f, 1.5f, Stone);
            MapDraw.B(k, 1.8f, 0.05f, -3.6f, 3.4f, 2.2f, -2f, Log);
            MapDraw.B(k, 1.7f, 2.2f, -3.7f, 3.5f, 2.4f, -1.9f, Roof);
            MapDraw.B(k, 2.2f, 0.05f, -2.02f, 3f, 1.9f, -1.98f, Dark);
        }

        // ----- lodge -----
        static void Lodge(int k)
        {
            // Lodge footprint x -24..-10, z -26..-16; every lodge part below is placed relative to
            // these corners.
            MapDraw.B(k, LX0, -0.5f, LZ0, LX1, F1, LZ1, Floor);
            // Numbers after the material come in groups of four, an along-wall range then a height
            // range. The -15..-13.6 group from F2 to 6 lies over the back balcony's x range of
            // -16.5..-11.5.
            MapDraw.WallX(k, LX0, LX1, LZ1 - T, LZ1, F1, Top, Log, // back wall
                -18f, -16.4f, F1, 2.6f, -22.5f, -20.5f, 1f, 2.3f,
              -13.5f, -11.5f, 1f, 2.3f, -15f, -13.6f, F2, 6f,
              -22f, -20f, 4.4f, 5.7f);
            // front wall
            MapDraw.WallX(k, LX0, LX1, LZ0, LZ0 + T, F1, Top, Log,
                -21f, -19.8f, F1, 2.6f, -15f, -13f, 1f, 2.3f,
              -22f, -20f, 4.4f, 5.7f);
            // WallZ spans are along z; the side walls run from LZ0+T to LZ1-T so they fit between
            // the front and back walls.
            MapDraw.WallZ(k, LZ0 + T, LZ1 - T, LX0, LX0 + T, F1, Top, Log,
                -22f, -20f, 1f, 2.3f);
            MapDraw.WallZ(k, LZ0 + T, LZ1 - T, LX1 - T, LX1, F1, Top, Log,
                -19.5f, -18.1f, F1, 2.6f, -24f, -22f, 4.4f, 5.7f);

            // ----- hearth, fire and chimney stack -----
            MapDraw.B(k, LX0 + T, F1, -22.5f, LX0 + 1.4f, 2f, -19.5f, Stone);
            // The 0.04-thick fire sheet straddles the hearth face at LX0+1.4.
            MapDraw.B(k, LX0 + 1.38f, 0.5f, -21.6f, LX0 + 1.42f, 1.2f, -20.4f, Fire);
            // The chimney sits outside the wall, x -24.9..-24, and rises to 10, above the roof
            // ridge at 9.
            MapDraw.B(k, LX0 - 0.9f, 0f, -21.6f, LX0, 10f, -20.4f, Stone);
            // stairs up to the upper floor
            MapDraw.Stairs(k, new Vector3(-11f, F1, -24.95f),
                new Vector3(-17.2f, F2, -24.95f), 1.4f, Floor);
            // upper floor at y=F2 with a stair hole, and its railing
            MapDraw.B(k, LX0 + T, C1, -24f, LX1 - T, F2, LZ1 - T, Floor);
            // The two floor slabs leave open x -17.2..-10.35, z -25.65..-24. That is where the
            // stairs rise: centred on z -24.95 with width 1.4, they fill z -25.65..-24.25,
            // climbing from F1 at x -11 to F2 at x -17.2.
            MapDraw.B(k, LX0 + T, C1, LZ0 + T, -17.2f, F2, -24f, Floor);
            MapDraw.RailX(k, -16.9f, LX1 - 0.6f, -23.95f, F2, Log);
            // back balcony
            MapDraw.B(k, -16.5f, C1, LZ1, -11.5f, F2, LZ1 + 1.4f, Deck);
            // Balcony deck is z -16..-14.6; its rail sits at -14.65, just inside the outer edge.
            MapDraw.RailX(k, -16.5f, -11.5f, LZ1 + 1.35f, F2, Log);
            MapDraw.RailZ(k, LZ1, LZ1 + 1.35f, -16.45f, F2, Log);
            // balcony posts
            foreach (float x in new[] { -16.3f, -11.7f })
            {
                // Posts rise from the ground to C1, the underside of the balcony deck.
                MapDraw.B(k, x - 0.12f, 0f, LZ1 + 1.1f, x + 0.12f, C1, LZ1 + 1.34f, Log);
            }
            // steps down from the balcony to the snow
            MapDraw.Stairs(k, new Vector3(-5.5f, 0f, LZ1 + 0.7f),
                new Vector3(-11.5f, F2, LZ1 + 0.7f), 1.4f, Deck);

            // ----- roof slabs -----
            MapDraw.Ramp(k, new Vector3(-17f, Top - 0.05f, -15.4f),
                new Vector3(-17f, 9f, -21f), 15.2f, 0.3f, Roof);
            // Two slabs rise from the eaves at z -15.4 and -26.6, 0.6 past each wall, to meet at
            // the ridge z -21, y 9. Width 15.2 centred on x -17 gives x -24.6..-9.4, again 0.6
            // past each end wall.
            MapDraw.Ramp(k, new Vector3(-17f, Top - 0.05f, -26.6f),
                new Vector3(-17f, 9f, -21f), 15.2f, 0.3f, Roof);

            // ----- gable end walls and furniture -----
            GableK(k, LX0, LX0 + T, LZ0, LZ1, -21f, Top, 8.8f, Log); // end wall
            // The gables fill from Top up to 8.8, under the ridge at 9, around the same apex z
            // -21.
            GableK(k, LX1 - T, LX1, LZ0, LZ1, -21f, Top, 8.8f, Log); // end wall
            MapDraw.B(k, -21.8f, F1, -18.6f, -19.4f, 1.05f, -17.8f, Fabric);    // sofa
            MapDraw.B(k, -15.5f, F1, -21.8f, -14f, 0.95f, -20.3f, Floor);       // table
            MapDraw.B(k, -22.8f, F2, -20f, -20.8f, 4.3f, -16.8f, Fabric);       // bed
            MapDraw.B(k, -13f, F2, -22.6f, -11.4f, 4.5f, -21.6f, Log);
        }

        // ----- raised walkway deck with a roofed mast -----
        static void LiftStation(int k)
        {
            // deck
            MapDraw.B(k, 8f, 2.35f, LZ0, 20f, 2.6f, -20f, Deck);
            // six posts
            foreach (float gx in new[] { 8.2f, 14f, 19.8f })
            {
                // Three x values times two z values give the six posts, each from the ground to
                // the deck underside at 2.35.
                foreach (float gz in new[] { LZ0 + 0.2f, -20.2f })
                {
                    MapDraw.B(k, gx - 0.15f, 0f, gz - 0.15f, gx + 0.15f, 2.35f, gz + 0.15f, Log);
                }
            }
            // rails, with a gap for the stairs
            MapDraw.RailX(k, 8f, 9.9f, -20.05f, 2.6f, Log);
            // The rail gap x 9.9..12.1 leaves room for the stairs, which are 2 wide centred on x
            // 11, so they cover 10..12.
            MapDraw.RailX(k, 12.1f, 20f, -20.05f, 2.6f, Log);
            MapDraw.RailZ(k, LZ0, -20f, 8.05f, 2.6f, Log);
            // Side rails run the deck's full z range -26..-20 at its two x edges.
            MapDraw.RailZ(k, LZ0, -20f, 19.95f, 2.6f, Log);
            // stairs from the ground up to the deck
            MapDraw.Stairs(k, new Vector3(11f, 0f, LZ1),
                new Vector3(11f, 2.6f, -20f), 2f, Deck);

            // roof posts
            foreach (float rx in new[] { 8.6f, 13.4f })
            {
                // Roof posts stand on the deck top at 2.6 and carry the roof slab at 5..5.25.
                foreach (float rz in new[] { -25.5f, -21.5f })
                {
                    MapDraw.B(k, rx - 0.12f, 2.6f, rz - 0.12f, rx + 0.12f, 5f, rz + 0.12f, Log);
                }
            }

            // roof, a back board, and the mast with its arm
            MapDraw.B(k, 8.2f, 5f, LZ0, 13.8f, 5.25f, -21f, Roof);
            MapDraw.B(k, 8.6f, 2.6f, -25.9f, 13.4f, 3.7f, -25.6f, Log);
            // The mast rises from deck height 2.6 to 7.2, where the 15..19 arm sits on it.
            MapDraw.B(k, 16.6f, 2.6f, -24.2f, 17.4f, 7.2f, -23.4f, Metal);
            MapDraw.B(k, 15f, 7.2f, -24f, 19f, 7.5f, -23.6f, Metal);
            foreach (float rx in new[] { 15.2f, 18.8f })
            {
                // The cable x values match the weight x values below, so each weight hangs from
                // its own cable.
                MapDraw.B(k, rx - 0.03f, 6.9f, -29.9f, rx + 0.03f, 6.96f, -23.6f, Dark); // cable
            }
            // two hanging weights
            foreach (Vector2 c in new[] { new Vector2(15.2f, -27.5f), new Vector2(18.8f, -28.6f) })
            {
                // A 0.06-wide rod from 6.9 down to 4.9, then the red block from 4.9 down to 4.6.
                MapDraw.B(k, c.x - 0.03f, 4.9f, c.y - 0.03f, c.x + 0.03f, 6.9f, c.y + 0.03f, Dark);
                MapDraw.B(k, c.x - 0.6f, 4.6f, c.y - 0.3f, c.x + 0.6f, 4.9f, c.y + 0.3f, Red);
            }
            // two crates
            MapDraw.B(k, 15f, 0f, -24.4f, 16.2f, 1.2f, -23.2f, Log);
            MapDraw.B(k, 9f, 0f, -25.6f, 10.2f, 1.1f, -24.4f, Log);
        }

        // ----- small cabin (x in [20,27], z in [-12,-6]) -----
        static void Cabin(int k)
        {
            // Cabin floor top is 0.1, and the walls and spans below start from that height.
            MapDraw.B(k, 20f, -0.5f, -12f, 27f, 0.1f, -6f, Floor);
            MapDraw.WallX(k, 20f, 27f, -6.3f, -6f, 0.1f, 3f, Log,
                22f, 24.5f, 1.1f, 2.2f);
            MapDraw.WallX(k, 20f, 27f, -12f, -11.7f, 0.1f, 3f, Log,
                23f, 25f, 1.1f, 2.2f);
            // This span starts at floor height 0.1, unlike the 1.1-high spans on the x walls.
            MapDraw.WallZ(k, -11.7f, -6.3f, 20f, 20.3f, 0.1f, 3f, Log,
                -9.7f, -8.3f, 0.1f, 2.4f);
            MapDraw.WallZ(k, -11.7f, -6.3f, 26.7f, 27f, 0.1f, 3f, Log);
            // roof slabs
            MapDraw.Ramp(k, new Vector3(23.5f, 2.95f, -5.6f),
                new Vector3(23.5f, 4.4f, -9f), 7.6f, 0.25f, Roof);
            // Eaves at z -5.6 and -12.4, 0.4 past the walls, meet at z -9, the middle of -12..-6,
            // at y 4.4. Width 7.6 centred on 23.5 overhangs the 7-wide cabin by 0.3 on each side.
            MapDraw.Ramp(k, new Vector3(23.5f, 2.95f, -12.4f),
                new Vector3(23.5f, 4.4f, -9f), 7.6f, 0.25f, Roof);
            // gable ends
            GableK(k, 20f, 20.3f, -12f, -6f, -9f, 3f, 4.3f, Log);
            GableK(k, 26.7f, 27f, -12f, -6f, -9f, 3f, 4.3f, Log);
            MapDraw.B(k, 25.8f, 0.1f, -11.6f, 26.6f, 1f, -10.6f, Dark);
            MapDraw.B(k, 21f, 0.1f, -11.6f, 23f, 0.7f, -10.6f, Fabric);
        }

        // ----- outside -----
        static void PineTree(int k, float x, float z, float h)
        {
            // Trunk height is at least 2.4. For every h passed here (6 to 8), 0.3h is at most 2.4,
            // so trunks come out 2.4 tall; e.g. h = 7 gives 2.1, which is raised to 2.4.
            float trunkH = Mathf.Max(2.4f, h * 0.3f);
            MapDraw.B(k, x - 0.2f, 0f, z - 0.2f, x + 0.2f, trunkH, z + 0.2f, Bark);
            // Three tiers narrow upward with half widths 1.6, 1.1 and 0.6, split at 0.55h and
            // 0.8h. The bottom tier needs 0.55h above trunkH; h = 6 gives 2.4..3.3.
            MapDraw.B(k, x - 1.6f, trunkH, z - 1.6f, x + 1.6f, h * 0.55f, z + 1.6f, Pine);
            MapDraw.B(k, x - 1.1f, h * 0.55f, z - 1.1f, x + 1.1f, h * 0.8f, z + 1.1f, Pine);
            MapDraw.B(k, x - 0.6f, h * 0.8f, z - 0.6f, x + 0.6f, h, z + 0.6f, Pine);
            MapDraw.B(k, x - 0.6f, h, z - 0.6f, x + 0.6f, h + 0.08f, z + 0.6f, Snow); // snow cap
        }

        static void Snowman(int k, float x, float z)
        {
            MapDraw.B(k, x - 0.5f, 0f, z - 0.5f, x + 0.5f, 0.9f, z + 0.5f, Snow);
            MapDraw.B(k, x - 0.35f, 0.9f, z - 0.35f, x + 0.35f, 1.5f, z + 0.35f, Snow);
            MapDraw.B(k, x - 0.25f, 1.5f, z - 0.25f, x + 0.25f, 1.95f, z + 0.25f, Snow);
            // The nose starts at the head's +z face (z + 0.25) and extends 0.25 further.
            MapDraw.B(k, x - 0.05f, 1.68f, z + 0.25f, x + 0.05f, 1.75f, z + 0.50f, Orange);   // carrot nose
            MapDraw.B(k, x - 0.3f, 1.95f, z - 0.3f, x + 0.3f, 2f, z + 0.3f, Dark);            // hat brim
            MapDraw.B(k, x - 0.2f, 2f, z - 0.2f, x + 0.2f, 2.3f, z + 0.2f, Dark);             // hat
        }

        static void Fence(int k, float x0, float x1, float z)
        {
            // The 0.01 slack keeps an end post at x1 when repeated adding of 2 lands just above
            // it. Posts only fall on x0 plus multiples of 2: (-30, -25) gives posts at -30, -28
            // and -26, while (20, 27) gives 20, 22, 24 and 26.
            for (float x = x0; x <= x1 + 0.01f; x += 2f)
            {
                MapDraw.B(k, x - 0.08f, 0f, z - 0.08f, x + 0.08f, 1.1f, z + 0.08f, Log);
            }
            // The two rails run the full x0..x1 span whatever the post count.
            MapDraw.B(k, x0, 0.45f, z - 0.05f, x1, 0.6f, z + 0.05f, Log);
            MapDraw.B(k, x0, 0.85f, z - 0.05f, x1, 1f, z + 0.05f, Log);
        }

        static void Outside(int k)
        {
            // Tree heights range from 6 to 8.
            PineTree(k, -6f, -12.5f, 7f);
            PineTree(k, 4f, -13.5f, 6f);
            PineTree(k, -28f, -13f, 8f);
            PineTree(k, 28f, -2.5f, 7.5f);
            PineTree(k, -2f, -27f, 6.5f);
            PineTree(k, 24f, -17f, 7f);
            Snowman(k, -4f, -7f);
            Snowman(k, 15f, -12f);

            // log piles
            MapDraw.B(k, -9.2f, 0f, -24f, -8f, 1.2f, -20.6f, Log);
            MapDraw.B(k, 27.3f, 0f, -11f, 28.5f, 1f, -8f, Log);
            Fence(k, -30f, -25f, -13.5f);
            Fence(k, 20f, 27f, -14.5f);
            // sled and a bench
            MapDraw.B(k, -9.4f, 0f, -6.6f, -8.2f, 0.35f, -5.8f, Red);
            MapDraw.B(k, 7f, 0f, -3.5f, 9f, 0.45f, -3f, Log);
            MapDraw.B(k, 7f, 0.45f, -3.5f, 9f, 0.95f, -3.35f, Log);
            // low snow walls
            MapDraw.B(k, -14f, 0f, -9f, LX1, 1.3f, -8.4f, Snow);
            MapDraw.B(k, -14f, 0f, -8.4f, -13.4f, 1.3f, -6.6f, Snow);
            MapDraw.B(k, -10.6f, 0f, -8.4f, LX1, 1.3f, -6.6f, Snow);
            MapDraw.B(k, 13f, 0f, -5f, 15.6f, 1.1f, -3.4f, Snow);

            // snow bank
            MapDraw.B(k, -1.5f, 0f, -21.5f, 1.5f, 1.2f, -20f, Snow);
            // three-sided shelter with a roof and a log pile inside
            MapDraw.B(k, -22f, 0f, 3.8f, -18f, 2.4f, 4.1f, Log);
            MapDraw.B(k, -22f, 0f, 1.2f, -21.7f, 2.4f, 3.8f, Log);
            MapDraw.B(k, -18.3f, 0f, 1.2f, -18f, 2.4f, 3.8f, Log);
            MapDraw.B(k, -22.2f, 2.4f, 1f, -17.8f, 2.6f, 4.3f, Roof);
            MapDraw.B(k, -21.6f, 0f, 2.6f, -18.4f, 1.2f, 3.7f, Log);
            // sled on metal runners
            MapDraw.B(k, 16f, 0.2f, -7.9f, 18.2f, 1f, -7f, Red);
            MapDraw.B(k, 16.2f, 1f, -7.8f, 17f, 1.2f, -7.1f, Dark);
            MapDraw.B(k, 15.8f, 0f, -8f, 18.4f, 0.2f, -7.8f, Metal);
            MapDraw.B(k, 15.8f, 0f, -7.1f, 18.4f, 0.2f, -6.9f, Metal);
            // snow drifts against the boundary
            MapDraw.Ramp(k, new Vector3(-12f, 0f, -27.8f),
                new Vector3(-12f, 0.9f, -30f), 10f, 0.9f, Snow);
            // Drifts rise from 0 to 0.9 over the last 2.2 units before the boundary at 30; the
            // first runs along z, this one along x.
            MapDraw.Ramp(k, new Vector3(27.8f, 0f, -20f),
                new Vector3(30f, 0.9f, -20f), 8f, 0.9f, Snow);

            // pole lights
            foreach (Vector2 lp in new[] { new Vector2(-8f, -13.6f), new Vector2(6f, -19f) })
            {
                // Each pole is 3.6 tall with a Fire-slot cap from 3.6 to 4.1.
                MapDraw.B(k, lp.x - 0.08f, 0f, lp.y - 0.08f, lp.x + 0.08f, 3.6f, lp.y + 0.08f, Dark);
                MapDraw.B(k, lp.x - 0.25f, 3.6f, lp.y - 0.25f, lp.x + 0.25f, 4.1f, lp.y + 0.25f, Fire);
            }
        }
    }
}
