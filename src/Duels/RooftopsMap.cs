using UnityEngine;

namespace Cymerio.Duels;

/// <summary>
/// Rooftops: a downtown block with a street, a footbridge, buildings, stair
/// routes up to the roofs and street props, built through the shared IMapSink.
/// Center (0,0,0), walls 12m, ceiling 18m.
/// </summary>
internal static class RooftopsMap
{
    /// <summary>
    /// Half sizes give a 60 x 60 block. Roof A at 10m and its water tank at up to 15.1 both sit
    /// under the 18m ceiling.
    /// </summary>
    public const float HalfX = 30f, HalfZ = 30f, WallH = 12f, Ceiling = 18f;

    // --- material ids: index into Palette and Skins ---
    public const int Asphalt = 0, Sidewalk = 1, Line = 2, Brick = 3, Plaster = 4, Concrete = 5,
                     Glass = 6, Roof = 7, Metal = 8, Wood = 9, Red = 10, Blue = 11, Yellow = 12,
                     Tire = 13, Dark = 14, Green = 15, Tank = 16, Awning = 17;

    const float Walk = 6f;

    public static readonly Color[][] Palette =
    {
        MapDraw.P(0.24f, 0.25f, 0.27f, 0.28f, 0.28f, 0.29f),   // asphalt (grainy dark)
        MapDraw.P(0.66f, 0.65f, 0.62f, 0.58f, 0.57f, 0.54f),   // sidewalk slab
        MapDraw.P(0.92f, 0.92f, 0.90f, 0.92f, 0.92f, 0.90f),   // paint line
        MapDraw.P(0.62f, 0.34f, 0.27f, 0.58f, 0.31f, 0.25f),   // brick
        MapDraw.P(0.80f, 0.76f, 0.68f, 0.76f, 0.72f, 0.64f),   // plaster/stucco
        MapDraw.P(0.62f, 0.62f, 0.61f, 0.56f, 0.56f, 0.55f),   // poured concrete
        MapDraw.P(0.26f, 0.34f, 0.42f, 0.24f, 0.31f, 0.38f),   // smoked glass
        MapDraw.P(0.36f, 0.36f, 0.37f, 0.40f, 0.40f, 0.41f),   // roof membrane
        MapDraw.P(0.48f, 0.50f, 0.53f, 0.43f, 0.45f, 0.48f),   // corrugated metal
        MapDraw.P(0.58f, 0.43f, 0.28f, 0.53f, 0.39f, 0.25f),   // wood crate/plank
        MapDraw.P(0.70f, 0.18f, 0.15f, 0.64f, 0.16f, 0.13f),   // parked car red
        MapDraw.P(0.22f, 0.36f, 0.62f, 0.20f, 0.32f, 0.56f),   // parked car blue
        MapDraw.P(0.92f, 0.74f, 0.20f, 0.88f, 0.70f, 0.18f),   // parked car yellow
        MapDraw.P(0.09f, 0.09f, 0.10f, 0.09f, 0.09f, 0.10f),   // tire black
        MapDraw.P(0.18f, 0.18f, 0.20f, 0.16f, 0.16f, 0.18f),   // steel (AC unit/duct)
        MapDraw.P(0.24f, 0.44f, 0.30f, 0.21f, 0.39f, 0.27f),   // green dumpster
        MapDraw.P(0.50f, 0.38f, 0.28f, 0.46f, 0.35f, 0.26f),   // rusty water tank
        MapDraw.P(0.20f, 0.42f, 0.36f, 0.18f, 0.38f, 0.33f),   // storefront awning
    };

    public static readonly string[] Skins =
    {
        "asphalt", "paving|grain", "grain", "bricks", "grain", "slabs|grain", "glass",
        "asphalt", "metal|metal", "planks", "paint", "paint", "paint", "tire", "metal",
        "paint", "planks", "awning",
    };

