/*
 * Builds a walled freight-yard duel map from boxes, walls, rails and stairs drawn through MapDraw,
 * together with a shared color palette, matching texture names and spawn points. Build stores the
 * sink in MapDraw.S and lays the floor, boundary and center rail track once. It then runs the
 * warehouse, container, crane, yard and boxcar helpers twice, with k = 0 and k = 2, and clears the
 * sink afterward. The helpers are private and are reached only from Build, while MapDraw.S holds
 * the sink. Colors and skins are chosen by the integer constants declared below.
 */
using UnityEngine;

namespace Cymerio.Duels
{
    static class ShipyardMap
    {
        /// <summary>
        /// Nineteen entries, one for each palette constant from Concrete (0) to Cream (18), each
        /// built by MapDraw.P from six float channels. A new material needs an entry appended here,
        /// one in Skins and a constant with the next index.
        /// </summary>
        public static readonly Color[][] Palette = new[] {
            MapDraw.P(.64f,.63f,.6f,.56f,.55f,.52f), MapDraw.P(.22f,.23f,.25f,.26f,.26f,.27f),
            MapDraw.P(.9f,.76f,.24f,.9f,.76f,.24f), MapDraw.P(.55f,.57f,.6f,.5f,.52f,.55f),
            MapDraw.P(.52f,.30f,.20f,.48f,.27f,.18f), MapDraw.P(.70f,.20f,.16f,.62f,.17f,.14f),
            MapDraw.P(.22f,.40f,.66f,.19f,.35f,.58f), MapDraw.P(.26f,.52f,.33f,.22f,.46f,.29f),
            MapDraw.P(.90f,.50f,.16f,.82f,.45f,.14f), MapDraw.P(.86f,.87f,.86f,.78f,.79f,.78f),
            MapDraw.P(.93f,.74f,.16f,.88f,.69f,.14f), MapDraw.P(.60f,.45f,.30f,.55f,.41f,.27f),
            MapDraw.P(.20f,.20f,.22f,.18f,.18f,.20f), MapDraw.P(.24f,.32f,.38f,.22f,.29f,.35f),
            MapDraw.P(.42f,.50f,.56f,.38f,.46f,.52f), MapDraw.P(.36f,.38f,.40f,.33f,.35f,.37f),
            MapDraw.P(.48f,.48f,.47f,.44f,.44f,.43f), MapDraw.P(.09f,.09f,.10f,.09f,.09f,.10f),
            MapDraw.P(.90f,.86f,.74f,.86f,.82f,.70f) };

        /// <summary>
        /// Indexed by the same palette constants as Palette, so both arrays must keep 19 entries in
        /// the same order; for example Rust (4) maps to "rust", and Red through White (5 to 9) all
        /// map to "corrugated".
        /// </summary>
        public static readonly string[] Skins = new[] {
            "slabs|grain", "asphalt", "grain", "metal", "rust", "corrugated", "corrugated",
            "corrugated", "corrugated", "corrugated", "paint", "wood", "metal", "glass",
            "corrugated", "corrugated", "slabs", "tire", "siding" };

        /// <summary>
        /// Eight pairs: each odd entry is the even entry before it with X and Z negated, e.g. (-19,
        /// .05, -18.2) and (19, .05, 18.2), so every pair is point-symmetric about the map center.
        /// </summary>
        public static readonly Vector3[] Spawns = {
            new Vector3(-19f, .05f, -18.2f), new Vector3(19f, .05f, 18.2f),
            new Vector3(30f, 0f, -18f), new Vector3(-30f, 0f, 18f),
            new Vector3(-31f, 0f, -3f), new Vector3(31f, 0f, 3f),
            new Vector3(-3f, 0f, -11f), new Vector3(3f, 0f, 11f),
            new Vector3(-34f, 0f, -24.8f), new Vector3(34f, 0f, 24.8f),
            new Vector3(14f, 0f, -11f), new Vector3(-14f, 0f, 11f),
            new Vector3(-7.5f, 0f, -22f), new Vector3(7.5f, 0f, 22f),
            new Vector3(22f, 0f, -4f), new Vector3(-22f, 0f, 4f)
        };

