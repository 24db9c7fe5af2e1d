using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cymerio;

// Every texture is made here, nothing is copied from the game.
// The maths is standard tiling noise: hash the four corners of a lattice cell, interpolate with a smoothstep.
// Colour is baked into the texture per surface rather than multiplied at render time.

static class Looks
{
    internal sealed class Entry
    {
        public string Name;
        public Func<Texture2D> Build;
        public Texture2D Source;
    }

    public static readonly List<Entry> List = new List<Entry>();
    static Shader shader;

    const int N = 256;

    public static void Init()
    {
        Add("Solid", () => Fill((x, y) => Color.white));

        // Ground
        Add("Grid Dark", () => Grid(new Color(.16f, .17f, .19f), new Color(.27f, .29f, .33f), new Color(.36f, .39f, .44f)));
        Add("Grid Light", () => Grid(new Color(.58f, .6f, .63f), new Color(.47f, .49f, .53f), new Color(.38f, .4f, .44f)));
        Add("Grid Green", () => Grid(new Color(.08f, .09f, .06f), new Color(.2f, .3f, .2f), new Color(.42f, .6f, .43f)));
        Add("Concrete", () => Fill((x, y) => Shade(new Color(.56f, .55f, .52f), .16f * Fbm(x, y, 8, 5, 1) + .06f * Hash(x * 7 + 3, y * 13 + 1))));
        Add("Dark Concrete", () => Fill((x, y) => Shade(new Color(.24f, .24f, .25f), .14f * Fbm(x, y, 8, 5, 2) + .05f * Hash(x * 5 + 9, y * 11 + 4))));
        Add("Sand", () => Fill((x, y) => Shade(new Color(.76f, .66f, .48f), .1f * Fbm(x, y, 4, 4, 3) + .08f * Hash(x * 3 + 5, y * 17 + 2))));

        // Walls
        Add("Tiles", Tiles);
        Add("Bricks", Bricks);
        Add("Planks", Planks);
        Add("Metal", Metal);
        Add("Marble Tiles", MarbleTiles);
        Add("Checker", () => Fill((x, y) => ((x / 128) + (y / 128)) % 2 != 0 ? new Color(.42f, .43f, .46f) : new Color(.3f, .31f, .33f)));
    }

    static void Add(string name, Func<Texture2D> build)
    {
        List.Add(new Entry { Name = name, Build = build });
    }

    public static int IndexOf(string name)
    {
        for (int i = 0; i < List.Count; i++)
        {
            if (List[i].Name == name)
            {
                return i;
            }
        }
        return -1;
    }

    // ---- noise ----

    // Integer hash into -0.5 .. 0.5
    static float Hash(int x, int y)
    {
        unchecked
        {
            // unchecked lets the multiplies wrap instead of throwing.
            uint h = (uint)(x * 374761393 + y * 668265263);
            h = (h ^ (h >> 13)) * 1274126177;
            // This keeps 16 bits, scales them to 0..1, then centres the result.
            return ((h ^ (h >> 16)) & 0xFFFFu) / 65535f - 0.5f;
        }
    }

    // Tiling value noise, period in cells, seed moves the whole pattern
    static float Value(float x, float y, int period, int seed)
    {
        int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
        float fx = x - ix, fy = y - iy;
        // The smoothstep 3f² − 2f³ hides the lattice lines.
        fx = fx * fx * (3f - 2f * fx);
        fy = fy * fy * (3f - 2f * fy);
        // The double modulo keeps negative cells in range. x1 wraps to 0 at the last cell, so the
        // noise repeats without a seam.
        int x0 = ((ix % period) + period) % period, x1 = (x0 + 1) % period;
        int y0 = ((iy % period) + period) % period, y1 = (y0 + 1) % period;
        float aa = Hash(x0 + seed * 101, y0), ba = Hash(x1 + seed * 101, y0);
        float ab = Hash(x0 + seed * 101, y1), bb = Hash(x1 + seed * 101, y1);
        return Mathf.Lerp(Mathf.Lerp(aa, ba, fx), Mathf.Lerp(ab, bb, fx), fy);
    }

