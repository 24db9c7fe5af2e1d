using UnityEngine;

namespace Cymerio.Duels
{
    // an underground station: a tiled platform along -z behind a hazard edge, a sunken
    // track bed with sleepers and rails, one train car resting on the tracks with open
    // doorways, a row of pillars, benches, vending machines and kiosks on the platform,
    // and a ticket hall raised at the east end, reached by two broad staircases.
    internal static class SubwayMap
    {
        public const float HalfX = 32f;
        public const float HalfZ = 14f;
        public const float WallH = 8f;
        public const float Ceiling = 18f;   // top of the boundary walls
        private const float Pit = -1.2f;    // track floor
        private const float Hall = 4f;

        /// <summary>
        /// Each index is also the position of its entry in Palette and Skins. A new material must
        /// be appended to all three in the same place.
        /// </summary>
        public const int Tile = 0, Wall = 1, Band = 2, PitFloor = 3, Rail = 4, Wood = 5,
                         Train = 6, Stripe = 7, Glass = 8, Dark = 9, Edge = 10, Light = 11,
                         Steel = 12, Seat = 13, Vending = 14, Ceil = 15, Kiosk = 16;

        /// <summary>
        /// Draws the whole station into sink. MapDraw.S holds the sink only while the build runs,
        /// and the finally clears it even when a step throws, so later MapDraw calls never reach a
        /// stale sink.
        /// </summary>
        public static void Build(IMapSink sink)
        {
            MapDraw.S = sink;
            try
            {
                MapDraw.Boundary(HalfX, HalfZ, WallH, Ceiling, Wall);
                // The slab is drawn once, with k = 0, outside the loop because it spans both
                // halves. It reaches one unit past HalfX and HalfZ on every side, and its
                // underside at WallH is where the pillars and lamp panels end.
                MapDraw.B(0, -33f, WallH, -15f, 33f, WallH + 0.4f, 15f, Ceil); // the ceiling slab

                // Only k = 0 and k = 2 run. Each helper draws one half in local coordinates, and k
                // picks which half.
                for (int k = 0; k <= 2; k += 2)
                {
                    Floor(k);
                    Track(k);
                    TrainCar(k);
                    Pillars(k);
                    TicketHall(k);
                    PlatformProps(k);
                    Walls(k);
                }
            }
            finally { MapDraw.S = null; }
        }

        private static void Floor(int k)
        {
            MapDraw.B(k, -HalfX, -1f, -HalfZ, HalfX, 0f, -4f, Tile);            // platform
            // The strip overlaps the platform's last 0.6 and stands 0.01 above its top, so it
            // shows instead of sharing a surface with the tiles.
            MapDraw.B(k, -HalfX, -1f, -4.6f, HalfX, 0.01f, -3.99f, Edge);        // the platform edge strip
            MapDraw.B(k, -HalfX, Pit - 0.4f, -4f, HalfX, Pit, 0f, PitFloor);     // track bed
            // These steps climb from the track bed (Pit, z -1.6) up to the platform (0, z -3.9), a
            // rise of 1.2 over 2.3 at x 29.5, beneath the ticket hall floor.
            MapDraw.Stairs(k, new Vector3(29.5f, Pit, -1.6f), new Vector3(29.5f, 0f, -3.9f), 2.5f, Tile);
        }

        private static void Track(int k)
        {
            // From x -31.5 in steps of 1.1 while x < 32, this lays 58 sleepers, the last from 31.2
            // to 31.45. Their tops sit at Pit + 0.08, half the rail height, and each spans both
            // rails.
            for (float x = -HalfX + 0.5f; x < HalfX; x += 1.1f)
                MapDraw.B(k, x, Pit, -3.1f, x + 0.25f, -1.12f, -0.9f, Wood);     // sleepers
            MapDraw.B(k, -HalfX, Pit, -2.8f, HalfX, Pit + 0.16f, -2.7f, Rail);   // rails
            MapDraw.B(k, -HalfX, Pit, -1.3f, HalfX, Pit + 0.16f, -1.2f, Rail);
        }

