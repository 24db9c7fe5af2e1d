using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using Steamworks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Cymerio;

internal static class UI
{
    public static TMP_FontAsset Font;

    // the shipped HUD font, if we can find it
    public static TMP_FontAsset HudFont;
    public static FontStyles Style = FontStyles.Bold | FontStyles.Italic;
    // the default mint palette, and the colours new draws use; Swap stashes and restores them

    public static readonly Color MintTxt = new Color32(181, 247, 183, 255);
    public static readonly Color MintBg = new Color32(21, 22, 16, 255);
    public static readonly Color MintGlass = new Color32(12, 13, 9, 255);
    public static Color Txt = MintTxt;
    public static Color Bg = MintBg;
    public static Color GlassTint = MintGlass;

    // the rounded shapes the panes are built from, filled and as rings

    public static Sprite Round;
    public const float GlassAlpha = 0.86f;
    public const float MenuGlassAlpha = 0.66f;
    public const float HudGlassAlpha = 0.4f;
    public static Sprite RoundSmall;
    public static Sprite RoundRing;
    public const float HudBlur = 0.5f;
    public static Sprite RoundSmallRing;
    public static int HudVersion;

    // corner radii, as multiples of the radius, each corner its own
    private static readonly float[] CornerW = { 1.14f, 0.86f, 1.21f, 0.93f }; // TL TR BR BL
    private static readonly float[] CornerH = { 0.93f, 1.14f, 0.86f, 1.07f };

    public const float SmallText = 18f;
    public const float SmallSpacing = 5f;
    private static readonly Dictionary<TMP_FontAsset, Material> cleanMats = new Dictionary<TMP_FontAsset, Material>();

    public struct Swap : System.IDisposable
    {
        private readonly Color t, b, g;
        /// <summary>
        /// Captures the current palette before changing it, so a using block restores it. Nested
        /// swaps must be disposed in reverse order.
        /// </summary>
        public Swap(Color text, Color back) { t = Txt; b = Bg; g = GlassTint; SetColors(text, back); }
        public void Dispose() { Txt = t; Bg = b; GlassTint = g; }
    }

    public static void SetColors(Color text, Color back)
    {
        text.a = back.a = 1f;
        Txt = text;
        Bg = back;
        // A background within 0.01 of the mint background (summed over the channels) keeps the
        // mint glass. Any other background gets glass at 60 % of its own RGB, so (0.5, 0.5, 0.5)
        // gives (0.3, 0.3, 0.3).
        GlassTint = Mathf.Abs(back.r - MintBg.r) + Mathf.Abs(back.g - MintBg.g) + Mathf.Abs(back.b - MintBg.b) < 0.01f
            ? MintGlass
            : new Color(back.r * 0.6f, back.g * 0.6f, back.b * 0.6f, 1f);
    }

    public static Color Mix(float k) => Color.Lerp(Bg, Txt, k);

    /// <summary>
    /// When text and background differ by at least 0.35 in grayscale, the background colour is used
    /// as the knocked-out text. Otherwise plain white or black is used, whichever contrasts with
    /// the text.
    /// </summary>
    public static Color OnFill => Mathf.Abs(Txt.grayscale - Bg.grayscale) >= 0.35f ? Bg : (Txt.grayscale < 0.5f ? Color.white : Color.black);
    /// <summary>
    /// Grayscale is linear in RGB, so scaling by 0.07/g lands exactly on grayscale 0.07. Colours
    /// already at or below that only have their alpha set to 1.
    /// </summary>
    public static Color Deep(Color c) { float g = c.grayscale; return g <= 0.07f ? A(c, 1f) : A(Color.Lerp(Color.black, c, 0.07f / g), 1f); }
    // lifts a colour to at least 0.6 brightness
    public static Color LightOf(Color c) { float g = c.grayscale; return g >= 0.6f ? A(c, 1f) : A(Color.Lerp(c, Color.white, (0.6f - g) / Mathf.Max(0.001f, 1f - g)), 1f); }
    public static Color A(Color c, float a) { c.a = a; return c; }
    public static Color Tint(float k) => A(Txt, k);
    public static Color Dim => Mix(0.66f);
    public static Color MenuRow => Tint(0.06f);
    public static Color RowBack => MenuRow;
    // a ring over an image, filling it
    public static Image Edge(Image host, Color c, bool small = true)
    {
        Image r = Panel(host.transform, c, small ? RoundSmallRing : RoundRing);
        Fill(r.rectTransform);
        return r;
    }
    // a tinted well with a ring
    public static Image Accent(Transform parent)
    {
        Image a = Panel(parent, Tint(0.15f), RoundSmall);
        Edge(a, Tint(0.5f));
        return a;
    }

