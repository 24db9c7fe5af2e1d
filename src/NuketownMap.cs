/*
 * Builds a fixed two-sided map through an IMapSink. Build stores the sink in the static shared
 * with MapDraw, then draws the ground, boundary, street with its vehicles, turning circle and dead
 * end once with no turn. It then calls Side with k 0 and k 2, so the houses, garages and yards
 * appear once as laid out and once turned a half turn about the origin, with different siding,
 * roof and car colours. Almost every piece is placed by corner coordinates and a texture id that
 * indexes the parallel Palette and Skins tables. Spawns hold each point next to its negation in x
 * and z, the same half turn that Side applies.
 */
namespace Cymerio.Duels;

using System;
using System.Collections.Generic;
using UnityEngine;

// The cul-de-sac map: a street running from a dead end to a turning circle, with a house and a
// garage on each side facing each other across it. 76 x 62 m inside the boundary.
//
// Build lays out one side; Turn rotates it by quarter turns, so the other side is the same set
// seen through the centre.
static class NuketownMap
{
    /// <summary>
    /// Half extents about the origin; Ground and the fence strips in Boundary span -HalfX..HalfX
    /// and -HalfZ..HalfZ, so a half turn keeps everything inside the same rectangle.
    /// </summary>
    public const float HalfX = 38;
    public const float HalfZ = 31;
    /// <summary>
    /// Passed with the half extents to MapDraw.Boundary and used by nothing else here.
    /// </summary>
    public const float WallH = 7;
    public const float Ceiling = 18;

    // Texture ids, indexes into Palette and Skins.
    public const int Grass = 0;
    public const int Asphalt = 1;
    public const int Concrete = 2;
    public const int Wood = 3;
    public const int Yellow = 4;   // siding
    public const int Green = 5;
    public const int RoofRed = 6;
    public const int RoofSlate = 7;
    public const int White = 8;
    public const int Cream = 9;
    public const int Fence = 10;   // fence panels, boundary walls
    public const int Sand = 11;
    public const int Rock = 12;
    public const int Brick = 13;
    public const int Dark = 14;
    public const int Tire = 15;
    public const int Teal = 16;
    public const int Red = 17;
    public const int Blue = 18;
    public const int Pink = 19;
    public const int Mint = 20;
    public const int Leaves = 21;
    public const int Bark = 22;
    public const int Line = 23;    // road markings
    public const int Metal = 24;
    public const int Glass = 25;
    public const int Island = 26;  // planting bed in the turning circle
    public const int GarageRoof = 27;
    public const int Floor = 28;   // upstairs floor slabs
    public const int Sofa = 29;
    /// <summary>
    /// Bed is the last id; ids run from 0 to 30 without gaps, so Palette and Skins each hold 31
    /// entries in id order, and a new texture needs an id here plus an entry appended to both.
    /// </summary>
    public const int Bed = 30;

    /// Two colours per texture, indexed by texture id.
    public static readonly Color[][] Palette =
    {
        P(.38f,.56f,.27f, .40f,.31f,.22f), // grass
        P(.22f,.23f,.25f, .26f,.26f,.27f), // asphalt
        P(.74f,.73f,.70f, .64f,.63f,.60f), // concrete
        P(.56f,.39f,.25f, .62f,.61f,.58f), // wood
        P(.95f,.82f,.42f, .95f,.82f,.42f), // yellow siding
        P(.52f,.72f,.55f, .52f,.72f,.55f), // green siding
        P(.50f,.24f,.20f, .42f,.20f,.17f), // red roof tiles
        P(.28f,.31f,.36f, .24f,.26f,.30f), // slate roof tiles
        P(.95f,.95f,.92f, .92f,.92f,.89f), // white trim
        P(.92f,.88f,.78f, .90f,.86f,.76f), // cream
        P(.60f,.44f,.30f, .55f,.40f,.27f), // fence
        P(.84f,.74f,.56f, .82f,.71f,.53f), // sand
        P(.58f,.48f,.39f, .52f,.43f,.35f), // rock
        P(.66f,.33f,.26f, .62f,.30f,.24f), // brick
        P(.20f,.20f,.22f, .18f,.18f,.20f), // dark
        P(.09f,.09f,.10f, .09f,.09f,.10f), // tire
        P(.27f,.58f,.60f, .25f,.55f,.57f), // teal
        P(.74f,.17f,.14f, .70f,.15f,.12f), // red
        P(.46f,.66f,.86f, .43f,.62f,.82f), // blue
        P(.92f,.62f,.68f, .88f,.58f,.64f), // pink
        P(.55f,.84f,.72f, .52f,.80f,.68f), // mint
        P(.30f,.50f,.24f, .27f,.45f,.21f), // leaves
        P(.40f,.29f,.20f, .38f,.27f,.19f), // bark
        P(.90f,.76f,.24f, .90f,.76f,.24f), // line
        P(.55f,.57f,.60f, .50f,.52f,.55f), // metal
        P(.24f,.32f,.38f, .22f,.29f,.35f), // glass
        P(.40f,.58f,.29f, .70f,.69f,.66f), // island
        P(.46f,.46f,.48f, .60f,.59f,.56f), // garage roof
        P(.52f,.37f,.24f, .52f,.37f,.24f), // floor
        P(.52f,.36f,.42f, .48f,.33f,.39f), // sofa
        P(.62f,.70f,.82f, .58f,.66f,.78f), // bed
    };

