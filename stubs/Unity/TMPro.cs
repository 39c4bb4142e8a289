// Stand-in for TextMesh Pro: TMP_Text keeps its text and every setting the plug-in uses; preferred sizes and textBounds are
// estimated from the character count (rich-text tags stripped, a sprite tag counts as one glyph), the font size, character and
// line spacing, and word wrapping at the rect width. Also the font/sprite assets, the enums, ShaderUtilities property ids,
// MaterialReferenceManager and TMP_TextUtilities.GetSimpleHashCode.
using System;
using System.Collections.Generic;
using System.Text;
using StandIn.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1
    }

    // Horizontal flags (low byte) combined with vertical flags.
    public enum TextAlignmentOptions
    {
        TopLeft = HorizontalAlignmentOptions.Left | VerticalAlignmentOptions.Top, TopRight = HorizontalAlignmentOptions.Right | VerticalAlignmentOptions.Top,
        Center = HorizontalAlignmentOptions.Center | VerticalAlignmentOptions.Middle,
        BottomRight = HorizontalAlignmentOptions.Right | VerticalAlignmentOptions.Bottom,
        MidlineLeft = HorizontalAlignmentOptions.Left | VerticalAlignmentOptions.Midline, MidlineRight = HorizontalAlignmentOptions.Right | VerticalAlignmentOptions.Midline,
        CaplineLeft = HorizontalAlignmentOptions.Left | VerticalAlignmentOptions.Capline,
        CenterGeoAligned = HorizontalAlignmentOptions.Geometry | HorizontalAlignmentOptions.Center | VerticalAlignmentOptions.Middle
    }
    internal static class HorizontalAlignmentOptions { public const int Left = 1, Center = 2, Right = 4, Geometry = 32; }
    internal static class VerticalAlignmentOptions { public const int Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Midline = 4096, Capline = 8192; }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Page = 5 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2 }

    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;
        public VertexGradient(Color color) { topLeft = topRight = bottomLeft = bottomRight = color; }
        public VertexGradient(Color color0, Color color1, Color color2, Color color3)
        {
            topLeft = color0; topRight = color1; bottomLeft = color2; bottomRight = color3;
        }
    }

    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }
    public class TMP_FontAsset : TMP_Asset { }
    public class TMP_SpriteAsset : TMP_Asset { }

    public static class ShaderUtilities
    {
        public static int ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
        public static int ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
        public static int ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
        public static int ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
        public static string Keyword_Underlay = "UNDERLAY_ON";
    }

    /// <summary>Registers sprite assets for &lt;sprite&gt; tags; nothing is drawn here, so nothing looks them up.</summary>
    public static class MaterialReferenceManager
    {
        public static void AddSpriteAsset(TMP_SpriteAsset spriteAsset) { }
        public static void AddSpriteAsset(int hashCode, TMP_SpriteAsset spriteAsset) { }
    }

    public static class TMP_TextUtilities
    {
        /// <summary>A small multiplicative string hash (shift-add-xor over the characters).</summary>
        public static int GetSimpleHashCode(string s)
        {
            int h = 0;
            if (s == null) return 0;
            unchecked { foreach (char c in s) h = ((h << 5) + h) ^ c; }
            return h;
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string _text = "";
        Material _fontMaterial, _sharedMaterial;

        // Estimation constants, in units of the font size.
        const float GlyphWidth = 0.55f, SpaceWidth = 0.3f, LineHeight = 1.2f, BoldWidth = 1.06f;

        public virtual string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool richText { get; set; } = true;
        public bool extraPadding { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public VertexGradient colorGradient { get; set; } = new VertexGradient(Color.white);
        public bool enableVertexGradient { get; set; }

        public float alpha
        {
            get => color.a;
            set { var c = color; c.a = value; color = c; }
        }

        /// <summary>The material shared with other texts of the font.</summary>
        public Material fontSharedMaterial
        {
            get => _sharedMaterial ?? font?.material ?? Canvas.GetDefaultCanvasMaterial();
            set { _sharedMaterial = value; _fontMaterial = null; }
        }
        /// <summary>This text's own material instance, made from the shared one on first use.</summary>
        public Material fontMaterial
        {
            get
            {
                if (_fontMaterial == null)
                {
                    var src = fontSharedMaterial;
                    _fontMaterial = new Material(src) { name = src.name + " (Instance)" };
                }
                return _fontMaterial;
            }
            set => _fontMaterial = value;
        }

        internal override void InitClone(EngineWorld w)
        {
            base.InitClone(w);
            if (_fontMaterial != null) _fontMaterial = new Material(_fontMaterial);
        }

        /// <summary>
        /// Does nothing in this stub, whereas TextMesh Pro regenerates the text mesh and its text
        /// info at once; here textBounds and the preferred sizes are instead worked out afresh on
        /// every read.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }

        string Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (!richText) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '<')
                {
                    int end = s.IndexOf('>', i + 1);
                    if (end > i)
                    {
                        string tag = s.Substring(i + 1, end - i - 1).Trim().ToLowerInvariant();
                        if (tag.StartsWith("sprite")) sb.Append('\u25A0');
                        else if (tag == "br") sb.Append('\n');
                        // Every tag is dropped, whether or not it is one TextMesh Pro knows,
                        // unlike TextMesh Pro, which shows a tag it does not recognise as plain
                        // text.
                        i = end;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        float CharWidth(char c)
        {
            float w = char.IsWhiteSpace(c) ? SpaceWidth : GlyphWidth;
            if ((fontStyle & FontStyles.Bold) != 0) w *= BoldWidth;
            return w * fontSize + characterSpacing * 0.01f * fontSize;
        }
        float LineStep => fontSize * (LineHeight + lineSpacing * 0.01f);

        // Lays out the parsed text: greedy word wrap at maxWidth (no wrap when infinite); returns the widest line and the line count.
        Vector2 Measure(string parsed, float maxWidth, out int lines)
        {
            lines = 0;
            if (parsed.Length == 0) return Vector2.zero;
            float widest = 0f;
            foreach (var para in parsed.Split('\n'))
            {
                float line = 0f;
                int lineCount = 1;
                var words = para.Split(' ');
                for (int wi = 0; wi < words.Length; wi++)
                {
                    float ww = 0f;
                    foreach (char ch in words[wi]) ww += CharWidth(ch);
                    float space = wi > 0 ? CharWidth(' ') : 0f;
                    if (line > 0f && line + space + ww > maxWidth)
                    {
                        widest = Mathf.Max(widest, line);
                        lineCount++;
                        line = ww;
                    }
                    else line += space + ww;
                }
                widest = Mathf.Max(widest, line);
                lines += lineCount;
            }
            return new Vector2(widest, lines * LineStep);
        }

        bool Wraps => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;

        /// <summary>Width and height the given text would need, unwrapped.</summary>
        public Vector2 GetPreferredValues(string text) => Measure(Parse(text), float.PositiveInfinity, out _);
        public float preferredWidth => GetPreferredValues(_text).x;

        /// <summary>Box around the laid-out text in the text's local space, placed in its rect by the alignment.</summary>
        public Bounds textBounds
        {
            get
            {
                string parsed = Parse(_text);
                if (parsed.Length > maxVisibleCharacters) parsed = parsed.Substring(0, Mathf.Max(0, maxVisibleCharacters));
                var r = rectTransform != null ? rectTransform.rect : default;
                var size = Measure(parsed, Wraps && r.width > 0f ? r.width : float.PositiveInfinity, out int lines);
                if (lines == 0) return new Bounds(Vector3.zero, Vector3.zero);
                int a = (int)alignment;
                float cx = (a & HorizontalAlignmentOptions.Left) != 0 ? r.xMin + size.x * 0.5f
                         : (a & HorizontalAlignmentOptions.Right) != 0 ? r.xMax - size.x * 0.5f
                         : r.center.x;
                float cy = (a & (VerticalAlignmentOptions.Top | VerticalAlignmentOptions.Capline)) != 0 ? r.yMax - size.y * 0.5f
                         : (a & VerticalAlignmentOptions.Bottom) != 0 ? r.yMin + size.y * 0.5f
                         : (a & VerticalAlignmentOptions.Baseline) != 0 ? r.yMin + size.y * 0.5f + fontSize * 0.25f
                         : r.center.y;
                return new Bounds(new Vector3(cx, cy, 0f), new Vector3(size.x, size.y, 0f));
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
