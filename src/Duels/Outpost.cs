using UnityEngine;

namespace Cymerio.Duels
{
    // an airfield outpost: a helipad in the middle, and a base in one corner that is repeated
    // half way round in the opposite corner. each base is a hangar, barracks, a watch tower,
    // a bunker and a yard of cover. the 64m x 56m footprint is walled round under a ceiling.
    internal static class OutpostMap
    {
        /// <summary>
        /// Half sizes of the walled footprint, so the ground runs from -32 to 32 in x and from -28
        /// to 28 in z. The walls are 5 high under an 18 high ceiling.
        /// </summary>
        public const float HalfX = 32f, HalfZ = 28f, WallH = 5f, Ceiling = 18f;

        /// <summary>
        /// Material ids index both Palette and Skins, which hold 17 entries each. A new id needs a
        /// row added to both arrays at the same index.
        /// </summary>
        public const int Sand = 0, Concrete = 1, Line = 2, Shed = 3, Roof = 4, Sandbag = 5,
            Olive = 6, Wood = 7, Metal = 8, Glass = 9, Dark = 10, Tire = 11, Net = 12, Drum = 13,
            Floor = 14, Bunk = 15, Light = 16;

        /// <summary>
        /// Hangar footprint is x 2..22 by z -26..-12, with T as the wall thickness and HH as the
        /// wall height. Mez is the top of the mezzanine deck, and the mezzanine spawns stand at
        /// that height.
        /// </summary>
        private const float HX0 = 2f, HX1 = 22f, HZ0 = -26f, HZ1 = -12f, T = 0.3f, HH = 6f, Mez = 3.8f;

        public static readonly Color[][] Palette = new Color[][]
        {
            MapDraw.P(0.80f, 0.69f, 0.50f, 0.70f, 0.60f, 0.43f), // 0 sand - the ground
            MapDraw.P(0.66f, 0.65f, 0.61f, 0.58f, 0.57f, 0.53f), // 1 concrete
            MapDraw.P(0.92f, 0.88f, 0.76f, 0.92f, 0.88f, 0.76f), // 2 helipad markings
            MapDraw.P(0.56f, 0.55f, 0.46f, 0.52f, 0.51f, 0.42f), // 3 building walls
            MapDraw.P(0.44f, 0.45f, 0.40f, 0.40f, 0.41f, 0.36f), // 4 roofs
            MapDraw.P(0.66f, 0.59f, 0.44f, 0.60f, 0.53f, 0.39f), // 5 sandbags
            MapDraw.P(0.38f, 0.42f, 0.27f, 0.34f, 0.38f, 0.24f), // 6 olive drab
            MapDraw.P(0.56f, 0.42f, 0.27f, 0.51f, 0.38f, 0.24f), // 7 wood
            MapDraw.P(0.52f, 0.54f, 0.56f, 0.47f, 0.49f, 0.51f), // 8 metal
            MapDraw.P(0.28f, 0.34f, 0.38f, 0.25f, 0.31f, 0.35f), // 9 glass
            MapDraw.P(0.18f, 0.18f, 0.18f, 0.16f, 0.16f, 0.16f), // 10 dark
            MapDraw.P(0.09f, 0.09f, 0.10f, 0.09f, 0.09f, 0.10f), // 11 tyre black
            MapDraw.P(0.36f, 0.40f, 0.26f, 0.33f, 0.37f, 0.24f), // 12 net
            MapDraw.P(0.40f, 0.30f, 0.22f, 0.36f, 0.27f, 0.20f), // 13 drums
            MapDraw.P(0.48f, 0.47f, 0.44f, 0.44f, 0.43f, 0.40f), // 14 floors
            MapDraw.P(0.42f, 0.46f, 0.32f, 0.38f, 0.42f, 0.29f), // 15 bunk paint
            MapDraw.P(1.00f, 0.55f, 0.20f, 1.00f, 0.45f, 0.15f), // 16 lights
        };

        public static readonly string[] Skins = new string[]
        {
            "dirt", "slabs|grain", "grain", "corrugated", "corrugated", "fabric", "paint",
            "wood", "metal", "glass", "metal", "tire", "leaves", "rust", "slabs", "fabric", "plain+glow",
        };