        /// <summary>
        /// Half extents of the play area: the floor slab runs from -HalfX to HalfX and -HalfZ to
        /// HalfZ, 72 by 52, and both values also go to MapDraw.Boundary with WallH and Ceiling.
        /// </summary>
        public const float HalfX = 36f;
        public const float HalfZ = 26f;
        public const float WallH = 7f;
        public const float Ceiling = 18f;

        // palette
        public const int Concrete = 0; public const int Asphalt = 1; public const int Line = 2;
        public const int Metal = 3; public const int Rust = 4; public const int Red = 5;
        public const int Blue = 6; public const int Green = 7; public const int Orange = 8;
        public const int White = 9; public const int Yellow = 10; public const int Wood = 11;
        public const int Dark = 12; public const int Glass = 13; public const int Shed = 14;
        public const int Roof = 15; public const int Floor = 16; public const int Tire = 17;
        public const int Cream = 18;

        // shipping container
        const float CL = 6.1f, CW = 2.44f, CH = 2.6f;
        // warehouse
        const float WX0 = -32f, WX1 = -12f, WZ0 = -24f, WZ1 = -13f;
        /// <summary>
        /// T is the wall thickness used to inset the warehouse floor and side walls inside the 20
        /// by 11 WX0..WZ1 footprint; WTop is the wall top and the underside of the roof.
        /// </summary>
        const float T = 0.3f, WTop = 8f;
        // mezzanine
        const float Mez = 3.6f, MezTop = 3.9f, MezZ = -19.5f;

        /// <summary>
        /// The try/finally clears MapDraw.S whether the helpers return or throw, so the static
        /// reference to the sink is not kept after Build. The floor, boundary and Track are drawn
        /// with k fixed at 0, outside the loop.
        /// </summary>
        public static void Build(IMapSink sink)
        {
            MapDraw.S = sink;
            try
            {
                // concrete floor, wall-to-wall
                MapDraw.B(0, -HalfX, -1f, -HalfZ, HalfX, 0f, HalfZ, Concrete);
                MapDraw.Boundary(HalfX, HalfZ, WallH, Ceiling, Shed);
                Track();
                // same freight yard at both ends
                for (int k = 0; k <= 2; k += 2)
                {
                    // The loop step of 2 gives exactly two passes, k = 0 and k = 2. The helpers'
                    // own coordinates are fixed, so both passes draw the same layout and only the
                    // k passed on to MapDraw differs.
                    Warehouse(k);
                    Containers(k);
                    Crane(k);
                    Yard(k);
                    Boxcar(k);
                }
            }
            finally { MapDraw.S = null; }
        }

        // Rail spur along the whole yard plus a small cargo car in the middle
        static void Track()
        {
            // Sleepers are 0.35 wide at a 1.4 pitch from x -34.5; with the strict < the last one
            // starts at 34.1, which gives 50 sleepers. They are 0.1 high, below the 0.18 rail
            // tops, and the cargo car's underframe starts at 0.18 so it rests on the rails.
            for (float x = -34.5f; x < 34.5f; x += 1.4f)  // sleepers
                MapDraw.B(0, x, 0f, -1.2f, x + .35f, .1f, 1.2f, Wood);
            MapDraw.B(0, -35f, 0f, -.8f, 35f, .18f, -.7f, Metal); // rails
            MapDraw.B(0, -35f, 0f, .7f, 35f, .18f, .8f, Metal);
            MapDraw.B(0, -3f, .18f, -1f, 3f, .85f, 1f, Dark);        // underframe
            MapDraw.B(0, -3.2f, .85f, -1.3f, 3.2f, 1.15f, 1.3f, Rust);  // rust floor rail
            // The two crates sit on opposite quarters of the deck at 1.15: x -2.6 to -1.2 at
            // positive z, and x 1.2 to 2.6 at negative z.
            MapDraw.B(0, -2.6f, 1.15f, .05f, -1.2f, 2.35f, 1.2f, Wood); // cargo crates
            MapDraw.B(0, 1.2f, 1.15f, -1.2f, 2.6f, 2.35f, -.05f, Wood);
        }

