using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace SkinTrade;

/// <summary>
/// Procedurally generated sprites and textures for the CRT-style interface: rounded panels, bevels, gauges, icons and
/// screen overlays, cached and shared by every module.
/// </summary>
internal static class CrtKit
{
    /// <summary>
    /// One instance per key, shared by every caller. A caller must not modify or destroy a returned
    /// sprite or texture, because other users hold the same object.
    /// </summary>
    private static readonly Dictionary<string, Sprite> _sprites = new();
    private static readonly Dictionary<string, Texture2D> _textures = new();

    // ---------------------------------------------------------------- shapes & recesses (the pseudo-3D language)

    /// <summary>Signed distance to a rounded rectangle centred in a w×h area (negative inside).</summary>
    private static float RoundedRectSdf(float x, float y, float w, float h, float inset, float radius)
    {
        // a and b are the half-extents after the inset. dx and dy are measured from the straight
        // part of each side, so the corners become quarter circles of the given radius. Example:
        // w=h=40, radius=16, inset 0 gives -20 at the centre and 0 on the edge midpoints.
        var a = w / 2f - inset;
        var b = h / 2f - inset;
        var dx = Mathf.Abs(x - w / 2f) - (a - radius);
        var dy = Mathf.Abs(y - h / 2f) - (b - radius);
        return new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
    }