        // draws the map into sink, which is held in MapDraw.S while drawing.
        public static void Build(IMapSink sink)
        {
            // Every helper draws through MapDraw.S, so it must be set before the first draw. The
            // finally block clears it even if a draw throws.
            MapDraw.S = sink;
            try
            {
                MapDraw.B(0, -HalfX, -1f, -HalfZ, HalfX, 0f, HalfZ, Sand); // ground
                MapDraw.Boundary(HalfX, HalfZ, WallH, Ceiling, Concrete);

                Helipad();
                // one base in a corner, and the same base turned half way round in the opposite corner.
                for (int k = 0; k <= 2; k += 2)
                {
                    Hangar(k);
                    Barracks(k);
                    Tower(k);
                    Bunker(k);
                    Yard(k);
                }
            }
            finally { MapDraw.S = null; }
        }

        /// <summary>
        /// Spawns come in pairs mirrored as (x, z) to (-x, -z), one for each base. The y values sit
        /// on the surfaces beneath: 0.05 hangar floor, 0.1 barracks floor, 0.15 helipad top, 3.8
        /// mezzanine, 5 tower deck.
        /// </summary>
        public static readonly Vector3[] Spawns = new Vector3[]
        {
            new Vector3(12f, 0.05f, -20f), new Vector3(-12f, 0.05f, 20f),   // inside the hangars
            new Vector3(-13f, 0.1f, -22.5f), new Vector3(13f, 0.1f, 22.5f), // the barracks interiors
            new Vector3(-26f, 0f, -10f), new Vector3(26f, 0f, 10f),
            new Vector3(19f, 0f, -1f), new Vector3(-19f, 0f, 1f),           // behind the bunkers
            new Vector3(0f, 0.15f, -4.2f), new Vector3(0f, 0.15f, 4.2f),    // on the helipad
            new Vector3(6f, 3.8f, -24f), new Vector3(-6f, 3.8f, 24f),       // on the hangar mezzanines
            new Vector3(28f, 0f, -18f), new Vector3(-28f, 0f, 18f),
            new Vector3(-28.5f, 5f, -24.5f), new Vector3(28.5f, 5f, 24.5f), // the tower decks
        };

        /// <summary>A gable end for the hangars over x0..x1 by z0..z1, rising from y0 to y1 at
        /// the ridge line apexZ, turned by k quarter turns.</summary>
        private static void GableK(int k, float x0, float x1, float z0, float z1, float apexZ,
            float y0, float y1, int m)
        {
            // Turning flips the signs of the corners, so a and b may come out in either order.
            // Min/Max put them back in low-to-high order before the call, and the ridge z is taken
            // from the turned apex point.
            Vector3 a = MapDraw.Turn(new Vector3(x0, 0f, z0), k), b = MapDraw.Turn(new Vector3(x1, 0f, z1), k),
                c = MapDraw.Turn(new Vector3(0f, 0f, apexZ), k);
            MapDraw.S.Gable(Mathf.Min(a.x, b.x), Mathf.Max(a.x, b.x), Mathf.Min(a.z, b.z), Mathf.Max(a.z, b.z),
                c.z, y0, y1, m);
        }

        private static void Helipad()
        {
            // a low concrete octagon with an H on it and eight lights round the edge
            MapDraw.S.Octagon(Vector3.zero, 6f, 0f, 0.15f, Concrete);
            // The H is two uprights, x -1.6..-1 and 1..1.6, joined by a crossbar. They are only
            // 0.01 thick and sit on the octagon's 0.15 top.
            MapDraw.B(0, -1.6f, 0.15f, -2f, -1f, 0.16f, 2f, Line);
            MapDraw.B(0, 1f, 0.15f, -2f, 1.6f, 0.16f, 2f, Line);
            MapDraw.B(0, -1f, 0.15f, -0.3f, 1f, 0.16f, 0.3f, Line);
            for (int i = 0; i < 8; i++)
            {
                // Eight lights are spaced 45 degrees apart, starting at 22.5. For i = 0, cx = 5.4
                // * sin 22.5° ≈ 2.07 and cz ≈ 4.99. At radius 5.4, each 0.3 wide light sits inside
                // the 6m octagon.
                float a = (22.5f + i * 45f) * Mathf.Deg2Rad;
                float cx = Mathf.Sin(a) * 5.4f, cz = Mathf.Cos(a) * 5.4f;
                MapDraw.B(0, cx - 0.15f, 0.15f, cz - 0.15f, cx + 0.15f, 0.3f, cz + 0.15f, Light);
            }
        }