    /// Respawn positions, in pairs mirrored through the centre.
    public static readonly Vector3[] Spawns =
    {
        new Vector3(-20f, 0f,-28f), new Vector3(20f,0f,28f),
        new Vector3(30f,0f,-14f), new Vector3(-30f,0f,14f),
        new Vector3(-30f,.03f,-3), new Vector3(30f,.03f,3),
        new Vector3(-24f,0f,-11f), new Vector3(24f,0f,11f),
        new Vector3(24f,0f,-28f), new Vector3(-24f,0f,28f),
        new Vector3(11f,0f,-18f), new Vector3(-11f,0f,18f),
        new Vector3(-29f,0f,-27f), new Vector3(29f,0f,27f),
        new Vector3(-22f,.03f,-3), new Vector3(22f,.03f,3),
    };

    /// Skin names per texture, parallel to Palette.
    public static readonly string[] Skins =
    {
        "grass|dirt", "asphalt", "paving|grain", "planks|grain", "siding", "siding", "rooftiles", "shingles", "wood", "grain",
        "planks", "rock", "rock", "bricks", "metal", "tire", "paint", "paint", "paint", "paint", "paint", "leaves", "bark",
        "grain", "metal", "glass", "grass|grain", "asphalt", "planks", "fabric", "fabric"
    };

    /// <summary>
    /// Reads and writes MapDraw.S, so the sink lives in static state outside this class; Build sets
    /// it and clears it.
    /// </summary>
    static IMapSink s { get { return MapDraw.S; } set { MapDraw.S = value; } }

    // The street runs along x; a walk lies on either side of it.
    const float StreetZ   = 6;
    /// <summary>
    /// The walks fill z from StreetZ to WalkZ on each side, 2 m wide.
    /// </summary>
    const float WalkZ     = 8;
    /// <summary>
    /// The walk top stands 0.09 above the asphalt, a kerb step; Garage and FrontYard run their
    /// drive and path up to WalkTop so they meet the walk flush.
    /// </summary>
    const float StreetTop = .03f;
    const float WalkTop   = .12f;

    const float HX0 = -17, HX1 = 1, HZ0 = -25, HZ1 = -14; // houses: 18 wide, 11 deep
    /// <summary>
    /// GX0 equals HX1, so each garage starts where its house ends.
    /// </summary>
    const float GX0 = 1, GX1 = 9, GZ0 = -24, GZ1 = -14;   // garages: 8 wide, 10 deep
    /// <summary>
    /// F1 is the ground floor top, C1 and F2 the underside and top of the upper floor slab, W2 the
    /// top of the outer walls and Ridge the gable apex; T is the roof thickness passed to TiltK.
    /// </summary>
    const float T = .3f, F1 = .3f, C1 = 3.3f, F2 = 3.6f, W2 = 6.6f, Ridge = 9;
    /// <summary>
    /// Garage walls rise from the 0.15 floor top to here; the garage roof slab sits from GTop to
    /// 3.7.
    /// </summary>
    const float GTop = 3.4f;

    const float RidgeZ = -19.5f; // midway between the front and back walls

    /// <summary>
    /// Builds one two-colour Palette entry through MapDraw.P.
    /// </summary>
    static Color[] P(float r, float g, float b, float r2, float g2, float b2) => MapDraw.P(r, g, b, r2, g2, b2);

    public static void Build(IMapSink sink)
    {
        // Set before any drawing, because Octagon, GableK and the sign in DeadEnd call s directly.
        s = sink;
        try
        {
            Ground();
            Boundary();
            Street();
            CulDeSac();
            DeadEnd();
            Side(0, Yellow, RoofRed, Pink);
            Side(2, Green, RoofSlate, Mint);
        }
        finally
        {
            // Cleared in finally, so the static holds no sink once Build returns or throws.
            s = null;
        }
    }

    /// Rotates v by k quarter turns about Y.
    public static Vector3 Turn(Vector3 v, int k) => MapDraw.Turn(v, k);

    /// <summary>
    /// Forwards to MapDraw.B with the quarter-turn count k; every call here passes two corners and
    /// a texture id.
    /// </summary>
    static void B(int k, float x0, float y0, float z0, float x1, float y1, float z1, int m) => MapDraw.B(k, x0, y0, z0, x1, y1, z1, m);

    /// <summary>
    /// Forwards to MapDraw.Tn; its only caller, Boulder, passes a centre, a yaw and three sizes.
    /// </summary>
    static void Tn(int k, float cx, float cy, float cz, float yaw, float sx, float sy, float sz, int m) => MapDraw.Tn(k, cx, cy, cz, yaw, sx, sy, sz, m);