    // Tiling fractal noise
    static float Fbm(int px, int py, int basePeriod, int octaves, int seed)
    {
        float sum = 0, amp = 1, total = 0;
        int period = basePeriod;
        for (int o = 0; o < octaves; o++)
        {
            // Coordinates are scaled so the texture spans exactly period cells, which makes each
            // octave tile at 256 pixels. With basePeriod 8 and 5 octaves, the periods run 8, 16,
            // 32, 64, 128.
            sum += Value(px * period / (float)N, py * period / (float)N, period, seed + o) * amp;
            total += amp;
            amp *= 0.5f;
            period *= 2;
        }
        // With 5 octaves, total is 1.9375, which brings the sum back to the ±0.5 range of Hash
        // before doubling.
        return sum / total * 2f; // stretch the narrow centre of the distribution so contrast is usable
    }

    static Color Shade(Color c, float k)
    {
        return new Color(Mathf.Clamp01(c.r + k), Mathf.Clamp01(c.g + k), Mathf.Clamp01(c.b + k));
    }

    static Texture2D Fill(Func<int, int, Color> f)
    {
        var pixels = new Color[N * N];
        for (int py = 0; py < N; py++)
        {
            for (int px = 0; px < N; px++)
            {
                pixels[py * N + px] = f(px, py);
            }
        }
        var t = new Texture2D(N, N, TextureFormat.RGBA32, true) { name = "AT_Tex", wrapMode = TextureWrapMode.Repeat };
        t.SetPixels(pixels);
        t.Apply(true);
        // Sources are cached in Entry.Source, so they must outlive scene loads.
        UnityEngine.Object.DontDestroyOnLoad(t);
        return t;
    }

    // Lined grid with a thicker rule along the texture edge and thin rules every 64 pixels
    static Texture2D Grid(Color baseColor, Color minor, Color major)
    {
        return Fill((x, y) =>
        {
            // Only the low edges are drawn, so the thick rule appears once at each seam when the
            // texture repeats.
            if (x < 3 || y < 3)
            {
                return major;
            }
            if (x % 64 < 2 || y % 64 < 2)
            {
                return minor;
            }
            return baseColor;
        });
    }

    static Texture2D Tiles()
    {
        return Fill((x, y) =>
        {
            // Grout is on the low edge only. The 64-pixel tiles divide 256, so the pattern repeats
            // cleanly.
            int tx = x / 64, ty = y / 64, ox = x % 64, oy = y % 64;
            if (ox < 3 || oy < 3)
            {
                return new Color(.33f, .33f, .32f); // grout
            }
            // Each tile gets its own shade, with a little fbm on top
            return Shade(Shade(new Color(.7f, .69f, .66f), .06f * Hash(tx + 17, ty + 31) * 2f), .04f * Fbm(x, y, 16, 3, 7));
        });
    }

    static Texture2D Bricks()
    {
        // 64 wide, 32 high bricks, every other course offset by half a brick
        return Fill((x, y) =>
        {
            int row = y / 32, cx = (x + (row % 2 == 0 ? 0 : 32));
            // Four bricks span the 256-pixel width. The % 4 makes an offset brick crossing the
            // right edge take the same shade as its left half on the next repeat.
            int bx = (cx / 64) % 4, ox = cx % 64, oy = y % 32;
            if (ox < 3 || oy < 3)
            {
                return new Color(.55f, .53f, .5f); // mortar
            }
            return Shade(Shade(new Color(.55f, .3f, .24f), .07f * Hash(bx + 3, row + 11) * 2f), .06f * Fbm(x, y, 16, 3, 9));
        });
    }

    static Texture2D Planks()
    {
        // 64 wide boards, grain from a stretched noise
        return Fill((x, y) =>
        {
            int bx = x / 64, ox = x % 64;
            if (ox < 2)
            {
                return new Color(.2f, .13f, .08f); // board gap
            }
            // A stretched noise reads as grain rather than clouds, and a low frequency one adds whole-board variation
            float grain = Value(x * 8f / N + bx * 3.1f, y * 64f / N, 64, 13) * .5f + Value(x * 32f / N, y * 4f / N, 4, 14) * .4f;
            return Shade(Shade(new Color(.5f, .34f, .2f), .06f * Hash(bx + 5, 1) * 2f), grain * .18f);
        });
    }

