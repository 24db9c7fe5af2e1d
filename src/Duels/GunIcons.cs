using UnityEngine;

namespace Cymerio.Duels
{
    // A small white side view of each gun of the smash kit, for the results board.
    internal static class GunIcons
    {
        static readonly Texture2D[] made = new Texture2D[4];

        // Parts of each side view as x0, y0, x1, y1 on a 48 x 16 grid: body, barrel, grip, and a fourth piece.
        static readonly int[][] Parts =
        {
            new[] { 8, 7, 34, 12,  34, 9, 46, 11,  10, 1, 15, 7,  20, 4, 26, 7 },   // kusma
            new[] { 4, 7, 30, 12,  30, 9, 46, 11,  12, 1, 17, 7,  0, 6, 6, 11 },    // smith
            new[] { 4, 7, 26, 12,  26, 8, 46, 12,  8, 1, 13, 7,  28, 5, 38, 8 },    // shotgun
            new[] { 2, 6, 46, 13,  14, 1, 19, 6,  28, 1, 32, 6,  40, 5, 47, 14 },   // rocket launcher
        };

        // slot is the kit index: kusma, smith, shotgun, rocket launcher.
        public static Texture2D Of(int slot)
        {
            if (slot < 0 || slot >= made.Length) return null;
            if (made[slot] != null) return made[slot];
            const int w = 48, h = 16;
            var px = new Color32[w * h];
            int[] p = Parts[slot];
            for (int i = 0; i + 3 < p.Length; i += 4)
                for (int y = p[i + 1]; y < p[i + 3]; y++)
                    for (int x = p[i]; x < p[i + 2]; x++)
                        px[y * w + x] = new Color32(255, 255, 255, 255);
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "ST_GunIcon" + slot, filterMode = FilterMode.Point };
            t.SetPixels32(px);
            t.Apply(false, true);
            Object.DontDestroyOnLoad(t);
            return made[slot] = t;
        }
    }
}