    /// A wall running along x; holes are (x0, x1, y0, y1) quadruples.
    static void WallX(int k, float x0, float x1, float z0, float z1, float y0, float y1, int m, params float[] holes) => MapDraw.WallX(k, x0, x1, z0, z1, y0, y1, m, holes);

    /// A wall running along z; holes are (z0, z1, y0, y1) quadruples.
    static void WallZ(int k, float z0, float z1, float x0, float x1, float y0, float y1, int m, params float[] holes) => MapDraw.WallZ(k, z0, z1, x0, x1, y0, y1, m, holes);

    static void Ground()
    {
        // Spans y -1 to 0 over the whole area; street, walk and yard slabs reach down into it from
        // -0.5 or -1.
        B(0, -HalfX, -1, -HalfZ, HalfX, 0, HalfZ, Grass);
    }

    static void Boundary()
    {
        MapDraw.Boundary(HalfX, HalfZ, WallH, Ceiling, Sand);
        // Fence strips 0.12 thick and 2.2 high along the z = -HalfZ and z = HalfZ edges, across
        // the full width.
        B(0, -HalfX, 0, -HalfZ, HalfX, 2.2f, -30.88f, Fence);
        B(0, -HalfX, 0, 30.88f, HalfX, 2.2f, HalfZ, Fence);
    }

    static void Street()
    {
        // Asphalt runs from x -34 to 26, the turning-circle centre; the walks stop at 16.5. All
        // three slabs start at y -0.5, inside the ground.
        B(0, -34f, -0.5f, -StreetZ, 26f, StreetTop, StreetZ, Asphalt);
        B(0, -34f, -0.5f, -WalkZ, 16.5f, WalkTop, -StreetZ, Concrete);
        B(0, -34f, -0.5f, StreetZ, 16.5f, WalkTop, WalkZ, Concrete);
        // centre line, broken where the bus stands
        for (float x = -31f; x < 15f; x += 4.5f)
            if (x + 2f <= -7f || x >= 7f)
                B(0, x, StreetTop, -0.08f, x + 2f, StreetTop + 0.02f, 0.08f, Line);
        // The dashes start at -31 and step 4.5 while below 15; the test keeps those ending by -7
        // or starting from 7, so -31 through -13, 9.5 and 14 are drawn and -8.5 to 5 are skipped,
        // leaving no dash between -11 and 9.5, where the bus stands from -5.6 to 7.05.
        Bus();
        // Street vehicles use k 0, so they appear once rather than on both sides; only the sedan
        // is lifted to StreetTop.
        Pickup(0, 12f, -3.2f, Red);
        Sedan(0, -12f, 3.2f, 0f, Blue, StreetTop);
    }

    static void Bus()
    {
        // Body 11.2 long centred on the origin, a glass band on top, then a cream roof 0.05 wider
        // on each side.
        B(0, -5.6f, 0.6f, -1.35f, 5.6f, 2f, 1.35f, Teal);
        B(0, -5.6f, 2f, -1.35f, 5.6f, 2.85f, 1.35f, Glass);
        B(0, -5.65f, 2.85f, -1.4f, 5.65f, 3.35f, 1.4f, Cream);
        for (float x = -4.2f; x < 5.1f; x += 1.6f)
        {
            // Pillars every 1.6 from -4.2, six per side at -4.2 to 3.8, standing 0.04 outside the
            // glass at z ±1.35.
            B(0, x, 2f, -1.39f, x + 0.18f, 2.85f, -1.35f, Cream);
            B(0, x, 2f, 1.35f, x + 0.18f, 2.85f, 1.39f, Cream);
        }
        // Hood on the +x end, then a metal bumper ending at 7.05.
        B(0, 5.6f, 0.6f, -1.25f, 6.9f, 1.75f, 1.25f, Teal);
        B(0, 6.9f, 0.7f, -1.25f, 7.05f, 1f, 1.25f, Metal);
        foreach (float x in new[] { -3.8f, 4.6f })
        {
            // Each tire is 0.4 deep and reaches 0.05 beyond the body side at ±1.35; the axles are
            // at -3.8 and 4.6.
            B(0, x - 0.55f, 0f, -1.4f, x + 0.55f, 1.1f, -1f, Tire);
            B(0, x - 0.55f, 0f, 1f, x + 0.55f, 1.1f, 1.4f, Tire);
        }
    }