        /// <summary>
        /// The car spans x -16 to -4.5 across the track. The axle boxes start at the 0.18 rail top
        /// from Track, and the body walls begin at 1.2, on top of the 0.9 to 1.2 skirt.
        /// </summary>
        static void Boxcar(int k)
        {
            foreach (float ax in new[] { -14.6f, -5.9f })
                MapDraw.B(k, ax - .9f, .18f, -1.3f, ax + .9f, .9f, 1.3f, Dark); // axle boxes
            MapDraw.B(k, -16f, .9f, -1.5f, -4.5f, 1.2f, 1.5f, Rust);              // rust skirt
            // Both side walls get the same opening, x -11.5 to -9 and 1.2 to 3.4 high, so there is
            // a door on each side. The stiles below sit on the outer faces, on the left side west
            // of the opening and on the right side east of it.
            MapDraw.WallX(k, -16f, -4.5f, -1.5f, -1.35f, 1.2f, 3.8f, Rust, new[] { -11.5f, -9f, 1.2f, 3.4f }); // left + door
            MapDraw.WallX(k, -16f, -4.5f, 1.35f, 1.5f, 1.2f, 3.8f, Rust, new[] { -11.5f, -9f, 1.2f, 3.4f });  // right + door
            // Nose and tail are 0.15 thick and fill the gap between the side walls' inner faces at
            // z ±1.35; the roof overhangs them by 0.1 at each end and past the walls by 0.1 on
            // each side.
            MapDraw.B(k, -16f, 1.2f, -1.35f, -15.85f, 3.8f, 1.35f, Rust);         // nose
            MapDraw.B(k, -4.65f, 1.2f, -1.35f, -4.5f, 3.8f, 1.35f, Rust);         // tail
            MapDraw.B(k, -16.1f, 3.8f, -1.6f, -4.4f, 4.05f, 1.6f, Rust);          // corrugated roof
            MapDraw.B(k, -14.2f, 1.2f, -1.62f, -11.6f, 3.4f, -1.5f, Rust);        // door stile
            MapDraw.B(k, -8.9f, 1.2f, 1.5f, -6.3f, 3.4f, 1.62f, Rust);            // door stile
            MapDraw.B(k, -10.9f, 0f, -2.5f, -9.6f, .6f, -1.5f, Wood);          // interior cover, left
            MapDraw.B(k, -10.9f, 0f, 1.5f, -9.6f, .6f, 2.5f, Wood);            // interior cover, right
            MapDraw.B(k, -15.6f, 1.2f, -1.2f, -14.4f, 2.3f, 0f, Wood);         // cargo crates
            MapDraw.B(k, -6.2f, 1.2f, .1f, -5f, 2.3f, 1.3f, Wood);
        }