        // --------------------------- HANGAR (open to the road, with a gable roof) ---------------------------
        private static void Hangar(int k)
        {
            // The floor is inset 0.01 from the hangar footprint on every side, so its edges stay
            // just inside the wall faces.
            MapDraw.B(k, 2.01f, 0f, -25.99f, 21.99f, 0.05f, -12.01f, Floor);
            // The trailing group of four is the front opening, x 6..18 and y 0..5.2. The strip
            // drawn later covers the wall above it.
            MapDraw.WallX(k, HX0, HX1, -12.3f, HZ1, 0f, HH, Shed, 6f, 18f, 0f, 5.2f);      // front, open to the road
            MapDraw.WallX(k, HX0, HX1, HZ0, -25.7f, 0f, HH, Shed, 19f, 20.4f, 0f, 2.4f);   // back door
            MapDraw.WallZ(k, -25.7f, -12.3f, HX0, HX0 + T, 0f, HH, Shed, -16f, -14.6f, 0f, 2.4f,
                          -21f, -18f, 3.6f, 4.8f);                                      // west side door + a window
            MapDraw.WallZ(k, -25.7f, -12.3f, 21.7f, HX1, 0f, HH, Shed, -22f, -20.6f, 0f, 2.4f,
                          -17f, -14f, 3.6f, 4.8f);                                      // east side door + a window
            // The two slopes start at y 5.95, just under the 6m walls, and meet at the ridge z
            // -19, midway between -26 and -12. Their width of 20.8 overhangs the 20m hangar by 0.4
            // at each end.
            MapDraw.Ramp(k, new Vector3(12f, 5.95f, -11.6f), new Vector3(12f, 8.2f, -19f), 20.8f, 0.25f, Roof); // north roof slope
            MapDraw.Ramp(k, new Vector3(12f, 5.95f, -26.4f), new Vector3(12f, 8.2f, -19f), 20.8f, 0.25f, Roof); // south roof slope
            // The gable ends rise from HH to 8 along the same ridge z -19 that the roof slopes
            // meet at.
            GableK(k, HX0, HX0 + T, HZ0, HZ1, -19f, HH, 8f, Shed);
            GableK(k, 21.7f, HX1, HZ0, HZ1, -19f, HH, 8f, Shed);
            // This strip sits on top of the 5.2 high front opening and reaches 0.2 past it on each
            // side.
            MapDraw.B(k, 5.8f, 5.2f, -12.6f, 18.2f, 5.9f, -12.3f, Dark); // strip over the front opening
            // a mezzanine in the back west corner on two legs, with a railing and stairs up to it
            MapDraw.B(k, 2.3f, 3.5f, -25.7f, 10f, Mez, -22.5f, Metal);
            MapDraw.B(k, 9.7f, 0f, -22.8f, 10f, 3.5f, -22.5f, Metal);
            MapDraw.B(k, 2.4f, 0f, -22.8f, 2.7f, 3.5f, -22.5f, Metal);
            MapDraw.RailX(k, 2.3f, 9.9f, -22.55f, Mez, Metal);
            MapDraw.Stairs(k, new Vector3(16f, 0.05f, -24.2f), new Vector3(10f, Mez, -24.2f), 1.4f, Metal);
            MapDraw.B(k, 3f, Mez, -25.6f, 5.4f, 4.6f, -24.6f, Wood); MapDraw.B(k, 7.2f, Mez, -25.6f, 8.4f, 5.6f, -25f, Olive); // crates up top
            // a truck: cab, cab window, bed, canvas cover and wheels
            MapDraw.B(k, 17f, 0.6f, -18f, 19.2f, 2.4f, -15.6f, Olive);
            MapDraw.B(k, 17.6f, 1.6f, -18.02f, 18.8f, 2.2f, -18f, Glass);
            MapDraw.B(k, 11.6f, 0.6f, -18f, 17f, 1.2f, -15.6f, Olive);
            MapDraw.B(k, 11.6f, 1.2f, -18f, 17f, 2.9f, -15.6f, Net);
            foreach (float cx in new float[] { 12.6f, 15.6f, 18.3f })
            {
                MapDraw.B(k, cx - 0.45f, 0f, -18.05f, cx + 0.45f, 0.9f, -17.7f, Tire);
                MapDraw.B(k, cx - 0.45f, 0f, -15.900001f, cx + 0.45f, 0.9f, -15.55f, Tire);
            }
            MapDraw.B(k, 3f, 0.05f, -20.5f, 4.4f, 1.45f, -19.1f, Wood);                // supply crates
            MapDraw.B(k, 3f, 0.05f, -18.9f, 4.4f, 1.45f, -17.5f, Wood);
            MapDraw.B(k, 3.1f, 1.45f, -20.3f, 4.3f, 2.65f, -19.1f, Wood);
            MapDraw.B(k, 7.5f, 0.05f, -15.8f, 9f, 1.3f, -14.4f, Drum);                 // drum
            // a concrete apron in front of the hangar
            MapDraw.B(k, HX0, 0f, HZ1, HX1, 0.04f, -9f, Concrete);
        }