    /// <summary>
    /// Spawns come in pairs mirrored as (x, z) to (-x, -z). The y values sit on the surfaces
    /// beneath: 0.15 sidewalk top, 4 on 4m roofs, 7 and 10 on the taller roofs.
    /// </summary>
    public static readonly Vector3[] Spawns =
    {
        new(-22f, 0.15f, -11f), new(22f, 0.15f, 11f),        // street corners
        new(25f, 4f, -22f), new(-25f, 4f, 22f),              // platforms (4m)
        new(-21f, 10f, -24f), new(21f, 10f, 24f),            // upper roof (10m)
        new(3f, 4f, -20f), new(-3f, 4f, 20f),                 // footbridge deck
        new(-27f, 0f, -2f), new(27f, 0f, 2f),                // alley backs
        new(-9f, 7f, -22f), new(9f, 7f, 22f),                // mid roof ledges
        new(9f, 0.15f, -28f), new(-9f, 0.15f, 28f),          // street outer walls
        new(16f, 0.15f, -11.5f), new(-16f, 0.15f, 11.5f),    // sidewalk, past cars
    };

    public static void Build(IMapSink sink)
    {
        MapDraw.S = sink;
        try
        {
        // The ground top is at y 0, which is the level that street props and the car wheels stand
        // on.
        MapDraw.B(0, -HalfX, -1, -HalfZ, HalfX, 0, HalfZ, Asphalt);            // soil below playable level
        MapDraw.Boundary(HalfX, HalfZ, WallH, Ceiling, Brick);

        // Street and Footbridge cross the centre line and are drawn once with k 0, outside the
        // turned loop.
        Street();
        Footbridge();

        for (int k = 0; k <= 2; k += 2)
        {
        Sidewalks(k);
        Buildings(k);
        Climbs(k);
        Props(k);
        }
        }
        finally { MapDraw.S = null; }
    }

    static void Street()
    {
        // Dashes are 2m long every 4m, starting at x -28, -24 and so on up to 24, whose dash ends
        // at 26.
        for (float x = -28; x < 28; x += 4)
            MapDraw.B(0, x, 0f, -0.08f, x + 2f, 0.01f, 0.08f, Line);   // center dashes
        foreach (float edge in new[] { -24f, 24f })
            for (float z = -5.2f; z < 5.2f; z += 1.2f)
                MapDraw.B(0, edge - 1.5f, 0f, z, edge + 1.5f, 0.01f, z + 0.6f, Line);  // crosswalk bits
    }

    /// <summary>Steel-grate footbridge spanning the street at x=-1.5..1.5, deck 3.7m, with rails.</summary>
    static void Footbridge()
    {
        // The deck top at 4 is where the footbridge stairs end and where the deck spawns stand.
        // The support posts stop at 3.7, its underside.
        MapDraw.B(0, -1.5f, 3.7f, -14f, 1.5f, 4f, 14f, Metal);          // grate deck
        MapDraw.RailZ(0, -14f, 14f, -1.45f, 4f, Metal);
        MapDraw.RailZ(0, -14f, 14f, 1.45f, 4f, Metal);
        foreach (float z in new[] { -6.5f, 6.5f })                      // support posts under the bridge
            foreach (float x in new[] { -1.35f, 1.35f })
                MapDraw.B(0, x - 0.15f, 0f, z - 0.15f, x + 0.15f, 3.7f, z + 0.15f, Metal);
    }

    static void Sidewalks(int k)
    {
        // The sidewalk top of 0.15 is the base height for the shelter, lamps and the spawns on it.
        MapDraw.B(k, -30, 0, -14, 30, 0.15f, -6, Sidewalk);            // south sidewalk
        MapDraw.B(k, -30, 0, -30, 30, 0.15f, -26, Sidewalk);           // back alley (z<-26)
    }

