/*
 * Defines the free-for-all vamp mode's single stage and builds its arena. Shared constants size
 * both the stage bounds in Def and the geometry in Build, so changing one constant moves spawns
 * and walls together. The map is a walled room with raised ledges at both z ends, a bridge across
 * the centre and four pillars.
 */
using System;
using UnityEngine;
using Cymerio.AimTrainer;

namespace Cymerio.Duels
{
    internal static class VampMap
    {
        /// <summary>
        /// These are half extents and heights in world units. The ledges span from LedgeZ to HalfL
        /// at each end.
        /// </summary>
        private const float HalfW = 22f;
        private const float HalfL = 28f;
        private const float WallH = 14f;
        private const float LedgeH = 2f;
        private const float LedgeZ = 21f;
        private const float BridgeH = 3f;
        private const float BridgeX = 9f;
        private const float BridgeHalfD = 3f;

        public static readonly ModeDef Def;

        static VampMap()
        {
            Def = new ModeDef
            {
                Id = DuelMode.Vamp,
                Name = "vamp playground",
                Vamp = 1f,
                Desc = "free for all. your hits heal you, a kill heals you to full.",
                Tags = new[] { "tracking", "up to 8 players" },
                Stages = new[]
                {
                    new Stage
                    {
                        // Half pads the room by 2 on each axis and uses half the wall height,
                        // giving (24, 9, 30). Two spawns stand on each ledge at y=LedgeH, two on
                        // the floor near the ±x walls, and two on the bridge at y=BridgeH.
                        Name = "thunderstruck",
                        Rec = "medium",
                        Gun = GunKind.Yangtse,
                        Half = new Vector3(HalfW + 2f, WallH / 2f + 2f, HalfL + 2f),
                        Spawns = new[]
                        {
                            new Vector3(16f, 2f, 25f), new Vector3(-16f, 2f, -25f),
                            new Vector3(-16f, 2f, 25f), new Vector3(16f, 2f, -25f),
                            new Vector3(19.5f, 0f, 3f), new Vector3(-19.5f, 0f, -3f),
                            new Vector3(5f, BridgeH, 0f), new Vector3(-5f, BridgeH, 0f),
                        },
                        Build = Build,
                    },
                },
            };
        }

        private static void Build(Arena a)
        {
            a.Begin();
            a.Room(HalfW, HalfL, HalfL, WallH);
            // two side ledges at opposite ends
            a.Box(new Vector3(-HalfW, 0f, LedgeZ), new Vector3(HalfW, LedgeH, HalfL));
            a.Box(new Vector3(-HalfW, 0f, -HalfL), new Vector3(HalfW, LedgeH, -LedgeZ));
            // Each ledge ramp starts at the ledge's inner edge, z=21, at ledge height and reaches
            // the floor 6 units toward the centre, at z=15.
            a.Ramp(new Vector3(0f, LedgeH, LedgeZ), new Vector3(0f, 0f, LedgeZ - 6f), 6f, 0.6f);
            a.Ramp(new Vector3(0f, LedgeH, -LedgeZ), new Vector3(0f, 0f, -(LedgeZ - 6f)), 6f, 0.6f);
            // center bridge with ramps up both ends
            a.Box(new Vector3(-BridgeX, BridgeH - 0.5f, -BridgeHalfD), new Vector3(BridgeX, BridgeH, BridgeHalfD));
            // These two legs fill the space from the floor up to the underside of the bridge deck
            // at BridgeH-0.5.
            a.Box(new Vector3(6f, 0f, -1.5f), new Vector3(8.5f, BridgeH - 0.5f, 1.5f));
            a.Box(new Vector3(-8.5f, 0f, -1.5f), new Vector3(-6f, BridgeH - 0.5f, 1.5f));
            // Each bridge ramp starts at the deck end, x=±9, and falls over 8 units to the floor
            // at x=±17.
            a.Ramp(new Vector3(BridgeX, BridgeH, 0f), new Vector3(BridgeX + 8f, 0f, 0f), 6f, 0.6f);
            a.Ramp(new Vector3(-BridgeX, BridgeH, 0f), new Vector3(-BridgeX - 8f, 0f, 0f), 6f, 0.6f);
            // four open pillars
            foreach (float cx in new[] { -11f, 11f })
            {
                foreach (float cz in new[] { -10f, 10f })
                {
                    // Adds 2-by-2 pillars, 5 tall, centred at (±11, ±10), one in each quadrant.
                    a.Box(new Vector3(cx - 1f, 0f, cz - 1f), new Vector3(cx + 1f, 5f, cz + 1f));
                }
            }
            a.End(outerSides: true);
        }
    }
}