    static void Pickup(int k, float cx, float cz, int paint)
    {
        // Everything is placed about (cx, cz) and is 2 wide in z; the cab runs from x -2.7 to 0.3
        // and the load bed from 0.3 to 3.
        B(k, cx - 2.7f, 0.5f, cz - 1f, cx - 1.3f, 1.45f, cz + 1f, paint);
        B(k, cx - 1.3f, 0.5f, cz - 1f, cx + 0.3f, 1.45f, cz + 1f, paint);
        // Glass and cab roof are inset 0.08 and 0.05 from the body sides.
        B(k, cx - 1.2f, 1.45f, cz - 1f + 0.08f, cx + 0.2f, 2.25f, cz + 1f - 0.08f, Glass);
        B(k, cx - 1.25f, 2.25f, cz - 1f + 0.05f, cx + 0.25f, 2.4f, cz + 1f - 0.05f, paint);
        // load bed
        B(k, cx + 0.3f, 0.5f, cz - 1f, cx + 3f, 0.75f, cz + 1f, paint);
        // Bed sides and tailgate are 0.12 thick and stand on the bed floor at 0.75.
        B(k, cx + 0.3f, 0.75f, cz - 1f, cx + 3f, 1.35f, cz - 1f + 0.12f, paint);
        B(k, cx + 0.3f, 0.75f, cz + 1f - 0.12f, cx + 3f, 1.35f, cz + 1f, paint);
        B(k, cx + 2.88f, 0.75f, cz - 1f + 0.12f, cx + 3f, 1.35f, cz + 1f - 0.12f, paint);
        // Axles 1.9 before and 2 after cx, with tires 0.85 high set at the 1 m half width.
        Wheels(k, cx - 1.9f, cx + 2f, cz, 1f, 0.85f);
    }

    static void CulDeSac()
    {
        // Both octagons share the centre at the street's end; the asphalt one spans the street's
        // own -0.5 to StreetTop, and the island rises to 0.4, the base height given to the tree.
        Octagon(new Vector3(26f, 0f, 0f), 9.24f, -0.5f, StreetTop, Asphalt);
        Octagon(new Vector3(26f, 0f, 0f), 2.8f, 0f, 0.4f, Island);
        Tree(0, 26f, 0f, 0.4f, 4.2f, 2.6f);
        Sedan(0, 27.5f, -6.6f, 0f, Mint, StreetTop);
        B(0, 15.6f, 0f, -8.9f, 15.9f, 0.75f, -8.6f, Red);
    }

    static void DeadEnd()
    {
        // Three bollards across the street's full z span of -6 to 6 at x -33.6, leaving two 1.8
        // gaps, at -3.2 to -1.4 and 1.4 to 3.2; each has a narrower cap 0.5 thick.
        foreach (Vector2 c in new[] { new Vector2(-6f, -3.2f), new Vector2(-1.4f, 1.4f), new Vector2(3.2f, 6f) })
        {
            B(0, -33.6f, 0f, c.x, -32.8f, 0.45f, c.y, Concrete);
            B(0, -33.45f, 0.45f, c.x, -32.95f, 1.05f, c.y, Concrete);
        }
        // Boulders take no k, so they sit only at the -x end, past the asphalt's end at -34.
        Boulder(-36.1f, -3.4f, 12f, 3.4f, 2.8f, 4f);
        Boulder(-36.3f, 3.9f, -18f, 3f, 2.5f, 3.8f);
        Boulder(-36.7f, 0.3f, 30f, 2.6f, 2.9f, 2.8f);
        Boulder(-34.5f, -2.3f, 40f, 0.9f, 0.6f, 0.8f);
        Boulder(-34.6f, 2.3f, -25f, 0.8f, 0.5f, 0.9f);
        // sign board on two posts
        B(0, -37.4f, 0f, -4.6f, -37.1f, 4.2f, -4.3f, Wood);
        B(0, -37.4f, 0f, 4.3f, -37.1f, 4.2f, 4.6f, Wood);
        // The board spans z -5.2 to 5.2 and y 4.2 to 7.4, resting on the post tops at 4.2.
        B(0, -37.4f, 4.2f, -5.2f, -37.1f, 7.4f, 5.2f, White);
        // The text sits 0.05 in front of the board's +x face at -37.1, centred at height 5.8, with
        // a 10 by 3 area inside the 10.4 by 3.2 board.
        s.Sign(new Vector3(-37.05f, 5.8f, 0f), 90f, "CYMERIO\n<size=60%>test site</size>", 1.8f,
            new Color(0.62f, 0.2f, 0.16f), new Vector2(10f, 3f));
    }

    static void Octagon(Vector3 center, float across, float y0, float y1, int m)
    {
        // Takes no k, so an octagon is drawn only where it is placed; CulDeSac is its only caller.
        s.Octagon(center, across, y0, y1, m);
    }

    /// <summary>
    /// Forwards with Bark and Leaves as textures; y0 raises the base, as for the tree on the
    /// island.
    /// </summary>
    static void Tree(int k, float x, float z, float y0, float h, float crown) => MapDraw.Tree(k, x, z, y0, h, crown, Bark, Leaves);

    static void Side(int k, int walls, int roof, int car)
    {
        // k is the quarter-turn count for every piece of one side. walls also paints the garage
        // walls, its fascia and the gables, and car paints the garage sedan.
        House(k, walls, roof);
        Garage(k, walls, car);
        FrontYard(k);
        BackYard(k);
        FarYards(k);
    }