    /// <summary>
    /// Solid building: a masonry box, a roof membrane, coping on all four sides
    /// and glass windows every 3m on every face.
    /// </summary>
    static void Block(int k, float x0, float z0, float x1, float z1, float h, int walls)
    {
        // The roof membrane is inset 0.01 and is 0.02 thick. The two x-side coping strips run only
        // between z0+0.2 and z1-0.2, so they do not overlap the z-side strips at the corners.
        MapDraw.B(k, x0, 0f, z0, x1, h, z1, walls);                                   // masonry
        MapDraw.B(k, x0 + 0.01f, h, z0 + 0.01f, x1 - 0.01f, h + 0.02f, z1 - 0.01f, Roof);
        MapDraw.B(k, x0, h, z0, x1, h + 0.25f, z0 + 0.2f, walls);                     // roof coping, all four sides
        MapDraw.B(k, x0, h, z1 - 0.2f, x1, h + 0.25f, z1, walls);
        MapDraw.B(k, x0, h, z0 + 0.2f, x0 + 0.2f, h + 0.25f, z1 - 0.2f, walls);
        MapDraw.B(k, x1 - 0.2f, h, z0 + 0.2f, x1, h + 0.25f, z1 - 0.2f, walls);
        // Window rows start at y 1.2, 4.2, 7.2 and continue while a 1.4 tall pane ends below
        // h-0.3. At h 10 that gives three rows, at 7 two, and at 4 one. A block too small for a
        // whole pane gets none.
        for (float y = 1.2f; y + 1.4f < h - 0.3f; y += 3f)                            // windows every 3m, all faces
        {
            // Panes are 1.2 wide on a 2.6 pitch and sit 0.04 proud of the face. Block A (x
            // -27..-16) gets panes at x -26, -23.4, -20.8 and -18.2.
            for (float x = x0 + 1f; x + 1.2f <= x1 - 0.8f; x += 2.6f)
            {
                MapDraw.B(k, x, y, z1, x + 1.2f, y + 1.4f, z1 + 0.04f, Glass);
                MapDraw.B(k, x, y, z0 - 0.04f, x + 1.2f, y + 1.4f, z0, Glass);
            }
            for (float z = z0 + 1f; z + 1.2f <= z1 - 0.8f; z += 2.6f)
            {
                MapDraw.B(k, x0 - 0.04f, y, z, x0, y + 1.4f, z + 1.2f, Glass);
                MapDraw.B(k, x1, y, z, x1 + 0.04f, y + 1.4f, z + 1.2f, Glass);
            }
        }
    }

    static void Buildings(int k)
    {
        // South row of buildings
        Block(k, -27, -26, -16, -14, 10f, Brick);     // A: 10m brick
        Block(k, -14, -26, -4, -16, 7f, Plaster);     // B: 7m plaster
        Block(k, -2, -26, 8, -14, 4f, Concrete);      // C: 4m concrete
        Block(k, 10, -26, 20, -18, 7f, Brick);        // D: 7m brick
        // East block (4m plaster)
        Block(k, 22, -26, 28, -10, 4f, Plaster);

        // Water tank on a wooden stand on roof A
        foreach (float x in new[] { -25.2f, -22.8f })    // stand legs 10m -> 12.5m
            foreach (float z in new[] { -24.4f, -22f })
                MapDraw.B(k, x - 0.15f, 10f, z - 0.15f, x + 0.15f, 12.5f, z + 0.15f, Wood);
        MapDraw.B(k, -25.6f, 12.5f, -24.8f, -22.4f, 12.7f, -21.6f, Wood);    // stand platform
        MapDraw.B(k, -25.4f, 12.7f, -24.6f, -22.6f, 15.1f, -21.8f, Tank);    // water tank
        // AC units on roofs A and B
        MapDraw.B(k, -20f, 10f, -19f, -18f, 11.2f, -17f, Dark);              // on roof A
        MapDraw.B(k, -12.5f, 7f, -20f, -10.5f, 8.2f, -18f, Dark);            // on roof B
        MapDraw.B(k, 14f, 7f, -25f, 18.5f, 9.4f, -22f, Concrete);      // raised 9.4m block on roof D

        // Alley shelter (x 11..20, z -16..-10), open towards the street
        MapDraw.B(k, 11f, 0f, -16f, 20f, 3.4f, -15.7f, Concrete);      // back wall
        MapDraw.B(k, 11f, 0f, -15.7f, 11.3f, 3.4f, -10f, Concrete);    // wall at x=11
        MapDraw.B(k, 19.7f, 0f, -15.7f, 20f, 3.4f, -10f, Concrete);    // wall at x=20
        MapDraw.B(k, 11f, 3.4f, -16f, 20f, 3.7f, -10f, Roof);          // roof membrane
        MapDraw.B(k, 11.3f, 2.6f, -10.3f, 19.7f, 3.4f, -10f, Concrete);// header over the open side

        // Car parked under the alley shelter
        Car(k, 15.5f, -13.2f, true, Red);

        // Awning at x=-21.5 over the sidewalk
        MapDraw.Ramp(k, new Vector3(-21.5f, 3.2f, -14f), new Vector3(-21.5f, 2.8f, -12.6f), 9f, 0.08f, Awning);
    }