        // Warehouse: corrugated walls with doors and windows, a flat roof, a mezzanine
        // with posts, railing, a partition and stairs, crate stacks, racking and a forklift.
        static void Warehouse(int k)
        {
            // The floor is 0.05 thick, so items on it start at y .05. The north and south walls
            // run the full X length, and the west and east walls run only between them, from WZ0 +
            // T to WZ1 - T, so the corners do not overlap.
            MapDraw.B(k, WX0 + T, 0f, WZ0 + T, WX1 - T, .05f, WZ1 - T, Floor);
            // north wall with the gap to the yard
            MapDraw.WallX(k, WX0, WX1, WZ1 - T, WZ1, 0f, WTop, Shed, new[] { -27f, -21f, 0f, 4.5f, -19f, -17.6f, 0f, 2.4f, -31f, -28f, 5f, 6.4f, -17f, -14f, 5f, 6.4f });
            // Covers the first opening group of the north wall, x -27 to -21 and up to 4.5, with
            // 0.2 extra on each side, and sits just inside the wall, from z -13.5 to its inner
            // face at -13.3.
            MapDraw.B(k, -27.2f, 4.5f, WZ1 - .5f, -20.8f, 5.2f, WZ1 - T, Dark); // lintel over the gap
            // south corrugated wall
            MapDraw.WallX(k, WX0, WX1, WZ0, WZ0 + T, 0f, WTop, Shed, new[] { -31f, -29.6f, 0f, 2.4f });
            // west wall
            MapDraw.WallZ(k, WZ0 + T, WZ1 - T, WX0, WX0 + T, 0f, WTop, Shed, new[] { -17f, -15.6f, 0f, 2.4f });
            // east wall with a door and two windows
            MapDraw.WallZ(k, WZ0 + T, WZ1 - T, WX1 - T, WX1, 0f, WTop, Shed, new[] { -16.2f, -14.8f, 0f, 2.4f, -23.2f, -21.8f, MezTop, 6.3f, -20.6f, -19.8f, 4.8f, 6.2f });
            // metal roof
            MapDraw.B(k, WX0 - .3f, WTop, WZ0 - .3f, WX1 + .3f, WTop + .3f, WZ1 + .3f, Roof);
            // mezzanine deck at 3.6 high (inside edges)
            MapDraw.B(k, WX0 + T, Mez, WZ0 + T, WX1 - T, MezTop, MezZ, Floor);
            // support posts
            foreach (float cx in new[] { -28f, -22f, -17f })
                MapDraw.B(k, cx - .15f, 0f, MezZ - .3f, cx + .15f, Mez, MezZ, Metal);
            // The railing runs along the deck's front edge from just east of the partition (x
            // -24.85) to -15.6, which leaves the east end open where the inside stairs at x -14.7
            // reach MezZ.
            MapDraw.RailX(k, -24.6f, -15.6f, MezZ - .05f, MezTop, Metal);  // catwalk railing
            // Climbs from the floor near the north wall at z -14 to MezTop at the deck's front
            // edge MezZ, a rise of 3.85 over a run of 5.5.
            MapDraw.Stairs(k, new Vector3(-14.7f, .05f, -14f), new Vector3(-14.7f, MezTop, MezZ), 1.4f, Metal);
            // The partition stands on the deck (MezTop to WTop) from the south wall's inner face
            // to MezZ and closes off the western part as an upper room; its door is at z -21.6 to
            // -20.2.
            MapDraw.WallZ(k, WZ0 + T, MezZ, -25.15f, -24.85f, MezTop, WTop, Shed, new[] { -21.6f, -20.2f, MezTop, 6.3f }); // mezzanine partition with a door
            // West of the partition, the deck front is closed by glass from 4.9 up to the roof and
            // by a solid strip from MezTop to 4.9 on the next line, both 0.15 deep and ending at
            // MezZ.
            MapDraw.B(k, WX0 + T, 4.9f, MezZ - .15f, -25.15f, WTop, MezZ, Glass);  // window over the upper room's front
            MapDraw.B(k, WX0 + T, MezTop, MezZ - .15f, -25.15f, 4.9f, MezZ, Shed);
            // upper-room crate stacks
            MapDraw.B(k, -31f, MezTop, -23.4f, -28.6f, MezTop + .8f, -22.4f, Wood);
            MapDraw.B(k, -27f, MezTop, -23.5f, -25.6f, MezTop + 1.9f, -23.1f, Metal);
            MapDraw.B(k, -21f, MezTop, -23.5f, -19.8f, MezTop + 1.2f, -22.3f, Wood);
            MapDraw.B(k, -18.4f, MezTop, -21.6f, -17.2f, MezTop + 1.2f, -20.4f, Wood);
            // racking: uprights + beams + pallets
            Rack(k, -30.5f, -23.5f, -17.4f);
            // These stacks stand on the floor at y .05 next to the south wall's inner face at z
            // -23.7, under the mezzanine deck; the third one rests across the first two at 1.25.
            MapDraw.B(k, -30.5f, .05f, -23.5f, -29.3f, 1.25f, -22.3f, Wood);       // pallet stacks
            MapDraw.B(k, -29.2f, .05f, -23.5f, -28f, 1.25f, -22.3f, Wood);
            MapDraw.B(k, -30f, 1.25f, -23.4f, -28.8f, 2.45f, -22.2f, Wood);
            MapDraw.B(k, -21f, .05f, -22.8f, -19.4f, 1.6f, -21.2f, Wood);
            MapDraw.B(k, -26.5f, .05f, -15.6f, -25.3f, 1.25f, -14.4f, Wood);
            // Placed in the ground-floor strip between the mezzanine front (z -19.5) and the north
            // wall, with the forks pointing toward +X.
            Forklift(k, -19.5f, -15.4f, true);
            // outside landing with posts, railing and stairs
            MapDraw.B(k, WX1, Mez, WZ0 + T, -9f, MezTop, -20.5f, Metal);
            // These posts carry the landing's outer edge at x -9 from the floor up to Mez, one at
            // each end of its z span (-23.7 to -20.5). That span covers the east-wall opening at z
            // -23.2 to -21.8 above MezTop, and the outside stairs climb from z -14.3 to the
            // landing's north edge at -20.5.
            MapDraw.B(k, -9.3f, 0f, -23.6f, -9f, Mez, -23.3f, Metal);
            MapDraw.B(k, -9.3f, 0f, -20.8f, -9f, Mez, -20.5f, Metal);
            MapDraw.RailZ(k, -23.7f, -20.5f, -9.05f, MezTop, Metal);
            MapDraw.Stairs(k, new Vector3(-10.5f, 0f, -14.3f), new Vector3(-10.5f, MezTop, -20.5f), 1.4f, Metal);
        }

