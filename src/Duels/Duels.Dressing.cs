using System.Collections.Generic;
using TMPro;
using UnityEngine;
using ComputerysModdingUtilities;

namespace Cymerio.Duels
{
    // Visuals for the duel maps: launch-pad graphics and the spectator overlook.
    internal static class Dressing
    {
        static Material padMat;
        static readonly List<TextMeshPro> arrows = new List<TextMeshPro>();

        // A flat, lit patch on the floor of every pad with a little arrow standing on it pointing the way the
        // pad throws you.
        public static void Pads(Arena a, Pad[] pads)
        {
            if (a == null || a.Root == null || pads == null) return;
            // The material survives scene loads and is shared by every plate, so one colour change
            // in Recolor reaches them all.
            if (padMat == null) { padMat = Looks.Solid(PadTint); GameObject.DontDestroyOnLoad(padMat); }
            // Arrows destroyed with an old arena compare equal to null; dropping them keeps the
            // list from growing and from touching dead objects.
            arrows.RemoveAll(t => t == null);
            foreach (Pad p in pads)
            {
                Vector3 c = p.Center;
                Renderer r = a.Plate(new Vector3(c.x - p.Half.x, c.y, c.z - p.Half.y),
                                     new Vector3(c.x + p.Half.x, c.y + 0.12f, c.z + p.Half.y));
                r.sharedMaterials = new[] { padMat, padMat };
                // A caret lying flat, turned toward the launch direction.
                GameObject go = new GameObject("ST_PadArrow");
                go.transform.SetParent(a.Root.transform, false);
                go.transform.localPosition = c + Vector3.up * 0.14f;
                // Yaw is measured from +z toward +x, so a Launch of (1, 0, 0) gives 90 and (0, 0,
                // 1) gives 0.
                float yaw = Mathf.Atan2(p.Launch.x, p.Launch.z) * Mathf.Rad2Deg;
                go.transform.localRotation = Quaternion.Euler(90f, yaw, 0f);
                TextMeshPro t = go.AddComponent<TextMeshPro>();
                if (UI.Font != null) t.font = UI.Font;
                t.fontStyle = UI.Style;
                t.text = "^";
                // Scales with the narrower side, so half-extents (1, 0.5) give size 11.
                t.fontSize = Mathf.Min(p.Half.x, p.Half.y) * 22f;
                t.color = ArrowOn(PadTint);                 // dark on the light pads, pale on the dark ones
                t.alignment = TextAlignmentOptions.Center;
                t.enableWordWrapping = false;
                t.rectTransform.sizeDelta = new Vector2(p.Half.x * 2f, p.Half.y * 2f);
                arrows.Add(t);
            }
        }

        // A deck over the middle of the map, below the ceiling when there is one.
        public static Vector3 SpectatorSpot(Arena a, bool build = true)
        {
            Bounds e = a.Extent;
            // Roofed: the deck top sits 3.3 below the highest point, so its 3-high rails stop 0.3
            // short of the ceiling.
            Vector3 c = a.Roofed
                ? new Vector3(e.center.x, e.max.y - 1f - 2.3f, e.center.z)
                // Open air: out in front of the map (at -z) and well above it.
                : new Vector3(e.center.x, Mathf.Max(e.max.y, 0f) + 7f, e.min.z - 7f);
            if (!build) return c;
            const float h = 2.5f;
            a.Invisible(new Vector3(c.x - h, c.y - 0.4f, c.z - h), new Vector3(c.x + h, c.y, c.z + h)); // the deck
            // Four rails, 0.3 thick and 3 high, close in the 5 by 5 deck.
            a.Invisible(new Vector3(c.x - h - 0.3f, c.y, c.z - h), new Vector3(c.x - h, c.y + 3f, c.z + h));
            a.Invisible(new Vector3(c.x + h, c.y, c.z - h), new Vector3(c.x + h + 0.3f, c.y + 3f, c.z + h));
            a.Invisible(new Vector3(c.x - h, c.y, c.z - h - 0.3f), new Vector3(c.x + h, c.y + 3f, c.z - h));
            a.Invisible(new Vector3(c.x - h, c.y, c.z + h), new Vector3(c.x + h, c.y + 3f, c.z + h + 0.3f));
            return c;
        }

        // The launch-pad colour, read live from the config. Falls back to the text colour if the value will not
        // parse.
        public static Color PadTint
        {
            get
            {
                Color c;
                // The config holds the hex digits without the leading '#'.
                if (!ColorUtility.TryParseHtmlString("#" + Cfg.PadColor.Value, out c)) return UI.Txt;
                return c;
            }
            // Stored as RGB only, so any alpha in the value is dropped.
            set { Cfg.PadColor.Value = ColorUtility.ToHtmlStringRGB(value); Recolor(); }
        }

        static Color ArrowOn(Color pad)
        {
            // Luminance on the sRGB 0..1 values: a darkened arrow on a pale pad, a lightened one on a dark pad.
            float lum = 0.299f * pad.r + 0.587f * pad.g + 0.114f * pad.b;
            // A white pad gets a 0.25 grey arrow.
            return lum > 0.45f ? Color.Lerp(pad, Color.black, 0.75f) : Color.Lerp(pad, Color.white, 0.75f);
        }

        // Applies the current tint to the live pad plates and their arrows.
        public static void Recolor()
        {
            Color c = PadTint;
            if (padMat != null) padMat.color = c;
            arrows.RemoveAll(t => t == null);
            Color on = ArrowOn(c);
            foreach (TextMeshPro t in arrows) t.color = on;
        }
    }
}