    /// <summary>
    /// Stair routes from the street up to the footbridge and the roofs.
    /// </summary>
    static void Climbs(int k)
    {
        // 1) Footbridge stairs at z=-13.1: street -> deck (4m)
        MapDraw.Stairs(k, new Vector3(8, 0.15f, -13.1f), new Vector3(1.5f, 4f, -13.1f), 1.6f, Metal);
        MapDraw.B(k, -1.5f, 3.7f, -14f, 1.5f, 4f, -12.3f, Metal);                     // deck landing

        // 2) Roof C (4m) -> 7m landing -> roof A (10m)
        MapDraw.Stairs(k, new Vector3(5, 4f, -23), new Vector3(-1.9f, 7f, -23), 1.6f, Metal);    // to 7m
        MapDraw.B(k, -4f, 6.85f, -23.8f, -2f, 7f, -22.2f, Wood);                      // 7m landing
        MapDraw.Stairs(k, new Vector3(-6, 7f, -24), new Vector3(-13.9f, 10f, -24), 1.6f, Metal); // over roof B to 10m
        MapDraw.B(k, -16f, 9.85f, -24.8f, -14f, 10f, -23.2f, Wood);                   // landing onto roof A

        // 3) East route: street -> east block roof (4m) -> 7m platform -> roof D
        MapDraw.Stairs(k, new Vector3(21, 0f, -9), new Vector3(21, 4f, -16), 2f, Metal);
        // The second flight starts on the east block roof at 4 and ends at the 7m platform. The
        // platform's legs stand on that roof (y 4), and the plank bridges x 20..22.2 to roof D,
        // which ends at x 20 with a 7m top.
        MapDraw.Stairs(k, new Vector3(25, 4f, -12), new Vector3(25, 7f, -19), 1.6f, Metal);
        MapDraw.B(k, 22.2f, 6.7f, -22, 27.8f, 7f, -19, Metal);                    // top of the climb
        foreach (float x in new[] { 22.5f, 27.5f })
            foreach (float z in new[] { -21.7f, -19.3f })
                MapDraw.B(k, x - 0.12f, 4f, z - 0.12f, x + 0.12f, 6.7f, z + 0.12f, Metal);
        MapDraw.B(k, 20, 6.85f, -21.6f, 22.2f, 7f, -19.4f, Wood);                 // plank to roof D

        // 4) Back alley stairs at z=-26.9: street -> roof B height (7m)
        MapDraw.Stairs(k, new Vector3(-14.5f, 0.15f, -26.9f), new Vector3(-4.6f, 7f, -26.9f), 1.4f, Metal);
    }