    // a small rounded caption with a ring
    public static TextMeshProUGUI Pill(Transform parent, string text, float size = 15f)
    {
        Image p = Panel(parent, Tint(0.1f), RoundSmall);
        Edge(p, Tint(0.28f));
        TextMeshProUGUI t = Label(p.transform, text, size, Mix(0.85f), TextAlignmentOptions.Center);
        t.enableWordWrapping = false;
        Fill(t.rectTransform);
        return t;
    }
    // sets a pill's text and sizes the pill around it, hiding it when empty
    public static float SetPill(TextMeshProUGUI t, string text)
    {
        if (t.text != text) t.text = text;
        RectTransform rt = (RectTransform)t.transform.parent;
        // The parent must be the pill's panel. The 28 px adds 14 px of padding on each side, and
        // empty text gives width 0 and hides the pill.
        float w = string.IsNullOrEmpty(text) ? 0f : t.GetPreferredValues(text).x + 28f;
        rt.sizeDelta = new Vector2(w, rt.sizeDelta.y);
        rt.gameObject.SetActive(w > 0f);
        return w;
    }

    // a compact stats column, the label on top
    public static TextMeshProUGUI Stat(Transform parent, string caption, float x, float y, float w,
        float valueSize = 26f, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
    {
        TextMeshProUGUI c = Label(parent, caption, 14f, Dim, align);
        c.enableWordWrapping = false;
        At(c.rectTransform, x, y, w, 20f);
        TextMeshProUGUI v = Label(parent, "", valueSize, Txt, align);
        v.enableWordWrapping = false;
        At(v.rectTransform, x, y + 20f, w, valueSize + 10f);
        return v;
    }
    public static Image Glass(Transform parent, float alpha = GlassAlpha, Color? color = null, bool edge = true)
    {
        Color c = color ?? (alpha < 1f ? GlassTint : Bg);
        // Lighter tints lose opacity. A tint with grayscale 0.3 is scaled by 1 - 0.55 × 0.48 ≈
        // 0.74, so 0.86 becomes about 0.63. Any tint with grayscale 0.625 or above gets the full
        // 0.45 factor.
        if (alpha < 1f) alpha *= Mathf.Lerp(1f, 0.45f, Mathf.Clamp01(c.grayscale * 1.6f)); // lighter tints get less opaque
        Image g = Panel(parent, A(c, alpha), Round);
        if (edge) Fill(Panel(g.transform, Tint(0.2f), RoundRing).rectTransform);
        if (alpha < 1f) Blur.Behind(g, edge ? 1f : HudBlur); // a pane without an edge wears a thinner blur
        return g;
    }
    // the shapes the panes are built from

    public static void Prepare()
    {
        if (Round == null) Round = RoundSprite(10);
        if (RoundSmall == null) RoundSmall = RoundSprite(5);
        if (RoundRing == null) RoundRing = RoundSprite(10, 1.5f);
        if (RoundSmallRing == null) RoundSmallRing = RoundSprite(5, 1.25f);
        FindFonts();
    }

    // a player name the font can draw: rich text tags and characters the font lacks are dropped
    public static string Readable(string name)
    {
        if (string.IsNullOrEmpty(name)) return "player";
        // tags first
        name = Regex.Replace(name, "<[^<>]{1,40}>", "");
        // Without a font, only the tags are stripped. Whitespace is left as it is and used only to
        // test for emptiness.
        if (Font == null) return name.Trim().Length != 0 ? name : "player";
        StringBuilder sb = new StringBuilder(name.Length);
        foreach (char ch in name)
        {
            bool keep;
            // The font's fallbacks are not consulted here. A character the font cannot answer for
            // because it throws is kept.
            try { keep = char.IsWhiteSpace(ch) || Font.HasCharacter(ch, false); }
            catch { keep = true; }
            if (keep) sb.Append(ch);
        }
        // Whitespace runs collapse to one space. A name left empty becomes "player".
        string clean = Regex.Replace(sb.ToString(), "\\s+", " ").Trim();
        return clean.Length != 0 ? clean : "player";
    }

    // add a fallback for a character the font lacks outright
    private static void AddFallbackFor(TMP_FontAsset font, char c, TMP_FontAsset[] all)
    {
        try
        {
            if (font.HasCharacter(c, true)) return; // already covered, by the font or its fallbacks
            foreach (TMP_FontAsset f in all)
            {
                if (f == null || f == font) continue;
                if (f.HasCharacter(c, false))
                {
                    if (font.fallbackFontAssetTable == null) font.fallbackFontAssetTable = new List<TMP_FontAsset>();
                    font.fallbackFontAssetTable.Add(f);
                    return;
                }
            }
        }
        catch { }
    }

    // finds the game's fonts among the loaded assets
    private static void FindFonts()
    {
        // The asset walk repeats on every call until both fonts are set.
        if (Font != null && HudFont != null) return; // found once, the asset walk is not repeated
        TMP_FontAsset[] all;
        try { all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>(); }
        catch { all = new TMP_FontAsset[0]; }
        // the game's gothic and century faces, its bold italic cut first
        if (Font == null)
        {
            int pref = 0;
            foreach (TMP_FontAsset fa in all)
            {
                if (fa == null) continue;
                string n = fa.name.ToLowerInvariant();
                int score = 0;
                if (n.Contains("gothic") || n.Contains("century")) score = 2;
                if (n.Contains("gothicbi")) score = 5;
                else if (score > 0 && n.Contains("bold") && n.Contains("italic")) score = 4;
                else if (score > 0 && (n.Contains("bold") || n.Contains("italic"))) score = 3;
                // The strict comparison keeps the first font found at the best score.
                if (score > pref) { pref = score; Font = fa; }
            }
            if (Font != null)
            {
                string n = Font.name.ToLowerInvariant();
                Style = FontStyles.Normal;
                // A gothicbi face draws as it is. Other faces get faux italic and bold for
                // whatever their name does not already carry.
                if (!n.Contains("gothicbi")) { if (!n.Contains("italic")) Style |= FontStyles.Italic; if (!n.Contains("bold")) Style |= FontStyles.Bold; }
                AddFallbackFor(Font, '∞', all);
            }
        }
        if (HudFont == null)
        {
            try
            {
                PauseManager pm = PauseManager.Instance;
                if (pm != null && pm.minimalistUi != null)
                {
                    TMP_Text t = pm.minimalistUi.GetComponentInChildren<TMP_Text>(true);
                    if (t != null) HudFont = t.font; // the engine's shipped HUD font
                }
            }
            catch { }
        }
        // fall back to the pause menu's font, then TMP's default
        if (Font == null)
        {
            try { PauseManager pm = PauseManager.Instance; TMP_Text pt = pm != null ? pm.GetComponentInChildren<TMP_Text>(true) : null; if (pt != null) Font = pt.font; }
            catch { }
        }
        if (Font == null) Font = TMP_Settings.defaultFontAsset;
    }

    // a rounded rect sprite, radius in px, sliced by its corners; with a ring width only the rim is drawn

    private static Sprite RoundSprite(int r, float ring = 0f)
    {
        float tlw = r * CornerW[0], trw = r * CornerW[1], brw = r * CornerW[2], blw = r * CornerW[3];
        float tlh = r * CornerH[0], trh = r * CornerH[1], brh = r * CornerH[2], blh = r * CornerH[3];
        int left = Mathf.CeilToInt(Mathf.Max(tlw, blw)), right = Mathf.CeilToInt(Mathf.Max(trw, brw));
        int top = Mathf.CeilToInt(Mathf.Max(tlh, trh)), bottom = Mathf.CeilToInt(Mathf.Max(blh, brh));
        // Each side gets the larger of its two corner radii, rounded up, plus 4 px of straight
        // middle. For r = 10 that is left 12, right 13, top 12 and bottom 11, so the texture is 29
        // × 27. The middle is what the sliced image stretches.
        int w = left + right + 4, h = top + bottom + 4;
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        var px = new Color32[w * h];
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            float dx = x + 0.5f, dy = y + 0.5f;
            float d;
            // Texture rows count from the bottom, so the top corners are the ones where dy lies
            // within the corner height of h. Pixels outside every corner use their distance to the
            // nearest straight edge.
            if (dx < tlw && dy > h - tlh) d = InEllipse(dx - tlw, dy - (h - tlh), tlw, tlh);
            else if (dx > w - trw && dy > h - trh) d = InEllipse(dx - (w - trw), dy - (h - trh), trw, trh);
            else if (dx > w - brw && dy < brh) d = InEllipse(dx - (w - brw), dy - brh, brw, brh);
            else if (dx < blw && dy < blh) d = InEllipse(dx - blw, dy - blh, blw, blh);
            else d = Mathf.Min(Mathf.Min(dx, w - dx), Mathf.Min(dy, h - dy));
            // d is the signed distance inside the shape. Clamping d + 0.5 gives a one-pixel
            // antialiased edge: a pixel centred on the boundary gets alpha 0.5.
            float a = Mathf.Clamp01(d + 0.5f);
            // For a ring, alpha also fades once a pixel lies deeper than the ring width. With ring
            // 1.5, only pixels with d between about -0.5 and 2 stay visible.
            if (ring > 0f) a *= Mathf.Clamp01(ring - d + 0.5f);
            px[y * w + x] = new Color32(255, 255, 255, (byte)(a * 255));
        }
        tex.SetPixels32(px);
        tex.Apply();
        Object.DontDestroyOnLoad(tex);
        // The border Vector4 runs left, bottom, right, top. It must match the corner extents
        // above, or the corners would stretch when the image is resized.
        var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
            new Vector4(left, bottom, right, top));
        Object.DontDestroyOnLoad(sprite);
        return sprite;
    }

    // approximate distance in pixels from an ellipse boundary (positive inside)
    private static float InEllipse(float dx, float dy, float rx, float ry)
    {
        float a = dx / rx, b = dy / ry;
        float len = Mathf.Sqrt(a * a + b * b);
        // At the ellipse centre the gradient is zero, so the smaller radius is returned instead of
        // dividing by zero.
        if (len < 1e-4f) return Mathf.Min(rx, ry);
        // This is the first-order distance estimate: (1 - len) divided by the gradient length of
        // len. It is exact on a circle and approximate on a stretched ellipse.
        float g = Mathf.Sqrt(a * a / (rx * rx) + b * b / (ry * ry)) / len;
        return (1f - len) / g;
    }

    // anchored UI pieces, every size is in canvas pixels

    public static RectTransform Node(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        // The child takes the parent's layer, so cameras that cull by layer still draw it. A null
        // parent leaves the default layer.
        if (parent != null) go.layer = parent.gameObject.layer;
        return (RectTransform)go.transform;
    }

    public static RectTransform At(RectTransform rt, float x, float y, float w, float h)
    {
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        // Anchored top-left with y growing downward, so y is negated.
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    public static RectTransform Fill(RectTransform rt, float pad = 0f)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(pad, pad);
        rt.offsetMax = new Vector2(-pad, -pad);
        return rt;
    }

    public static Image Panel(Transform parent, Color c, Sprite s = null)
    {
        Image img = Node("panel", parent).gameObject.AddComponent<Image>();
        img.color = c;
        // Panels never catch clicks. Only buttons and slider handles turn raycasting back on.
        img.raycastTarget = false;
        if (s != null) { img.sprite = s; img.type = Image.Type.Sliced; }
        return img;
    }

    public static TextMeshProUGUI Label(Transform parent, string text, float size, Color c,
        TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft, TMP_FontAsset font = null)
    {
        TextMeshProUGUI t = Node("text", parent).gameObject.AddComponent<TextMeshProUGUI>();
        if (font != null) t.font = font;
        else if (Font != null) t.font = Font;

        // every label gets the font's material with its outline, underlay and glow switched off
        Material clean = CleanMaterial(t.font);
        if (clean != null) t.fontSharedMaterial = clean;
        t.extraPadding = false;
        // small text runs wider
        if (size <= SmallText) t.characterSpacing = SmallSpacing;
        // a font given explicitly brings its own weight, the shared one takes the game's style
        t.fontStyle = font != null ? FontStyles.Normal : Style;
        t.text = text;
        t.fontSize = size;
        t.color = c;
        t.alignment = align;
        t.enableWordWrapping = true;
        t.overflowMode = TextOverflowModes.Ellipsis;
        t.raycastTarget = false;
        return t;
    }

    // a copy of the font's material without TMP's outline, underlay and glow, cached per font
    private static Material CleanMaterial(TMP_FontAsset font)
    {
        if (font == null || font.material == null) return null;
        // A stored null, or a material that has since been destroyed, is rebuilt on the next call.
        if (cleanMats.TryGetValue(font, out Material cached) && cached != null) return cached;
        Material m;
        try
        {
            m = new Material(font.material);
            m.name = font.material.name + " (cymerio clean)";
            m.DisableKeyword("OUTLINE_ON");
            m.DisableKeyword("UNDERLAY_ON");
            m.DisableKeyword("UNDERLAY_INNER");
            m.DisableKeyword("GLOW_ON");
            foreach (string p in new[] { "_OutlineWidth", "_OutlineSoftness", "_FaceDilate", "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlayDilate", "_UnderlaySoftness", "_GlowPower", "_GlowOuter", "_GlowInner", "_GlowOffset" })
                if (m.HasProperty(p)) m.SetFloat(p, 0f);
            if (m.HasProperty("_UnderlayColor")) m.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0f));
            if (m.HasProperty("_OutlineColor")) m.SetColor("_OutlineColor", new Color(0f, 0f, 0f, 0f));
            // a soft sharpness keeps the glyph edges
            if (m.HasProperty("_Sharpness")) m.SetFloat("_Sharpness", 0.35f);
            ShaderUtilities.GetShaderPropertyIDs();
            // TMP's shader ratios depend on the outline and glow values, so they are recomputed
            // after those edits. The property IDs are initialised first.
            ShaderUtilities.UpdateShaderRatios(m);
            Object.DontDestroyOnLoad(m);
        }
        catch { m = null; }
        cleanMats[font] = m;
        return m;
    }
    public static void MainFont(TextMeshProUGUI t) => t.characterSpacing = 0f;
    public static void Secondary(TextMeshProUGUI t) => t.characterSpacing = SmallSpacing;

    // a flat button, either a faint tint with a left-aligned label or filled mint with the label knocked out
    public static Button Btn(Transform parent, string text, float size, UnityAction onClick, bool filled = false)
    {
        Image img = Panel(parent, filled ? Txt : Tint(0.14f), RoundSmall);
        img.raycastTarget = true;
        Button b = img.gameObject.AddComponent<Button>();
        ColorBlock cb = b.colors;
        // The colour tint multiplies the image colour. An unfilled button is invisible at rest and
        // shows its tint only on hover or press.
        cb.normalColor = new Color(1f, 1f, 1f, filled ? 0.85f : 0f);
        cb.highlightedColor = Color.white;
        cb.pressedColor = new Color(1f, 1f, 1f, filled ? 0.65f : 0.6f);
        // Selected equals normal, so a clicked button does not stay lit after the pointer leaves.
        cb.selectedColor = cb.normalColor;
        cb.fadeDuration = 0.06f;
        b.colors = cb;
        b.navigation = new Navigation { mode = Navigation.Mode.None };
        b.targetGraphic = img;
        // Snaps the image to the normal tint at once, so the first frame does not show the
        // untinted image.
        SetColors(b, cb);
        if (onClick != null) b.onClick.AddListener(onClick);
        img.gameObject.AddComponent<MenuSound>();
        if (text != null)
        {
            TextMeshProUGUI t = Label(img.transform, text, size, filled ? OnFill : Txt,
                filled ? TextAlignmentOptions.Center : TextAlignmentOptions.MidlineLeft);
            MainFont(t);
            Fill(t.rectTransform);
            t.margin = filled ? Vector4.zero : new Vector4(16f, 0f, 16f, 0f);
        }
        return b;
    }

    // ColorBlock is a struct, so it is handed back and the target graphic snaps to the normal colour
    public static void SetColors(Selectable sel, ColorBlock cb)
    {
        sel.colors = cb;
        if (sel.targetGraphic != null) sel.targetGraphic.CrossFadeColor(cb.normalColor, 0f, true, true);
    }

    // switch a button's label between left-aligned and centered
    public static void LeftAlign(Button b)
    {
        TextMeshProUGUI t = b.GetComponentInChildren<TextMeshProUGUI>();
        if (t == null) return;
        t.alignment = TextAlignmentOptions.MidlineLeft;
        t.margin = new Vector4(16f, 0f, 16f, 0f);
    }
    public static void Center(Button b)
    {
        TextMeshProUGUI t = b.GetComponentInChildren<TextMeshProUGUI>();
        if (t == null) return;
        t.alignment = TextAlignmentOptions.Center;
        t.margin = Vector4.zero;
    }

    // a slider in the palette's colours, range is `min/max`

    public static Slider MakeSlider(Transform parent, float min, float max, float val, UnityAction<float> onChange)
    {
        RectTransform base_ = Node("slider", parent);
        base_.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f); // the raycast target, the widget's grab surface
        RectTransform track = Panel(base_, Tint(0.2f), RoundSmall).rectTransform;
        track.anchorMin = new Vector2(0f, 0.5f); track.anchorMax = new Vector2(1f, 0.5f);
        track.sizeDelta = new Vector2(0f, 8f);
        RectTransform fillArea = Node("fill area", base_);
        fillArea.anchorMin = new Vector2(0f, 0.5f); fillArea.anchorMax = new Vector2(1f, 0.5f);
        fillArea.sizeDelta = new Vector2(0f, 8f);
        Image fill = Panel(fillArea, A(Txt, 0.55f), RoundSmall);
        fill.rectTransform.sizeDelta = Vector2.zero;
        RectTransform handleArea = Node("handle area", base_);
        Fill(handleArea);
        // The 9 px inset is half the 18 px handle, which keeps the handle over the track at both
        // ends.
        handleArea.offsetMin = new Vector2(9f, 0f);
        handleArea.offsetMax = new Vector2(-9f, 0f);
        Image handle = Panel(handleArea, Txt, Round);
        handle.raycastTarget = true;
        Slider s = base_.gameObject.AddComponent<Slider>();
        s.fillRect = fill.rectTransform;
        s.handleRect = handle.rectTransform;
        s.targetGraphic = handle;
        s.direction = Slider.Direction.LeftToRight;
        s.minValue = min;
        s.maxValue = max;
        // The value is set before the listener is added, so the initial value does not call
        // onChange.
        s.value = val;
        s.navigation = new Navigation { mode = Navigation.Mode.None };
        ColorBlock cb = s.colors;
        cb.normalColor = new Color(1f, 1f, 1f, 0.85f);
        cb.highlightedColor = Color.white;
        cb.pressedColor = Color.white;
        cb.selectedColor = cb.normalColor;
        SetColors(s, cb);
        RectTransform hrt = handle.rectTransform;
        // Only the y anchors are changed. The Slider positions the handle through its x anchors.
        hrt.anchorMin = new Vector2(hrt.anchorMin.x, 0.5f);
        hrt.anchorMax = new Vector2(hrt.anchorMax.x, 0.5f);
        hrt.sizeDelta = new Vector2(18f, 18f);
        if (onChange != null) s.onValueChanged.AddListener(onChange);
        base_.gameObject.AddComponent<MenuSound>();
        return s;
    }

    public static Canvas MakeCanvas(string name, int order, Camera cam = null)
    {
        GameObject go = new GameObject(name);
        Object.DontDestroyOnLoad(go);
        if (cam != null) go.layer = Blur.MenuLayer;
        Canvas canvas = go.AddComponent<Canvas>();
        if (cam != null)
        {
            // drawn through the given camera
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = cam;
            canvas.planeDistance = 10f;
        }
        else canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = order;
        CanvasScaler scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // The scale follows screen height only. At 1440 px tall, UI drawn for 1080 appears 1.33
        // times larger.
        scaler.matchWidthOrHeight = 1f; // match height
        // a camera canvas takes its clicks through its own raycaster, an overlay through the graphic raycaster
        if (cam != null) go.AddComponent<TopRaycaster>();
        else go.AddComponent<GraphicRaycaster>();
        return canvas;
    }

    // the camera a component's canvas draws through, none for an overlay canvas
    public static Camera CamOf(Component c)
    {
        Canvas canvas = c != null ? c.GetComponentInParent<Canvas>() : null;
        if (canvas == null) return null;
        // A nested canvas draws through its root canvas, so the root decides which camera applies.
        canvas = canvas.rootCanvas;
        return canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
    }

    // creates an event system when the scene has none, so the canvases get pointer input
    public static void EnsureEventSystem()
    {
        if (EventSystem.current != null || UnityEngine.Object.FindObjectOfType<EventSystem>() != null) return;
        GameObject go = new GameObject("ST_EventSystem");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<EventSystem>();
        go.AddComponent<StandaloneInputModule>();
    }

    // a chart of scores: a filled smooth curve through the points, a dashed high line, grid lines
    // and a marker per score, the last one larger; the points come back normalised to the texture

    public static Texture2D Graph(List<float> scores, float high, int w, int h, out float highY, out Vector2[] pts)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        var px = new Color32[w * h];
        var empty = new Color32(0, 0, 0, 0);
        var grid = A(Txt, 0.07f); var dark = (Color32)Txt; var line = A(Txt, 0.45f); var mark = A(Txt, 0.8f);
        for (int i = 0; i < px.Length; i++) px[i] = empty;
        // The scale top is at least 1 and at least the high mark, and it grows to the largest
        // score before the 1.12 headroom. With high 100 and h = 200, a score of 50 sits at y = 12
        // + 176 × 50/112 ≈ 90.6.
        float top = Mathf.Max(1f, high);
        foreach (float s in scores) top = Mathf.Max(top, s);
        // headroom above the top score
        top *= 1.12f;
        int n = scores.Count;
        var p = new Vector2[n]; // graph-pixel points, x in ten slots across the width, y from the graph bottom
        // Index i sits at i/9 of the inner width, 12 px in from each side, so ten scores span it
        // exactly. A single score is centred. With w = 300, score 3 lands at x = 12 + 276 × 3/9 =
        // 104.
        for (int i = 0; i < n; i++) p[i] = new Vector2(12f + (w - 24) * (n == 1 ? 0.5f : i / 9f), 12f + (h - 24) * (scores[i] / top));
        // the monotone cubic (fritsch-carlson) through the points, as the curve's height per column
        var ysAt = new float[w];
        // -1 marks a column the curve never reaches. The fill and the line skip those columns, so
        // with fewer than two scores only the markers are drawn.
        for (int x = 0; x < w; x++) ysAt[x] = -1f;
        if (n >= 2)
        {
            var m = Slopes(p);
            for (int i = 0; i < n - 1; i++)
            {
                float x0 = p[i].x, x1 = p[i + 1].x, dx = x1 - x0;
                for (int x = Mathf.CeilToInt(x0); x <= Mathf.FloorToInt(x1) && x < w; x++)
                {
                    float t = (x - x0) / dx, t2 = t * t, t3 = t2 * t;
                    // This is the cubic Hermite basis on t in [0, 1]. The tangents are scaled by
                    // dx because they are per pixel while t is per segment.
                    ysAt[x] = (2 * t3 - 3 * t2 + 1) * p[i].y + (t3 - 2 * t2 + t) * dx * m[i] + (-2 * t3 + 3 * t2) * p[i + 1].y + (t3 - t2) * dx * m[i + 1];
                }
            }
        }
        var fill = A(Txt, 0.5f);
        for (int x = 0; x < w; x++)
        {
            if (ysAt[x] < 0f) continue;
            int top2 = Mathf.Clamp(Mathf.RoundToInt(ysAt[x]), 0, h - 1);
            // The fill runs from the graph's bottom margin at row 12 up to the curve. It is drawn
            // before the grid, so grid lines show only above the curve.
            for (int yy = 12; yy <= top2; yy++) px[yy * w + x] = fill;
        }
        // the grid on three lines, only where the fill left the pixel empty
        for (int g = 1; g <= 3; g++)
        {
            int gy = 12 + (h - 24) * g / 4;
            for (int x = 0; x < w; x++) if (px[gy * w + x].a == 0) px[gy * w + x] = grid;
        }
        // the dashed high line
        highY = high > 0f ? 12f + (h - 24) * (high / top) : -1f;
        if (high > 0f)
        {
            int hy = Mathf.RoundToInt(highY);
            // The dashes are 8 px on and 8 px off, two rows thick at hy - 1 and hy. Put clips them
            // if the line falls outside the texture.
            for (int x = 0; x < w; x++) if ((x / 8) % 2 == 0) for (int t = -1; t <= 0; t++) Put(px, w, h, x, hy + t, line);
        }
        int last = -1;
        for (int x = 0; x < w; x++)
        {
            if (ysAt[x] < 0f) continue;
            // Consecutive curve columns are joined by 2 px strokes, which closes the gaps where
            // the curve is steep.
            if (last >= 0) DrawLine(px, w, h, new Vector2(last, ysAt[last]), new Vector2(x, ysAt[x]), dark, 2);
            last = x;
        }
        // every score's marker over the line, the last score's dark and larger
        for (int i = 0; i < n; i++)
        {
            int d = i == n - 1 ? 5 : 3;
            for (int oy = -d; oy <= d; oy++) for (int ox = -d; ox <= d; ox++)
                if (ox * ox + oy * oy <= d * d) Put(px, w, h, Mathf.RoundToInt(p[i].x) + ox, Mathf.RoundToInt(p[i].y) + oy, i == n - 1 ? dark : mark);
        }
        tex.SetPixels32(px);
        tex.Apply();
        pts = new Vector2[n];
        // The points are returned as fractions of the texture size, with y measured from the
        // bottom.
        for (int i = 0; i < n; i++) pts[i] = new Vector2(p[i].x / w, p[i].y / h);
        return tex;
    }

    // fritsch-carlson tangents, so the curve overshoots none of the points
    private static float[] Slopes(Vector2[] p)
    {
        int n = p.Length;
        // Requires at least two points. m[n - 1] reads d[n - 2], and Graph only calls this when n
        // >= 2.
        var d = new float[n - 1];
        for (int i = 0; i < n - 1; i++) d[i] = (p[i + 1].y - p[i].y) / Mathf.Max(1e-3f, p[i + 1].x - p[i].x);
        var m = new float[n];
        m[0] = d[0]; m[n - 1] = d[n - 2];
        // Where the neighbouring secants differ in sign or one is zero, the point is a local peak
        // or valley. Its tangent is flattened there so the curve cannot overshoot it.
        for (int i = 1; i < n - 1; i++) m[i] = d[i - 1] * d[i] <= 0f ? 0f : (d[i - 1] + d[i]) * 0.5f;
        for (int i = 0; i < n - 1; i++)
        {
            // On a flat segment both end tangents become zero, which keeps the curve level between
            // equal scores.
            if (d[i] == 0f) { m[i] = m[i + 1] = 0f; continue; }
            float a = m[i] / d[i], b = m[i + 1] / d[i], r = a * a + b * b;
            // If (a, b) lies outside the radius-3 circle, both tangents are scaled back onto it.
            // This is the Fritsch–Carlson bound that keeps the segment monotone.
            if (r > 9f) { float t = 3f / Mathf.Sqrt(r); m[i] = t * a * d[i]; m[i + 1] = t * b * d[i]; }
        }
        return m;
    }

    private static void Put(Color32[] px, int w, int h, int x, int y, Color32 c)
    {
        // Pixels outside the texture are dropped, so strokes and markers may run off the edges.
        if (x < 0 || y < 0 || x >= w || y >= h) return;
        px[y * w + x] = c;
    }
    private static void DrawLine(Color32[] px, int w, int h, Vector2 a, Vector2 b, Color32 c, int thick)
    {
        // One sample per pixel of length, at least one. Thickness 2 stamps a 3 × 3 block at each
        // sample.
        int steps = Mathf.CeilToInt((b - a).magnitude);
        for (int s = 0; s <= steps; s++)
        {
            Vector2 q = Vector2.Lerp(a, b, steps == 0 ? 0f : (float)s / steps);
            for (int ox = -thick + 1; ox < thick; ox++) for (int oy = -thick + 1; oy < thick; oy++)
                Put(px, w, h, Mathf.RoundToInt(q.x) + ox, Mathf.RoundToInt(q.y) + oy, c);
        }
    }

    // the player's steam avatar and persona name, the avatar null until steam has it

    public static Texture2D Avatar(out string name)
    {
        name = null;
        try { name = SteamFriends.GetPersonaName(); } catch { }
        return Avatar(Net.Me, true);
    }

    // any player's steam avatar with rounded corners, null until steam finishes its image download
    public static Texture2D Avatar(ulong steamId, bool large)
    {
        try
        {
            CSteamID who = new CSteamID(steamId);
            int handle = large ? SteamFriends.GetLargeFriendAvatar(who) : SteamFriends.GetMediumFriendAvatar(who);
            // A handle of 0 means no image is known yet, so Steam is asked for the user's data and
            // a later call may succeed. A negative handle means the image is still loading.
            if (handle == 0) SteamFriends.RequestUserInformation(who, false);
            if (handle <= 0) return null;
            if (!SteamUtils.GetImageSize(handle, out uint w, out uint h)) return null;
            if (w == 0 || h == 0) return null;
            byte[] raw = new byte[(int)(w * h) * 4];
            if (!SteamUtils.GetImageRGBA(handle, raw, raw.Length)) return null;
            // steam's rows run top down, the texture's bottom up
            byte[] flip = new byte[raw.Length];
            int row = (int)w * 4;
            // A row is w × 4 bytes. Rows are copied in reverse order to turn Steam's top-down
            // image into a bottom-up texture.
            for (int y = 0; y < h; y++) System.Buffer.BlockCopy(raw, y * row, flip, ((int)h - 1 - y) * row, row);
            // round the corners off through the alpha
            float r = w * 0.18f;
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                // The pixel centre is clamped into the inner rectangle inset by r, which is 18 %
                // of the width. The distance to that clamped point is zero everywhere except in
                // the corners.
                float cx = Mathf.Clamp(x + 0.5f, r, w - r);
                float cy = Mathf.Clamp(y + 0.5f, r, h - r);
                float d = Mathf.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy));
                int i = (y * (int)w + x) * 4 + 3;
                flip[i] = (byte)(flip[i] * Mathf.Clamp01(r - d + 0.5f));
            }
            var tex = new Texture2D((int)w, (int)h, TextureFormat.RGBA32, false);
            tex.LoadRawTextureData(flip);
            tex.Apply();
            Object.DontDestroyOnLoad(tex);
            return tex;
        }
        catch { return null; }
    }
}