        // Racking: uprights, three beam levels and pallets
        static void Rack(int k, float x0, float x1, float z)
        {
            // The step is a third of the span, so the loop gives four uprights, at x0, at one
            // third, at two thirds and at x1; the 0.01 margin keeps the last one when float
            // accumulation lands just above x1. For x0 = -30.5 and x1 = -23.5 they fall at about
            // -30.5, -28.17, -25.83 and -23.5, each with a front and a back post.
            for (float x = x0; x <= x1 + .01f; x += (x1 - x0) / 3f) // uprights
            {
                MapDraw.B(k, x - .06f, .05f, z - .5f, x + .06f, 3.4f, z - .5f + .12f, Orange);
                MapDraw.B(k, x - .06f, .05f, z + .5f - .12f, x + .06f, 3.4f, z + .5f, Orange);
            }
            foreach (float bh in new[] { .3f, 1.5f, 2.7f })
                MapDraw.B(k, x0, bh, z - .5f + .03f, x1, bh + .1f, z + .5f - .03f, Metal); // beams
            // Pallets are fixed offsets from x0 and x1 and rest on the beams at .4, 1.6 and 2.8.
            // The second bottom pallet spans x0 + 4.2 to x1 - .3, so the span must exceed 4.5 to
            // keep its start below its end; the warehouse span of 7 gives -26.3 to -23.8.
            MapDraw.B(k, x0 + .3f, .4f, z - .4f, x0 + 2f, 1.3f, z + .4f, Wood);     // pallets
            MapDraw.B(k, x0 + 4.2f, .4f, z - .4f, x1 - .3f, 1.3f, z + .4f, Wood);
            MapDraw.B(k, x0 + 1.5f, 1.6f, z - .4f, x0 + 3.8f, 2.5f, z + .4f, Wood);
            MapDraw.B(k, x0 + .4f, 2.8f, z - .4f, x0 + 1.6f, 3.4f, z + .4f, Wood);
            MapDraw.B(k, x1 - 2.2f, 2.8f, z - .4f, x1 - .4f, 3.4f, z + .4f, Wood);
        }

