/*
 * Builds the plaza duel map as a fixed list of draw calls into an IMapSink. Build stores the sink
 * in MapDraw.S, then draws the cobble ground, central paving, boundary and fountain once. It draws
 * the café, market hall, terrace, garden and square twice, with k set to 0 and then 2. Every
 * helper reaches the sink through MapDraw.S, so they only work while Build runs, and the finally
 * block clears it even when a draw throws. The material ids follow the 0–17 numbering of Palette
 * and Skins. Spawns pairs each point with its x/z negation.
 */
using System;
using UnityEngine;

namespace Cymerio.Duels
{
    internal static class PlazaMap
    {
        /// <summary>
        /// Half extents of the playable square: the ground box spans -28 to 28 on both axes, and
        /// the garden grass stops at 27.99 inside it.
        /// </summary>
        public const float HalfX = 28f;
        public const float HalfZ = 28f;
        public const float WallH = 7.5f;
        public const float Ceiling = 18f;

        /// <summary>
        /// Material ids passed to every draw call, in the same 0–17 order as the numbered Palette
        /// and Skins entries.
        /// </summary>
        public const int Cobble   = 0,  Paving  = 1,  Plaster = 2,  Ochre = 3;
        public const int Terracotta = 4, Stone  = 5,  Wood    = 6,  Shutter = 7;
        public const int Glass    = 8,  Grass   = 9,  Leaves  = 10, Bark  = 11;
        public const int Water    = 12, Awning  = 13, Awning2 = 14, Iron  = 15;
        public const int Floor    = 16, Cloth   = 17;

        /// <summary>
        /// Café footprint: x from -26 to -10 and z from -26 to -16, a 16 by 10 block. Most café
        /// coordinates are offsets from these corners.
        /// </summary>
        private const float CX0 = -26f, CX1 = -10f, CZ0 = -26f, CZ1 = -16f;
        /// <summary>
        /// Wall and slab thickness: outer walls run from CZ1 - T to CZ1, and the upper-floor slab
        /// spans C1 to F2, which is also 0.3.
        /// </summary>
        private const float T = 0.3f;
        /// <summary>
        /// Café heights: F1 is the ground-floor top, C1 the underside and F2 the top of the upper
        /// floor, and Top is where the walls end.
        /// </summary>
        private const float F1 = 0.15f, C1 = 3.4f, F2 = 3.7f, Top = 7f;

        public static void Build(IMapSink sink)
        {
            // Must be set before any helper runs, because Octagon, GableK and every MapDraw call
            // in this class go through MapDraw.S.
            MapDraw.S = sink;
            try
            {
                // The ground slab fills the whole 56 by 56 square from y -1 to 0. The paving above
                // it is a 26 by 26 patch raised 0.02, which is why central spawns sit at y 0.02.
                MapDraw.B(0, -HalfX, -1f, -HalfZ, HalfX, 0f, HalfZ, Cobble);
                MapDraw.B(0, -13f, 0f, -13f, 13f, 0.02f, 13f, Paving);
                MapDraw.Boundary(HalfX, HalfZ, WallH, Ceiling, Ochre);

                // The fountain is centred on the origin and drawn once, outside the k loop.
                Fountain();
                // k takes only the values 0 and 2, so each district below is drawn in two passes.
                for (int k = 0; k <= 2; k += 2)
                {
                    Cafe(k);
                    MarketHall(k);
                    Terrace(k);
                    Garden(k);
                    Square(k);
                }
            }
            finally { MapDraw.S = null; }
        }

        // ---- central fountain ----

        private static void Fountain()
        {
            // Outer basin to 0.8 high, with water filled inside a 3.7 apothem, leaving a 0.5 rim.
            // The column, upper bowl and spout then stack on it at 2.2, 2.5 and 3.4.
            Octagon(4.2f, 0f, 0.8f, Stone);
            Octagon(3.7f, 0.8f, 0.85f, Water);
            MapDraw.B(0, -0.6f, 0f, -0.6f, 0.6f, 2.2f, 0.6f, Stone);
            Octagon(1.7f, 2.2f, 2.5f, Stone);
            Octagon(1.4f, 2.5f, 2.55f, Water);
            MapDraw.B(0, -0.25f, 2.5f, -0.25f, 0.25f, 3.4f, 0.25f, Stone);
        }