    // Marble tiles, 128 pixels a side.
    static Texture2D MarbleTiles()
    {
        const int cell = 128;
        return Fill((x, y) =>
        {
            int ox = x % cell, oy = y % cell;
            // ck numbers the four 128-pixel tiles 0..3 and seeds their variation.
            int ck = (x / cell) * 2 + (y / cell);
            if (ox == 0 || oy == 0)
            {
                return Grey(.8f); // grout
            }

            // White worn to grey, varied per tile, with a little fbm on top
            float v = .935f + .025f * Hash(ck * 7 + 1, 3) - .035f * Mathf.Max(0f, Fbm(x, y, 4, 5, 50 + ck));

            // Two directions of vein
            float d1 = Hash(ck * 13 + 5, 9) + .5f;
            float ca1 = Mathf.Cos(d1 * Mathf.PI), sa1 = Mathf.Sin(d1 * Mathf.PI);
            float vein = Mathf.Abs(Mathf.Sin((ox * ca1 + oy * sa1) / (float)cell * Mathf.PI * 2f * (1.5f + Hash(ck, 4)) + 3f * Fbm(x, y, 4, 5, 60 + ck)));
            float vein2 = Mathf.Abs(Mathf.Sin((ox * sa1 - oy * ca1) / (float)cell * Mathf.PI * 3f + 2.5f * Fbm(x, y, 8, 4, 70 + ck)));

            // Some tiles get an extra streak
            int sx = (int)((ox * ca1 + oy * sa1) * .5f) % N, sy = (int)((ox * sa1 - oy * ca1) * 5f) % N;
            if (sx < 0)
            {
                sx += N;
            }
            if (sy < 0)
            {
                sy += N;
            }
            // Hash lies in -0.5..0.5, so about three tiles in five pass this test.
            float streak = Hash(ck, 11) > -.1f ? Mathf.Max(0f, Fbm(sx, sy, 8, 4, 80 + ck)) * .07f : 0f;
            // The high powers keep only the narrow band where the sine is near zero, which gives
            // thin veins.
            v -= Mathf.Pow(1f - vein, 40f) * .16f + Mathf.Pow(1f - vein2, 80f) * .1f + streak;

            // This darkens the pixel beside the one-pixel grout line.
            if (ox == 1 || oy == 1)
            {
                v -= .03f;
            }
            return Grey(v);
        });
    }

    static Color Grey(float v)
    {
        v = Mathf.Clamp01(v);
        return new Color(v, v, Mathf.Clamp01(v + .008f));
    }

    static Texture2D Metal()
    {
        return Fill((x, y) =>
        {
            int ox = x % 128, oy = y % 128;
            if (ox < 2 || oy < 2)
            {
                return new Color(.2f, .21f, .22f); // panel seams
            }

            // Corner rivets
            int cx = ox - 10, cy = oy - 10, cx2 = 128 - ox - 10, cy2 = 128 - oy - 10;
            foreach (int d in new[] { cx * cx + cy * cy, cx2 * cx2 + cy * cy, cx * cx + cy2 * cy2, cx2 * cx2 + cy2 * cy2 })
            {
                // A squared distance under 16 is a 4-pixel radius, centred 10 pixels in from each
                // panel corner.
                if (d < 16)
                {
                    return new Color(.62f, .63f, .65f);
                }
            }

            // Brushed streaks with a faint fbm on top
            float v = Value(x * 2f / N, y * 128f / N, 128, 21) * .08f;
            return Shade(new Color(.45f, .46f, .48f), v + .03f * Fbm(x, y, 4, 3, 22));
        });
    }

    // A plain lit shader for anything that is not an arena texture
    internal static Shader Plain()
    {
        if (shader != null)
        {
            return shader;
        }
        // The first shader found and supported wins. If none is, null is returned and callers fall
        // back to Sprites/Default.
        foreach (var n in new[] { "Standard", "Legacy Shaders/Diffuse", "Unlit/Texture" })
        {
            var s = Shader.Find(n);
            if (s != null && s.isSupported)
            {
                shader = s;
                break;
            }
        }
        return shader;
    }