    static void House(int k, int walls, int roof)
    {
        // Wood slab from y -1 up to F1 over the whole footprint, the ground floor.
        B(k, HX0, -1f, HZ0, HX1, F1, HZ1, Wood);

        // outer walls with doors and windows on both floors
        WallX(k, HX0, HX1, -14.3f, HZ1, F1, W2, walls,
            -4.2f, -2.6f, F1, 2.7f, -14f, -10.5f, 1.3f, 2.6f, -1.6f, 0.2f, 1.3f, 2.6f,
            -13f, -9.5f, 4.5f, 5.9f, -2.8f, -0.4f, 4.5f, 5.9f);
        // Walls are 0.3 thick inside the footprint: front at z -14.3 to -14, back at -25 to -24.7,
        // and the end walls fit between them, so no corner is covered twice. All rise from F1 to
        // W2 through both floors; each hole is four numbers, such as the front door at x -4.2 to
        // -2.6 from F1 to 2.7.
        WallX(k, HX0, HX1, HZ0, -24.7f, F1, W2, walls,
            -14f, -12.4f, F1, 2.7f, -3.2f, -0.8f, 1.3f, 2.6f,
            -11f, -9f, 4.5f, 5.9f, -3.2f, -0.8f, 4.5f, 5.9f);
        WallZ(k, -24.7f, -14.3f, HX0, -16.7f, F1, W2, walls,
            -19f, -16f, 1.3f, 2.6f, -24f, -22.5f, 1.3f, 2.6f, -19f, -16f, 4.5f, 5.9f);
        // This end wall at x 0.7 to 1 also closes the garage on that side, since the garage starts
        // at x 1 and builds no wall there.
        WallZ(k, -24.7f, -14.3f, 0.7f, HX1, F1, W2, walls,
            -17.6f, -16f, F1, 2.7f, -21f, -18.5f, 3.75f, 5.9f);

        // window sills: x from, x to, bottom
        foreach (Vector3 w in new[] { new Vector3(-14f, -10.5f, 1.3f), new Vector3(-1.6f, 0.2f, 1.3f), new Vector3(-13f, -9.5f, 4.5f), new Vector3(-2.8f, -0.4f, 4.5f) })
            B(k, w.x - 0.1f, w.z - 0.12f, HZ1, w.y + 0.1f, w.z, -13.88f, White);
        // Back sills match the back wall's window holes, and the back door at x -14 gets none;
        // like the front ones they stand 0.12 proud of the wall, are 0.12 thick under the opening
        // and overhang 0.1 each side.
        foreach (Vector3 w in new[] { new Vector3(-3.2f, -0.8f, 1.3f), new Vector3(-11f, -9f, 4.5f), new Vector3(-3.2f, -0.8f, 4.5f) })
            B(k, w.x - 0.1f, w.z - 0.12f, -25.12f, w.y + 0.1f, w.z, HZ0, White);

        // ground floor partitions and stairs
        WallX(k, -16.7f, -5f, -20.15f, -19.85f, F1, C1, Cream, -16.4f, -14.8f, F1, 2.6f);
        WallZ(k, -24.7f, -14.3f, -5.15f, -4.85f, F1, C1, Cream,
            -19.5f, -15.5f, F1, 2.7f, -23.6f, -22.1f, F1, 2.6f);
        // Stairs climb 3.3 over 6.2, from F1 at x -6.2 to F2 at x -12.4, between the back wall and
        // the partition at z -20.
        Stairs(k, new Vector3(-6.2f, F1, -20.95f), new Vector3(-12.4f, F2, -20.95f), 1.4f, Wood);

        // upper floor, open over the stairwell
        B(k, -16.7f, C1, -20.2f, 0.7f, F2, -14.3f, Floor);
        // The four slabs leave an opening from x -12.4 to -7.2 and z -21.7 to -20.2 over the
        // stairs, whose top at x -12.4 meets the slab edge; the slabs stop at x -16.7 and 0.7, the
        // inner faces of the end walls.
        B(k, -16.7f, C1, -24.7f, 0.7f, F2, -21.7f, Floor);
        B(k, -16.7f, C1, -21.7f, -12.4f, F2, -20.2f, Floor);
        B(k, -7.2f, C1, -21.7f, 0.7f, F2, -20.2f, Floor);
        // Rails 1 high close the opening's back edge and its +x end.
        B(k, -12.4f, F2, -21.82f, -7.2f, 4.6f, -21.7f, White);
        B(k, -7.2f, F2, -21.7f, -7.08f, 4.6f, -20.2f, White);

        // upper floor partitions
        WallX(k, -16.7f, -5f, -20.15f, -19.85f, F2, W2, Cream, -16.4f, -14.8f, F2, 5.9f);
        WallZ(k, -24.7f, -14.3f, -5.15f, -4.85f, F2, W2, Cream,
            -24.4f, -22.8f, F2, 5.9f, -18.6f, -17f, F2, 5.9f);

        // roof
        float cx = -8f, span = 19.2f;
        // Both planes span 19.2 centred at x -8, overhanging the 18 wide house by 0.6 at each end,
        // and rise from eaves at y 6.69, 0.6 beyond the front and back walls, to 9.35 at RidgeZ.
        TiltK(k, new Vector3(cx, 6.69f, -13.4f), new Vector3(cx, 9.35f, RidgeZ), span, T, roof);
        TiltK(k, new Vector3(cx, 6.69f, -25.6f), new Vector3(cx, 9.35f, RidgeZ), span, T, roof);
        // Ridge cap over the joint, 0.44 across RidgeZ and as long as the roof.
        B(k, -17.6f, 9.15f, -19.72f, 1.6f, 9.45f, -19.28f, roof);
        // Gables fill each end wall from W2 up to Ridge, with the apex over RidgeZ.
        GableK(k, HX0, -16.7f, HZ0, HZ1, RidgeZ, W2, Ridge, walls);
        GableK(k, 0.7f, HX1, HZ0, HZ1, RidgeZ, W2, Ridge, walls);

        // front porch
        B(k, -5.4f, -1f, HZ1, -1.4f, F1, -12f, Concrete);
        // The porch slab tops out at F1, level with the floor, and reaches 2 from the front wall;
        // its roof at 3 to 3.2 rests on two posts at the slab's outer edge.
        B(k, -5.6f, 3f, HZ1, -1.2f, 3.2f, -11.7f, White);
        B(k, -5.3f, F1, -12.15f, -5.05f, 3f, -11.9f, White);
        B(k, -1.75f, F1, -12.15f, -1.5f, 3f, -11.9f, White);

        // ground floor furniture
        B(k, -14f, F1, -19.4f, -10.2f, 1.15f, -18.5f, Sofa);
        // Furniture stands on F1 here and on F2 below, so a change to those heights moves it
        // along.
        B(k, -12.8f, F1, -17.2f, -11.4f, 0.75f, -16.2f, Wood);
        B(k, -16.6f, F1, -14.9f, -15f, 1.6f, -14.3f, Dark);
        B(k, -0.6f, F1, -24.5f, 0.7f, 1.25f, -18.6f, White);
        B(k, -3.6f, F1, -22f, -1.8f, 1.25f, -20f, White);
        B(k, -0.6f, F1, -18.4f, 0.7f, 2.4f, -17.6f, Metal);
        B(k, -3.2f, F1, -17.4f, -1.2f, 1.05f, -16f, Wood);
        B(k, -16.6f, F1, -24.6f, -15f, 1.2f, -23.3f, White);

        // upper floor furniture
        B(k, -16.6f, F2, -17.8f, -14.6f, 4.35f, -14.8f, Bed);
        B(k, -8f, F2, -15.5f, -5.4f, 5f, -14.4f, Wood);
        B(k, -2.4f, F2, -24.6f, 0.3f, 4.35f, -22.2f, Bed);
        B(k, -16.6f, F2, -24.6f, -15.2f, 5.4f, -23f, Wood);
    }