        /// <summary>
        /// Takes no k and always centres at Vector3.zero, so it suits only the once-drawn fountain.
        /// </summary>
        private static void Octagon(float apothem, float y0, float y1, int m)
        {
            MapDraw.S.Octagon(Vector3.zero, apothem, y0, y1, m);
        }

        // ---- café: raised floor, walls, stairs and upper floor ----

        private static void Cafe(int k)
        {
            // The floor box runs from -0.5 up to F1, so the café floor top is 0.15, the height of
            // the café spawn points.
            MapDraw.B(k, CX0, -0.5f, CZ0, CX1, F1, CZ1, Floor);

            // outer walls with doors and windows
            MapDraw.WallX(k, CX0, CX1, CZ1 - T, CZ1, F1, Top, Ochre, new float[]{ -24f,-21.5f, F1, 2.8f, -19f,-16.5f, F1, 2.8f, -14f,-11.5f, 1f, 2.6f, -18.6f,-17.2f, F2, 6.1f, -24f,-22f, 4.5f, 6f, -14f,-12f, 4.5f, 6f });
            MapDraw.WallX(k, CX0, CX1, CZ0, CZ0 + T, F1, Top, Ochre, new float[]{ -24f, -22.8f, F1, 2.6f, -16f, -14f, 4.5f, 6f });
            MapDraw.WallZ(k, CZ0 + T, CZ1 - T, CX0, CX0 + T, F1, Top, Ochre, new float[]{ -22f,-20f, 1f, 2.5f, -19f,-17.8f, F1, 2.6f, -22f,-20f, 4.5f, 6f });
            MapDraw.WallZ(k, CZ0 + T, CZ1 - T, CX1 - T, CX1, F1, Top, Ochre, new float[]{ -22.5f,-21.3f, F1,2.6f, -19.5f,-17.5f,1f,2.5f, -21f,-18.5f, 4.5f, 6f });

            // Each vector is a window's x range (-24 to -22 and -14 to -12), matching the upper
            // window openings at 4.5–6 in the CZ1 wall. Each shutter is 0.75 wide, starts 0.05
            // outside a window edge and stands 0.06 proud of the wall face.
            foreach (Vector2 w in new[]{ new Vector2(CX0 + 2f, CX0 + 4f), new Vector2(CX0 + 12f, CX0 + 14f) })
            {
                MapDraw.B(k, w.x - 0.8f, 4.5f, CZ1, w.x - 0.05f, 6f, CZ1 + 0.06f, Shutter);
                MapDraw.B(k, w.y + 0.05f, 4.5f, CZ1, w.y + 0.8f, 6f, CZ1 + 0.06f, Shutter);
            }
            MapDraw.Ramp(k, new Vector3(-20f, 3f, CZ1), new Vector3(-20f, 2.6f, CZ1 + 2f), 9f, 0.08f, Awning);

            // ground-floor partition with doorway, stairs to the upper floor
            MapDraw.WallZ(k, CZ0 + T, CZ1 - T, CX1 - 9.65f, CX1 - 9.35f, F1, C1, Plaster, new float[]{ -21f,-19.5f, F1, 2.6f });
            // Climbs along x from -11 at floor height F1 to -17.2 at F2. -17.2 is exactly where
            // the landing slab drawn below ends.
            MapDraw.Stairs(k, new Vector3(-11f, F1, CZ0 + 1.3f), new Vector3(-17.2f, F2, CZ0 + 1.3f), 1.4f, Wood);

            // upper floor, stairwell railing, balcony and roof
            MapDraw.B(k, CX0 + 0.3f, C1, CZ0 + 2.1f, CX1 - T, F2, CZ1 - T, Floor);
            MapDraw.B(k, CX0 + 0.3f, C1, CZ0 + 0.3f, CX0 + 8.8f, F2, CZ0 + 2.1f, Floor);
            // Guards the open stairwell edge at z CZ0 + 2.15, just beyond the main slab edge.
            MapDraw.RailX(k, CX0 + 9.1f, CX1 - 0.6f, CZ0 + 2.15f, F2, Iron);

            // The second doorway, at z -25.4 to -24, lines up with the stair band around z CZ0 +
            // 1.3, so the stair top connects through the partition.
            MapDraw.WallZ(k, CZ0 + T, CZ1 - T, CX1 - 9.65f, CX1 - 9.35f, F2, Top, Plaster, new float[]{ -21f,-19.6f, F2, 6.1f, -25.4f,-24f, F2, 6.1f }); // partition, doorways
            // The balcony slab projects 1.4 beyond the front wall at upper-floor level and is
            // railed on its outer edge and both sides.
            MapDraw.B(k, CX1 - 11.1f, C1, CZ1, CX1 - 4.9f, F2, CZ1 + 1.4f, Stone);
            MapDraw.RailX(k, CX1 - 11.1f, CX1 - 4.9f, CZ1 + 1.35f, F2, Iron);
            MapDraw.RailZ(k, CZ1, CZ1 + 1.35f, CX1 - 11.05f, F2, Iron);
            MapDraw.RailZ(k, CZ1, CZ1 + 1.35f, CX1 - 4.95f, F2, Iron);
            // Three iron brackets under the balcony, each running from 2.8 up to the slab
            // underside at C1.
            foreach (float sx in new[]{ CX1 - 10.4f, CX1 - 8, CX1 - 5.6f })
            {
                MapDraw.B(k, sx - 0.08f, 2.8f, CZ1, sx + 0.08f, C1, CZ1 + 1.2f, Iron);
            }
            // Both roof ramps are centred on the café's middle x (-18) and are 17.2 wide: 16 plus
            // 0.6 each side. They start 0.5 past the front and back walls and meet at z CZ0 + 5,
            // the same apex z the two gables use.
            MapDraw.Ramp(k, new Vector3(CX1 - 8f, 6.95f, CZ1 + 0.5f), new Vector3(CX1 - 8f, 9.2f, CZ0 + 5f), 17.2f, T, Terracotta);
            MapDraw.Ramp(k, new Vector3(CX1 - 8f, 6.95f, CZ0 - 0.5f), new Vector3(CX1 - 8f, 9.2f, CZ0 + 5f), 17.2f, T, Terracotta);
            GableK(k, CX0, CX0 + 0.3f, CZ0, CZ1, CZ0 + 5f, Top, 9f, Ochre);
            GableK(k, CX1 - T, CX1, CZ0, CZ1, CZ0 + 5f, Top, 9f, Ochre);

            // café furnishings
            foreach (Vector2 c in new[]{ new Vector2(CX0 + 2.5f, CZ1 - 2.5f), new Vector2(CX0 + 5.5f, CZ0 + 3.5f), new Vector2(CX0 + 2.2f, CZ0 + 2.2f) })
            {
                MapDraw.B(k, c.x - 0.45f, F1, c.y - 0.45f, c.x + 0.45f, 0.9f, c.y + 0.45f, Wood);
            }
            MapDraw.B(k, CX1 - 7.5f, F1, CZ1 - 3.2f, CX1 - 6.6f, 1.25f, CZ1 - 0.8f, Wood);
            MapDraw.B(k, CX1 - 4.8f, F1, CZ1 - 3.4f, CX1 - 2.6f, 1.25f, CZ1 - 2.6f, Wood);
            MapDraw.B(k, CX0 + 0.6f, F2, CZ1 - 3.4f, CX0 + 2.6f, 4.3f, CZ1 - 0.8f, Cloth);
            MapDraw.B(k, CX1 - 4f, F2, CZ0 + 2.5f, CX1 - 1.6f, 4.3f, CZ0 + 4.5f, Cloth);
            MapDraw.B(k, CX0 + 4.5f, F2, CZ0 + 0.5f, CX0 + 6.2f, 5.7f, CZ0 + 1.1f, Wood);
        }

