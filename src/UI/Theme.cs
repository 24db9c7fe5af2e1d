/*
 * Turns hex strings from config into the menu, hud and pb bar colours, falling back to built-in
 * defaults. Of parses a value against its fallback. Hud colours follow the menu while their
 * entries are empty. IsDefault compares parsed results against the defaults, Apply pushes the menu
 * pair to the UI, and Reset writes the defaults back and then applies them.
 */
using UnityEngine;

namespace Cymerio
{
    internal static class Theme
    {
        public const string DefaultText = "B5F7B7";
        public const string DefaultBack = "151610";
        public const string DefaultOnPace = "33F233";
        public const string DefaultBehind = "F24040";

        public static Color Of(string v, string fallback)
        {
            // Spaces and a leading '#' are allowed. Only six hex digits count, so "FFF" or an
            // eight-digit value with alpha falls to the fallback, and white is used if that
            // doesn't parse either. " #ff0000 " becomes "ff0000" and gives red.
            string h = (v ?? "").Trim().TrimStart('#');
            Color c;
            return h.Length == 6 && ColorUtility.TryParseHtmlString("#" + h, out c)
                ? c : ColorUtility.TryParseHtmlString("#" + fallback, out c) ? c : Color.white;
        }

        /// <summary>
        /// A null entry reads as the default.
        /// </summary>
        public static Color Text { get { return Of(Cfg.MenuColor != null ? Cfg.MenuColor.Value : DefaultText, DefaultText); } }
        public static Color Back { get { return Of(Cfg.MenuBackground != null ? Cfg.MenuBackground.Value : DefaultBack, DefaultBack); } }
        // the hud keeps the menu's look unless it has a pick of its own
        public static Color HudText
        {
            get
            {
                string v = Cfg.HudColor != null ? Cfg.HudColor.Value : "";
                // Empty follows the menu's Text; a non-empty value that doesn't parse goes to
                // DefaultText, not to the menu colour.
                return string.IsNullOrEmpty(v) ? Text : Of(v, DefaultText);
            }
        }
        public static Color HudBack
        {
            get
            {
                string v = Cfg.HudBackground != null ? Cfg.HudBackground.Value : "";
                return string.IsNullOrEmpty(v) ? Back : Of(v, DefaultBack);
            }
        }
        public static UI.Swap Hud() { return new UI.Swap(HudText, HudBack); }
        public static Color OnPace { get { return Of(Cfg.PbOnPace != null ? Cfg.PbOnPace.Value : DefaultOnPace, DefaultOnPace); } }
        public static Color Behind { get { return Of(Cfg.PbBehind != null ? Cfg.PbBehind.Value : DefaultBehind, DefaultBehind); } }

        public static bool IsDefault
        {
            get
            {
                // Compares after parsing and uppercase hex output, so "#b5f7b7" counts as default,
                // and so do empty hud entries or unparseable values when everything ends up at its
                // defaults.
                return Hex(Text) == DefaultText && Hex(Back) == DefaultBack
                    && Hex(HudText) == DefaultText && Hex(HudBack) == DefaultBack
                    && Hex(OnPace) == DefaultOnPace && Hex(Behind) == DefaultBehind;
            }
        }

        public static string Hex(Color c) { return ColorUtility.ToHtmlStringRGB(c); }

        public static void Apply()
        {
            UI.SetColors(Text, Back);
            UI.HudVersion++;      // the in-match hud caches its swap, this makes it take the new pair
        }

        public static void Reset()
        {
            Cfg.MenuColor.Value = DefaultText;
            Cfg.MenuBackground.Value = DefaultBack;
            // Empty puts the hud back to following the menu rather than fixing it to a colour.
            // These entries are used without null checks, so the config has to be bound first.
            Cfg.HudColor.Value = "";
            Cfg.HudBackground.Value = "";
            Cfg.PbOnPace.Value = DefaultOnPace;
            Cfg.PbBehind.Value = DefaultBehind;
            Apply();
        }
    }
}