        // Forklift along X at (x,z): yellow chassis on two drive wheels, black mast
        // with forks, overhead guard.
        static void Forklift(int k, float x, float z, bool alongX)
        {
            if (alongX)
            {
                // The chassis runs from x - 1.1 to x + .6, the fork carriage stands just past its
                // +X end, and the forks reach x + 1.9 near the ground. The tire boxes span z ±
                // .68, wider than the ±0.6 chassis, so each box shows a wheel on both sides.
                MapDraw.B(k, x - 1.1f, .3f, z - .6f, x + .6f, 1.2f, z + .6f, Yellow);      // chassis
                MapDraw.B(k, x - 1.0f, 1.2f, z - .55f, x - .9f, 2.3f, z - .45f, Dark);   // mast
                MapDraw.B(k, x - 1.0f, 1.2f, z + .45f, x - .9f, 2.3f, z + .55f, Dark);
                MapDraw.B(k, x - 1.1f, 2.3f, z - .6f, x + .3f, 2.4f, z + .6f, Dark);        // overhead guard
                MapDraw.B(k, x + .6f, .1f, z - .5f, x + .75f, 2f, z + .5f, Dark);        // fork carriage
                MapDraw.B(k, x + .75f, .1f, z - .45f, x + 1.9f, .18f, z - .25f, Metal);      // forks
                MapDraw.B(k, x + .75f, .1f, z + .25f, x + 1.9f, .18f, z + .45f, Metal);
                MapDraw.B(k, x - .9f, 0f, z - .68f, x - .3f, .6f, z + .68f, Tire);         // drive wheels, both sides
                MapDraw.B(k, x + 0f, 0f, z - .68f, x + .5f, .5f, z + .68f, Tire);
            }
        }

        /// <summary>
        /// Draws one container CL long in X, CW deep in Z and CH tall, with (x, z) as its minimum
        /// corner; level 1 starts at 2.6 and tops out at 5.2. Ribs start 0.8 in and repeat every
        /// 1.1 while below x + 5.6, so each long side gets five, at offsets .8, 1.9, 3.0, 4.1 and
        /// 5.2, standing 0.04 proud of the Z faces.
        /// </summary>
        static void Box(int k, float x, float z, int level, int paint)
        {
            float y = level * CH;
            MapDraw.B(k, x, y, z, x + CL, y + CH, z + CW, paint);
            MapDraw.B(k, x + CL, y + .1f, z + .1f, x + CL + .04f, y + CH - .1f, z + CW - .1f, Dark); // door seam on the short end
            for (float cx = x + .8f; cx < x + CL - .5f; cx += 1.1f) // corrugation ribs
            {
                MapDraw.B(k, cx, y + .15f, z - .04f, cx + .12f, y + CH - .15f, z, paint);
                MapDraw.B(k, cx, y + .15f, z + CW, cx + .12f, y + CH - .15f, z + CW + .04f, paint);
            }
        }

