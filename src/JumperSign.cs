/*
 * Draws a 128 by 64 arrow pointing up, light on a dark ground, once, and hands the same texture
 * back on later calls.
 */
using UnityEngine;

namespace Cymerio.AimTrainer;

/// <summary>The sign on the leap wall: an arrow pointing up, light on dark.</summary>
internal static class JumperSign
{
    private static Texture2D tex;

    public static Texture2D Texture()
    {
        if (tex != null) return tex;
        const int w = 128, h = 64;
        var px = new Color32[w * h];
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            // Distance from the centre line; the half pixel puts the centre between columns 63 and
            // 64.
            var dx = Mathf.Abs(x - w / 2 + 0.5f);
            // Row 0 is the bottom, so the head narrows upward: half width 22 at y 36, down to 1 at
            // y 57.
            var head = y >= 36 && y < 58 && dx < 58 - y;
            var shaft = y >= 8 && y < 36 && dx < 6f;
            px[y * w + x] = head || shaft ? new Color32(235, 235, 235, 255) : new Color32(24, 24, 28, 255);
        }
        tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "AT_JumperSign" };
        tex.SetPixels32(px);
        tex.Apply(false, true);
        Object.DontDestroyOnLoad(tex);
        return tex;
    }
}