        // a train car resting on the tracks: bogies under a floor at platform height, a
        // platform-side wall with three open doorways, a solid far wall, end caps and a
        // roof, windows on both long sides, stripes, a bench and grab poles inside.
        private static void TrainCar(int k)
        {
            // Bogie tops at Pit + 0.9 meet the underside of the car floor.
            foreach (float c in new[] { -13.5f, -2f })
                MapDraw.B(k, c - 1.2f, Pit + 0.16f, -3.1f, c + 1.2f, Pit + 0.9f, -0.9f, Dark); // bogies

            // The car is 18 long, and its floor top is 0, level with the platform. The doorway
            // offsets give openings at x -13.5 to -11.5, -8 to -6 and -2.5 to -0.5, each 2 wide
            // and 2.1 high in a 2.6 wall. Moving x0 moves the doorways, but the windows, stripes,
            // bench and poles are absolute and stay put.
            float x0 = -16f, x1 = 2f;
            MapDraw.B(k, x0, Pit + 0.9f, -3.4f, x1, 0f, -0.6f, Train);
            // platform-side wall with its doorways
            MapDraw.WallX(k, x0, x1, -3.4f, -3.28f, 0f, 2.6f, Train, x0 + 2.5f, x0 + 4.5f, 0f, 2.1f, x0 + 8f, x0 + 10f, 0f, 2.1f, x0 + 13.5f, x0 + 15.5f, 0f, 2.1f);
            // far wall, closed
            MapDraw.WallX(k, x0, x1, -0.72f, -0.6f, 0f, 2.6f, Train);
            // the end caps
            MapDraw.B(k, x0, 0f, -3.28f, x0 + 0.12f, 2.6f, -0.72f, Train);
            MapDraw.B(k, x1 - 0.12f, 0f, -3.28f, x1, 2.6f, -0.72f, Train);
            MapDraw.B(k, x0 - 0.05f, 2.6f, -3.45f, x1 + 0.05f, 2.9f, -0.55f, Train); // the roof
            // windows on both long sides
            foreach (Vector2 r in new[] { new Vector2(-15.6f, -13.6f), new Vector2(-11.4f, -8.1f), new Vector2(-5.9f, -2.6f), new Vector2(-0.4f, 1.6f) })
            {
                // The panes sit 0.03 outside each wall's outer face (-3.4 and -0.6), and every
                // range falls between doorways.
                MapDraw.B(k, r.x, 1f, -3.43f, r.y, 1.9f, -3.4f, Glass);
                MapDraw.B(k, r.x, 1f, -0.6f, r.y, 1.9f, -0.57f, Glass);
            }
            // stripes along the outside
            MapDraw.B(k, x0, 0.55f, -0.6f, x1, 0.75f, -0.56f, Stripe);
            // The platform-side stripe is split to leave the doorways clear. Each range stops
            // short of an opening, for example -15.8 to -13.6 ends before the doorway at -13.5.
            foreach (Vector2 r in new[] { new Vector2(-15.8f, -13.6f), new Vector2(-11.4f, -8.1f), new Vector2(-5.9f, -2.6f), new Vector2(-0.4f, 1.6f) })
                MapDraw.B(k, r.x, 0.55f, -3.44f, r.y, 0.75f, -3.4f, Stripe);
            // a bench along the far wall and the grab poles
            MapDraw.B(k, -15.5f, 0f, -1.22f, 1.5f, 0.45f, -0.72f, Seat);
            // Each pole stands at the middle of a doorway: -12.5, -7 and -1.5.
            foreach (float cx in new[] { -12.5f, -7f, -1.5f })
                MapDraw.B(k, cx - 0.04f, 0f, -2.24f, cx + 0.04f, 2.6f, -2.16f, Steel);
        }

        // square pillars with base bands along the platform
        private static void Pillars(int k)
        {
            // x runs from -28 to 28 in steps of 8, and the |x| > 23 test drops both ends. That
            // leaves six pillars at ±4, ±12 and ±20, whose 8-high tops meet the ceiling slab.
            for (float x = -28f; x <= 28f; x += 8f)
            {
                if (Mathf.Abs(x) > 23f) continue;
                MapDraw.B(k, x - 0.35f, 0f, -7.35f, x + 0.35f, 8f, -6.65f, Wall);
                MapDraw.B(k, x - 0.4f, 0f, -7.4f, x + 0.4f, 1f, -6.6f, Band);
            }
        }