    /// <summary>
    /// Forwards to MapDraw.Ramp; House passes the eave and ridge midpoints, the span along x and T.
    /// </summary>
    static void TiltK(int k, Vector3 from, Vector3 to, float width, float thick, int m) => MapDraw.Ramp(k, from, to, width, thick, m);

    static void GableK(int k, float x0, float x1, float z0, float z1, float apexZ, float y0, float y1, int m)
    {
        // s.Gable takes plain bounds with no k, so the corners are turned here and sorted with Min
        // and Max, as a half turn swaps which is lower: with k 2, x -17 to -16.7 becomes 16.7 to
        // 17. Only the apex's turned z is used, RidgeZ -19.5 becoming 19.5.
        Vector3 a = Turn(new Vector3(x0, 0f, z0), k);
        Vector3 b = Turn(new Vector3(x1, 0f, z1), k);
        Vector3 apex = Turn(new Vector3(0f, 0f, apexZ), k);
        s.Gable(Mathf.Min(a.x, b.x), Mathf.Max(a.x, b.x), Mathf.Min(a.z, b.z), Mathf.Max(a.z, b.z), apex.z, y0, y1, m);
    }

    /// A flight of steps from one level to the other, with a walkable slope laid over it.
    static void Stairs(int k, Vector3 from, Vector3 to, float width, int m) => MapDraw.Stairs(k, from, to, width, m);