    private static Texture2D NewTex(int w, int h, TextureWrapMode wrap = TextureWrapMode.Clamp, FilterMode filter = FilterMode.Bilinear)
    {
        // No mipmaps: these textures are drawn near their own size.
        return new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = wrap, filterMode = filter };
    }

    /// <summary>
    /// 100 pixels per unit and a centred pivot. FullRect mesh is required for Unity to draw the
    /// sprite 9-sliced. The border is the same on all four sides.
    /// </summary>
    private static Sprite Sliced(Texture2D tex, float border) => Sprite.Create(tex,
        new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
        new Vector4(border, border, border, border));

    /// <summary>Anti-aliased white filled rounded rectangle, 9-slice safe (tinted at render time).</summary>
    public static Sprite RoundedFill(int radius)
    {
        var key = "fill" + radius;
        if (_sprites.TryGetValue(key, out var s)) return s;
        // The texture is the two corners plus an 8px strip. Example: radius 12 gives 32×32 with a
        // 14px slice border, leaving a 4px centre that stretches.
        var n = radius * 2 + 8;
        var tex = NewTex(n, n, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[n * n];
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
            {
                var d = RoundedRectSdf(x + 0.5f, y + 0.5f, n, n, 0f, radius);
                // Clamp01(0.5 - d) gives a one-pixel edge ramp: fully opaque 0.5px inside, half
                // alpha on the edge, clear 0.5px outside.
                px[y * n + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(0.5f - d) * 255f));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return _sprites[key] = Sliced(tex, radius + 2);
    }

    /// <summary>An outline of the rounded rectangle, <paramref name="thickness"/> pixels wide, 9-slice safe.</summary>
    public static Sprite RoundedBorder(int radius, int thickness)
    {
        var key = $"border{radius}_{thickness}";
        if (_sprites.TryGetValue(key, out var s)) return s;
        var n = radius * 2 + 8;
        var tex = NewTex(n, n, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[n * n];
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
            {
                var d = RoundedRectSdf(x + 0.5f, y + 0.5f, n, n, 0f, radius);
                // The second factor fades out past d = -thickness, cutting the inner edge. If
                // thickness reaches radius+4, the centre never gets that deep and the sprite comes
                // out filled.
                var a = Mathf.Clamp01(0.5f - d) * Mathf.Clamp01(d + thickness + 0.5f);
                px[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return _sprites[key] = Sliced(tex, radius + 2);
    }

    /// <summary>
    /// A recessed window frame: a rounded ring around a rounded hole, darkening toward the hole, with a bright seam along
    /// the outer edge that grows stronger toward the top.
    /// </summary>
    public static Sprite BezelFrame(int outerRadius, int inset, int holeRadius)
    {
        var key = $"bezel{outerRadius}_{inset}_{holeRadius}";
        if (_sprites.TryGetValue(key, out var s)) return s;
        // The hole's edge plus its corner lies inside the pad, so the whole curved part sits in
        // the 9-slice border. The 16px middle is what stretches.
        var pad = inset + holeRadius + 4;
        var n = pad * 2 + 16;
        var tex = NewTex(n, n, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[n * n];
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
            {
                var fx = x + 0.5f;
                var fy = y + 0.5f;
                var dOuter = RoundedRectSdf(fx, fy, n, n, 0f, outerRadius);
                var dHole = RoundedRectSdf(fx, fy, n, n, inset, holeRadius);
                var alpha = Mathf.Clamp01(0.5f - dOuter) * Mathf.Clamp01(dHole + 0.5f);
                // cavity: a soft gradient, darkest right at the hole; a bright seam within 6px of the outer edge,
                // strongest toward the top
                var cav = Mathf.Clamp01(1f - dHole / 10f);
                // -dOuter is the depth inside the outer edge: full at the edge, gone 6px in. fy/n
                // grows with the row, and row 0 is the bottom, so the seam strengthens upward.
                var seam = Mathf.Clamp01(1f - (-dOuter) / 6f) * (fy / n);
                var v = (byte)(Mathf.Clamp01(0.82f - 0.45f * (cav * cav) + 0.25f * seam) * 255f);
                px[y * n + x] = new Color32(v, v, v, (byte)(alpha * 255f));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return _sprites[key] = Sliced(tex, pad);
    }

    /// <summary>A flat coin: a two-tone rim, an engraved ring, a plain face and a diagonal sheen.</summary>
    public static Sprite Coin()
    {
        if (_sprites.TryGetValue("coin", out var s)) return s;
        const int N = 96;
        var tex = NewTex(N, N, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[N * N];
        var c = N / 2f;
        for (var y = 0; y < N; y++)
            for (var x = 0; x < N; x++)
            {
                var dx = x + 0.5f - c;
                var dy = y + 0.5f - c;
                var r = Mathf.Sqrt(dx * dx + dy * dy);
                // The disc edge is at c-1 = 47px, leaving a 1px clear margin so bilinear sampling
                // never reaches the texture border.
                var a = Mathf.Clamp01(c - 1f - r + 0.5f);
                float v;
                if (r > c - 9f) v = 0.62f;                        // rim band, shadow side
                else if (r > c - 13f) v = 0.95f;                  // rim band, light side
                else if (Mathf.Abs(r - (c - 24f)) < 1.6f) v = 0.6f; // engraved ring
                else v = 0.85f;                                   // face
                // diagonal sheen, brighter toward the top-left
                v += 0.15f * Mathf.Clamp01((dy - dx) / N);
                var b = (byte)(Mathf.Clamp01(v) * 255f);
                px[y * N + x] = new Color32(b, b, b, (byte)(a * 255f));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return _sprites["coin"] = Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f);
    }

    private static float Noise01(int x, int y, int seed)
    {
        unchecked
        {
            // Integer hash of the cell and seed. unchecked lets the multiplications wrap instead
            // of throwing in a checked build. The same inputs always give the same value, so every
            // generated texture comes out identical on each run.
            var h = x * 374761393 + y * 668265263 + seed * 0x7fffffff;
            h = (h ^ (h >> 13)) * 1274126177;
            // Keeps the low 16 bits, which are never negative after the mask, and maps them to
            // 0..1.
            return ((h ^ (h >> 16)) & 0xffff) / 65535f;
        }
    }

    /// <summary>
    /// A raised cap: brighter toward the top, a lip within a few pixels of the edge that is lit at the top and shaded at
    /// the bottom, plus sparse scratches and fine grain. Conveyed with tone only.
    /// </summary>
    public static Sprite BevelCap(int radius)
    {
        var key = "cap" + radius;
        if (_sprites.TryGetValue(key, out var s)) return s;
        var pad = radius + 3;
        // The slice border is radius+3, which leaves a 34px horizontal and an 18px vertical centre
        // strip to stretch.
        var W = radius * 2 + 40;
        var H = radius * 2 + 24;
        var tex = NewTex(W, H, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[W * H];
        for (var y = 0; y < H; y++)
            for (var x = 0; x < W; x++)
            {
                var d = RoundedRectSdf(x + 0.5f, y + 0.5f, W, H, 0f, radius);
                var a = Mathf.Clamp01(0.5f - d);
                var fy = (float)y / (H - 1);
                var tone = Mathf.Lerp(0.62f, 0.96f, fy); // darker at the bottom, lighter at the top
                // the lip: a band within 5px of the edge, lit toward the top, shadowed toward the bottom
                var lip = Mathf.Clamp01(1f + d / 5f);
                // Lit ramps from 0 at fy 0.2 to 1 at fy 0.8. The lip therefore adds up to +0.25
                // near the top edge and -0.35 near the bottom.
                var lit = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((fy - 0.2f) / 0.6f));
                tone += lip * (0.25f * lit - 0.35f * (1f - lit));
                // hair scratches riding the surface, for grain
                if (Noise01(x, y, 3) > 0.985f) tone *= 0.55f;
                // Halved coordinates make the grain come in 2×2 blocks.
                tone *= 0.96f + 0.04f * Noise01(x / 2, y / 2, 7);
                var v = (byte)(Mathf.Clamp01(tone) * 255f);
                px[y * W + x] = new Color32(v, v, v, (byte)(a * 255f));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return _sprites[key] = Sliced(tex, pad);
    }

    /// <summary>The recessed throat: darker toward the top, a little lighter near the bottom of the rim.</summary>
    public static Sprite Recess(int radius)
    {
        var key = "recess" + radius;
        if (_sprites.TryGetValue(key, out var s)) return s;
        var W = radius * 2 + 24;
        var tex = NewTex(W, W, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[W * W];
        for (var y = 0; y < W; y++)
            for (var x = 0; x < W; x++)
            {
                var d = RoundedRectSdf(x + 0.5f, y + 0.5f, W, W, 0f, radius);
                var a = Mathf.Clamp01(0.5f - d);
                // within 7px of the edge the wall is shaded: lighter toward the bottom, darker toward the top
                var rim = Mathf.Clamp01(1f + d / 7f);
                var fy = (float)y / (W - 1);
                var upper = Mathf.SmoothStep(0f, 1f, fy); // 1 at the top, 0 at the bottom
                // On the edge (rim 1) this gives 0.35 at the bottom and 0.05 at the top. Away from
                // the edge (rim 0) it is a flat 0.15.
                var v = (byte)(Mathf.Clamp01(0.15f + rim * (0.20f * Mathf.Pow(1f - upper, 1.5f) - 0.10f * upper)) * 255f);
                px[y * W + x] = new Color32(v, v, v, (byte)(a * 255f));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return _sprites[key] = Sliced(tex, radius + 3);
    }

    /// <summary>The lamp rings: a recessed bezel around a lit lens, lit top-left so its panel feels like set-in glass.</summary>
    public static Sprite LampBezel(int radius, int thickness)
    {
        var key = $"lbez{radius}_{thickness}";
        if (_sprites.TryGetValue(key, out var s)) return s;
        var W = radius * 2 + 16;
        var tex = NewTex(W, W, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[W * W];
        for (var y = 0; y < W; y++)
            for (var x = 0; x < W; x++)
            {
                var d = RoundedRectSdf(x + 0.5f, y + 0.5f, W, W, 0f, radius);
                var a = Mathf.Clamp01(0.5f - d) * Mathf.Clamp01(d + thickness + 0.5f);
                // 1 at the top-left corner (x 0, y W) and 0 at the bottom-right.
                var glance = (W - x + y) / (2f * W);
                // -d/thickness runs 0..1 across the ring, so the last term peaks at mid-ring and
                // is 0 on both ring edges.
                var v = (byte)(Mathf.Clamp01(0.35f + 0.5f * glance + 0.2f * (1f - Mathf.Abs(-d / thickness - 0.5f) * 2f)) * 255f);
                px[y * W + x] = new Color32(v, v, v, (byte)(a * 255f));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return _sprites[key] = Sliced(tex, radius + 3);
    }

    /// <summary>A lens: brightest at a point just below the centre, falling off outward, darkened along the rim.</summary>
    public static Sprite Lens(int radius)
    {
        var key = "lens" + radius;
        if (_sprites.TryGetValue(key, out var s)) return s;
        var W = radius * 2 + 16;
        var tex = NewTex(W, W, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[W * W];
        var c = W / 2f;
        for (var y = 0; y < W; y++)
            for (var x = 0; x < W; x++)
            {
                var d = RoundedRectSdf(x + 0.5f, y + 0.5f, W, W, 0f, radius);
                var a = Mathf.Clamp01(0.5f - d);
                // Offsetting the centre to 0.9c puts the bright spot below the middle, since y
                // grows upward. r is normalised so 1 means one half-width away.
                var r = new Vector2(x + 0.5f - c, y + 0.5f - c * 0.9f).magnitude / c;
                var v = (byte)(Mathf.Clamp01(Mathf.Lerp(1f, 0.45f, Mathf.Clamp01(r))
                    - 0.25f * Mathf.Clamp01(1f + d / 4f)) * 255f); // darkened within 4px of the edge
                px[y * W + x] = new Color32(v, v, v, (byte)(a * 255f));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return _sprites[key] = Sliced(tex, radius + 3);
    }

    /// <summary>A soft gaussian bloom, white so it can be tinted with the lamp's hue.</summary>
    public static Sprite SoftGlow()
    {
        if (_sprites.TryGetValue("glow", out var s)) return s;
        const int N = 128;
        var tex = NewTex(N, N, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[N * N];
        var c = N / 2f;
        for (var y = 0; y < N; y++)
            for (var x = 0; x < N; x++)
            {
                var r = new Vector2(x + 0.5f - c, y + 0.5f - c).magnitude / c;
                // exp(-4.5) is about 0.011 at r=1. The second factor is 1 up to r≈0.83 and forces
                // exactly 0 from r=1 out, so the square's corners stay clear.
                var g = Mathf.Exp(-r * r * 4.5f) * Mathf.Clamp01((1f - r) * 6f);
                px[y * N + x] = new Color32(255, 255, 255, (byte)(g * 255f));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return _sprites["glow"] = Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f);
    }

    /// <summary>The mounting screw: a disc shaded as if lit from the top-left, darkened toward its edge.</summary>
    public static Sprite Rivet()
    {
        if (_sprites.TryGetValue("rivet", out var s)) return s;
        const int N = 32;
        var tex = NewTex(N, N, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[N * N];
        var c = N / 2f;
        for (var y = 0; y < N; y++)
            for (var x = 0; x < N; x++)
            {
                var dx = x + 0.5f - c;
                var dy = y + 0.5f - c;
                var r = Mathf.Sqrt(dx * dx + dy * dy);
                var a = Mathf.Clamp01(c - 1f - r + 0.5f);
                var shade = (dy - dx) / N + 0.3f;
                // The edge darkening ramps in over the outermost 3px of the disc, from r = c-4 to
                // r = c-1.
                var v = (byte)(Mathf.Clamp01(0.55f + 0.35f * Mathf.Clamp01(shade) - 0.25f * Mathf.Clamp01((r - c + 4f) / 3f)) * 255f);
                px[y * N + x] = new Color32(v, v, v, (byte)(a * 255f));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return _sprites["rivet"] = Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f);
    }

    /// <summary>Horizontally tiling brushed aluminium: low-frequency tone bands plus fine uncorrelated grain.</summary>
    public static Texture2D BrushedMetal()
    {
        if (_textures.TryGetValue("brushed", out var t)) return t;
        const int W = 256, H = 128;
        var tex = NewTex(W, H, TextureWrapMode.Repeat, FilterMode.Bilinear);
        var px = new Color32[W * H];
        for (var y = 0; y < H; y++)
        {
            // One band value per row, so the tone is constant along x and reads as horizontal
            // brushing.
            var band = Noise01(0, y, 11);
            for (var x = 0; x < W; x++)
            {
                // x/8 makes the fine grain change every 8px along the row.
                var fine = Noise01(x / 8, y, 13) - 0.5f;
                var v = (byte)(Mathf.Clamp01(0.5f + 0.35f * (band - 0.5f) + 0.15f * fine) * 255f);
                px[y * W + x] = new Color32(v, v, v, 40); // low alpha — it is overlaid, so it never tints, it shades
            }
        }
        tex.SetPixels32(px);
        tex.Apply();
        return _textures["brushed"] = tex;
    }

    /// <summary>A 1×128 alpha ramp fading in from the ends, for stretching title underlines on a gradient.</summary>
    public static Texture2D FadeLine()
    {
        if (_textures.TryGetValue("fadeline", out var t)) return t;
        const int N = 128;
        var tex = NewTex(1, N, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[N];
        for (var i = 0; i < N; i++)
        {
            // Sine over 0..π gives 0 at both ends and 1 in the middle. The 0.7 power widens the
            // bright middle. The ramp runs along the texture's height.
            var a = Mathf.Sin(i / (float)(N - 1) * Mathf.PI);
            px[i] = new Color32(255, 255, 255, (byte)(Mathf.Pow(a, 0.7f) * 255f));
        }
        tex.SetPixels32(px);
        tex.Apply();
        return _textures["fadeline"] = tex;
    }

    /// <summary>
    /// The cabinet face at the requested resolution: a rounded plate with a rounded window cut out of it, shaded with
    /// row grain and grit, a dark falloff and a bright lip around the window, and edge shading near the outer border.
    /// </summary>
    public static Texture2D HousingTexture(float wf, float hf, float inset, float holeBottom, float outerRadius, float holeRadius)
    {
        var key = $"housing{wf}_{hf}_{inset}_{holeBottom}_{outerRadius}_{holeRadius}";
        if (_textures.TryGetValue(key, out var t)) return t;
        var W = (int)wf;
        var H = (int)hf;
        var tex = NewTex(W, H, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[W * H];
        // Hole spans inset..W-inset across and inset..holeBottom down from the top. Example:
        // W=400, inset=20, holeBottom=220 gives a 360×200 hole centred 120px below the top.
        var holeW = W - 2 * inset;
        var holeH = holeBottom - inset;
        var cx = W / 2f;
        var cy = inset + holeH / 2f;
        for (var y = 0; y < H; y++)
        for (var x = 0; x < W; x++)
        {
            var fx = x + 0.5f;
            // Flips rows so fy is measured from the top. inset, holeBottom and the upper/lower
            // shading are all in top-down terms, even though texture row 0 is the bottom.
            var fy = (H - 1 - y) + 0.5f;
            var dOuter = RoundedRectSdf(fx, fy, W, H, 0f, outerRadius);
            // Shifts the pixel into a holeW×holeH box so the shared SDF measures distance to the
            // hole. The value is positive on the plate and negative inside the window.
            var dHole = RoundedRectSdf(fx - cx + holeW / 2f, fy - cy + holeH / 2f, holeW, holeH, 0f, holeRadius);
            var alpha = Mathf.Clamp01(0.5f - dOuter) * Mathf.Clamp01(dHole + 0.5f);
            // Pixels outside the plate or inside the window are written fully transparent and skip
            // the shading.
            if (alpha <= 0f) { px[y * W + x] = new Color32(0, 0, 0, 0); continue; }
            // the cabinet face: two scales of low-amplitude row grit plus a finer grain
            var grit = 0.07f * (Noise01(0, y, 11) - 0.5f) + 0.05f * (Noise01(1, y / 3, 17) - 0.5f) + 0.04f * (Noise01(x / 9, y, 13) - 0.5f);
            var face = 0.82f + grit;
            var falloff = Mathf.Clamp01(1f - dHole / 12f);
            // around the window: darkening over the first 12px, then a bright lip just beyond; near the outer edge the
            // upper half is lightened and the lower half shaded
            var lip = Mathf.Clamp01(1f - (dHole - 12f) / 5f) * Mathf.Clamp01(dHole - 11f);
            // fy/H*2 is below 1 only in the upper half, so the lightening touches the top half
            // within 6px of the edge and the shading the bottom half within 8px.
            var edgeShade = 0.18f * Mathf.Clamp01(1f + dOuter / 6f) * Mathf.Clamp01(1f - fy / H * 2f)
                     - 0.15f * Mathf.Clamp01(1f + dOuter / 8f) * Mathf.Clamp01(fy / H * 2f - 1f);
            var bottomDarken = 0.06f * (fy / H); // a slight darkening toward the bottom
            var tone = Mathf.Clamp01(face - 0.42f * falloff * falloff + 0.12f * lip + edgeShade - bottomDarken);
            var v = (byte)(tone * 255f);
            px[y * W + x] = new Color32(v, v, v, (byte)(alpha * 255f));
        }
        tex.SetPixels32(px);
        tex.Apply();
        return _textures[key] = tex;
    }

    /// <summary>The throttle knob: a knurled rim, a shallow recess and a dome shaded as if lit from the top-left.</summary>
    public static Sprite Knob()
    {
        if (_sprites.TryGetValue("knob", out var s)) return s;
        const int N = 128;
        const float outer = 64f;
        const float center = 64f;
        var tex = NewTex(N, N, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[N * N];
        var c = center;
        // A radius of 62 leaves a 2px clear margin inside the 128px texture.
        var r = outer - 2f;
        for (var y = 0; y < N; y++)
            for (var x = 0; x < N; x++)
            {
                var dx = x + 0.5f - c;
                var dy = y + 0.5f - c;
                var d = Mathf.Sqrt(dx * dx + dy * dy);
                var a = Mathf.Clamp01(r - d + 0.5f);
                var ang = Mathf.Atan2(dy, dx);
                var shade = Mathf.Clamp01((dy - dx) / (2f * r) + 0.5f);
                float tone;
                // sin(36·ang) changes sign every 5°, giving 72 alternating light and dark teeth
                // around the rim, which lies beyond 0.78r ≈ 48px.
                if (d > r * 0.78f) tone = 0.35f + 0.35f * shade + 0.18f * Mathf.Sign(Mathf.Sin(ang * 36f)); // knurled rim
                else if (d > r * 0.72f) tone = 0.25f;                                                       // the shallow recess under the dome
                else tone = 0.50f + 0.40f * shade * (1f - d / r) + 0.15f * (1f - d / (r * 0.72f));
                var v = (byte)(Mathf.Clamp01(tone) * 255f);
                px[y * N + x] = new Color32(v, v, v, (byte)(a * 255f));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return _sprites["knob"] = Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f);
    }

    /// <summary>
    /// The signal strength gauge face: a 400×184 painted dial plate with rounded corners, darkened toward its edges, a
    /// red → gold → green arc across 110° and dark ticks every 11°, bolder at each end and at the centre.
    /// </summary>
    public static Sprite GaugeFace()
    {
        if (_sprites.TryGetValue("gauge", out var s)) return s;
        const int W = 400;
        const int H = 184;
        const float outerR = 150f;
        const float innerR = 136f;
        const float corner = 28f;
        var tex = NewTex(W, H, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[W * H];
        var cx = W / 2f;
        // The dial pivot sits 24px above the bottom row, so the arc and ticks occupy the upper
        // part of the plate.
        var cy = 24f;
        var flat = new Color(0.90f, 0.86f, 0.74f);
        // Seeded and drawn in pixel order, so the grain is the same every run but changes if the
        // loop order changes.
        var rng = new System.Random(7);
        for (var y = 0; y < H; y++)
            for (var x = 0; x < W; x++)
            {
                var dx = x + 0.5f - cx;
                var dy = y + 0.5f - cy;
                var ro = Mathf.Sqrt(dx * dx + dy * dy);
                // Atan2(dx, dy) makes angles grow clockwise: -55° is the left end of the arc (red,
                // t=0) and +55° the right end (green, t=1).
                var ang = Mathf.Atan2(dx, dy) * Mathf.Rad2Deg; // 0° points straight up
                var c = flat * (0.97f + 0.03f * (float)rng.NextDouble()); // faint printing grain
                var fringe = Mathf.Min(x, W - 1 - x) / 30f;
                var fringeV = Mathf.Min(y, H - 1 - y) / 24f;
                c *= Mathf.Lerp(0.72f, 1f, Mathf.Clamp01(Mathf.Min(fringe, fringeV))); // a faint darkening toward the edges
                // range arc: red → gold → green across 110°
                if (Mathf.Abs(ang) <= 55f && ro >= innerR && ro <= outerR)
                {
                    var t = (ang + 55f) / 110f;
                    var red = new Color(0.72f, 0.20f, 0.13f);
                    var gold = new Color(0.86f, 0.60f, 0.16f);
                    var green = new Color(0.30f, 0.62f, 0.26f);
                    var hue = t < 0.5f ? Color.Lerp(red, gold, t * 2f) : Color.Lerp(gold, green, (t - 0.5f) * 2f);
                    var ramp = Mathf.Clamp01(Mathf.Min(ro - innerR, outerR - ro)); // anti-aliased arc edges
                    c = Color.Lerp(c, hue, ramp);
                }
                // k = -5..5 gives eleven ticks at 11° steps, exactly spanning the ±55° arc.
                for (var k = -5; k <= 5; k++)
                {
                    var tickAng = k * 11f;
                    var bolder = k == 0 || k == -5 || k == 5; // a bolder tick at each end of the scale and at the centre
                    var inner = bolder ? 112f : 124f;
                    if (ro < inner || ro > outerR + 2f) continue;
                    var da = ang - tickAng;
                    // Perpendicular pixel distance from the tick's ray. It is also small on the
                    // opposite ray, which the 20° check below excludes.
                    var offset = Mathf.Abs(ro * Mathf.Sin(da * Mathf.Deg2Rad));
                    if (Mathf.Abs(da) > 20f) continue;
                    var ink = Mathf.Clamp01((bolder ? 2.2f : 1.5f) - offset);
                    c = Color.Lerp(c, new Color(0.14f, 0.12f, 0.09f), ink);
                }
                var fade = Mathf.Max(0f, Mathf.Max(corner - (x + 0.5f), x + 0.5f - (W - corner)));
                var fadeV = Mathf.Max(0f, Mathf.Max(corner - (y + 0.5f), y + 0.5f - (H - corner)));
                // fade and fadeV are zero outside the four 28px corner squares, so the alpha there
                // is 1. This overwrites any alpha scaled by the tone multiplications above.
                c.a = Mathf.Clamp01(corner - Mathf.Sqrt(fade * fade + fadeV * fadeV) + 0.5f); // rounded corners
                // Color converts implicitly to Color32 here.
                px[y * W + x] = c;
            }
        tex.SetPixels32(px);
        tex.Apply();
        return _sprites["gauge"] = Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 100f);
    }

    /// <summary>A white right-pointing arrow with a notched tail, 4×4 supersampled.</summary>
    public static Sprite Arrow()
    {
        if (_sprites.TryGetValue("arrow", out var s)) return s;
        const int N = 64;
        var tex = NewTex(N, N, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[N * N];
        Vector2[] poly = { new(14, 6), new(56, 32), new(14, 58), new(22, 32) }; // head + tail notch
        for (var y = 0; y < N; y++)
            for (var x = 0; x < N; x++)
            {
                // 4×4 supersample
                var inside = 0;
                for (var sy = 0; sy < 4; sy++)
                    for (var sx = 0; sx < 4; sx++)
                        if (Inside(poly, new Vector2(x + (sx + 0.5f) / 4f, y + (sy + 0.5f) / 4f))) inside++;
                // 16 samples map to 0..255: all 16 give 255, 8 give 127.
                px[y * N + x] = new Color32(255, 255, 255, (byte)(inside * 255 / 16));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return _sprites["arrow"] = Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f);
    }

    /// <summary>A white five-pointed star, 4×4 supersampled.</summary>
    public static Sprite Star()
    {
        if (_sprites.TryGetValue("star", out var s)) return s;
        const int N = 64;
        const float cx = 32f, cy = 31f;
        var tex = NewTex(N, N, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[N * N];
        var pts = new Vector2[10]; // 5 tips + 5 inner corners, alternating
        for (var i = 0; i < 10; i++)
        {
            var rad = i % 2 == 0 ? 30f : 12.5f;
            // Starting at π/2 puts the first tip straight up, since y grows upward. Even indices
            // are the 30px tips and odd ones the 12.5px inner corners.
            var ang = Mathf.PI / 2 + i * Mathf.PI / 5f;
            pts[i] = new Vector2(cx + rad * Mathf.Cos(ang), cy + rad * Mathf.Sin(ang));
        }
        for (var y = 0; y < N; y++)
            for (var x = 0; x < N; x++)
            {
                var inside = 0;
                for (var sy = 0; sy < 4; sy++)
                    for (var sx = 0; sx < 4; sx++)
                        if (Inside(pts, new Vector2(x + (sx + 0.5f) / 4f, y + (sy + 0.5f) / 4f))) inside++;
                px[y * N + x] = new Color32(255, 255, 255, (byte)(inside * 255 / 16));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return _sprites["star"] = Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f);
    }

    private static Texture2D _logo;
    private static bool _logoTried;

    /// <summary>The logo embedded in the assembly, decoded once; null if it is missing or cannot be decoded.</summary>
    public static Texture2D Logo()
    {
        // The flag is set before the attempt, so a missing resource or a failed decode is tried
        // only once; later calls return null straight away.
        if (_logoTried) return _logo;
        _logoTried = true;
        try
        {
            using var stream = typeof(CrtKit).Assembly.GetManifestResourceStream("SkinTrade.logo.png");
            if (stream == null) return null;
            var bytes = new byte[stream.Length];
            // Stream.Read may return fewer bytes than asked, so it loops until the buffer is full
            // or the stream ends.
            for (int read = 0; read < bytes.Length;)
            {
                var r = stream.Read(bytes, read, bytes.Length - read);
                if (r <= 0) break;
                read += r;
            }
            // LoadImage is found by name at runtime. If the type or method cannot be found, the
            // result is null and the load is not retried.
            var imageConversion = GameBridge.FindType("UnityEngine.ImageConversion");
            var load = imageConversion?.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
            if (load == null) return null;
            // The 2×2 size is only a placeholder. Mipmaps are on, so trilinear and anisotropic
            // filtering have levels to use.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
            if (!(bool)load.Invoke(null, new object[] { tex, bytes })) return null; // LoadImage resizes the texture to the image's size
            // HideAndDontSave keeps the texture out of scene saving and out of Unity's
            // unused-asset unloading, so the cached reference stays valid.
            tex.hideFlags = HideFlags.HideAndDontSave;
            _logo = tex;
        }
        catch (Exception e)
        {
            // On any exception _logo stays null and only the message is logged.
            Plugin.Log.LogWarning("Logo could not be loaded: " + e.Message);
        }
        return _logo;
    }

    /// <summary>A white pointer arrow with its tip at the top-left, pivoted near the tip, so the row tint colours it.</summary>
    public static Sprite MenuPointer()
    {
        if (_sprites.TryGetValue("pointer", out var s)) return s;
        const int N = 64;
        var tex = NewTex(N, N, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[N * N];
        Vector2[] poly = { new(6, 58), new(58, 38), new(33, 31), new(22, 6) }; // 64px-scale coords
        for (var y = 0; y < N; y++)
            for (var x = 0; x < N; x++)
            {
                var inside = 0;
                for (var sy = 0; sy < 4; sy++)
                    for (var sx = 0; sx < 4; sx++)
                        if (Inside(poly, new Vector2(x + (sx + 0.5f) / 4f, y + (sy + 0.5f) / 4f))) inside++;
                px[y * N + x] = new Color32(255, 255, 255, (byte)(inside * 255 / 16));
            }
        tex.SetPixels32(px);
        tex.Apply();
        // A pivot of (0.1, 0.9) is (6.4, 57.6)px, next to the tip at (6, 58), so the sprite is
        // placed by its tip.
        return _sprites["pointer"] = Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.1f, 0.9f), 100f);
    }

    /// <summary>A white T-shirt silhouette, 4×4 supersampled.</summary>
    public static Sprite Shirt()
    {
        if (_sprites.TryGetValue("shirt", out var s)) return s;
        const int N = 64;
        var tex = NewTex(N, N, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[N * N];
        // a T-shirt: shoulders and a collar notch at the top, sleeves out to both sides, the body down to the hem
        Vector2[] poly = {
            new(22, 54), new(27, 54), new(29.5f, 50), new(34.5f, 50), new(37, 54), new(42, 54), new(58, 44), new(52, 33), new(46, 37), new(46, 8), new(18, 8), new(18, 37), new(12, 33), new(6, 44)
        };
        for (var y = 0; y < N; y++)
            for (var x = 0; x < N; x++)
            {
                var inside = 0;
                for (var sy = 0; sy < 4; sy++)
                    for (var sx = 0; sx < 4; sx++)
                        if (Inside(poly, new Vector2(x + (sx + 0.5f) / 4f, y + (sy + 0.5f) / 4f))) inside++;
                px[y * N + x] = new Color32(255, 255, 255, (byte)(inside * 255 / 16));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return _sprites["shirt"] = Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f);
    }

    /// <summary>
    /// Even-odd ray crossing test: each polygon edge that straddles the sample's height and lies to
    /// its right flips the result, so concave outlines like the arrow notch and the shirt collar
    /// work, and vertex winding does not matter. The division only runs when the edge straddles
    /// p.y, so its denominator is never zero.
    /// </summary>
    private static bool Inside(Vector2[] poly, Vector2 p)
    {
        var inside = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            if ((poly[i].y > p.y) != (poly[j].y > p.y)
                && p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                inside = !inside;
        return inside;
    }

    // ---------------------------------------------------------------- textures

    /// <summary>Off-white paper: fine grain, soft mottling, two fold creases and a zigzag torn bottom edge.</summary>
    public static Texture2D Paper()
    {
        if (_textures.TryGetValue("paper", out var t)) return t;
        const int w = 256, h = 512;
        var tex = NewTex(w, h, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                // a zigzag edge along the bottom: 16px period, up to 7px deep
                var edgeY = Mathf.Abs(x % 16f - 8f) / 8f * 7f;
                var a = y < edgeY ? 0f : 1f;
                var n = Noise01(x / 3, y / 3, 21) - 0.5f;
                var v = 0.95f + 0.012f * n + 0.025f * (Mathf.PerlinNoise(x * 0.012f, y * 0.012f) - 0.5f);
                // Two creases, at rows 151 and 356 near the centre column, sloping in opposite
                // directions.
                v += Crease(x, y, w, 151, 0.06f, 0.55f);
                v += Crease(x, y, w, 356, -0.035f, 0.4f);
                var b = (byte)(Mathf.Clamp01(v) * 255f);
                px[y * w + x] = new Color32(b, b, b, (byte)(a * 255f));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return _textures["paper"] = tex;
    }

    private static float Crease(int x, int y, int w, float baseY, float tilt, float strength)
    {
        var line = baseY + (x - w / 2f) * tilt + 3f * Mathf.Sin(x * 0.03f);
        var d = y - line;
        // a dark side below the crease line, a lighter side above it, varying in strength along the crease
        var light = 0.5f + 0.5f * Mathf.Sin(x * 0.021f + baseY);
        // Negative d is below the line: a sharp dark side decaying over about 1.6px. Above it, a
        // softer light side decays over 5px.
        var shade = d < 0 ? -Mathf.Exp(d / 1.6f) * 0.07f : Mathf.Exp(-d / 5f) * 0.035f;
        return shade * strength * (0.4f + 0.6f * light);
    }

    /// <summary>CRT scanlines: a 4px-period alpha pattern to be tiled vertically over the whole card.</summary>
    public static Texture2D Scanlines()
    {
        if (_textures.TryGetValue("scan", out var t)) return t;
        // Point filtering keeps each of the 4 rows a hard line when the texture is stretched.
        var tex = NewTex(1, 4, TextureWrapMode.Repeat, FilterMode.Point);
        tex.SetPixels32(new[]
        {
            new Color32(0, 0, 0, 0), new Color32(0, 0, 0, 20), new Color32(0, 0, 0, 110), new Color32(0, 0, 0, 55)
        });
        tex.Apply();
        return _textures["scan"] = tex;
    }

    /// <summary>Tiling grey grain with low, random alpha.</summary>
    public static Texture2D Noise()
    {
        if (_textures.TryGetValue("noise", out var t)) return t;
        const int s = 128;
        var tex = NewTex(s, s, TextureWrapMode.Repeat, FilterMode.Point);
        var rnd = new System.Random(1234);
        var px = new Color32[s * s];
        for (var i = 0; i < px.Length; i++)
        {
            var v = (byte)rnd.Next(0, 256);
            // Alpha stays between 0 and 39, so the grain is only ever faint. A fixed seed gives
            // the same pattern each run.
            px[i] = new Color32(v, v, v, (byte)rnd.Next(0, 40));
        }
        tex.SetPixels32(px);
        tex.Apply();
        return _textures["noise"] = tex;
    }

    /// <summary>An anti-aliased hollow ring with a small dot at its centre.</summary>
    public static Sprite Ring()
    {
        if (_sprites.TryGetValue("ring", out var s)) return s;
        const int n = 64;
        var tex = NewTex(n, n, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[n * n];
        var c = n / 2f;
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
            {
                var d = new Vector2(x + 0.5f - c, y + 0.5f - c).magnitude / c;
                // Multiplying by c turns the normalised distance back into pixels for a 1px edge
                // ramp. The ring spans 0.62–0.86 of the radius and the dot is 0.16 (about 5px).
                var ring = Mathf.Clamp01(Mathf.Min(d - 0.62f, 0.86f - d) * c);
                var core = Mathf.Clamp01((0.16f - d) * c);
                px[y * n + x] = new Color32(255, 255, 255, (byte)(Mathf.Max(ring, core) * 255f));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return _sprites["ring"] = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
    }

    // ---------------------------------------------------------------- fullscreen veil & filming effects

    /// <summary>A 256×256 tiling grain plate — luma static, no hue.</summary>
    public static Texture2D Static()
    {
        if (_textures.TryGetValue("static", out var t)) return t;
        const int n = 256;
        var tex = NewTex(n, n, TextureWrapMode.Repeat, FilterMode.Point);
        var rnd = new System.Random(4321);
        var px = new Color32[n * n];
        for (var y = 0; y < n; y++)
        {
            // The band value is drawn before the row's pixels, so each row takes one random value
            // and then 256.
            var band = 0.75f + 0.25f * (float)rnd.NextDouble(); // one brightness per row, for bands
            for (var x = 0; x < n; x++)
            {
                var v = (byte)Mathf.Clamp((float)rnd.NextDouble() * 255f * band, 0, 255);
                px[y * n + x] = new Color32(v, v, v, 255);
            }
        }
        tex.SetPixels32(px);
        tex.Apply();
        return _textures["static"] = tex;
    }

    /// <summary>Edge and corner darkening over the whole card.</summary>
    public static Texture2D Vignette()
    {
        if (_textures.TryGetValue("vig", out var t)) return t;
        const int n = 128;
        var tex = NewTex(n, n, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[n * n];
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
            {
                // a squarish falloff toward the edges, deepest in the corners
                var u = (x + 0.5f) / n * 2f - 1f;
                var v = (y + 0.5f) / n * 2f - 1f;
                // The 4-norm gives a squarish falloff: 0 at the centre, 1 at the edge midpoints,
                // about 1.19 in the corners.
                var p = Mathf.Pow(Mathf.Pow(Mathf.Abs(u), 4f) + Mathf.Pow(Mathf.Abs(v), 4f), 0.25f); // 0 centre, about 1.19 in the corners
                // Clear until p 0.72 and capped at 0.62 alpha (about 158) from p 1.05 out.
                var a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.72f, 1.05f, p)) * 0.62f;
                px[y * n + x] = new Color32(0, 0, 0, (byte)(a * 255f));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return _textures["vig"] = tex;
    }

    /// <summary>A faint warm diagonal glare band across the upper-left of the card.</summary>
    public static Texture2D Glare()
    {
        if (_textures.TryGetValue("glare", out var t)) return t;
        const int n = 128;
        var tex = NewTex(n, n, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[n * n];
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
            {
                var u = x / (float)n;
                var v = y / (float)n;
                // Peaks along the line u + (1 - v) = 0.55, a diagonal near the top-left corner. It
                // is zero more than about 0.29 away from that line.
                var band = Mathf.Clamp01(1f - Mathf.Abs(u + (1f - v) - 0.55f) * 3.5f);
                var a = band * band * 0.07f * Mathf.Clamp01(1.4f - u); // fading slightly toward the right edge
                px[y * n + x] = new Color32(255, 240, 210, (byte)(a * 255f));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return _textures["glare"] = tex;
    }

    /// <summary>The tracking roll band: a soft bright ramp, swept down over the card each cycle.</summary>
    public static Texture2D RollBand()
    {
        if (_textures.TryGetValue("roll", out var t)) return t;
        const int n = 64;
        var tex = NewTex(1, n, TextureWrapMode.Clamp, FilterMode.Bilinear);
        var px = new Color32[n];
        for (var i = 0; i < n; i++)
        {
            var c = Mathf.Sin(i / (n - 1f) * Mathf.PI);
            // c² tops out at 1 in the middle, so the alpha never exceeds 16.
            px[i] = new Color32(255, 230, 170, (byte)(c * c * 16f));
        }
        tex.SetPixels32(px);
        tex.Apply();
        return _textures["roll"] = tex;
    }
}