        // Freight yard: container rows, some stacked two high, with stairs and a landing
        // up to the upper level
        static void Containers(int k)
        {
            Box(k, -6f, -23.2f, 0, Red);
            Box(k, -6f, -23.2f, 1, Blue);
            Box(k, 2, -23.2f, 0, Green);
            Box(k, 2, -23.2f, 1, Red);
            Box(k, 10, -23.2f, 0, Orange);
            Box(k, 10, -23.2f, 1, White);
            Box(k, 19, -23.2f, 0, Blue);
            Box(k, 25.3f, -23.2f, 0, Red);
            Box(k, 25.3f, -23.2f, 1, Green);
            // second row, reachable by stairs
            Box(k, -6f, -15.6f, 0, White);
            Box(k, 4f, -15.6f, 0, Red);
            Box(k, 4f, -15.6f, 1, Orange);
            Box(k, 10.1f, -15.6f, 0, Blue);
            Box(k, 24, -15.6f, 0, Green);
            // z -14.38 is the center line of the second row (-15.6 + CW / 2). The first flight
            // climbs from the ground at x 21.6 to CH at 16.2, the +X end of the blue box at 10.1.
            // The second climbs from that roof to 5.2, the top of the two-high stack from x 4 to
            // 10.1.
            MapDraw.Stairs(k, new Vector3(21.6f, 0f, -14.38f), new Vector3(16.2f, CH, -14.38f), 2f, Wood);
            MapDraw.Stairs(k, new Vector3(15.9f, CH, -14.38f), new Vector3(10.1f, 5.2f, -14.38f), 2f, Wood);
            // Bridges the two-high front-row stack at x 2 (back edge z -20.76) and the two-high
            // second-row stack at x 4 (front edge z -15.6), with its top level with their 5.2
            // roofs.
            MapDraw.B(k, 5.4f, 5.05f, -20.76f, 6.6f, 5.2f, -15.6f, Wood);   // landing
            Box(k, 2, -9.4f, 0, Orange);
            MapDraw.Tn(k, 18f, 1.3f, -8.18f, 15f, CL, CH, CW, Blue);
            Box(k, 26f, -9.4f, 0, White);
            Box(k, 26f, -9.4f, 1, Red);
        }

        // Gantry crane: legs with footings, beams at 12 m, a trolley on cables and a
        // slung container
        static void Crane(int k)
        {
            // Two frames, at x 17.9 and 31.9, each with legs at z -25 and -11 that rise to 12, and
            // footings 0.2 high.
            foreach (float gx in new[] { 17.9f, 31.9f })
            {
                foreach (float gz in new[] { -25f, -11f })
                    MapDraw.B(k, gx - .4f, 0f, gz - .4f, gx + .4f, 12f, gz + .4f, Yellow);  // leg
                MapDraw.B(k, gx - .45f, 12f, -25.45f, gx + .45f, 13f, -10.55f, Yellow);     // braced beam
                foreach (float gz in new[] { -25f, -11f })
                    MapDraw.B(k, gx - .6f, 0f, gz - .6f, gx + .6f, .2f, gz + .6f, Yellow);  // footing
            }
            // The crab rail spans both frame beams in X, from 17.45 to 32.35, and is centered on z
            // -18, midway between the legs; the trolley hangs below it from 11.4 to 12.2.
            MapDraw.B(k, 17.45f, 12.2f, -18.6f, 32.35f, 13.2f, -17.4f, Yellow);  // crab rail under the beam
            MapDraw.B(k, 24.5f, 11.4f, -18.8f, 27.5f, 12.2f, -17.2f, Dark);       // trolley
            foreach (float cx in new[] { 24.9f, 27.1f })
                MapDraw.B(k, cx - .04f, 10.1f, -18.04f, cx + .04f, 11.4f, -17.96f, Dark); // cables
            // The slung load uses the container sizes directly: 6.1 in X (22.95 to 29.05), 2.6
            // high (7.5 to 10.1) and 2.44 in Z, hanging from the cables' lower end at 10.1. As a
            // single box, it has none of the seam and ribs that Box adds.
            MapDraw.B(k, 22.95f, 7.5f, -19.2f, 29.05f, 10.1f, -16.76f, Orange);
        }