        // benches along the back wall, vending machines, a kiosk, barriers on the
        // platform, and lamp panels in the ceiling
        private static void PlatformProps(int k)
        {
            foreach (float x in new[] { -27f, -4f, 8f })
            {
                MapDraw.B(k, x - 1.2f, 0f, -12.4f, x + 1.2f, 0.45f, -11.9f, Wood);
                MapDraw.B(k, x - 1.2f, 0.45f, -12.4f, x + 1.2f, 0.95f, -12.3f, Wood);
            }
            MapDraw.B(k, -12f, 0f, -14f, -10.8f, 2f, -13.2f, Vending);
            MapDraw.B(k, -10.6f, 0f, -14f, -9.4f, 2f, -13.2f, Vending);
            MapDraw.B(k, 2.6f, 0f, -13.6f, 3.2f, 1f, -13f, Steel);               // bin
            MapDraw.B(k, -1.5f, 0f, -12f, 1.5f, 2.6f, -9.5f, Kiosk);             // kiosk (walk around it)
            // The cap overhangs the kiosk by 0.2 on each side.
            MapDraw.B(k, -1.7f, 2.6f, -12.2f, 1.7f, 2.8f, -9.3f, Wall);
            // barriers with posts at either end
            foreach (float a in new[] { -14f, 17f })
            {
                MapDraw.B(k, a - 0.7f, 0f, -9.6f, a + 0.7f, 1.9f, -9.4f, Band);
                MapDraw.B(k, a - 0.75f, 0f, -9.7f, a - 0.65f, 1.95f, -9.3f, Steel);
                MapDraw.B(k, a + 0.65f, 0f, -9.7f, a + 0.75f, 1.95f, -9.3f, Steel);
            }
            // Nine panels sit at x -28 to 20. The last ends at 23, short of the ticket hall at 24,
            // and the panel tops at 8 touch the slab.
            for (float x = -28f; x < 24f; x += 6f)                              // the run of lamp panels
                MapDraw.B(k, x, 7.85f, -10.2f, x + 3f, 8f, -9.8f, Light);
            // a thin post on the pillar line with a band across it
            MapDraw.B(k, -8.05f, 3f, -7.05f, -7.95f, 8f, -6.95f, Steel);
            // The post at x -8 is on the pillar line (z -7), halfway between the pillars at -12
            // and -4. It starts at 3, inside this band's 2.6 to 3.2.
            MapDraw.B(k, -9.5f, 2.6f, -7.1f, -6.5f, 3.2f, -6.9f, Band);
        }

        // bands on the back wall and the dark tunnel mouth at the east end of the track bed
        private static void Walls(int k)
        {
            MapDraw.B(k, -HalfX, 1.2f, -14f, HalfX, 1.6f, -13.95f, Band);
            // This is a 0.05-thick panel against the east boundary, covering the track bed's
            // cross-section from Pit to 2.4.
            MapDraw.B(k, 31.95f, Pit, -3.9f, HalfX, 2.4f, 0f, Dark);
            foreach (float x in new[] { -18f, 4f }) MapDraw.B(k, x, 2.8f, -14f, x + 5f, 3.8f, -13.94f, Band); // wall panels
        }

        // the ticket hall in the east: a raised floor on columns, two broad staircases up
        // to it, a railing along its edge, a kiosk with a glass screen, and lamp panels
        private static void TicketHall(int k)
        {
            // Each pass draws the hall floor across the full z range, with its top at Hall. The
            // columns below end at 3.7, its underside.
            MapDraw.B(k, 24f, 3.7f, -HalfZ, HalfX, Hall, HalfZ, Tile);
            foreach (float z in new[] { -13f, -4.6f, 4.6f, 13f })
                MapDraw.B(k, 24.1f, 0f, z - 0.3f, 24.7f, 3.7f, z + 0.3f, Wall); // columns under the hall floor
            // Each flight rises 4 over a 10 run. It is 2.5 wide and centred at z ±12.75, so it
            // runs from |z| 11.5 to the back wall at 14.
            MapDraw.Stairs(k, new Vector3(14f, 0f, -12.75f), new Vector3(24f, Hall, -12.75f), 2.5f, Tile);
            MapDraw.Stairs(k, new Vector3(14f, 0f, 12.75f), new Vector3(24f, Hall, 12.75f), 2.5f, Tile);
            // The railing stops at z ±11.4, just inside the stair heads at ±11.5, so both
            // staircases open onto the hall.
            MapDraw.RailZ(k, -11.4f, 11.4f, 24.05f, Hall, Steel);
            // This makes twelve posts, each 1.1 deep with 1.3 gaps, from z -14 to 13.5.
            for (float z = -14f; z < 13.5f; z += 2.4f)
                MapDraw.B(k, 27.8f, Hall, z, 28.2f, 5f, z + 1.1f, Steel);
            // a ticket kiosk with a glass screen and a hood
            MapDraw.B(k, 29.6f, Hall, -2f, 31.6f, 5.1f, 2f, Kiosk);
            MapDraw.B(k, 29.6f, 5.1f, -2f, 31.6f, 6.4f, 2f, Glass);
            MapDraw.B(k, 29.5f, 6.4f, -2.1f, 31.7f, 6.6f, 2.1f, Kiosk);                 // the hood
            MapDraw.B(k, 31.2f, Hall, -10f, HalfX, 6f, -8.8f, Vending);
            for (float z = -12f; z < 12f; z += 6f)                              // lamp panels
                MapDraw.B(k, 27f, 7.85f, z, 29f, 8f, z + 0.4f, Light);
        }