        // --------------------------- BARRACKS ---------------------------
        private static void Barracks(int k)
        {
            // floor, walls with doors and windows, flat roof
            MapDraw.B(k, -24f, -0.5f, HZ0, -10f, 0.1f, -19f, Floor);
            // Walls run from the floor top at 0.1 up to 3.2, where the roof starts. The roof top
            // at 3.5 is where the rooftop sandbags sit and where the east stairs end.
            MapDraw.WallX(k, -24f, -10f, -19.3f, -19f, 0.1f, 3.2f, Shed, -18f, -16.6f, 0.1f, 2.4f,
                          -22.5f, -21f, 1.1f, 2.2f, -14f, -12.5f, 1.1f, 2.2f); // front door and two windows
            MapDraw.WallX(k, -24f, -10f, HZ0, -25.7f, 0.1f, 3.2f, Shed, -20f, -18.5f, 1.1f, 2.2f,
                          -14f, -12.5f, 1.1f, 2.2f); // two back windows
            MapDraw.WallZ(k, -25.7f, -19.3f, -24f, -23.7f, 0.1f, 3.2f, Shed, -23.3f, -21.9f, 0.1f, 2.4f); // west, one door
            MapDraw.WallZ(k, -25.7f, -19.3f, -10.3f, -10f, 0.1f, 3.2f, Shed); // east, solid
            MapDraw.B(k, -24.2f, 3.2f, -26.2f, -9.8f, 3.5f, -18.8f, Roof); // flat roof
            // bunks along the back wall
            foreach (float cx in new float[] { -22.8f, -19f, -15.2f })
            {
                MapDraw.B(k, cx - 0.5f, 0.1f, -25.7f, cx + 0.5f, 1.7f, -23.7f, Bunk);
            }
            MapDraw.B(k, -11.6f, 0.1f, -22.5f, -10.3f, 2.1f, -21.9f, Olive); // lockers
            MapDraw.B(k, -11.6f, 0.1f, -21.7f, -10.3f, 2.1f, -21.1f, Olive);
            MapDraw.B(k, -17f, 0.1f, -21.8f, -15.4f, 0.85f, -20.8f, Wood); // table
            // sandbags on the roof, and the stairs up the east side to it
            MapDraw.B(k, -17.5f, 3.5f, -19.2f, -13f, 4.4f, -18.6f, Sandbag);
            MapDraw.B(k, -17.5f, 3.5f, -21.800001f, -16.9f, 4.4f, -19.2f, Sandbag);
            MapDraw.B(k, -22.2f, 3.5f, -25.6f, -19.6f, 4.4f, -25f, Sandbag);
            MapDraw.Stairs(k, new Vector3(-8.8f, 0f, -18.8f), new Vector3(-8.8f, 3.5f, -24.6f), 1.4f, Metal);
        }

