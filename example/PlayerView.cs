// What a player sees, as the engine would show it: where a UI element lands on the screen (through
// canvases, UI cameras, their render textures and the images that show them), and the visible texts.
// Runs on the world's thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using StandIn.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SkinTrade.Example
{
    public static class PlayerView
    {
        /// <summary>Every visible text, top to bottom, then left to right; tags stripped, lines joined with " / ".</summary>
        public static List<string> VisibleTexts()
        {
            var found = new List<(Vector2 at, string text)>();
            var solids = EngineWorld.Current.Objects.OfType<Image>().Where(Solid)
                .Select(i => (img: i, canvas: i.GetComponentInParent<Canvas>()?.rootCanvas, order: DrawOrder(i.transform))).ToList();
            foreach (var t in EngineWorld.Current.Objects.OfType<TMP_Text>())
            {
                if (t == null || !t.enabled || !t.gameObject.activeInHierarchy || !Visible(t) || Covered(t, solids)) continue;
                string text = Plain(t);
                if (string.IsNullOrWhiteSpace(text)) continue;
                var at = ScreenPoint(t, t.transform.position);
                if (at == null || !OnScreen(at.Value)) continue;
                found.Add((at.Value, text));
            }
            return found.OrderByDescending(f => Mathf.Round(f.at.y / 4f)).ThenBy(f => f.at.x).Select(f => f.text).ToList();
        }

        private static string Plain(TMP_Text t)
        {
            string s = t.richText ? Regex.Replace(t.text ?? "", "<[^>]*>", "") : t.text ?? "";
            if (t.maxVisibleCharacters < s.Length) s = s.Substring(0, Math.Max(0, t.maxVisibleCharacters));
            return string.Join(" / ", s.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
        }

        private static bool OnScreen(Vector2 p) =>
            p.x >= 0 && p.y >= 0 && p.x <= UnityEngine.Screen.width && p.y <= UnityEngine.Screen.height;

        /// <summary>Drawn with some alpha: its own colour, every canvas group above it, the mask rects above it.</summary>
        public static bool Visible(Graphic g) => g.color.a > 0.02f && Shown(g.transform);

        /// <summary>Not hidden by a zero scale, a transparent canvas group or a mask rect above it.</summary>
        private static bool Shown(Transform t)
        {
            for (var p = t; p != null; p = p.parent)
            {
                if (Mathf.Abs(p.localScale.x) < 1e-4f || Mathf.Abs(p.localScale.y) < 1e-4f) return false;
                var group = p.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && group.alpha <= 0.02f) return false;
            }
            // RectMask2D clips what lies outside its rect.
            for (var p = t.parent; p != null; p = p.parent)
                if (p.GetComponent<RectMask2D>() != null && p is RectTransform mask)
                {
                    var local = mask.InverseTransformPoint(t.position);
                    if (!mask.rect.Contains(new Vector2(local.x, local.y))) return false;
                }
            return true;
        }

        /// <summary>A plain opaque panel (no sprite, at least 90% alpha): what it covers is not seen.</summary>
        private static bool Solid(Image img)
        {
            if (img == null || !img.enabled || img.sprite != null || !img.gameObject.activeInHierarchy || !Visible(img)) return false;
            float alpha = img.color.a;
            for (var p = img.transform; p != null; p = p.parent)
            {
                var group = p.GetComponent<CanvasGroup>();
                if (group != null && group.enabled) alpha *= group.alpha;
            }
            return alpha >= 0.9f;
        }

        /// <summary>A solid panel of the same canvas, drawn later (UI draws in hierarchy order), lies over the whole text.</summary>
        private static bool Covered(TMP_Text t, List<(Image img, Canvas canvas, List<int> order)> solids)
        {
            var canvas = t.GetComponentInParent<Canvas>()?.rootCanvas;
            var corners = new Vector3[4];
            t.rectTransform.GetWorldCorners(corners);
            var order = DrawOrder(t.transform);
            foreach (var s in solids)
            {
                if (s.canvas != canvas || !Later(s.order, order)) continue;
                if (corners.All(c => { var l = s.img.rectTransform.InverseTransformPoint(c); return s.img.rectTransform.rect.Contains(new Vector2(l.x, l.y)); }))
                    return true;
            }
            return false;
        }

        private static List<int> DrawOrder(Transform t)
        {
            var path = new List<int>();
            for (; t != null; t = t.parent) path.Insert(0, t.GetSiblingIndex());
            return path;
        }

        /// <summary>Drawn after: later in a depth-first walk, and not an ancestor.</summary>
        private static bool Later(List<int> a, List<int> b)
        {
            for (int i = 0; i < Math.Min(a.Count, b.Count); i++)
                if (a[i] != b[i]) return a[i] > b[i];
            return false;
        }

        /// <summary>
        /// The screen point (pixels, y up) where a world point of this object is shown, or null when it
        /// is not shown: overlay canvases are in pixels, camera canvases go through their camera, and a
        /// camera that renders into a texture is shown where a visible image draws that texture.
        /// </summary>
        public static Vector2? ScreenPoint(Component c, Vector3 world, int depth = 0)
        {
            if (depth > 4) return null;
            var canvas = c.GetComponentInParent<Canvas>();
            canvas = canvas != null ? canvas.rootCanvas : null;
            Camera cam;
            if (canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay) return new Vector2(world.x, world.y);
            if (canvas != null && canvas.renderMode == RenderMode.ScreenSpaceCamera && canvas.worldCamera != null) cam = canvas.worldCamera;
            else cam = Camera.main;
            if (cam == null) return null;
            var sp = cam.WorldToScreenPoint(world);
            if (sp.z <= 0f) return null;
            if (cam.targetTexture == null) return new Vector2(sp.x, sp.y);
            var tex = cam.targetTexture;
            var shown = EngineWorld.Current.Objects.OfType<RawImage>()
                .FirstOrDefault(r => r != null && r.texture == tex && r.enabled && r.gameObject.activeInHierarchy && Visible(r));
            if (shown == null) return null;
            var uv = new Vector2(sp.x / tex.width, sp.y / tex.height);
            var local = UvToLocal(shown, uv);
            if (local == null) return null;
            return ScreenPoint(shown, shown.rectTransform.TransformPoint(local.Value), depth + 1);
        }

        /// <summary>Where on an image's rect the given texture coordinate is drawn, following its mesh (curved glass included).</summary>
        private static Vector3? UvToLocal(RawImage img, Vector2 uv)
        {
            var vh = img.RebuildMesh();
            var pos = vh.positions;
            var uvs = vh.uv0;
            var idx = vh.indices;
            for (int i = 0; i + 2 < idx.Count; i += 3)
            {
                Vector2 a = Uv(uvs[idx[i]]), b = Uv(uvs[idx[i + 1]]), d = Uv(uvs[idx[i + 2]]);
                if (!Barycentric(uv, a, b, d, out float wa, out float wb, out float wd)) continue;
                return pos[idx[i]] * wa + pos[idx[i + 1]] * wb + pos[idx[i + 2]] * wd;
            }
            return null;
        }

        private static Vector2 Uv(Vector4 v) => new Vector2(v.x, v.y);

        private static bool Barycentric(Vector2 p, Vector2 a, Vector2 b, Vector2 c, out float wa, out float wb, out float wc)
        {
            float det = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
            wa = wb = wc = 0f;
            if (Mathf.Abs(det) < 1e-9f) return false;
            wa = ((b.y - c.y) * (p.x - c.x) + (c.x - b.x) * (p.y - c.y)) / det;
            wb = ((c.y - a.y) * (p.x - c.x) + (a.x - c.x) * (p.y - c.y)) / det;
            wc = 1f - wa - wb;
            const float eps = -1e-4f;
            return wa >= eps && wb >= eps && wc >= eps;
        }

        /// <summary>
        /// Where a control is shown (screen pixels, y up): the centre of a visible text that reads
        /// TARGET, else of the visible UI object whose path ends with TARGET (Parent/Child).
        /// TARGET[N] takes the N-th of those, top to bottom then left to right.
        /// </summary>
        public static Vector2 Locate(string target)
        {
            int nth = 0, open = target.LastIndexOf('[');
            if (open > 0 && target.EndsWith("]") && int.TryParse(target.Substring(open + 1, target.Length - open - 2), out nth) && nth > 0)
                target = target.Substring(0, open);
            else nth = 0;
            var texts = EngineWorld.Current.Objects.OfType<TMP_Text>()
                .Where(t => t != null && t.enabled && t.gameObject.activeInHierarchy && Visible(t))
                .Select(t => (c: (Component)t, at: Centre(t.rectTransform))).Where(x => x.at != null).ToList();
            var hits = texts.Where(x => string.Equals(Plain((TMP_Text)x.c), target, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count == 0)
                hits = EngineWorld.Current.Objects.OfType<RectTransform>()
                    .Where(r => r != null && r.gameObject.activeInHierarchy && Shown(r) && Path(r).EndsWith("/" + target, StringComparison.OrdinalIgnoreCase))
                    .Select(r => (c: (Component)r, at: Centre(r))).Where(x => x.at != null && OnScreen(x.at.Value)).ToList();
            if (nth > 0) hits = InReadingOrder(hits).Skip(nth - 1).ToList();
            if (hits.Count == 0) throw new CommandException("nothing shown as " + target + (nth > 0 ? "[" + nth + "]" : ""));
            return hits[0].at.Value;
        }

        /// <summary>Top to bottom, then left to right; points less than 16 pixels apart in height share a row (the glass bends rows).</summary>
        private static IEnumerable<(Component c, Vector2? at)> InReadingOrder(List<(Component c, Vector2? at)> hits)
        {
            var rows = new List<List<(Component c, Vector2? at)>>();
            foreach (var h in hits.OrderByDescending(x => x.at.Value.y))
                if (rows.Count > 0 && rows[rows.Count - 1][0].at.Value.y - h.at.Value.y < 16f) rows[rows.Count - 1].Add(h);
                else rows.Add(new List<(Component c, Vector2? at)> { h });
            return rows.SelectMany(r => r.OrderBy(x => x.at.Value.x));
        }

        private static Vector2? Centre(RectTransform rt) => ScreenPoint(rt, rt.TransformPoint(rt.rect.center));

        private static string Path(Transform t) => t == null ? "" : Path(t.parent) + "/" + t.name;
    }
}