    static void Garage(int k, int walls, int car)
    {
        // The floor top at 0.15 is the base for the walls, the door holes and the parked sedan.
        B(k, GX0, -1f, GZ0, GX1, 0.15f, GZ1, Concrete);
        // Door hole 6 wide and 2.3 high from x 2 to 8; the white strip above lies within the
        // wall's depth and overlaps the top of the opening.
        WallX(k, GX0, GX1, -14.3f, GZ1, 0.15f, GTop, walls, 2f, 8f, 0.15f, 2.45f);
        B(k, 2f, 2.3f, -14.2f, 8f, 3.1f, -14.06f, White);
        // The back wall has a 1.5 wide door; only the far side gets its own wall, at x 8.7 to 9.
        WallX(k, GX0, GX1, GZ0, -23.7f, 0.15f, GTop, walls, 5.5f, 7f, 0.15f, 2.5f);
        WallZ(k, -23.7f, -14.3f, 8.7f, GX1, 0.15f, GTop, walls, -20f, -17f, 1.2f, 2.3f);
        B(k, 0.85f, GTop, -24.2f, 9.2f, 3.7f, -13.8f, GarageRoof);
        // The fascia in wall colour runs only from GX1 to the roof edge at 9.2.
        B(k, GX1, 3.7f, -24.2f, 9.2f, 4.2f, -13.8f, walls);
        // Yaw 90 lays the sedan along z, inside the 10 deep garage.
        Sedan(k, 5f, -19.5f, 90f, car, 0.15f);
        B(k, 1.4f, 0.15f, -23.7f, 3.8f, 1.05f, -23f, Wood);
        // drive
        B(k, 2.2f, -0.5f, GZ1, 7.8f, WalkTop, -WalkZ, Concrete);
    }

    static void FrontYard(int k)
    {
        // Path from the porch edge at z -12 to the walk at -WalkZ, within the porch's x range.
        B(k, -4.1f, -0.5f, -12f, -2.7f, WalkTop, -WalkZ, Concrete);
        // The fences stop at -4.4 and restart at -2.4, leaving a gap for the path at -4.1 to -2.7,
        // and end at 1.6, short of the drive from 2.2.
        Picket(k, -19f, -4.4f, -8.7f);
        Picket(k, -2.4f, 1.6f, -8.7f);
        // mailbox
        B(k, -5.15f, 0f, -9.25f, -5f, 1.1f, -9.1f, Wood);
        B(k, -5.35f, 1.1f, -9.5f, -4.8f, 1.45f, -8.85f, Metal);
        Tree(k, -28f, -12f, 0f, 3.2f, 2f);
    }

    static void Picket(int k, float x0, float x1, float z)
    {
        // Posts every 1.5 from x0; the 0.01 allowance keeps a post at x1 when the span is a
        // multiple of 1.5 despite float steps. Otherwise the last post falls short: -2.4 to 1.6
        // gives posts at -2.4, -0.9 and 0.6, while the rails still run to 1.6.
        for (float x = x0; x <= x1 + 0.01f; x += 1.5f)
            B(k, x - 0.06f, 0f, z - 0.06f, x + 0.06f, 1f, z + 0.06f, White);
        B(k, x0, 0.35f, z - 0.03f, x1, 0.45f, z + 0.03f, White);
        B(k, x0, 0.78f, z - 0.03f, x1, 0.88f, z + 0.03f, White);
    }

    static void BackYard(int k)
    {
        // Patio from z -28.5 up to the back wall at HZ0.
        B(k, -14f, -0.5f, -28.5f, -6f, WalkTop, HZ0, Concrete);
        B(k, -10.6f, WalkTop, -27.6f, -9.4f, 0.9f, -26.4f, White);
        B(k, -7.2f, WalkTop, -27.3f, -6.4f, 1.1f, -26.6f, Dark);
        B(k, -4f, 0f, -28.4f, 2f, 1f, -27.8f, Brick);
        // shed
        B(k, 4.5f, 0f, -30.4f, 8.5f, 2.6f, -27.6f, Fence);
        B(k, 4.3f, 2.6f, -30.6f, 8.7f, 2.8f, -27.3f, GarageRoof);
        // yard fences
        B(k, -24.08f, 0f, -31f, -23.92f, 2.2f, -26.5f, Fence);
        // The fences at x -24 and x 13 each leave a gap, at z -26.5 to -24.5 and -27 to -25.
        B(k, -24.08f, 0f, -24.5f, -23.92f, 2.2f, -20f, Fence);
        B(k, 12.92f, 0f, -31f, 13.08f, 2.2f, -27f, Fence);
        B(k, 12.92f, 0f, -25f, 13.08f, 2.2f, -22f, Fence);
    }