        // --------------------------- TOWER ---------------------------
        private static void Tower(int k)
        {
            foreach (float px in new float[] { -30.3f, -26.7f }) // four legs
                foreach (float pz in new float[] { -26.3f, -22.7f })
                    MapDraw.B(k, px - 0.15f, 0f, pz - 0.15f, px + 0.15f, 7.4f, pz + 0.15f, Wood);
            // The deck spans y 4.75..5, and the tower-deck spawns stand at its top of 5. The legs
            // run up to 7.4 to carry the roof.
            MapDraw.B(k, -30.5f, 4.75f, -26.5f, -26.5f, 5f, -22.5f, Wood); // deck
            MapDraw.B(k, -30.8f, 7.4f, -26.8f, -26.2f, 7.6f, -22.2f, Roof); // roof
            // low walls round the deck, with a gap on the north side where the stairs come up
            MapDraw.B(k, -30.5f, 5f, -26.5f, -26.5f, 6f, -26.38f, Wood);
            MapDraw.B(k, -30.5f, 5f, -26.38f, -30.38f, 6f, -22.5f, Wood);
            MapDraw.B(k, -26.62f, 5f, -26.38f, -26.5f, 6f, -22.5f, Wood);
            // This piece and the next leave a gap at x -29.3..-27.7 in the north wall. The 1.4
            // wide stairs centred on x -28.5 fit through it and end at the deck edge, z -22.5.
            MapDraw.B(k, -30.38f, 5f, -22.62f, -29.3f, 6f, -22.5f, Wood);
            MapDraw.B(k, -27.7f, 5f, -22.62f, -26.62f, 6f, -22.5f, Wood);
            MapDraw.Stairs(k, new Vector3(-28.5f, 0f, -14f), new Vector3(-28.5f, 5f, -22.5f), 1.4f, Wood);
            MapDraw.B(k, -29.9f, 5f, HZ0, -29.1f, 5.6f, -25.2f, Metal); // a metal box on the deck
        }

        // --------------------------- BUNKER ---------------------------
        private static void Bunker(int k)
        {
            // The firing slits run from y 1.4 to 2 in a wall 2.4 high. The roof slab starts at
            // 2.4, and the east stairs end at x 24.3, its edge, at height 3.
            MapDraw.WallX(k, 14f, 24f, -3.8f, -3f, 0f, 2.4f, Concrete, 15f, 17.5f, 1.4f, 2f, 19.5f, 22.5f, 1.4f, 2f); // front, two firing slits
            MapDraw.WallX(k, 14f, 24f, -8f, -7.2f, 0f, 2.4f, Concrete);
            MapDraw.WallZ(k, -7.2f, -3.8f, 14f, 14.8f, 0f, 2.4f, Concrete, -6.4f, -4.6f, 0f, 2.2f);          // west wall, a door
            MapDraw.WallZ(k, -7.2f, -3.8f, 23.2f, 24f, 0f, 2.4f, Concrete);
            MapDraw.B(k, 13.7f, 2.4f, -8.3f, 24.3f, 3f, -2.7f, Concrete); // roof slab
            // stairs up the east side, and a sandbag parapet along the roof's front edge
            MapDraw.Stairs(k, new Vector3(28f, 0f, -5.5f), new Vector3(24.3f, 3f, -5.5f), 1.6f, Sandbag);
            // The parapet is split at x 19..20.5, which leaves a gap in the roof's front edge.
            MapDraw.B(k, 14f, 3f, -3.3f, 19f, 3.7f, -2.7f, Sandbag);
            MapDraw.B(k, 20.5f, 3f, -3.3f, 24f, 3.7f, -2.7f, Sandbag);
            // cover inside
            MapDraw.B(k, 20f, 0f, -7f, 21.4f, 0.9f, -6.2f, Olive);
            MapDraw.B(k, 16.4f, 0f, -6.6f, 17.6f, 0.8f, -5.4f, Wood);
        }

