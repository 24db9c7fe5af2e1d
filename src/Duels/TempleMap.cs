using UnityEngine;

namespace Cymerio.Duels {
/// <summary>
/// The Forgotten Temple: a jungle temple map, 60×52. A stepped pyramid with a
/// shrine on its summit stands in the centre. Each half (k = 0 and k = 2, the
/// mirror of the other) carries the pyramid's stepped faces and stairway, dirt
/// paths, a sunken ruin, a colonnade, a pool, cover, bushes and trees.
/// </summary>
internal static class TempleMap {

    /// <summary>
    /// The map is 60 by 52 overall. The grass ground and the boundary are drawn once over this
    /// whole area.
    /// </summary>
    public const float HalfX = 30f, HalfZ = 26f;
    public const float WallH = 6f, Ceiling = 18f;
    /// <summary>
    /// Each index is also the position of its entry in Palette and Skins. All three must keep the
    /// same length and order.
    /// </summary>
    public const int Grass = 0, Dirt = 1, Stone = 2, Mossy = 3, Dark = 4,
                     Leaves = 5, Bark = 6, Water = 7, Gold = 8, Fire = 9, Bush = 10;
    public static readonly Color[][] Palette = {
        MapDraw.P(0.33f, 0.50f, 0.24f, 0.36f, 0.29f, 0.20f),
        MapDraw.P(0.52f, 0.42f, 0.30f, 0.46f, 0.37f, 0.26f),
        MapDraw.P(0.66f, 0.63f, 0.55f, 0.60f, 0.57f, 0.50f),
        MapDraw.P(0.50f, 0.56f, 0.42f, 0.48f, 0.53f, 0.40f),
        MapDraw.P(0.20f, 0.19f, 0.18f, 0.18f, 0.17f, 0.16f),
        MapDraw.P(0.24f, 0.44f, 0.20f, 0.21f, 0.39f, 0.18f),
        MapDraw.P(0.38f, 0.28f, 0.19f, 0.35f, 0.26f, 0.18f),
        MapDraw.P(0.24f, 0.46f, 0.44f, 0.22f, 0.42f, 0.40f),
        MapDraw.P(0.86f, 0.68f, 0.26f, 0.80f, 0.62f, 0.22f),
        MapDraw.P(1.00f, 0.60f, 0.20f, 1.00f, 0.50f, 0.15f),
        MapDraw.P(0.30f, 0.48f, 0.22f, 0.27f, 0.43f, 0.20f),
    };
    public static readonly string[] Skins = { "grass|dirt", "dirt", "stone", "stone", "rock", "leaves",
                                              "bark", "water", "metal", "plain+glow", "leaves" };
    /// <summary>
    /// Entries come in pairs negated in x and z, one per half. Heights match the surface below: 0.2
    /// for the ruin floor, 4.4 for the ruin ring top and 0.02 for the paths.
    /// </summary>
    public static readonly Vector3[] Spawns = {
        new Vector3(-23.8f,0.2f,-19f), new Vector3(23.8f,0.2f,19f),    // inside each ruin
        new Vector3(14.2f,0f,-22f), new Vector3(-14.2f,0f,22f),        // in the colonnades
        new Vector3(-28f,0f,-8f), new Vector3(28f,0f,8f),
        new Vector3(5f,0.02f,-10.5f), new Vector3(-5f,0.02f,10.5f),    // on the cross-paths
        new Vector3(-15.5f,4.4f,-22.5f), new Vector3(15.5f,4.4f,22.5f), // on the ruins' upper rings
        new Vector3(-20f,0.02f,-25f), new Vector3(20f,0.02f,25f),      // on the ruin approach lanes
        new Vector3(24f,0f,-12f), new Vector3(-24f,0f,12f),
        new Vector3(-8.5f,0f,-24f), new Vector3(8.5f,0f,24f),
    };

    // every column is ≥ 2 blocks from the apex axis — identical on both sides
    private const float T1 = 7f, T2 = 5.5f, T3 = 4f;         // tier HALF 7 / 5.5 / 4
    /// <summary>
    /// Top is three steps (3 × 1.2 = 3.6) and TunH is two (2.4). The tier and stairway heights are
    /// built on these multiples.
    /// </summary>
    private const float Step = 1.2f, Top = 3.6f, Tun = 1.2f, TunH = 2.4f;