    // Colour is baked here rather than multiplied at render time.
    // Desaturation uses Rec. 601 luma on unclamped float channels, so a tint above one stays ordered.
    static Texture2D Bake(Texture2D src, float bright, float sat, Color tint)
    {
        var pixels = src.GetPixels32();
        for (int i = 0; i < pixels.Length; i++)
        {
            float r = pixels[i].r / 255f, g = pixels[i].g / 255f, b = pixels[i].b / 255f;
            // With Rec. 601 weights, a pure red pixel at sat 0 becomes a grey of .299. A sat above
            // 1 pushes channels further from the luma.
            float l = 0.299f * r + 0.587f * g + 0.114f * b;
            r = (l + (r - l) * sat) * tint.r;
            g = (l + (g - l) * sat) * tint.g;
            b = (l + (b - l) * sat) * tint.b;
            pixels[i] = new Color32(
                (byte)(Mathf.Clamp01(r * bright) * 255f),
                (byte)(Mathf.Clamp01(g * bright) * 255f),
                (byte)(Mathf.Clamp01(b * bright) * 255f), 255);
        }
        // Free destroys only textures with this name, so the two must stay in step.
        var t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true) { name = "AT_Baked" };
        t.SetPixels32(pixels);
        t.wrapMode = TextureWrapMode.Repeat;
        t.filterMode = FilterMode.Trilinear;
        t.anisoLevel = 8;
        // The second true drops the CPU copy, so the baked texture can no longer be read back.
        t.Apply(true, true);
        return t;
    }

    // Baked per surface rather than cached, so slider changes show immediately.
    public static Material Make(Surface sf)
    {
        // The configured texture is tried first, then the surface fallback, then entry 0, which is
        // Solid.
        int i = IndexOf(sf.Texture.Value);
        if (i < 0)
        {
            i = IndexOf(sf.Fallback);
        }
        if (i < 0)
        {
            i = 0;
        }

        Entry e = List[i];
        if (e.Source == null)
        {
            e.Source = e.Build();
        }

        var tex = Bake(e.Source, sf.Brightness.Value, sf.Saturation.Value, sf.Tint);
        var shader = Plain();
        var m = shader != null ? new Material(shader) : new Material(Shader.Find("Sprites/Default"));
        m.name = "AT_" + e.Name;
        m.mainTexture = tex;
        // Colour is already baked into the texture, so a white _Color keeps it from being applied
        // twice.
        if (m.HasProperty("_Color"))
        {
            m.SetColor("_Color", Color.white);
        }
        if (m.HasProperty("_Glossiness"))
        {
            m.SetFloat("_Glossiness", 0.05f);
        }
        if (m.HasProperty("_Metallic"))
        {
            m.SetFloat("_Metallic", 0f);
        }

        // Scale is world units per tile
        float tile = 1f / Mathf.Max(0.25f, sf.Scale.Value);
        m.mainTextureScale = new Vector2(tile, tile);
        return m;
    }

    // The baked texture is unique to this material, the source lives in Entry
    public static void Free(Material m)
    {
        if (m == null)
        {
            return;
        }
        var t = m.mainTexture;
        UnityEngine.Object.Destroy(m);
        // Source textures shared through Entry are named AT_Tex and are left alive.
        if (t != null && t.name == "AT_Baked")
        {
            UnityEngine.Object.Destroy(t);
        }
    }

    // A flat colour material
    public static Material Solid(Color c)
    {
        var shader = Plain();
        var m = shader != null ? new Material(shader) : new Material(Shader.Find("Sprites/Default"));
        m.name = "AT_Solid";
        m.color = c;
        if (m.HasProperty("_Glossiness"))
        {
            m.SetFloat("_Glossiness", 0.15f);
        }
        if (m.HasProperty("_Metallic"))
        {
            m.SetFloat("_Metallic", 0f);
        }
        return m;
    }
}
