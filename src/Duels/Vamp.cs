/*
 * Defines a two-player lightning-gun mode and the turned-geometry helpers arenas are built with.
 * The static constructor fills one ModeDef whose single stage names Platform as its Build
 * delegate; Platform puts all its geometry between a.Begin and a.End(true). MapKit turns points by
 * k quarter turns about the vertical axis, then re-sorts the corners so each box keeps Min below
 * Max on every axis. PingPong and Smooth give moving parts a back-and-forth value between 0 and 1.
 */
using System;
using UnityEngine;
using Cymerio.AimTrainer;

namespace Cymerio.Duels
{
    // the lightning-gun platform map: a 32m x 32m slab with open edges, so walking off it is a fall.
    // one-on-one rounds with the lightning gun, where your hits heal you.
    internal static class VampLgMaps
    {
        /// <summary>
        /// Half-width of the slab, so it spans -16..16 on x and z and the spawns at z = ±11 sit 5m
        /// in from the edge.
        /// </summary>
        const float Half = 16f;

        public static readonly ModeDef Def = new ModeDef();

        static VampLgMaps()
        {
            Def.Id = DuelMode.VampLg1v1;
            Def.Name = "vamp lg 1v1";
            Def.Vamp = 1f;
            Def.MaxPlayers = 2;
            Def.KillLimit = 5;
            Def.Rounds = true;
            Def.Beam = true;
            Def.Desc = "first to the round limit with the lightning gun on a small platform. your hits heal you.";
            Def.Tags = new string[] { "2 players", "spectators", "first to 5-20", "lightning gun" };
            Def.Stages = new[]
            {
                new Stage { Name = "lg platform", Rec = "small", Gun = GunKind.Lightning, Half = new Vector3(17f, 8f, 17f), Open = true,
                            Spawns = new[] { new Vector3(0f, 0f, 11f), new Vector3(0f, 0f, -11f) }, Build = Platform }
            };
        }

        static void Platform(Arena a)
        {
            a.Begin();
            Shapes.Slab(a, -Half, -Half, Half, Half, 0f, 2f);
            a.End(true);
        }
    }

    // helpers for arena parts turned by k quarter turns about the vertical axis, and for moving parts.
    internal static class MapKit
    {
        // a moving part between min and max, turned through the same turn
        public static Mover TMover(int k, Vector3 min, Vector3 max, Func<double, Vector3> at)
        {
            // A quarter turn can swap or negate axes, so the corners are re-sorted after turning.
            Vector3 a = Turn(min, k), b = Turn(max, k);
            return new Mover { Min = Vector3.Min(a, b), Max = Vector3.Max(a, b),
                At = t => Turn(at(t), k) };
        }
        public static float PingPong(double t, double period, double dwell, double phase)
        {
            // Wraps t into 0..period, and the extra "+ 1) % 1" keeps a negative t or phase from
            // going below zero.
            double x = (((t / period + phase) % 1 + 1) % 1) * period;
            // Travel must be positive, so dwell has to stay under half the period. E.g. period 4
            // and dwell 0.5 give travel 1.5, so x = 1.25 yields Smooth(0.5) = 0.5.
            double travel = period / 2 - dwell;
            return (float)(x < dwell ? 0 : x < dwell + travel ? Smooth((x - dwell) / travel)
                : x < 2 * dwell + travel ? 1 : 1 - Smooth((x - 2 * dwell - travel) / travel));
        }
        /// <summary>
        /// Smoothstep: 0 to 0, 1 to 1, 0.5 to 0.5, with zero slope at both ends.
        /// </summary>
        public static double Smooth(double x) { return x * x * (3 - 2 * x); }
        public static Vector3 Turn(Vector3 v, int k)
        {
            // Each pass maps (x, y, z) to (z, y, -x), so (1, 0, 2) with k = 1 becomes (2, 0, -1);
            // k & 3 makes k = 4 a no-op and k = -1 act as three turns.
            for (int i = 0; i < (k & 3); i++) v = new Vector3(v.z, v.y, -v.x);
            return v;
        }
        public static void TBox(Arena a, int k, Vector3 min, Vector3 max)
        {
            Vector3 lo = Turn(min, k), hi = Turn(max, k);
            a.Box(Vector3.Min(lo, hi), Vector3.Max(lo, hi));
        }
        public static void TSlab(Arena a, int k, float x0, float z0, float x1, float z1, float y, float thick)
        {
            // The top face sits at y and the bottom at y - thick, with x and z sorted first.
            TBox(a, k, new Vector3(Mathf.Min(x0, x1), y - thick, Mathf.Min(z0, z1)),
                new Vector3(Mathf.Max(x0, x1), y, Mathf.Max(z0, z1)));
        }
        public static void TRamp(Arena a, int k, Vector3 from, Vector3 to, float width)
        {
            a.Ramp(Turn(from, k), Turn(to, k), width, 0.6f);
        }
        // solid stairs between two turned points
        public static void TStairs(Arena a, int k, Vector3 from, Vector3 to, float width)
        {
            Shapes.SolidStairs(a, Turn(from, k), Turn(to, k), width);
        }
        public static Pad TPad(int k, Vector3 center, float half, Vector3 launch)
        {
            return new Pad { Center = Turn(center, k), Half = new Vector2(half, half), Launch = Turn(launch, k) };
        }
    }
}