        /// <summary>
        /// Turns both corners and the apex with k, then re-sorts x and z with Min and Max. The sink
        /// therefore gets low-to-high bounds even if the turn swaps the corners. Only the turned
        /// apex's z is passed on.
        /// </summary>
        private static void GableK(int k, float x0, float x1, float z0, float z1, float apexZ, float y0, float y1, int m)
        {
            Vector3 a = MapDraw.Turn(new Vector3(x0, 0, z0), k);
            Vector3 b = MapDraw.Turn(new Vector3(x1, 0, z1), k);
            Vector3 e = MapDraw.Turn(new Vector3(0, 0, apexZ), k);
            MapDraw.S.Gable(
                Mathf.Min(a.x, b.x), Mathf.Max(a.x, b.x),
                Mathf.Min(a.z, b.z), Mathf.Max(a.z, b.z),
                e.z, y0, y1, m);
        }

        // ---- covered market hall ----

        private static void MarketHall(int k)
        {
            // The hall platform spans x 2 to 16 and z -26 to -18, with its top at 0.2, the height
            // of the market spawns.
            MapDraw.B(k, CX0 + 28f, -0.5f, CZ0, CX1 + 26f, 0.2f, CZ1 - 2f, Stone);
            // Four pillar positions along x times two rows along z give eight 0.6-square pillars
            // from the platform up to the beams at 4.4.
            foreach (float px in new[]{ CX0 + 28.3f, CX0 + 32.8f, CX0 + 37.2f, CX1 + 25.7f })
            {
                foreach (float pz in new[]{ CZ0 + 0.3f, CZ1 - 2.3f })
                {
                    MapDraw.B(k, px - T, 0.2f, pz - T, px + T, 4.4f, pz + T, Stone);
                }
            }
            float mz0 = CZ0 + 0.3f, mz1 = CZ1 - 2.3f;
            MapDraw.B(k, CX0 + 28f, 4.4f, mz0 - T, CX1 + 26f, 4.8f, mz0 + T, Stone);
            MapDraw.B(k, CX0 + 28f, 4.4f, mz1 - T, CX1 + 26f, 4.8f, mz1 + T, Stone);
            // Roof ramps sit on the hall's centre x (9) and are 15 wide, against a 14-wide hall.
            // They rise from the beam top at 4.75 to a shared point at z CZ0 + 4, the apex used by
            // the hall gables.
            MapDraw.Ramp(k, new Vector3(9f, 4.75f, CZ1 - 1.4f), new Vector3(9f, 6.4f, CZ0 + 4f), 15f, 0.25f, Terracotta);
            MapDraw.Ramp(k, new Vector3(9f, 4.75f, CZ0 - 0.6f), new Vector3(9f, 6.4f, CZ0 + 4f), 15f, 0.25f, Terracotta);
            GableK(k, CX0 + 28f, CX0 + 28.3f, CZ0, CZ1 - 2f, CZ0 + 4f, 4.8f, 6.2f, Plaster);
            GableK(k, CX1 + 25.7f, CX1 + 26f, CZ0, CZ1 - 2f, CZ0 + 4f, 4.8f, 6.2f, Plaster);

            Stall(k, CX0 + 29.5f, CZ0 + 1.2f, Awning);
            Stall(k, CX1 + 21.5f, CZ0 + 1.2f, Cloth);
            Stall(k, CX0 + 32.5f, CZ0 + 5.8f, Awning2);
            MapDraw.B(k, CX1 + 23.2f, 0.2f, CZ0 + 5.4f, CX1 + 24.4f, 1.4f, CZ0 + 6.6f, Wood);
        }