    /// <summary>
    /// The sink lives in MapDraw.S only during the build, and the finally clears it. Ground,
    /// boundary and summit are drawn once with k = 0, and the loop draws each half for k = 0 and k
    /// = 2.
    /// </summary>
    public static void Build(IMapSink sink) {
        MapDraw.S = sink;
        try {
            MapDraw.B(0, -HalfX, -1f, -HalfZ, HalfX, 0f, HalfZ, Grass);
            MapDraw.Boundary(HalfX, HalfZ, WallH, Ceiling, Mossy);
            Pyramid();
            for (int k = 0; k <= 2; k += 2) {
                PyramidSide(k); Paths(k); Ruin(k); Colonnade(k);
                Pool(k); Cover(k); Trees(k);
            }
        } finally { MapDraw.S = null; }
    }

    /// <summary>The summit: the top block, four columns carrying a slab and a
    /// mossy cap, and the dark shrine with its golden crown.</summary>
    private static void Pyramid() {
        // The top block's half size of 4 equals T3. Because it starts at TunH, a passage stays
        // open beneath it between the two halves' lower tiers, which stop at z -Step.
        MapDraw.B(0, -4f, TunH, -4f, 4f, Top, 4f, Stone);
        foreach (float x in new[]{-2.2f, 2.2f}) foreach (float z in new[]{-2.2f, 2.2f})
            MapDraw.B(0, x - 0.35f, Top, z - 0.35f, x + 0.35f, Top + 2.6f, z + 0.35f, Stone);
        MapDraw.B(0, -2.8f, Top + 2.6f, -2.8f, 2.8f, Top + 3f, 2.8f, Stone);
        MapDraw.B(0, -3f, Top + 3f, -3f, 3f, Top + 3.15f, 3f, Mossy);
        MapDraw.B(0, -0.7f, Top, -0.5f, 0.7f, 4.6f, 0.5f, Dark);
        MapDraw.B(0, -0.2f, 4.6f, -0.2f, 0.2f, 5.1f, 0.2f, Gold);
    }

    // ------------- per-side content (local coords, swap X bounds for mirrors) -------------

    private static void PyramidSide(int k) {
        // stepped faces of the two lower tiers
        MapDraw.B(k, -T1, 0f, -T1, T1, Step, -Step, Stone);
        MapDraw.B(k, -T2, Step, -T2, T2, TunH, -Step, Stone);
        // Columns at z -1.8 to -1.2 and 1.2 to 1.8 flank the passage, which is 2.4 wide and TunH
        // high, with the lintel across its top. They reach T1 + Step / 2 = 7.6, past the tier edge
        // at 7.
        foreach (float c in new[]{-Step * 1.5f, Step}) {                  // end columns
            MapDraw.B(k, T3, Step, c, T1 + Step / 2, TunH, c + Step / 2, Stone);
            MapDraw.B(k, T2, 0f, c, T1 + Step / 2, Step, c + Step / 2, Stone);
        }
        // lintel across the end columns
        MapDraw.B(k, T3, TunH, -Step * 1.5f, T1 + Step / 2, TunH + 0.4f, Step * 1.5f, Stone);
        // relic: a dark stone with a glowing top
        MapDraw.B(k, T1 + Step / 2, 1.6f, -1.7f, T1 + 0.8f, 1.9f, -1.5f, Dark);
        // The glowing top is inset 0.02 on every side of the dark stone.
        MapDraw.B(k, T1 + Step / 2 + 0.02f, 1.9f, -1.68f, T1 + 0.78f, 2.15f, -1.52f, Fire);
        // main stairway from grade (z -10) up to the top
        MapDraw.Stairs(k, new Vector3(0f, 0f, -10f), new Vector3(0f, Top, -4.0f), 3f, Stone);
        // brazier — the same dark stone and glowing top
        MapDraw.B(k, -2.0f, Step + 0.3f, -1.2f, -1.8f, 1.8f, -1.0f, Dark);
        MapDraw.B(k, -1.98f, 1.8f, -1.18f, -1.82f, 2.05f, -1.02f, Fire);
    }

    /// <summary>Dirt paths: the cross-path, a short path by the ruin and the
    /// ruin's approach lane.</summary>
    private static void Paths(int k) {
        // Path strips are 0.02 thick, just above the grass top at 0.
        MapDraw.B(k, -12f, 0f, -12f, 12f, 0.02f, -9f, Dirt);
        // This path runs from z -12 to 9, crossing into the other half.
        MapDraw.B(k, 9f, 0f, -12f, 12f, 0.02f, 9f, Dirt);
        MapDraw.B(k, -20.5f, 0f, -14f, -18.5f, 0.02f, -12f, Dirt);
        // The lane runs the full width along the boundary wall at z -26.
        MapDraw.B(k, -HalfX, 0f, -26f, HalfX, 0.02f, -24f, Dirt);      // ruin approach lane
    }

