using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Cymerio
{
    // Everything a page needs to lay its rows out inside the card. Items use Row and
    // Toggle; editors use Pick, Slider, ColorPicker and Field; both sit side by side
    // on the options page.
    internal sealed class PageUI
    {
        // The width rows are laid out to.
        public const float CW = 810f;
        public const float RowH = 46f;
        /// <summary>
        /// Step minus RowH leaves 6 px between rows.
        /// </summary>
        public const float Step = 52f;
        public const float Pad = 16f;
        public const float ContentH = 572f;
        private const float ControlX = 250f;
        /// <summary>
        /// CW minus Pad: the right margin mirrors the left.
        /// </summary>
        private const float RightEdge = 794f;
        public const float PlaceW = 110f;
        public const float ValueW = 100f;

        public static readonly Color Gold = new Color32(232, 193, 90, 255);
        public static readonly Color Silver = new Color32(198, 206, 216, 255);
        public static readonly Color Bronze = new Color32(214, 140, 94, 255);

        public float Y;

        // Height and spacing of the rows being drawn.
        public float RowHeight = RowH;
        public float RowStep = Step;

        // Labels of the rows, in the order they were drawn, while the page is being
        // read rather than shown.
        public List<string> Recorded;

        // Whether rows are left out of Recorded.
        public bool Unlisted;

        // Menu rows push a page, so a body only returns what to show: it fills
        // this collector and the shell pushes the result.
        public List<Func<MenuPage>> Links;

        // The content column and its page. Swapped transiently while a scroll list
        // draws its own rows into the list's content, so that every row method can
        // keep drawing into Root unchanged.
        public RectTransform Root { get; private set; }
        public readonly MenuPage Page;
        private readonly Shell shell;

        // Where the picker sits for the shown color, kept against the color it
        // produced, so a color that round-trips back keeps its as-dialed hue and
        // saturation instead of the ones recomputed from RGB.
        private static readonly Dictionary<string, Vector3> pickerHsv = new Dictionary<string, Vector3>();

        public bool Reading => Recorded != null;


        public PageUI(Shell shell, RectTransform root, MenuPage page)
        {
            this.shell = shell;
            Root = root;
            Page = page;
        }

        // The shell's own operations, for bodies that get a PageUI rather than the
        // shell.
        public void Show(MenuPage p) { shell.Show(p); }
        public void Rebuild() { shell.Rebuild(); }
        public void RebuildSide() { shell.RebuildSide(); }
        public Texture2D Own(Texture2D t) { return shell.Own(t); }

        // A fraction as a whole percent.
        public static string Pct(float v)
        {
            // 0.456 gives "46%". Mathf.RoundToInt rounds halves to even, so 0.125 gives "12%".
            return Mathf.RoundToInt(v * 100f).ToString(CultureInfo.InvariantCulture) + "%";
        }

        // Page header: the section path as a breadcrumb of lighter ancestors
        // and a brighter leaf, with a back arrow inset when this page has a
        // parent.
        public void Crumb()
        {
            var path = Page.Path;
            string crumb = "";
            // Every path part but the last becomes a dimmed ancestor. A one-part path has no
            // ancestors, and an empty path gives an empty header.
            for (int i = 0; i < path.Length - 1; i++) crumb += path[i] + "  /  ";

            var head = UI.Label(Root, "<size=17><color=#"
                + ColorUtility.ToHtmlStringRGB(UI.Dim) + ">" + crumb + "</color></size>"
                + (path.Length > 0 ? path[path.Length - 1] : ""), 22f, UI.Txt, TextAlignmentOptions.MidlineLeft);
            head.enableWordWrapping = false;
            float x = 0f;
            if (Page.Parent != null)
            {
                var parent = Page.Parent;
                var back = UI.Btn(Root, "<", 20f, () => shell.Show(parent));
                UI.At((RectTransform)back.transform, 0f, 0f, 36f, 32f);
                UI.Center(back);
                x = 46f;
            }
            UI.At(head.rectTransform, x, 0f, 700f, 32f);
            // Rows start below the 32-high header.
            Y = 48f;
        }

        // A plain column for a page that keeps the whole screen.
        public RectTransform Scroller(float x, float y, float w, float h, float contentH,
            float start = 0f, Action<float> moved = null)
        {
            var view = UI.Node("list", Root);
            UI.At(view, x, y, w, h);
            view.gameObject.AddComponent<RectMask2D>();
            var content = UI.Node("rows", view);
            // When the content overflows, it gives 10 px of width to the bar. Its height is never
            // below the view's, so short content still fills it.
            UI.At(content, 0f, 0f, w - (contentH > h ? 10f : 0f), Mathf.Max(h, contentH));
            // Content within half a pixel of the view height gets no scroll rect or bar.
            if (contentH <= h + 0.5f) return content;

            view.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = view;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            view.gameObject.AddComponent<SmoothWheel>().Init(scroll);

            // The bar sits at the right edge of the view, in the width the content
            // gave up for it.
            var track = UI.Node("scroll bar", view);
            UI.At(track, w - 6f, 0f, 6f, h);
            var slideArea = UI.Node("handle area", track);
            UI.Fill(slideArea, 0f);
            var thumb = UI.Panel(slideArea, UI.Tint(0.35f), UI.RoundSmall);
            thumb.raycastTarget = true;
            UI.Fill(thumb.rectTransform, 0f);
            var bar = track.gameObject.AddComponent<Scrollbar>();
            bar.handleRect = thumb.rectTransform;
            bar.targetGraphic = thumb;
            bar.direction = Scrollbar.Direction.BottomToTop;
            scroll.verticalScrollbar = bar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

            // The restored offset is clamped to the scroll range. contentH 900, h 500 and start
            // 600 give 400.
            content.anchoredPosition = new Vector2(0f, Mathf.Clamp(start, 0f, contentH - h));
            // The bar's size and position are worked out from the content's height,
            // so the layout is settled before the bar is set to the restored scroll.
            Canvas.ForceUpdateCanvases();
            // Normalized 1 is the top, hence 1 − offset / range. The Max avoids dividing by zero
            // when the range is zero.
            scroll.verticalNormalizedPosition =
                1f - Mathf.Clamp01(content.anchoredPosition.y / Mathf.Max(1f, contentH - h));
            // Reports the content's pixel offset, which is what start takes back on the next
            // build.
            if (moved != null) scroll.onValueChanged.AddListener(_ => moved(content.anchoredPosition.y));
            return content;
        }

        public TextMeshProUGUI Text(string text, float size, Color color, float x, float y, float w, float h,
            TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
        {
            var t = UI.Label(Root, text, size, color, align);
            UI.At(t.rectTransform, x, y, w, h);
            return t;
        }

        public void Header(string text, string tag = null, Color tagColor = default)
        {
            var head = Text(text, 15f, UI.Dim, Pad, Y + 8f, 400f, 26f);
            head.characterSpacing = 0f;
            UI.MainFont(head);
            if (!string.IsNullOrEmpty(tag))
                ColorTag(Root, tag, tagColor, Pad + head.GetPreferredValues(text).x + 10f, Y + 9f, 22f, 13f, false);
            Y += 38f;
        }

        // A scrolling column for a page whose rows outgrow the content card. The
        // view is clipped to that width; the wheel scrolls it. A bar runs beside it.
        public sealed class ScrollList
        {
            public RectTransform View;
            public RectTransform Content;
            public ScrollRect Scroll;
        }

        // A button drawn at the right end of a row.
        public sealed class RowButton
        {
            public string Text;
            public UnityAction Click;

            public RowButton(string text, UnityAction click)
            {
                Text = text;
                Click = click;
            }
        }

        // The list runs from the current row to the foot of the content card.
        public ScrollList List()
        {
            var view = UI.Node("list", Root);
            // The list fills from the current Y to the card foot: at Y 48 it is 524 high.
            UI.At(view, 0f, Y, CW, ContentH - Y);
            view.gameObject.AddComponent<RectMask2D>();
            // An unfilled image the scroll rect's drag events can land on; masked
            // children only block rays when the graphic underneath exists.
            view.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            var content = UI.Node("rows", view);
            UI.At(content, 0f, 0f, CW, 0f);

            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = view;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            view.gameObject.AddComponent<SmoothWheel>().Init(scroll);

            // The bar sits beside the view, outside its clip.
            var track = UI.Node("scroll bar", Root);
            // x 815 lies past CW, beside the clipped view.
            UI.At(track, 815f, Y, 6f, ContentH - Y);
            var slideArea = UI.Node("handle area", track);
            UI.Fill(slideArea, 0f);
            var thumb = UI.Panel(slideArea, UI.Tint(0.3f), UI.RoundSmall);
            thumb.raycastTarget = true;
            UI.Fill(thumb.rectTransform, 0f);
            var bar = track.gameObject.AddComponent<Scrollbar>();
            bar.handleRect = thumb.rectTransform;
            bar.targetGraphic = thumb;
            bar.direction = Scrollbar.Direction.BottomToTop;
            scroll.verticalScrollbar = bar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // Rows drawn after the list start at 564, inside the card's 572 height.
            Y = 564f;
            return new ScrollList { View = view, Content = content, Scroll = scroll };
        }

        // Draws rows into the list by pointing Root at its content, so every row
        // method works unchanged and the content height settles from what was laid.
        public void FillList(ScrollList list, Action rows)
        {
            // Without this the row controls accumulate.
            for (int i = list.Content.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(list.Content.GetChild(i).gameObject);

            var saveRoot = Root;
            float saveY = Y;
            Root = list.Content;
            Y = 0f;
            // The finally block restores Root and Y even when a row throws, so later rows on the
            // page never draw into the list.
            try { rows(); }
            finally
            {
                // The last row's gap below it is not part of the content.
                float h = Mathf.Max(0f, Y - (RowStep - RowHeight));
                Root = saveRoot;
                Y = saveY;
                list.Content.sizeDelta = new Vector2(CW, h);
                // Keep the old scroll position where it still fits the new height.
                float maxScroll = Mathf.Max(0f, h - list.View.rect.height);
                var pos = list.Content.anchoredPosition;
                list.Content.anchoredPosition = new Vector2(0f, Mathf.Clamp(pos.y, 0f, maxScroll));
            }
        }

        // A row with the two words in different weights: the label regular, the value
        // the card's lighter grey, so the two read apart without a separate column.
        public Button Row(string left, string right, UnityAction onClick, bool selected = false,
            string tip = null, Color? rightColor = null)
        {
            // The tip, when present, is recorded on a second line under the label.
            if (Recorded != null && !Unlisted) Recorded.Add(left + (tip != null ? "\n" + tip : ""));
            // A selected row gets the accent in place of the plain bar.
            if (selected) UI.At(UI.Accent(Root).rectTransform, 0f, Y, CW, RowHeight);
            else Bar();

            // The whole row is one button.
            var btn = UI.Btn(Root, left, 22f, onClick);
            UI.At((RectTransform)btn.transform, 0f, Y, CW, RowHeight);
            if (right != null)
            {
                var v = UI.Label(btn.transform, right, 18f, rightColor ?? UI.Dim, TextAlignmentOptions.MidlineRight);
                v.enableWordWrapping = false;
                UI.Fill(v.rectTransform, 0f);
                v.margin = new Vector4(0f, 0f, Pad, 0f);
            }
            Y += RowStep;
            return btn;
        }

        // Draws a color tag and centers its text on the pill, measured from the
        // font's cap line for numbers and its mean line otherwise.
        //
        // Returns the tag's pill width.
        public static float ColorTag(Transform parent, string text, Color c, float x, float y,
            float h, float size, bool numbers, bool fromRight = false)
        {
            var pill = UI.Panel(parent, UI.A(c, 0.16f), UI.RoundSmall);
            UI.Edge(pill, UI.A(c, 0.55f), true);
            var t = UI.Label(pill.transform, text, size, c, TextAlignmentOptions.Center);
            t.enableWordWrapping = false;
            t.raycastTarget = false;

            float w = t.GetPreferredValues(text).x + size * 1.3f;

            // The text gets its own rect over the whole pill, with the margin kept
            // for the vertical alignment below.
            UI.Fill(t.rectTransform, 0f);
            t.margin = Vector4.zero;
            UI.At(pill.rectTransform, fromRight ? x - w : x, y, w, h);

            // textInfo is filled only after a mesh update, and it is needed for the baseline
            // below.
            t.ForceMeshUpdate();
            if (t.textInfo != null && t.textInfo.characterCount > 0)
            {
                var face = t.font.faceInfo;
                // Font units are converted to the displayed size. The Max guards against a zero
                // point size.
                float scale = t.fontSize / Mathf.Max(1f, face.pointSize);
                float baselinePx = t.textInfo.characterInfo[0].baseLine;
                // Half the cap line (for digits) or mean line (for lowercase) above the baseline
                // is the visual middle of the glyphs.
                float midPx = baselinePx + (numbers ? face.capLine : face.meanLine) * scale * 0.5f;
                float drop = midPx - t.rectTransform.rect.center.y + 1f;
                // TMP margins are left, top, right, bottom. Padding one side by 2×drop moves
                // centered text by drop: positive drop adds top margin, which lowers the text;
                // negative drop adds bottom margin, which raises it.
                t.margin = drop > 0f
                    ? new Vector4(0f, drop * 2f, 0f, 0f)
                    : new Vector4(0f, 0f, 0f, -drop * 2f);
            }
            return w;
        }

        // Gold, silver, bronze for first, second, third; anything below that gets
        // no medal color.
        public static Color? Podium(int place)
        {
            switch (place)
            {
                case 1: return Gold;
                case 2: return Silver;
                case 3: return Bronze;
            }
            return null;
        }

        // A row with its value and place in columns on the right rather than
        // hung on the label, so leaderboard rows keep the label column aligned.
        public void Row2(string left, string value, string place, UnityAction onClick, bool selected = false,
            int rank = 0, string tier = null, Color tierColor = default)
        {
            // Without a place the row drops back to one value column.
            if (string.IsNullOrEmpty(place))
            {
                // The value is shown as the row's right-hand text.
                Row(left, value, onClick, selected);
                return;
            }
            float y = Y;
            // Y is saved first because Row advances it. The place and value columns share the
            // row's top.
            Row(left, null, onClick, selected);
            // The top three get a medal-colored tag.
            var medal = Podium(rank);
            // With fromRight, 804 is the tag's right edge.
            if (medal.HasValue) ColorTag(Root, place, medal.Value, 804f, y + 11f, 26f, 16f, true, true);
            else
            {
                // The place column ends at RightEdge (684 + 110 = 794). The value column sits to
                // its left, from 568 to 668, and the tier tag ends at 554.
                var v = Text(place ?? "", 18f, UI.Mix(0.5f), 684f, y,
                    PlaceW, RowHeight, TextAlignmentOptions.Right);
                v.enableWordWrapping = false;
                v.raycastTarget = false;
            }

            var r = Text(value ?? "", 18f, UI.Dim, 568f, y, ValueW, RowHeight, TextAlignmentOptions.Right);
            r.enableWordWrapping = false;
            r.raycastTarget = false;
            if (!string.IsNullOrEmpty(tier))
                ColorTag(Root, tier, tierColor, 554f, y + 12f, 24f, 14f, false, true);
        }

        // A row that opens a sub-page and shows the current value on the right.
        public void Link(string left, string right, Func<MenuPage> open, bool selected = false)
        {
            if (Links != null) Links.Add(open);
            // The page is built only when the row is clicked. Links gets the same factory without
            // calling it.
            Row(left, right, () => shell.Show(open()), selected);
        }

        public void Toggle(string label, string tip, bool value, Action<bool> set)
        {
            Row(label, value ? "on" : "off", () =>
            {
                set(!value);
                shell.Rebuild();
            }, false, tip, value ? UI.Txt : UI.Mix(0.4f));
        }

        public void Key(string label, string tip, ConfigEntry<KeyboardShortcut> entry)
        {
            // The row listens only while the shell is rebinding this very entry, compared by
            // reference.
            bool listening = ReferenceEquals(shell.Rebinding, entry);
            Row(label, listening ? "press a key" : KeyLabel(entry.Value.MainKey),
                () => shell.StartRebind(entry), listening, tip);
        }

        public static string KeyLabel(KeyCode k)
        {
            // Digit keys show as "0" to "9", keypad digits as "num 5". Anything else is the
            // lowercased KeyCode name, for example "space".
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9)
                return ((int)k - (int)KeyCode.Alpha0).ToString(CultureInfo.InvariantCulture);
            if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9)
                return "num " + ((int)k - (int)KeyCode.Keypad0);
            return k.ToString().ToLowerInvariant();
        }

        // The background bar of a row.
        private void Bar()
        {
            UI.At(UI.Panel(Root, UI.MenuRow, UI.RoundSmall).rectTransform, 0f, Y, CW, RowHeight);
        }

        // The name with its bar behind it, for rows whose control sits in the middle.
        private void Label(string label, bool bar = true)
        {
            if (Recorded != null && !Unlisted) Recorded.Add(label);
            if (bar) Bar();
            // 234 is ControlX minus Pad, so the label ends where the middle control starts.
            Text(label, 22f, UI.Txt, Pad, Y, 234f, RowH).enableWordWrapping = false;
        }

        // A dial with the value between its arrows.
        public void Pick(string label, string value, Action<int> step, string tip = null)
        {
            Label(label);
            var less = UI.Btn(Root, "<", 20f, () => step(-1));
            // (46 − 40) / 2 = 3 centers the 40 px arrow in the row.
            UI.At((RectTransform)less.transform, ControlX, Y + (RowH - 40f) / 2f, 40f, 40f);
            UI.Center(less);

            // The value spans 296 to 748, the space between the two arrows with a 6 px gap on each
            // side.
            var shown = Text(value.ToLowerInvariant(), 18f, UI.Txt, 296f, Y, 452f, RowH, TextAlignmentOptions.Center);
            // A description for what the current choice means; the text claims the
            // hover so the tip shows over it.
            if (!string.IsNullOrEmpty(tip)) { shown.raycastTarget = true; shown.gameObject.AddComponent<TipArea>().Text = tip; }

            var more = UI.Btn(Root, ">", 20f, () => step(1));
            UI.At((RectTransform)more.transform, 754f, Y + (RowH - 40f) / 2f, 40f, 40f);
            UI.Center(more);
            Y += Step;
        }

        public void Slider(string label, float min, float max, float val, Func<float, string> show, Action<float> set)
        {
            Label(label);
            var shown = Text(show(val), 18f, UI.Dim, 694f, Y, ValueW, RowH, TextAlignmentOptions.MidlineRight);

            var s = UI.MakeSlider(Root, min, max, val, x =>
            {
                set(x);
                shown.text = show(x);
            });
            // The slider runs from 250 to 678; the value text sits at 694 to 794.
            UI.At((RectTransform)s.transform, ControlX, Y + 9f, 428f, 28f);
            Y += Step;
        }

        // Tag chips in one line, the width each label asks for.
        public void Tags(IList<string> tags, float x, float y)
        {
            foreach (var tag in tags)
            {
                var t = UI.Pill(Root, tag, 15f);
                float w = UI.SetPill(t, tag);
                UI.At((RectTransform)t.transform.parent, x, y, w, 28f);
                x += w + 8f;
            }
        }

        // A saturation/value square, a hue strip, a hex box and a swatch. The
        // as-dialed hue and saturation are remembered per picker.
        public void ColorPicker(string label, Color start, Action<Color> set, string id = null)
        {
            const float hgt = 134f;
            if (Recorded != null && !Unlisted) Recorded.Add(label);
            UI.At(UI.Panel(Root, UI.MenuRow, UI.RoundSmall).rectTransform, 0f, Y, CW, hgt);
            Text(label, 22f, UI.Txt, Pad, Y, 234f, RowH).enableWordWrapping = false;

            // The controls sit beside the label rather than under it.
            float top = Y + 3f;
            // The hue strip is at 772. The SV square ends 12 before it at 632, the hex box sits 16
            // left of that at 466 to 616, and the swatch is 10 below the box.
            float wheel = 772f;
            float shade = wheel - 12f - 128f;
            float shadeTop = top;
            float hexW = 150f;
            float hexX = shade - Pad - hexW;
            float hexH = 40f;
            float swatchTop = top + hexH + 10f;

            float h, sat, value;
            Color.RGBToHSV(start, out h, out sat, out value);
            // As-dialed state gets remembered per picker
            string key = string.Join("/", Page.Path) + "/" + (id ?? label);
            Vector3 last;
            // The remembered HSV is used only while it still yields the start color. If the color
            // was changed elsewhere, the entry no longer matches and the picker falls back to the
            // HSV recomputed from RGB.
            if (pickerHsv.TryGetValue(key, out last) && Same(Color.HSVToRGB(last.x, last.y, last.z), start))
            { h = last.x; sat = last.y; value = last.z; }

            var sv = UI.Node("sv", Root).gameObject.AddComponent<RawImage>();
            UI.At(sv.rectTransform, shade, shadeTop, 128f, 128f);
            // A 48×48 texture is stretched to the 128 square. Bilinear filtering smooths the gaps.
            var svTex = Own(new Texture2D(48, 48, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            });
            sv.texture = svTex;

            var hue = UI.Node("hue", Root).gameObject.AddComponent<RawImage>();
            UI.At(hue.rectTransform, wheel, top, 22f, 128f);
            const int bins = 64;
            var band = Own(new Texture2D(1, bins, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            });
            // i / (bins − 1) makes the bottom pixel hue 0 and the top pixel hue 1.
            for (int i = 0; i < bins; i++) band.SetPixel(0, i, Color.HSVToRGB((float)i / (bins - 1), 1f, 1f));
            band.Apply();
            hue.texture = band;

            var dot = UI.Panel(sv.transform, Color.white, UI.Round);
            // Anchored bottom-left, so sat × 128 and value × 128 place the dot inside the square.
            dot.rectTransform.anchorMin = dot.rectTransform.anchorMax = Vector2.zero;
            dot.rectTransform.sizeDelta = new Vector2(12f, 12f);

            var bar = UI.Panel(hue.transform, Color.white, null);
            bar.rectTransform.anchorMin = new Vector2(0f, 0f);
            bar.rectTransform.anchorMax = new Vector2(1f, 0f);
            bar.rectTransform.sizeDelta = new Vector2(6f, 3f);

            var swatch = UI.Panel(Root, start, UI.RoundSmall);
            UI.At(swatch.rectTransform, hexX, swatchTop, hexW, 78f);

            // Declared before apply so apply can call it, and assigned by HexBox.Make below. apply
            // only runs from the drag handlers, which are attached after the assignment.
            Action<string> showHex = null;
            Action redraw = () =>
            {
                // The square depends only on hue, so it is redrawn on hue changes and not on SV
                // drags.
                for (int y = 0; y < 48; y++)
                    for (int x = 0; x < 48; x++)
                        svTex.SetPixel(x, y, Color.HSVToRGB(h, (float)x / 47f, (float)y / 47f));
                svTex.Apply();
            };
            Action place = () =>
            {
                dot.rectTransform.anchoredPosition = new Vector2(sat * 128f, value * 128f);
                // A dark marker on bright shades, a white one on dark shades.
                dot.color = value > 0.5f ? UI.Bg : Color.white;
                bar.rectTransform.anchoredPosition = new Vector2(0f, h * 128f);
            };
            Action<Color> send = c =>
            {
                // Stored on every send, so the next build of this page can restore the dialed hue
                // and saturation.
                pickerHsv[key] = new Vector3(h, sat, value);
                swatch.color = c;
                set(c);
            };
            Action apply = () =>
            {
                var c = Color.HSVToRGB(h, sat, value);
                place();
                showHex(ColorUtility.ToHtmlStringRGB(c).ToLowerInvariant());
                send(c);
            };

            // A typed color moves the picker; hue and saturation are kept where the
            // color leaves them undefined.
            showHex = HexBox.Make(Root, hexX, top, hexW, hexH, 18f, start, c =>
            {
                Color.RGBToHSV(c, out var nh, out var ns, out var nv);
                // A black color (value 0) or a grey one (saturation 0) has no hue, so the dialed
                // hue stays. Black also has no saturation, so that stays too.
                if (nv > 0f && ns > 0f) h = nh;
                if (nv > 0f) sat = ns;
                value = nv;
                redraw();
                place();
                send(c);
            });

            redraw();
            place();
            sv.gameObject.AddComponent<DragArea>().OnPick = v => { sat = v.x; value = v.y; apply(); };
            // The hue drag reads only the vertical coordinate.
            hue.gameObject.AddComponent<DragArea>().OnPick = v => { h = v.y; redraw(); apply(); };

            // The 6 px gap matches Step minus RowH.
            Y += hgt + 6f;
        }

        private static bool Same(Color a, Color b)
        {
            // Each channel must be within 0.003, which is less than one 8-bit step (1/255 ≈
            // 0.0039), so a color that went through a hex string still matches.
            return Mathf.Abs(a.r - b.r) < 0.003f && Mathf.Abs(a.g - b.g) < 0.003f && Mathf.Abs(a.b - b.b) < 0.003f;
        }

        public Button Button(string text, float x, float w, UnityAction onClick, bool filled = false)
        {
            var b = UI.Btn(Root, text, 20f, onClick, filled);
            UI.At((RectTransform)b.transform, x, Y, w, RowH);
            UI.Center(b);
            Y += Step;
            return b;
        }

        // Row buttons, laid from the right edge leftward in reverse list order, each
        // as wide as its label asks. Returns where the row's other content must end.
        private static readonly Color FaceFill = new Color(1f, 1f, 1f, 0.75f);

        private float RowButtons(IList<RowButton> buttons, float y, float h, Selectable row = null)
        {
            const float right = 788f;
            float position = right;
            // With no buttons, content may run to RightEdge (CW − Pad) instead of the buttons' 788
            // margin.
            if (buttons == null) return RightEdge;
            // Walking backwards puts the last button at the right edge, so the buttons read in
            // list order from left to right.
            for (int i = buttons.Count - 1; i >= 0; i--)
            {
                var info = buttons[i];
                if (info == null) continue;
                var b = UI.Btn(Root, info.Text, 17f, info.Click);
                // Measured at the label size the button bakes in.
                var label = b.GetComponentInChildren<TextMeshProUGUI>();
                // Width is at least 86, otherwise label width plus 30 for side padding.
                float w = Mathf.Max(86f, label.GetPreferredValues(info.Text).x + 30f);
                UI.At((RectTransform)b.transform, position - w, y + (h - 34f) / 2f, w, 34f);
                UI.Center(b);

                var cb = b.colors;
                cb.selectedColor = FaceFill;
                cb.normalColor = FaceFill;
                cb.disabledColor = new Color(1f, 1f, 1f, 0.35f);
                b.colors = cb;
                // A fainter border on buttons that cannot be pressed.
                UI.Edge((Image)b.targetGraphic, UI.Tint(info.Click != null ? 0.3f : 0.12f), true).raycastTarget = false;

                // A button without a Click is disabled and dimmed, and gets no Chip hover
                // behavior.
                if (info.Click == null) { b.interactable = false; label.color = UI.Dim; }
                else
                {
                    var chip = b.gameObject.AddComponent<Chip>();
                    chip.Back = (Image)b.targetGraphic;
                    chip.Label = label;
                    chip.Row = row;
                    chip.Idle = chip.Back.color;
                    chip.IdleText = label.color;
                }
                position -= w + 8f;
            }
            // Position ends one button gap (8) left of the last button, so +2 leaves 6 px before
            // it. One 86-wide button gives 788 − 94 + 2 = 696, with the button starting at 702.
            return position + 2f;
        }

        // A face picture, or an empty rounded square when there is none, so a row
        // keeps its indent either way.
        public void Face(Texture2D face, float x, float y, float size)
        {
            if (face != null)
            {
                var img = UI.Node("face", Root).gameObject.AddComponent<RawImage>();
                img.texture = face;
                img.raycastTarget = false;
                UI.At(img.rectTransform, x, y, size, size);
            }
            else UI.At(UI.Panel(Root, UI.Tint(0.1f), UI.RoundSmall).rectTransform, x, y, size, size);
        }

        // One row for a person: a face, their name, and their value on the right;
        // tapping it opens them.
        public void Person(Texture2D face, string name, string right, UnityAction open,
            IList<RowButton> buttons = null, string tag = null)
        {
            Bar();
            var b = UI.Btn(Root, "", 22f, open);
            UI.At((RectTransform)b.transform, 0f, Y, CW, RowHeight);

            const float faceTop = 6f;
            Face(face, 8f, Y + faceTop, 34f);
            // Buttons are laid first because the text columns are sized from where they begin.
            float contentEnd = RowButtons(buttons, Y, RowHeight, b);
            float x = 54f;
            // The right column is measured first so the name can take whatever is
            // left beside it.
            const float gap = 12f;
            float rightW = 0f;
            if (!string.IsNullOrEmpty(right))
            {
                var r = Text(right, 18f, UI.Dim, x, Y, contentEnd - x - gap, RowH, TextAlignmentOptions.MidlineRight);
                r.enableWordWrapping = false;
                r.raycastTarget = false;
                // The space reserved for the right text is its measured width plus Pad, not the
                // full rect it was given.
                rightW = r.GetPreferredValues(right).x + Pad;
            }

            float nameW = contentEnd - x - gap - rightW;
            var name_ = Text(name ?? "", 22f, UI.Txt, x, Y, nameW, RowH);
            name_.enableWordWrapping = false;
            name_.overflowMode = TextOverflowModes.Ellipsis;
            name_.raycastTarget = false;

            // The tag goes after the name only when it fits there in full.
            if (!string.IsNullOrEmpty(tag))
            {
                // The ellipsized name is never wider than nameW, so the measured width is capped
                // there before the tag is placed after it.
                float measured = Mathf.Min(name_.GetPreferredValues(name ?? "").x, nameW);
                var t = UI.Pill(Root, tag, 14f);
                float w = UI.SetPill(t, tag);
                if (measured + 10f + w <= nameW)
                    UI.At((RectTransform)t.transform.parent, x + measured + 10f, Y + 11f, w, 24f);
                else UnityEngine.Object.Destroy(t.transform.parent.gameObject);
            }
            Y += RowStep;
        }

        // The header of a person's page: their face, title, optional rank tag and
        // a line of detail beside it.
        public void Head(Texture2D face, string title, string line, IList<RowButton> buttons = null,
            string rank = null, Color rankColor = default, UnityAction onFace = null)
        {
            UI.At(UI.Panel(Root, UI.MenuRow, UI.RoundSmall).rectTransform, 0f, Y, CW, 80f);
            // A 68 px button sits 4 px around the 60 px face, so clicking the face runs onFace.
            if (onFace != null) UI.At((RectTransform)UI.Btn(Root, null, 16f, onFace).transform, 6f, Y + 6f, 68f, 68f);
            Face(face, 10f, Y + 10f, 60f);
            float right = RowButtons(buttons, Y, 80f);
            var title_ = Text(title ?? "", 26f, UI.Txt, 86f, Y + 12f, right - 86f - 12f, 32f);
            title_.enableWordWrapping = false;
            title_.overflowMode = TextOverflowModes.Ellipsis;
            float x = 86f;
            if (!string.IsNullOrEmpty(rank))
            {
                float w = ColorTag(Root, rank, rankColor, x, Y + 43f, 26f, 17f, false);
                x += w + 10f;
            }
            var line_ = Text(line ?? "", 17f, UI.Dim, x, Y + 44f, right - x - 12f, 24f);
            line_.enableWordWrapping = false;
            line_.overflowMode = TextOverflowModes.Ellipsis;
            Y += 86f;
        }

        // Stat tiles side by side across the row, each a label and its value.
        public void Tiles(IList<KeyValuePair<string, string>> tiles)
        {
            int n = tiles.Count;
            if (n == 0) return;
            // n tiles share CW with 6 px between them: three tiles are (810 − 12) / 3 = 266 wide.
            float w = (CW - 6f * (n - 1)) / n;
            for (int i = 0; i < n; i++)
            {
                float x = i * (w + 6f);
                UI.At(UI.Panel(Root, UI.MenuRow, UI.RoundSmall).rectTransform, x, Y, w, 72f);
                // w − 32 leaves Pad on both sides of the text.
                var t = UI.Stat(Root, tiles[i].Key, x + Pad, Y + 12f, w - 32f, 24f, TextAlignmentOptions.TopLeft);
                t.text = tiles[i].Value;
            }
            Y += 78f;
        }

        public void Note(string text)
        {
            var t = Text(text, 17f, UI.Dim, Pad, Y, CW - 32f, 30f);
            t.enableWordWrapping = false;
            Y += 38f;
        }

        // An input box in the current row, returned so the body can read or push to it.
        public TextBox Field(TextBox.Options o)
        {
            var box = TextBox.Make(Root, 0f, Y, CW, RowH, o);
            Y += Step;
            return box;
        }

        // A hex value to type, with a swatch showing the color it sets.
        public void HexColor(string label, Color start, Action<Color> set)
        {
            Label(label);
            var swatch = UI.Panel(Root, start, UI.RoundSmall);
            UI.At(swatch.rectTransform, 754f, Y + (RowH - 40f) / 2f, 40f, 40f);
            HexBox.Make(Root, 594f, Y + (RowH - 40f) / 2f, 150f, 40f, 18f, start, c =>
            {
                swatch.color = c;
                set(c);
            });
            Y += Step;
        }
    }
}