        /// <summary>
        /// A 3 by 1 counter 1.1 high, two goods boxes on it, a cloth canopy at 2.3 that is 1.6 deep
        /// and two thin posts. Only the canopy takes the cloth argument; the first box is always
        /// Awning.
        /// </summary>
        private static void Stall(int k, float x, float z, int cloth)
        {
            MapDraw.B(k, x, 0.2f, z - 0.5f, x + 3f, 1.1f, z + 0.5f, Wood);
            MapDraw.B(k, x + 0.2f, 1.1f, z - 0.35f, x + 1.2f, 1.45f, z + 0.35f, Awning);
            MapDraw.B(k, x + 1.6f, 1.1f, z - 0.35f, x + 2.6f, 1.45f, z + 0.35f, Leaves);
            MapDraw.B(k, x, 2.3f, z - 0.8f, x + 3f, 2.38f, z + 0.8f, cloth);
            foreach (float px in new[]{ x + 0.05f, x + 2.85f })
            {
                MapDraw.B(k, px, 1.1f, z - 0.05f, px + 0.1f, 2.3f, z + 0.05f, Wood);
            }
        }

        // ---- raised terrace ----

        private static void Terrace(int k)
        {
            // The terrace block spans x -9 to 0 and z -27 to -19, with its top at 1.8, the terrace
            // spawn height.
            MapDraw.B(k, CX1 + 1f, -0.5f, CZ0 - 1f, 0f, 1.8f, CZ0 + 7f, Stone);
            // The front parapet is split into x -9 to -6 and -3 to 0, leaving a 3-wide gap for the
            // stairs below.
            MapDraw.B(k, CX1 + 1f, 1.8f, CZ0 + 6.7f, CX1 + 4f, 2.6f, CZ0 + 7f, Stone);
            MapDraw.B(k, CX1 + 7f, 1.8f, CZ0 + 6.7f, 0f, 2.6f, CZ0 + 7f, Stone);
            MapDraw.B(k, -T, 1.8f, CZ0 - 1f, 0f, 2.6f, CZ0 + 6.7f, Stone);
            // Stairs centred at x -4.5 and 3 wide fill that gap exactly, rising from the ground at
            // z -15.4 to the terrace top at z -19.
            MapDraw.Stairs(k, new Vector3(CX1 + 5.5f, 0f, CZ0 + 10.6f), new Vector3(CX1 + 5.5f, 1.8f, CZ0 + 7f), 3f, Stone);
            MapDraw.B(k, CX1 + 7f, 1.8f, CZ0 + 0.5f, CX1 + 9f, 2.4f, CZ0 + 2.5f, Stone);
            // The tree base of 2.4 equals the planter's top. Every Tree call here and below starts
            // at the height of whatever it stands on.
            MapDraw.Tree(k, CX1 + 8f, CZ0 + 1.5f, 2.4f, 3.4f, 2.2f, Bark, Leaves);
            MapDraw.B(k, CX1 + 1.6f, 1.8f, CZ0 + 4f, CX1 + 2.2f, 2.25f, CZ0 + 6f, Wood);
            MapDraw.B(k, CX1 + 1.4f, 2.25f, CZ0 + 4f, CX1 + 1.6f, 2.75f, CZ0 + 6f, Wood);
        }