    /// <summary>THE RUIN: a sunken floor walled on four sides with doorways and
    /// windows, four pillars, an upper ring on the walls with a raised rim, and
    /// stairs up to the ring.</summary>
    private static void Ruin(int k) {
        // sunken floor (grade -0.5) and its walls
        MapDraw.B(k, -26f, -0.5f, -24f, -14f, 0.2f, -14f, Stone);
        // Each opening is given as x from, x to, y from, y to. The floor top is 0.2, so the walls,
        // pillars and the spawn inside all start there.
        MapDraw.WallX(k, -26f, -14f, -14.6f, -14f, 0.2f, 4f, Stone, -21.5f, -18.5f, 0.2f, 3f,
                      -25f, -23.5f, 1.5f, 2.6f, -16.5f, -15f, 1.5f, 2.6f);                  // N
        MapDraw.WallX(k, -26f, -14f, -24f, -23.4f, 0.2f, 4f, Stone, -21f, -19.5f, 0.2f, 2.8f);  // S
        // The inner and outer walls run from z -23.4 to -14.6, fitting between the north and south
        // walls.
        MapDraw.WallZ(k, -23.4f, -14.6f, -26f, -25.4f, 0.2f, 4f, Stone);                        // inner W
        MapDraw.WallZ(k, -23.4f, -14.6f, -14.6f, -14f, 0.2f, 4f, Stone, -21f, -19f, 0.2f, 3f);  // outer E
        foreach (float x in new[]{-23f, -17f}) foreach (float z in new[]{-21.5f, -16.5f})  // pillars
            MapDraw.B(k, x - 0.3f, 0.2f, z - 0.3f, x + 0.3f, 4f, z + 0.3f, Mossy);
        // upper ring on top of the walls
        MapDraw.B(k, -26f, 4f, -24f, -14f, 4.4f, -21f, Stone);     // S
        // The four ring pieces leave a 4 by 4 opening over the centre, at x -22 to -18 and z -21
        // to -17.
        MapDraw.B(k, -26f, 4f, -17f, -14f, 4.4f, -14f, Stone);     // N
        MapDraw.B(k, -26f, 4f, -21f, -22f, 4.4f, -17f, Stone);     // inner W
        MapDraw.B(k, -18f, 4f, -21f, -14f, 4.4f, -17f, Stone);     // outer E
        MapDraw.Tn(k, -21f, 0.45f, -20.2f, 20f, 2.2f, 0.5f, 1.4f, Mossy);
        // raised rim pieces on the ring and the stairs up (x -27.2)
        MapDraw.B(k, -26f, 4.4f, -14.6f, -24.8f, 5.2f, -14f, Stone);
        MapDraw.B(k, -15.2f, 4.4f, -14.6f, -14f, 5.2f, -14f, Stone);
        MapDraw.B(k, -26f, 4.4f, -24f, -25.4f, 5.2f, -22.6f, Stone);
        MapDraw.B(k, -19f, 4.4f, -24f, -17.6f, 5.2f, -23.4f, Stone);
        // The stairs rise 4.4 over an 8.2 run to the ring top, alongside the outside of the west
        // wall.
        MapDraw.Stairs(k, new Vector3(-27.2f, 0f, -14.2f), new Vector3(-27.2f, 4.4f, -22.4f), 1.6f, Stone);
    }

    /// <summary>The colonnade: eight columns on plinths in two rows, one of them
    /// left short, a north wall and an inner wall laid across the column tops,
    /// plus one mossy piece beside it.</summary>
    private static void Colonnade(int k) {
        foreach (float x in new[]{9f, 12.5f, 16f, 19.5f})
            foreach (float z in new[]{-23.6f, -20.4f}) {
                // The exact float comparison works because both values are literals from the
                // arrays above. Changing either array entry changes which column is cut short.
                bool gap = x == 16f && z == -20.4f;
                MapDraw.B(k, x - 0.45f, 0, z - 0.45f, x + 0.45f, 0.4f, z + 0.45f, Stone);
                MapDraw.B(k, x - 0.35f, 0.4f, z - 0.35f, x + 0.35f, gap ? 2.1f : 4.4f, z + 0.35f, Stone);
            }
        // The wall lies on the 4.4 column tops and reaches 0.25 past the outer columns' faces at
        // each end.
        MapDraw.B(k, 8.4f, 4.4f, -24.1f, 20.1f, 5.0f, -23.1f, Stone);   // north wall
        // This wall covers only the first two columns of the inner row, so the columns at 16 and
        // 19.5 carry nothing.
        MapDraw.B(k, 8.4f, 4.4f, -20.9f, 13.1f, 5.0f, -19.9f, Stone);   // inner wall, east opens
        MapDraw.Tn(k, 17.6f, 0.35f, -17.2f, 75f, 0.7f, 0.7f, 4.2f, Mossy);
    }

