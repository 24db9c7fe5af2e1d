// Stand-in for TMPro (TextMesh Pro): TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_FontAsset, TMP_Settings, ShaderUtilities, the text info and enums.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public int pointSize;
        public float ascentLine, capLine, meanLine, lineHeight;
    }
}

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513, Center = 514, Right = 516,
        MidlineLeft = 4097, MidlineRight = 4100
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    // A face with one advance for every glyph: half the point size, a line 1.2 of it.
    public class TMP_FontAsset : UnityEngine.Object
    {
        public Material material;
        public FaceInfo faceInfo = new FaceInfo { pointSize = 90, ascentLine = 81f, capLine = 63f, meanLine = 45f, lineHeight = 108f };
        public List<TMP_FontAsset> fallbackFontAssetTable;
        // the characters the face holds; printable ASCII and Latin-1 unless set
        internal string characters;

        /// <summary>
        /// tryAddCharacter is ignored and the answer rests only on the character set and the
        /// fallbacks, while a dynamic TMP font asset can add a missing glyph to its atlas when it
        /// is true.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            bool own = characters != null ? characters.IndexOf(character) >= 0 : (character >= ' ' && character <= '~') || (character >= '\u00a0' && character <= '\u00ff');
            if (own || !searchFallbacks || fallbackFontAssetTable == null) return own;
            foreach (TMP_FontAsset f in fallbackFontAssetTable)
                if (f != null && f.HasCharacter(character, true)) return true;
            return false;
        }
    }

    public static class TMP_Settings
    {
        static TMP_FontAsset font;
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (font == null)
                {
                    font = new TMP_FontAsset { name = "LiberationSans SDF" };
                    font.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "LiberationSans SDF Material" };
                }
                return font;
            }
        }
    }

    public static class ShaderUtilities
    {
        static string[] ids;

        public static void GetShaderPropertyIDs()
        {
            if (ids == null) ids = new[] { "_FaceDilate", "_OutlineWidth", "_OutlineSoftness", "_GradientScale", "_ScaleRatioA" };
        }

        // the share of the distance field the face, outline and softness take, as TMP's shader reads it
        public static void UpdateShaderRatios(Material mat)
        {
            GetShaderPropertyIDs();
            if (mat == null || !mat.HasProperty(ids[4])) return;
            float grad = mat.HasProperty(ids[3]) ? mat.GetFloat(ids[3]) : 5f;
            float used = 0f;
            for (int i = 0; i < 3; i++) if (mat.HasProperty(ids[i])) used += mat.GetFloat(ids[i]);
            // Only _ScaleRatioA is written, while TMP also sets _ScaleRatioB and _ScaleRatioC.
            // With no _GradientScale and a dilate, outline and softness summing to 0.5, the sum is
            // raised to 1 and the ratio is (5 - 1) / (5 * 1) = 0.8.
            mat.SetFloat(ids[4], (grad - 1f) / (grad * Mathf.Max(1f, used)));
        }
    }

    public struct TMP_CharacterInfo
    {
        public float baseLine;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    // Nothing is drawn; the sizes come from the face's fixed advance and line height.
    public abstract class TMP_Text : MaskableGraphic
    {
        /// <summary>
        /// Any run of 1 to 60 characters inside angle brackets counts as a tag and is dropped,
        /// while TMP shows a tag it does not recognise as plain text.
        /// </summary>
        static readonly Regex Tags = new Regex("<[^<>]{1,60}>");

        protected string m_text = "";
        TMP_FontAsset m_fontAsset;
        Material m_sharedMaterial, m_fontMaterial;
        TMP_TextInfo m_textInfo;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize = 36f;
        public float fontSizeMin, fontSizeMax;
        /// <summary>
        /// The measures below never read auto sizing or the minimum and maximum sizes and always
        /// use fontSize; overflowMode is ignored as well, so no ellipsis is cut in, unlike TMP.
        /// </summary>
        public bool enableAutoSizing;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;
        public float characterSpacing;
        public bool extraPadding;
        public bool richText = true;
        public Vector4 margin;
        public float outlineWidth;
        public Color32 outlineColor = new Color32(0, 0, 0, 255);

        public TMP_FontAsset font
        {
            get => m_fontAsset != null ? m_fontAsset : m_fontAsset = TMP_Settings.defaultFontAsset;
            set { m_fontAsset = value; m_sharedMaterial = null; m_fontMaterial = null; }
        }

        public Material fontSharedMaterial
        {
            get => m_sharedMaterial != null ? m_sharedMaterial : font.material;
            set { m_sharedMaterial = value; m_fontMaterial = null; }
        }

        // this text's own copy of the material, made when first asked for
        public Material fontMaterial
        {
            get
            {
                if (m_fontMaterial == null && fontSharedMaterial != null) m_fontMaterial = new Material(fontSharedMaterial);
                return m_fontMaterial;
            }
        }

        public float alpha { get => color.a; set { Color c = color; c.a = value; color = c; } }

        public void SetCharArray(char[] sourceText, int start, int length) => text = new string(sourceText, start, length);

        // the text as it reads on screen: rich text tags dropped
        internal string Shown => richText ? Tags.Replace(m_text, "") : m_text;

        float Scale => fontSize / Mathf.Max(1, font.faceInfo.pointSize);
        float Advance => font.faceInfo.pointSize * 0.5f * Scale + characterSpacing * 0.01f * fontSize;
        float LineHeight => font.faceInfo.lineHeight * Scale;

        // the lines the text breaks into at the given width (no limit when not wrapping or width is 0)
        List<string> Lines(string s, float width)
        {
            var lines = new List<string>();
            int fit = enableWordWrapping && width > 0f ? Mathf.Max(1, Mathf.FloorToInt((width + 0.001f) / Advance)) : int.MaxValue;
            foreach (string raw in s.Split('\n'))
            {
                string line = raw;
                while (line.Length > fit)
                {
                    int cut = line.LastIndexOf(' ', fit);
                    if (cut <= 0) cut = fit;
                    lines.Add(line.Substring(0, cut));
                    line = line.Substring(cut).TrimStart(' ');
                }
                lines.Add(line);
            }
            return lines;
        }

        Vector2 Measure(string s, float width)
        {
            if (richText) s = Tags.Replace(s ?? "", "");
            List<string> lines = Lines(s ?? "", width);
            int most = 0;
            foreach (string l in lines) most = Mathf.Max(most, l.Length);
            return new Vector2(most * Advance, lines.Count * LineHeight);
        }

        public Vector2 GetPreferredValues(string text) => Measure(text, 0f) + new Vector2(margin.x + margin.z, margin.y + margin.w);
        public Vector2 GetPreferredValues(string text, float width, float height)
            => Measure(text, width - margin.x - margin.z) + new Vector2(margin.x + margin.z, margin.y + margin.w);

        // the box the text takes inside its rect, placed by the alignment
        internal Rect Block()
        {
            Rect r = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
            r = new Rect(r.xMin + margin.x, r.yMin + margin.w, r.width - margin.x - margin.z, r.height - margin.y - margin.w);
            Vector2 size = Measure(m_text, r.width);
            int a = (int)alignment;
            float x = (a & 1) != 0 ? r.xMin : (a & 4) != 0 ? r.xMax - size.x : r.center.x - size.x * 0.5f;
            float y = (a & 256) != 0 ? r.yMax - size.y : (a & 1024) != 0 ? r.yMin : r.center.y - size.y * 0.5f;
            return new Rect(x, y, size.x, size.y);
        }

        public Bounds textBounds
        {
            get
            {
                if (Shown.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
                Rect b = Block();
                return new Bounds(new Vector3(b.center.x, b.center.y, 0f), new Vector3(b.width, b.height, 0f));
            }
        }

        public TMP_TextInfo textInfo => m_textInfo ?? ForceInfo();

        /// <summary>
        /// Both flags are ignored and the info is rebuilt even on an inactive object, where TMP
        /// skips the update unless ignoreActiveState is true.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) => ForceInfo();

        TMP_TextInfo ForceInfo()
        {
            var info = new TMP_TextInfo();
            Rect b = Block();
            List<string> lines = Lines(Shown, rectTransform != null ? rectTransform.rect.width - margin.x - margin.z : 0f);
            var chars = new List<TMP_CharacterInfo>();
            for (int n = 0; n < lines.Count; n++)
                foreach (char c in lines[n])
                    chars.Add(new TMP_CharacterInfo { baseLine = b.yMax - font.faceInfo.ascentLine * Scale - n * LineHeight });
            info.characterInfo = chars.ToArray();
            info.characterCount = chars.Count;
            return m_textInfo = info;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    // the text drawn in the world rather than on a canvas
    public class TextMeshPro : TMP_Text { }
}