        // ---- walled garden with pavilion ----

        private static void Garden(int k)
        {
            // Grass is inset 0.01 from x 17 and 28 and from z -28 and -16, with its top at 0.05.
            MapDraw.B(k, CX1 + 27.01f, 0f, -27.99f, 27.99f, 0.05f, CZ1 - 0.01f, Grass);
            // The low front wall leaves a gate between x 20 and 23. The side wall leaves a gap
            // between z -24 and -21.5.
            MapDraw.B(k, CX1 + 27f, 0f, CZ1 - 0.4f, CX1 + 30f, 1.1f, CZ1, Stone);
            MapDraw.B(k, CX1 + 33f, 0f, CZ1 - 0.4f, 28f, 1.1f, CZ1, Stone);
            MapDraw.B(k, CX1 + 27f, 0f, CZ0 - 2f, CX1 + 27.4f, 1.1f, CZ0 + 2f, Stone);
            MapDraw.B(k, CX1 + 27f, 0f, CZ0 + 4.5f, CX1 + 27.4f, 1.1f, CZ1 - 0.4f, Stone);
            // The pavilion is a plaster block 2.8 high with a shutter door on its z -23 face and a
            // tile roof overhanging 0.2 on each side.
            MapDraw.B(k, CX1 + 31f, 0f, CZ0 - 1.6f, 27.6f, 2.8f, CZ0 + 3f, Plaster);
            MapDraw.B(k, CX1 + 33.5f, 0f, CZ0 + 2.98f, CX1 + 34.7f, 2.2f, CZ0 + 3.02f, Shutter);
            MapDraw.B(k, CX1 + 30.8f, 2.8f, CZ0 - 1.8f, 27.8f, 3.1f, CZ0 + 3.4f, Terracotta);
            MapDraw.Tree(k, CX1 + 29.2f, CZ0 + 7f, 0.05f, 3.6f, 2f, Bark, Leaves);
            MapDraw.Tree(k, 26f, CZ0 + 6.5f, 0.05f, 3.2f, 1.8f, Bark, Leaves);
            // A stone block 0.9 high carrying two posts and a small tile cap at 2.4.
            MapDraw.B(k, CX1 + 28.2f, 0f, CZ0 - 0.6f, CX1 + 29.8f, 0.9f, CZ0 + 1f, Stone);
            MapDraw.B(k, CX1 + 28.25f, 0.9f, CZ0 + 0.1f, CX1 + 28.4f, 2.4f, CZ0 + 0.3f, Wood);
            MapDraw.B(k, CX1 + 29.6f, 0.9f, CZ0 + 0.1f, CX1 + 29.75f, 2.4f, CZ0 + 0.3f, Wood);
            MapDraw.B(k, CX1 + 28.1f, 2.4f, CZ0 - 0.2f, CX1 + 29.9f, 2.55f, CZ0 + 0.6f, Terracotta);
        }