        // per-variant recolours, one entry per material in index order
        public static readonly Color[][] Palette =
        {
            MapDraw.P(.70f, .68f, .64f, .62f, .60f, .57f), //tile
            MapDraw.P(.90f, .90f, .87f, .88f, .88f, .85f), //wall
            MapDraw.P(.20f, .42f, .60f, .18f, .38f, .55f), //band
            MapDraw.P(.30f, .29f, .28f, .33f, .32f, .31f), //pitfloor
            MapDraw.P(.55f, .56f, .58f, .40f, .40f, .42f), //rail
            MapDraw.P(.40f, .30f, .22f, .36f, .27f, .20f), //wood
            MapDraw.P(.82f, .83f, .84f, .76f, .77f, .78f), //train
            MapDraw.P(.80f, .20f, .18f, .74f, .18f, .16f), //stripe
            MapDraw.P(.26f, .34f, .42f, .24f, .31f, .38f), //glass
            MapDraw.P(.14f, .14f, .15f, .12f, .12f, .13f), //dark
            MapDraw.P(.92f, .76f, .20f, .30f, .30f, .30f), //edge
            MapDraw.P(1f, .97f, .88f, 1f, .97f, .88f),    //light
            MapDraw.P(.58f, .60f, .63f, .52f, .54f, .57f), //steel
            MapDraw.P(.24f, .36f, .58f, .22f, .32f, .52f), //seat
            MapDraw.P(.70f, .20f, .22f, .64f, .18f, .20f), //vending
            MapDraw.P(.42f, .42f, .43f, .38f, .38f, .39f), //ceiling
            MapDraw.P(.24f, .46f, .36f, .22f, .42f, .33f), //kiosk
        };

        // surface skins, one per material in index order
        public static readonly string[] Skins =
        {
            "paving|grain", // tile
            "bricks",       // wall
            "bricks",       // band
            "rock",         // pitfloor
            "metal",        // rail
            "wood",         // wood
            "paint",        // train
            "paint",        // stripe
            "glass",        // glass
            "metal",        // dark
            "hazard|metal", // edge
            "plain+glow",   // light
            "metal",        // steel
            "fabric",       // seat
            "paint",        // vending
            "slabs",        // ceiling
            "paint",        // kiosk
        };

        /// <summary>
        /// Heights match the floor below each point: 0 on the platform and inside the car, Hall (4)
        /// in the ticket hall, and Pit (-1.2) on the track bed. Entries come in pairs negated in x
        /// and z, one for each half.
        /// </summary>
        public static readonly Vector3[] Spawns =
        {
            new Vector3(-19f, 0, -9.8f),
            new Vector3(19f, 0, 9.8f),
            new Vector3(30f, 4, -6f),     //ticket hall
            new Vector3(-30f, 4, 6f),
            new Vector3(-8f, 0, -2f),
            new Vector3(8f, 0, 2f),
            new Vector3(11f, 0, -10.5f),
            new Vector3(-11f, 0, 10.5f),
            new Vector3(-30f, -1.2f, -0.3f),
            new Vector3(30f, -1.2f, 0.3f),
            new Vector3(16f, 0, -5.8f),
            new Vector3(-16f, 0, 5.8f),
            new Vector3(-12f, 0, -10.5f),
            new Vector3(12f, 0, 10.5f),
            new Vector3(26.5f, 4, 10.5f),
            new Vector3(-26.5f, 4, -10.5f),
        };
    }
}
