/*
 * Builds one 64 by 64 grey tiling texture per pattern name on first use, caches it by name, and
 * puts it on a material under the given colour. Dress picks the name, Make fills the pixels
 * through Grey and Pattern, and Pattern mixes seam rules with Hash noise, so one name gives the
 * same pixels on every build.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cymerio.Duels
{
    // Light surface patterns for the map materials: a grey pattern per skin name, under the material's colour.
    internal static class MapTex
    {
        const int N = 64;
        /// <summary>
        /// Shared by every material that uses the same name.
        /// </summary>
        static readonly Dictionary<string, Texture2D> made = new Dictionary<string, Texture2D>();

        // skin is one name, or "a|b" for the two shades of one texture id.
        public static void Dress(Material m, string skin, int shade, Color c)
        {
            if (m == null || string.IsNullOrEmpty(skin)) return;
            string[] names = skin.Split('|');
            // The shade is clamped, so a single name ignores it and a shade past the end takes the
            // last name: "a|b" with shade 5 gives "b".
            string name = names[Mathf.Clamp(shade, 0, names.Length - 1)];
            Texture2D t;
            // A cached texture that Unity has destroyed compares equal to null, so it is built
            // again.
            if (!made.TryGetValue(name, out t) || t == null) made[name] = t = Make(name);
            m.mainTexture = t;
            m.color = c;
        }

        static Texture2D Make(string name)
        {
            var px = new Color[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                    px[y * N + x] = Grey(Pattern(name, x, y));
            // Repeat wrapping and mipmaps let the small pattern tile over large surfaces.
            var t = new Texture2D(N, N, TextureFormat.RGBA32, true) { name = "ST_MapTex_" + name, wrapMode = TextureWrapMode.Repeat };
            t.SetPixels(px);
            t.Apply(true);
            // Kept across scene loads so the cache stays valid.
            Object.DontDestroyOnLoad(t);
            return t;
        }

        // Brightness about 1 at each pixel: seams and joints darker, a little grain everywhere.
        static float Pattern(string name, int x, int y)
        {
            float grain = 1f + 0.06f * Hash(x, y);
            switch (name)
            {
                case "planks": case "wood": case "siding": case "corrugated": case "awning":
                    // Siding gets two dark rows every 16; the others get a one-pixel dark column
                    // every 16, and each 16-wide board gets its own shade from Hash(x / 16, 7).
                    return (name == "siding" ? y % 16 < 2 : x % 16 < 1) ? 0.7f : grain + 0.05f * Hash(x / 16, 7);
                case "bricks":
                    // Every other 16-row course shifts its joints by 16, giving the brick bond.
                    return y % 16 < 2 || (x + (y / 16 % 2) * 16) % 32 < 2 ? 0.75f : grain;
                case "slabs": case "paving": case "cobble": case "stone": case "rooftiles": case "shingles": case "grate":
                    return x % 32 < 2 || y % 32 < 2 ? 0.78f : grain + 0.04f * Hash(x / 32, y / 32);
                case "hazard":
                    // Diagonal stripes 16 pixels wide.
                    return (x + y) % 32 < 16 ? 0.55f : 1f;
                case "paint": case "glass": case "water":
                    return 1f + 0.02f * Hash(x, y);
                default:
                    return 1f + 0.12f * Hash(x, y) + 0.08f * Hash(x / 8, y / 8);
            }
        }

        static Color Grey(float v)
        {
            v = Mathf.Clamp01(v);
            return new Color(v, v, v, 1f);
        }

        // -1 .. 1
        static float Hash(int x, int y)
        {
            unchecked
            {
                uint h = (uint)(x * 374761393 + y * 668265263);
                h = (h ^ (h >> 13)) * 1274126177;
                // The low 16 bits over 32767.5, minus 1, map 0 to -1 and 65535 to 1.
                return ((h ^ (h >> 16)) & 0xFFFFu) / 32767.5f - 1f;
            }
        }
    }
}