        // ---- central open square ----

        private static void Square(int k)
        {
            MapDraw.B(k, CX0 + 2.7f, 0f, CZ0 + 17.7f, CX0 + 5.3f, 2.6f, CZ0 + 20.3f, Shutter);
            MapDraw.B(k, CX0 + 2.5f, 2.6f, CZ0 + 17.5f, CX0 + 5.5f, 2.8f, CZ0 + 20.5f, Awning2);
            MapDraw.B(k, CX0 + 5.3f, 0.9f, CZ0 + 18.2f, CX0 + 5.34f, 2.1f, CZ0 + 19.8f, Glass);
            MapDraw.B(k, CX0 + 8f, 0.6f, CZ0 + 14f, CX0 + 11.5f, 0.8f, CZ0 + 15.6f, Wood);
            MapDraw.B(k, CX0 + 8.2f, 0.8f, CZ0 + 14.2f, CX0 + 9.5f, 1.9f, CZ0 + 15.4f, Wood);
            MapDraw.B(k, CX0 + 9.7f, 0.8f, CZ0 + 14.2f, CX0 + 10.9f, 1.6f, CZ0 + 15.4f, Wood);
            MapDraw.B(k, CX0 + 8.9f, 0f, CZ0 + 13.85f, CX0 + 9.9f, 1f, CZ0 + 14.05f, Wood);
            MapDraw.B(k, CX0 + 8.9f, 0f, CZ0 + 15.55f, CX0 + 9.9f, 1f, CZ0 + 15.75f, Wood);
            MapDraw.B(k, CX0 + 11.5f, 0.7f, CZ0 + 14.7f, CX0 + 13.1f, 0.8f, CZ0 + 14.9f, Wood);
            MapDraw.B(k, CX1 + 27f, 0f, CZ1 + 5.8f, CX1 + 30f, 0.6f, CZ1 + 7.2f, Stone);
            MapDraw.Tree(k, CX1 + 28.5f, CZ1 + 6.5f, 0.6f, 3f, 1.6f, Bark, Leaves);
            MapDraw.B(k, CX1 + 31f, 0f, CZ1 + 11.4f, CX1 + 33f, 0.45f, CZ1 + 12f, Wood);
            MapDraw.B(k, CX1 + 31f, 0.45f, CZ1 + 11.4f, CX1 + 33f, 0.95f, CZ1 + 11.55f, Wood);
            MapDraw.B(k, CX1 + 2f, 0f, CZ1 + 1.8f, CX1 + 5f, 0.62f, CZ1 + 3f, Stone);
            MapDraw.Tree(k, CX1 + 3.5f, CZ1 + 2.4f, 0.62f, 2.4f, 1.2f, Bark, Leaves);

            // Each lamp is an iron pole 0.2 square up to 4.2 topped by a 0.6 glass cube.
            foreach (Vector2 lp in new[]{ new Vector2(CX1 + 1f, CZ1 + 7f), new Vector2(CX1 + 23.5f, CZ1 + 1.5f) })
            {
                MapDraw.B(k, lp.x - 0.1f, 0f, lp.y - 0.1f, lp.x + 0.1f, 4.2f, lp.y + 0.1f, Iron);
                MapDraw.B(k, lp.x - T, 4.2f, lp.y - T, lp.x + T, 4.8f, lp.y + T, Glass);
            }
            // Stone planters 2.2 square and 1 high, each with a tree starting at y 1 on top.
            foreach (Vector2 fp in new[]{ new Vector2(CX1 - 1.5f, CZ1 + 4.5f), new Vector2(CX1 + 21.5f, CZ1 + 4.5f) })
            {
                MapDraw.B(k, fp.x - 1.1f, 0.02f, fp.y - 1.1f, fp.x + 1.1f, 1f, fp.y + 1.1f, Stone);
                MapDraw.Tree(k, fp.x, fp.y, 1f, 2.2f, 1.3f, Bark, Leaves);
            }
            // This stone bench spans x -3.5 to 3.5, across the centre line.
            MapDraw.B(k, -3.5f, 0.02f, CZ1 + 6.4f, 3.5f, 1.05f, CZ1 + 7f, Stone);
            Stall(k, CX1 + 4f, CZ1 + 10f, Cloth);
            Stall(k, CX1 + 23.5f, CZ1 + 11f, Awning);
            MapDraw.B(k, CX0 + 1.8f, 0.45f, CZ0 + 22.6f, CX0 + 6.6f, 2.6f, CZ0 + 24.8f, Plaster);
            MapDraw.B(k, CX0 + 6.6f, 0.45f, CZ0 + 22.7f, CX0 + 7.8f, 1.7f, CZ0 + 24.7f, Plaster);
            MapDraw.B(k, CX0 + 6.6f, 1.7f, CZ0 + 22.75f, CX0 + 6.7f, 2.4f, CZ0 + 24.65f, Glass);
            foreach (float bx in new[]{ CX0 + 2.8f, CX0 + 6.6f })
            {
                MapDraw.B(k, bx - 0.38f, 0f, CZ0 + 22.55f, bx + 0.38f, 0.76f, CZ0 + 22.85f, Iron);
                MapDraw.B(k, bx - 0.38f, 0f, CZ0 + 24.55f, bx + 0.38f, 0.76f, CZ0 + 24.85f, Iron);
            }

            Umbrella(k, CX1 + 16f, CZ1 + 6.5f, Awning);
            Umbrella(k, CX1 - 2f, CZ1 + 12f, Cloth);
            MapDraw.B(k, CX1 + 33.5f, 0f, CZ1 + 1.5f, CX1 + 34.7f, 1.2f, CZ1 + 2.7f, Wood);
            MapDraw.B(k, CX1 + 34.8f, 0f, CZ1 + 1.5f, CX1 + 36f, 1.2f, CZ1 + 2.7f, Wood);
            MapDraw.B(k, CX1 + 34.1f, 1.2f, CZ1 + 1.7f, CX1 + 35.3f, 2.4f, CZ1 + 2.9f, Wood);
        }