    static void FarYards(int k)
    {
        // trailer
        B(k, -35f, 0.55f, -24f, -31f, 3f, -16f, Cream);
        // The stripe and windows stand 0.03 to 0.05 beyond the trailer body at x -35 to -31.
        B(k, -35.03f, 1.6f, -24.03f, -30.97f, 1.95f, -15.97f, Teal);
        B(k, -35.03f, 2.1f, -22f, -34.98f, 2.7f, -19f, Glass);
        B(k, -31.02f, 2.1f, -22.5f, -30.97f, 2.7f, -20.5f, Glass);
        B(k, -35.1f, 0f, -21.4f, -34.75f, 0.9f, -20.2f, Tire);
        B(k, -31.25f, 0f, -21.4f, -30.9f, 0.9f, -20.2f, Tire);
        B(k, -33.15f, 0.4f, -16f, -32.85f, 0.6f, -14.6f, Metal);

        // swing set
        foreach (float x in new[] { 18f, 22f })
            foreach (float z in new[] { -26f, -24f })
                B(k, x - 0.07f, 0f, z - 0.07f, x + 0.07f, 2.4f, z + 0.07f, Metal);
        // Four posts at x 18 and 22 and z -26 and -24 are joined by top rails along z and a beam
        // along x at 2.55, from which two thin rods hang to the seat.
        foreach (float x in new[] { 18f, 22f })
            B(k, x - 0.07f, 2.4f, -26.07f, x + 0.07f, 2.55f, -23.93f, Metal);
        B(k, 17.93f, 2.55f, -25.08f, 22.07f, 2.7f, -24.92f, Metal);
        B(k, 19.2f, 0.5f, -25.25f, 20f, 0.58f, -24.75f, Wood);
        foreach (float x in new[] { 19.3f, 19.9f })
            B(k, x - 0.02f, 0.58f, -25.02f, x + 0.02f, 2.55f, -24.98f, Metal);

        B(k, 24f, 0f, -20f, 26f, 1.3f, -18.5f, Red);
        B(k, 23.8f, 1.3f, -20.2f, 26.2f, 1.5f, -18.3f, Wood);
        // bins
        B(k, 9.5f, 0f, -16.1f, 10.3f, 1.1f, -15.3f, Metal);
        B(k, 9.5f, 0f, -15.1f, 10.3f, 1.1f, -14.3f, Metal);
        // With k 2 this tree lands at x -32, z 24.
        Tree(k, 32f, -24f, 0f, 3.6f, 2.2f);
    }

    /// A car along x, or along z when yaw is 90.
    static void Sedan(int k, float cx, float cz, float yaw, int paint, float y = 0f)
    {
        // Mathf.DeltaAngle gives the shortest signed difference, so any yaw within 1 of 90 modulo
        // 360, such as 450 or -270, takes the z layout below; every other yaw, 45 included, draws
        // along x.
        if (Mathf.Abs(Mathf.DeltaAngle(yaw, 90f)) >= 1f)
        {
            // y raises the whole car; the street cars pass StreetTop and the garage car 0.15.
            B(k, cx - 2.3f, y + 0.42f, cz - 0.95f, cx + 2.3f, y + 1.15f, cz + 0.95f, paint);
            B(k, cx - 1.1f, y + 1.15f, cz - 0.95f + 0.1f, cx + 1f, y + 1.8f, cz + 0.95f - 0.1f, Glass);
            B(k, cx - 1.15f, y + 1.8f, cz - 0.95f + 0.06f, cx + 1.05f, y + 1.9f, cz + 0.95f - 0.06f, paint);
            Wheels(k, cx - 1.5f, cx + 1.5f, cz, 0.95f, 0.75f, y);
            return;
        }
        // Same sizes with x and z swapped, written out because Wheels lays tires along x only.
        B(k, cx - 0.95f, y + 0.42f, cz - 2.3f, cx + 0.95f, y + 1.15f, cz + 2.3f, paint);
        B(k, cx - 0.95f + 0.1f, y + 1.15f, cz - 1.1f, cx + 0.95f - 0.1f, y + 1.8f, cz + 1f, Glass);
        B(k, cx - 0.95f + 0.06f, y + 1.8f, cz - 1.15f, cx + 0.95f - 0.06f, y + 1.9f, cz + 1.05f, paint);
        foreach (float z in new[] { cz - 1.5f, cz + 1.5f })
        {
            B(k, cx - 0.95f - 0.04f, y, z - 0.38f, cx - 0.95f + 0.25f, y + 0.76f, z + 0.38f, Tire);
            B(k, cx + 0.95f - 0.25f, y, z - 0.38f, cx + 0.95f + 0.04f, y + 0.76f, z + 0.38f, Tire);
        }
    }

    static void Wheels(int k, float xa, float xb, float cz, float w, float d, float y = 0f)
    {
        foreach (float x in new[] { xa, xb })
        {
            // For each axle at xa and xb, two tires d long and d high straddle the sides at ±w,
            // from 0.04 outside to 0.25 inside; Pickup's w of 1 puts them at z -1.04 to -0.75 and
            // 0.75 to 1.04 about cz.
            B(k, x - d * 0.5f, y, cz - w - 0.04f, x + d * 0.5f, y + d, cz - w + 0.25f, Tire);
            B(k, x - d * 0.5f, y, cz + w - 0.25f, x + d * 0.5f, y + d, cz + w + 0.04f, Tire);
        }
    }

    static void Boulder(float cx, float cz, float yaw, float w, float h, float d)
    {
        // The second box is turned 45 further and scaled 0.88, 0.88 and 0.82, so its corners stick
        // out past the first. Each centre height is half its box's height, h*0.5 for h and 0.44h
        // for 0.88h, so both share one base; k is 0, so boulders are not repeated on the other
        // side.
        Tn(0, cx, h * 0.5f, cz, yaw, w, h, d, Rock);
        Tn(0, cx, h * 0.44f, cz, yaw + 45f, w * 0.88f, h * 0.88f, d * 0.82f, Rock);
    }
}
