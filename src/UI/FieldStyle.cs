/*
 * Gives text fields their colours and a search icon. Fill darkens less over a light background,
 * and the edge tint is fainter when idle than while typing. Icon draws a 64x64 white magnifier
 * once, with alpha from shape coverage, and hands back the cached texture after that.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Cymerio
{
    internal static class FieldStyle
    {
        public static Color Fill
        {
            get
            {
                // Background grayscale 0.10 or darker gives t = 0 and alpha 0.38; 0.35 gives t =
                // 0.5 and 0.26; 0.60 or lighter gives 0.14.
                float t = Mathf.InverseLerp(0.10f, 0.60f, UI.Bg.grayscale);
                return new Color(0f, 0f, 0f, Mathf.Lerp(0.38f, 0.14f, t));
            }
        }
        public static Color EdgeIdle { get { return UI.Tint(0.20f); } }
        public static Color EdgeTyping { get { return UI.Tint(0.45f); } }

        private static Texture2D icon;
        public static Texture2D Icon() { return icon != null ? icon : (icon = MakeIcon()); }

        private static Texture2D MakeIcon()
        {
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = "ST_SearchIcon";
            icon = t;

            Color32[] px = new Color32[64 * 64];
            Vector2 ring = new Vector2(26f, 38f), hStart = new Vector2(38.5f, 25.5f), hEnd = new Vector2(56f, 8f);
            for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                // Signed distances, negative inside a shape: a ring of radius 17 around (26, 38),
                // 6.4 wide.
                float ringD = Mathf.Abs(Vector2.Distance(p, ring) - 17f) - 3.2f;   // ring centreline ±3.2
                Vector2 dir = hEnd - hStart;
                // u projects the pixel onto the handle segment and is clamped to it, so both ends
                // come out as round caps of radius 4.2.
                float u = Mathf.Clamp01(Vector2.Dot(p - hStart, dir) / dir.sqrMagnitude);
                float handleD = Vector2.Distance(p, hStart + dir * u) - 4.2f;      // rounded line
                float d = Mathf.Min(ringD, handleD);
                // Min joins the two shapes, and 0.5 - d gives a one-pixel soft edge: d = -0.5 is
                // fully opaque, d = 0.5 fully clear.
                float a = Mathf.Clamp01(0.5f - d);
                px[y * 64 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
            }
            icon.SetPixels32(px);
            // No mipmaps, and the pixel copy is released, so the texture can't be read or written
            // from script afterwards.
            icon.Apply(false, true);
            return icon;
        }
    }
}