        /// <summary>
        /// An umbrella: a pole to 2.5, a 2.8-square canopy in the given cloth, and a 1-square table
        /// 0.77 high around the pole base.
        /// </summary>
        private static void Umbrella(int k, float x, float z, int cloth)
        {
            MapDraw.B(k, x - 0.06f, 0.02f, z - 0.06f, x + 0.06f, 2.5f, z + 0.06f, Wood);
            MapDraw.B(k, x - 1.4f, 2.5f, z - 1.4f, x + 1.4f, 2.6f, z + 1.4f, cloth);
            MapDraw.B(k, x - 0.5f, 0.02f, z - 0.5f, x + 0.5f, 0.77f, z + 0.5f, Wood);
        }

        // ---- palette and markers ----

        public static readonly Color[][] Palette = new Color[][]
        {
            MapDraw.P(0.55f,0.52f,0.48f, 0.47f,0.44f,0.41f),  //  0 cobblestone
            MapDraw.P(0.80f,0.75f,0.66f, 0.70f,0.66f,0.58f),  //  1 limestone paving
            MapDraw.P(0.93f,0.89f,0.80f, 0.91f,0.87f,0.78f),  //  2 stucco
            MapDraw.P(0.89f,0.71f,0.44f, 0.87f,0.69f,0.42f),  //  3 stucco ochre
            MapDraw.P(0.70f,0.36f,0.24f, 0.64f,0.32f,0.21f),  //  4 terracotta
            MapDraw.P(0.72f,0.69f,0.62f, 0.64f,0.61f,0.55f),  //  5 travertine
            MapDraw.P(0.50f,0.34f,0.22f, 0.46f,0.31f,0.20f),  //  6 oak
            MapDraw.P(0.30f,0.46f,0.40f, 0.28f,0.43f,0.37f),  //  7 shutters
            MapDraw.P(0.24f,0.32f,0.38f, 0.22f,0.29f,0.35f),  //  8 glass
            MapDraw.P(0.40f,0.58f,0.29f, 0.36f,0.30f,0.21f),  //  9 grass
            MapDraw.P(0.30f,0.50f,0.24f, 0.27f,0.45f,0.21f),  // 10 leaves
            MapDraw.P(0.40f,0.29f,0.20f, 0.38f,0.27f,0.19f),  // 11 bark
            MapDraw.P(0.35f,0.62f,0.72f, 0.33f,0.58f,0.68f),  // 12 water
            MapDraw.P(0.78f,0.22f,0.20f, 0.74f,0.20f,0.18f),  // 13 awning red
            MapDraw.P(0.92f,0.90f,0.84f, 0.88f,0.86f,0.80f),  // 14 awning cream
            MapDraw.P(0.18f,0.18f,0.20f, 0.16f,0.16f,0.18f),  // 15 wrought iron
            MapDraw.P(0.62f,0.46f,0.32f, 0.58f,0.43f,0.30f),  // 16 floorboards
            MapDraw.P(0.28f,0.42f,0.70f, 0.25f,0.38f,0.64f),  // 17 fabric blue
        };