        // Open yard: painted line, dock bays, a small shed, pallet stacks, a forklift,
        // capped posts and oil drums
        static void Yard(int k)
        {
            // The line is 0.01 high and only marks the ground. The dock bays sit on its -Z side at
            // z -5.2 to -4.6: a 0.35 step 2.8 wide with a lip 0.6 high on top, inset 0.1 in x and
            // 0.15 in z.
            MapDraw.B(k, -33f, 0f, -4.6f, 33f, .01f, -4.45f, Line);                  // yellow jack line
            foreach (float dx in new[] { -15f, 6.5f, 27f })                       // dock/ramp bays
            {
                MapDraw.B(k, dx, 0f, -5.2f, dx + 2.8f, .35f, -4.6f, Concrete);
                MapDraw.B(k, dx + .1f, .35f, -5.05f, dx + 2.7f, .95f, -4.75f, Concrete);
            }
            // small shed on concrete footings
            MapDraw.B(k, -34.6f, .4f, -9.6f, -28.4f, 3.2f, -7f, Cream);
            // The shed body starts at 0.4, the top of its four corner footings, and the cap
            // overhangs it by 0.2 on every side.
            MapDraw.B(k, -34.8f, 3.2f, -9.8f, -28.2f, 3.4f, -6.8f, Metal);             // flat cap
            foreach (float mx in new[] { -34.2f, -28.8f })
                foreach (float mz in new[] { -9.4f, -7.2f })
                    MapDraw.B(k, mx - .2f, 0f, mz - .2f, mx + .2f, .4f, mz + .2f, Concrete);
            // Window and door are thin plates just outside the shed's +Z face at z -7, and the
            // step in front of the door is 0.4 high, level with the raised shed floor.
            MapDraw.B(k, -33.6f, 1.4f, -7.0f, -31.4f, 2.6f, -6.96f, Glass);         // window slot
            MapDraw.B(k, -30.6f, .4f, -7.0f, -29.4f, 2.6f, -6.97f, Dark);           // hut door, facing the yard
            MapDraw.B(k, -30.8f, 0f, -6.96f, -29.2f, 0.4f, -6.2f, Metal);             // approach step
            // pallet stacks
            MapDraw.B(k, -21.5f, 0f, -10f, -20.3f, 1.2f, -8.8f, Wood);
            MapDraw.B(k, -20.2f, 0f, -10f, -19f, 1.2f, -8.8f, Wood);
            MapDraw.B(k, -21f, 1.2f, -9.8f, -19.8f, 2.4f, -8.6f, Wood);
            MapDraw.B(k, -9.2f, 0f, -18.2f, -7.8f, 1.2f, -16.8f, Wood);
            MapDraw.B(k, -7.6f, 0f, -18.4f, -6.4f, .9f, -17.2f, Wood);
            MapDraw.B(k, 32.6f, 0f, -14.5f, 34.2f, 1.2f, -12.9f, Wood);
            // Four boards 0.13 thick at a 0.16 pitch leave 0.03 gaps; the top one ends at 3 × .16
            // + .13 = .61.
            for (int i = 0; i < 4; i++)                                            // flat pallet stack
                MapDraw.B(k, 12.4f, i * .16f, -6.4f, 13.6f, i * .16f + .13f, -5.4f, Wood);
            Forklift(k, -2f, -5.6f, true);
            // tall posts with caps
            MapDraw.B(k, -24.2f, 0f, -5.7f, -23.8f, 8f, -5.3f, Metal);
            // Each cap is 1.2 square and 0.3 thick on top of an 8-high post that is 0.4 square, so
            // it overhangs the post by 0.4 on every side.
            MapDraw.B(k, -24.6f, 8f, -6f, -23.4f, 8.3f, -5f, Dark);
            MapDraw.B(k, 11.8f, 0f, -12.1f, 12.2f, 8f, -11.7f, Metal);
            MapDraw.B(k, 11.4f, 8f, -12.4f, 12.6f, 8.3f, -11.4f, Dark);
            // oil drum triangle in the middle of the yard
            foreach (Vector2 d in new[] { new Vector2(-11.2f, -12.2f), new Vector2(-10.4f, -12.2f), new Vector2(-10.8f, -11.4f) })
                MapDraw.B(k, d.x - .3f, 0f, d.y - .3f, d.x + .3f, .9f, d.y + .3f, Blue);
        }
    }
}