    /// <summary>Box car: body, glass cabin, roof and four wheels; only the along-X layout is built.</summary>
    static void Car(int k, float cx, float cz, bool alongX, int paint)
    {
        if (alongX)
        {
            // The body is 4.6 x 1.9, spanning y 0.42..1.15. The wheels are 0.76 tall from y 0 and
            // stick out 0.04 past each side.
            MapDraw.B(k, cx - 2.3f, 0.42f, cz - 0.95f, cx + 2.3f, 1.15f, cz + 0.95f, paint);      // body
            MapDraw.B(k, cx - 1.1f, 1.15f, cz - 0.95f + 0.1f, cx + 1f, 1.8f, cz + 0.95f - 0.1f, Glass); // cabin
            MapDraw.B(k, cx - 1.15f, 1.8f, cz - 0.95f + 0.06f, cx + 1.05f, 1.9f, cz + 0.95f - 0.06f, paint); // roof
            foreach (float wx in new[] { cx - 1.5f, cx + 1.5f })                                  // wheels
            {
                MapDraw.B(k, wx - 0.38f, 0f, cz - 0.95f - 0.04f, wx + 0.38f, 0.76f, cz - 0.95f + 0.25f, Tire);
                MapDraw.B(k, wx - 0.38f, 0f, cz + 0.95f - 0.25f, wx + 0.38f, 0.76f, cz + 0.95f + 0.04f, Tire);
            }
        }
    }

    static void Props(int k)
    {
        Car(k, -18f, -4.5f, true, Blue);       // main lane
        Car(k, 6f, -4.5f, true, Yellow);
        Car(k, -6f, -1.6f, true, Red);
        // Bus shelter on the south sidewalk and a dumpster at the east end.
        MapDraw.B(k, -10.4f, 0.15f, -9.2f, -6.6f, 2.6f, -9f, Glass);
        MapDraw.B(k, -10.6f, 2.6f, -9.4f, -6.4f, 2.75f, -7.4f, Metal);
        MapDraw.B(k, -10.5f, 0.15f, -9.2f, -10.4f, 2.6f, -7.6f, Metal);
        MapDraw.B(k, -6.6f, 0.15f, -9.2f, -6.5f, 2.6f, -7.6f, Metal);
        MapDraw.B(k, -10f, 0.15f, -8.95f, -7f, 0.6f, -8.5f, Wood);
        MapDraw.B(k, 23f, 0.15f, -8f, 25.5f, 2.5f, -6.5f, Green);
        MapDraw.B(k, 22.8f, 2.5f, -8.2f, 25.7f, 2.7f, -6.2f, Awning);

        MapDraw.B(k, -15.6f, 0f, -21f, -14.4f, 1.3f, -18.6f, Green);
        MapDraw.B(k, 8.4f, 0f, -24f, 9.6f, 1.2f, -22.8f, Wood);
        MapDraw.B(k, 3f, 0.15f, -29.4f, 5.4f, 1.4f, -28.2f, Green);
        MapDraw.B(k, -21f, 0.15f, -29.5f, -19.8f, 1.35f, -28.3f, Wood);

        // Lamp posts at x=-13,9,26.5 on the sidewalk edge at z=-6.6
        foreach (float x in new[] { -13f, 9f, 26.5f })
        {
            // Each lamp has a 5m pole, an arm reaching 1m towards the street, and a glass head
            // hung under the arm's end.
            MapDraw.B(k, x - 0.1f, 0.15f, -6.6f, x + 0.1f, 5f, -6.4f, Dark);
            MapDraw.B(k, x - 0.1f, 5f, -6.6f, x + 0.1f, 5.1f, -5.6f, Dark);
            MapDraw.B(k, x - 0.25f, 4.8f, -5.8f, x + 0.25f, 5f, -5.4f, Glass);
        }
        // Traffic cone
        MapDraw.B(k, -2.5f, 0.15f, -7f, -2.2f, 0.9f, -6.7f, Red);
    }
}