        /// <summary>
        /// One entry per material id, in Palette order. Some entries hold two names joined by '|'.
        /// </summary>
        public static readonly string[] Skins = new string[]
        {
            "cobble|stone", "paving|stone", "grain", "grain", "rooftiles", "stone",     // 0-5
            "wood", "planks", "glass", "grass|dirt", "leaves", "bark",                   // 6-11
            "water", "awning", "awning", "metal", "planks", "fabric"                    // 12-17
        };

        /// <summary>
        /// Sixteen points in eight pairs, where the second negates the first's x and z. Several y
        /// values match the surface drawn beneath: 0.15 for the café floor, 0.2 for the hall
        /// platform, 1.8 for the terrace top and 0.02 for the paving.
        /// </summary>
        public static readonly Vector3[] Spawns = new Vector3[]
        {
            new Vector3(-22.5f, 0.15f, -20.5f), // café
            new Vector3(22.5f, 0.15f, 20.5f),
            new Vector3(22f, 0f, -19.5f),       // garden
            new Vector3(-22f, 0f, 19.5f),
            new Vector3(-25f, 0f, -11f),        // beside the café
            new Vector3(25f, 0f, 11f),
            new Vector3(-10f, 0.02f, -2f),      // central square
            new Vector3(10f, 0.02f, 2f),
            new Vector3(9f, 0.2f, -21.5f),      // market hall
            new Vector3(-9f, 0.2f, 21.5f),
            new Vector3(-6f, 1.8f, -23f),       // terrace top
            new Vector3(6f, 1.8f, 23f),
            new Vector3(14f, 0.02f, -11.5f),    // square
            new Vector3(-14f, 0.02f, 11.5f),
            new Vector3(-18f, 0f, -27f),        // map edge
            new Vector3(18f, 0f, 27f),
        };
    }

    /// <summary>
    /// Holds a box given by Min and Max and a function At that maps a double to a position.
    /// </summary>
    internal sealed class Mover
    {
        public Vector3 Min, Max;
        public Func<double, Vector3> At;
    }
}
