using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SkinTrade
{
    /// <summary>
    /// Small builders for the mod's screen-space UI: rect children, images, TMP labels in the
    /// game's font, overlay canvases, and a few shared colours and helpers.
    /// </summary>
    internal static class UiKit
    {
        public static readonly Color Yellow = new Color(1f, 0.84f, 0.2f);
        public static readonly Color Red = new Color(1f, 0.27f, 0.2f);
        public static readonly Color Green = new Color(0.35f, 1f, 0.4f);

        private static Sprite _circle;

        /// <summary>A child rect anchored at one point of its parent, with the given pivot, position and size.</summary>
        public static RectTransform Rect(Transform parent, string name, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size)
        {
            var rt = Child(parent, name);
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return rt;
        }

        /// <summary>A child rect that fills its parent.</summary>
        public static RectTransform Stretch(Transform parent, string name)
        {
            var rt = Child(parent, name);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return rt;
        }

        private static RectTransform Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            go.layer = parent != null ? parent.gameObject.layer : 5;
            return rt;
        }

        public static Image Image(RectTransform rt, Color color, Sprite sprite = null)
        {
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            return img;
        }

        /// <summary>A TMP label in the game's font, rich text on, not a raycast target.</summary>
        public static TextMeshProUGUI Text(RectTransform rt, string text, float size, Color color, TextAlignmentOptions a)
        {
            var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            var font = GameBridge.GameFont();
            if (font != null) t.font = font;
            t.richText = true;
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = a;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>A dark underlay just below the text, as soft as given.</summary>
        public static void SoftShadow(TMP_Text t, float softness)
        {
            // In TMP, reading fontMaterial gives this label its own material instance. Styling
            // failures are swallowed, so the label still shows plain.
            try
            {
                var m = t.fontMaterial;
                m.EnableKeyword(ShaderUtilities.Keyword_Underlay);
                m.SetColor(ShaderUtilities.ID_UnderlayColor, new Color(0f, 0f, 0f, 0.6f));
                m.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -0.6f);
                m.SetFloat(ShaderUtilities.ID_UnderlaySoftness, softness);
            }
            catch { }
        }

        /// <summary>A damped spring released at <paramref name="from"/> that settles at 1.</summary>
        public static float Spring(float age, float from, float stiffness, float damping)
        {
            if (age <= 0f) return from;
            return 1f + (from - 1f) * Mathf.Exp(-damping * age) * Mathf.Cos(stiffness * age);
        }

        /// <summary>A screen-space overlay canvas on its own object, drawn in the given order.</summary>
        public static Canvas CreateCanvas(string name, int sortingOrder, bool keep)
        {
            var go = new GameObject(name);
            if (keep) Object.DontDestroyOnLoad(go);
            go.layer = 5;
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            return canvas;
        }

        /// <summary>RRGGBB, without '#'.</summary>
        public static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);

        /// <summary>A white anti-aliased disc, made once.</summary>
        public static Sprite Circle()
        {
            if (_circle != null) return _circle;
            const int n = 64;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color32[n * n];
            float c = n / 2f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float d = new Vector2(x + 0.5f - c, y + 0.5f - c).magnitude;
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(c - d) * 255f));
                }
            tex.SetPixels32(px);
            tex.Apply();
            return _circle = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>Upper case, except inside rich-text tags such as &lt;color=#ffcc00&gt;.</summary>
        public static string UpperKeepTags(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new StringBuilder(s.Length);
            bool inTag = false;
            foreach (char ch in s)
            {
                if (ch == '<') inTag = true;
                sb.Append(inTag ? ch : char.ToUpperInvariant(ch));
                if (ch == '>') inTag = false;
            }
            return sb.ToString();
        }
    }
}