        // --------------------------- YARD ---------------------------
        private static void Yard(int k)
        {
            // sandbag walls
            MapDraw.B(k, -16f, 0f, -9f, -12f, 1.1f, -8.4f, Sandbag);
            MapDraw.B(k, -16f, 0f, -8.4f, -15.4f, 1.1f, -6.4f, Sandbag);
            MapDraw.B(k, -12.6f, 0f, -8.4f, -12f, 1.1f, -6.4f, Sandbag);
            MapDraw.B(k, 5f, 0f, -6.3f, 9f, 1.1f, -5.7f, Sandbag);
            MapDraw.B(k, 26f, 0f, -14.6f, 29.5f, 1.1f, -14f, Sandbag);
            // concrete barriers, a wide foot under a narrower top
            foreach (var c in new[] { new Vector2(-6f, -10.5f), new Vector2(-28f, -4f), new Vector2(24f, -11f) })
            {
                // The foot is 2.8 x 0.6 and 0.35 high. The top is 2.6 x 0.3 and reaches 0.95.
                MapDraw.B(k, c.x - 1.4f, 0f, c.y - 0.3f, c.x + 1.4f, 0.35f, c.y + 0.3f, Concrete);
                MapDraw.B(k, c.x - 1.3f, 0.35f, c.y - 0.15f, c.x + 1.3f, 0.95f, c.y + 0.15f, Concrete);
            }
            // a crate and a box by the helipad
            MapDraw.B(k, -3.6f, 0.15f, -2.6f, -2.2f, 1.55f, -1.2f, Wood);
            MapDraw.B(k, -2.2f, 0.15f, -2.6f, -0.8f, 1.15f, -1.4f, Olive);
            // four posts with a 2.7m high net over them
            foreach (float px in new float[] { -23f, -18f })
                foreach (float pz in new float[] { -16f, -12f })
                    MapDraw.B(k, px - 0.06f, 0f, pz - 0.06f, px + 0.06f, 2.7f, pz + 0.06f, Wood);
            // The net rests at the 2.7m post tops and overhangs the post centres by 0.4 on each
            // side.
            MapDraw.B(k, -23.4f, 2.7f, -16.4f, -17.6f, 2.75f, -11.6f, Net);
            // generator and its box
            MapDraw.B(k, -22f, 0f, -15f, -20.6f, 1.4f, -13.6f, Wood);
            MapDraw.B(k, -20.4f, 0f, -14.6f, -19.2f, 1.2f, -13.4f, Wood);
            // a cluster of drums
            foreach (var d in new[] { new Vector2(25f, -24f), new Vector2(25.8f, -24f), new Vector2(25.4f, -23.2f), new Vector2(26.6f, -24f) })
            {
                MapDraw.B(k, d.x - 0.32f, 0f, d.y - 0.32f, d.x + 0.32f, 0.95f, d.y + 0.32f, Drum);
            }
            // a jeep: body, bonnet, windscreen and wheels
            MapDraw.B(k, -6.2f, 0.5f, -17f, -1.8f, 1.3f, -15.4f, Olive);
            MapDraw.B(k, -4.4f, 1.3f, -17f, -1.8f, 1.5f, -15.4f, Olive);
            MapDraw.B(k, -4.5f, 1.3f, -16.95f, -4.4f, 2f, -15.45f, Glass);
            foreach (float wx in new float[] { -5.4f, -2.6f })
            {
                MapDraw.B(k, wx - 0.38f, 0f, -17.1f, wx + 0.38f, 0.76f, -16.8f, Tire);
                MapDraw.B(k, wx - 0.38f, 0f, -15.6f, wx + 0.38f, 0.76f, -15.3f, Tire);
            }
            // a container and its doors
            MapDraw.B(k, -30.6f, 0f, -12.5f, -28.2f, 2.6f, -6.4f, Olive);
            MapDraw.B(k, -28.2f, 0.1f, -12.4f, -28.16f, 2.5f, -6.5f, Dark);
            // a sandbag corner
            MapDraw.B(k, -8f, 0f, 5.4f, -4f, 1.1f, 6f, Sandbag);
            MapDraw.B(k, -8f, 0f, 3.4f, -7.4f, 1.1f, 5.4f, Sandbag);
            // a mast on a concrete base
            MapDraw.B(k, 30.6f, 0f, -26.4f, 30.9f, 11f, -26.1f, Metal);
            MapDraw.B(k, 30f, 0f, -27f, 31.5f, 0.5f, -25.5f, Concrete);
        }
    }
}