    /// <summary>Water pool in a stone ring, with a pillar at one corner.</summary>
    private static void Pool(int k) {
        MapDraw.B(k, -6f, 0f, -22f, 2f, 0.6f, -21.5f, Stone);
        MapDraw.B(k, -6f, 0f, -16.5f, 2f, 0.6f, -16f, Stone);
        MapDraw.B(k, -6f, 0f, -21.5f, -5.5f, 0.6f, -16.5f, Stone);
        MapDraw.B(k, 1.5f, 0f, -21.5f, 2f, 0.6f, -16.5f, Stone);
        // The water sits inside the 0.5-thick ring, with its top 0.1 above the grass. The corner
        // pillar stands on it.
        MapDraw.B(k, -5.5f, 0f, -21.5f, 1.5f, 0.1f, -16.5f, Water);
        MapDraw.B(k, 0.4f, 0.1f, -21.1f, 1.4f, 0.9f, -20.1f, Stone);
        MapDraw.B(k, 0.6f, 0.9f, -20.9f, 1.2f, 2.4f, -20.3f, Mossy);
    }

    private static void Cover(int k) {
        MapDraw.B(k, -13f, 0f, -11f, -9f, 2.2f, -10.4f, Mossy);     // spur wall
        // This piece joins the spur wall at z -10.4 to form an L.
        MapDraw.B(k, -13f, 0f, -10.4f, -12.4f, 2.2f, -7.5f, Mossy);
        MapDraw.B(k, 13f, 0f, -11.4f, 17.5f, 1.1f, -10.7f, Mossy);  // field wall
        MapDraw.B(k, 21f, 0f, -16f, 21.7f, 2.6f, -12.5f, Mossy);    // corner wall
        // The spur steps down from the 2.6 corner wall to 1.4, along x 21.7 to 24.
        MapDraw.B(k, 21.7f, 0f, -16f, 24f, 1.4f, -15.3f, Mossy);    // stepped spur
        MapDraw.Tn(k, -23.5f, 0.5f, -5.5f, 30f, 1.6f, 1f, 1.2f, Stone);
        MapDraw.Tn(k, -21.8f, 0.4f, -4.2f, -10f, 1.1f, 0.8f, 1.1f, Stone);
        MapDraw.B(k, 25.5f, 0f, -5f, 27f, 1.0f, -3f, Stone);        // empty beacon plinth
        // bushes
        foreach (Vector3 d in new[]{new Vector3(-17f, 0f, -9f), new Vector3(4f, 0f, -14.5f),
                new Vector3(26f, 0f, -20f), new Vector3(-9f, 0f, -18.5f)})
            MapDraw.B(k, d.x - 0.9f, 0f, d.z - 0.7f, d.x + 0.9f, 1.25f, d.z + 0.7f, Bush);
        // low wall with a short post at its end
        MapDraw.B(k, -21f, 0f, 1.5f, -17f, 1.6f, 2.2f, Mossy);
        MapDraw.B(k, -17f, 0f, 1.5f, -16.3f, 1f, 3.6f, Mossy);
        MapDraw.B(k, 15.1f, 0f, 2.3f, 16.9f, 1.25f, 3.7f, Bush);
        // dark pillar on a stone plinth
        MapDraw.B(k, -9.5f, 0f, -4.5f, -8.5f, 0.6f, -3.5f, Stone);
        MapDraw.B(k, -9.3f, 0.6f, -4.3f, -8.7f, 3.4f, -3.7f, Dark);
    }

    // four trees per half and leafy panels along the boundary wall
    private static void Trees(int k) {
        MapDraw.Tree(k, -9f, -14f, 0f, 5.5f, 2.2f, Bark, Leaves);
        MapDraw.Tree(k, 24f, -9f, 0f, 6.0f, 2.6f, Bark, Leaves);
        MapDraw.Tree(k, 5f, -24.8f, 0f, 5.0f, 2.0f, Bark, Leaves);
        MapDraw.Tree(k, -28f, -2.5f, 0f, 6.5f, 2.4f, Bark, Leaves);
        // The panels are 0.08 thick on the inner face of the boundary at z -26 and top out at
        // WallH.
        foreach (float x in new[]{-22f, -3f, 11f, 26f})   // leafy panels on the wall
            MapDraw.B(k, x, 1.5f, -26f, x + 1.4f, WallH, -25.92f, Leaves);
    }
}
}
