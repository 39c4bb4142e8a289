/*
 * Draws a trade terminal as a full-screen overlay made from two off-screen camera renders: a
 * housing camera draws the monitor body and panel hardware, and a screen camera draws the CRT
 * content and its effect layers. Build creates the overlay canvas, a rig far below the level
 * holding both cameras and their canvases, and all the panel and screen widgets, in that order.
 * UpdateTargets keeps both render textures sized to the display, and UpdateGlassView finds where
 * the housing camera drew the glass slot and places the screen image there. Per-frame scrolling,
 * scrollbar dragging and the fairness needle run on top of this, and CaptureBlur makes a blurred
 * copy of the screen texture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SkinTrade;

internal sealed partial class TradeWindow : MonoBehaviour
{
    /// <summary>
    /// Waits for the end of two frames so the screen camera has drawn into _glassRt, then blurs it
    /// by halving it three times through temporary textures and scaling back up with bilinear
    /// filtering. For a 1208x788 target the chain is 604x394, 302x197, 151x98 and 75x49; scaling up
    /// goes through 151x98 and 302x197, so the kept result is 302x197.
    /// </summary>
    private IEnumerator CaptureBlur()
    {
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        // The window may have been torn down while the coroutine waited.
        if (_canvas == null) yield break;
        try
        {
            // Throwing sends a missing screen texture to the same fallback as a failed blit.
            if (_glassRt == null) throw new InvalidOperationException("no screen texture");
            int width = Mathf.Max(8, _glassRt.width / 2), height = Mathf.Max(8, _glassRt.height / 2);
            var chain = new List<RenderTexture>();
            RenderTexture source = RenderTexture.GetTemporary(width, height, 0);
            source.filterMode = FilterMode.Bilinear;
            Graphics.Blit(_glassRt, source);
            chain.Add(source);
            for (int i = 0; i < 3; i++)
            {
                width = Mathf.Max(4, width / 2); height = Mathf.Max(4, height / 2);
                RenderTexture target = RenderTexture.GetTemporary(width, height, 0);
                target.filterMode = FilterMode.Bilinear;
                Graphics.Blit(source, target);
                chain.Add(target);
                source = target;
            }
            // Walks back up the chain and skips index 0, so the result stays at a quarter of the
            // screen texture's size.
            for (int i = chain.Count - 2; i >= 1; i--)
            {
                Graphics.Blit(source, chain[i]);
                source = chain[i];
            }
            // A persistent copy is needed because every chain texture, including the last source,
            // is released two lines below.
            _blurRt = new RenderTexture(source.width, source.height, 0);
            _blurRt.filterMode = FilterMode.Bilinear;
            Graphics.Blit(source, _blurRt);
            foreach (RenderTexture rt in chain) RenderTexture.ReleaseTemporary(rt);
            _blur.texture = _blurRt;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Screen blur not possible, using a dark veil instead: " + ex.GetBaseException().Message);
            _blur.texture = null;
        }
        if (_canvas == null) yield break;

        // Whether or not the blur worked, the veil starts fully transparent: grey over a blurred
        // image, or black when there is no texture. _blurAt stamps the unscaled time it became
        // ready.
        _blur.gameObject.SetActive(true);
        _blur.color = new Color(0.72f, 0.72f, 0.72f, 0f);
        if (_blur.texture == null) _blur.color = new Color(0f, 0f, 0f, 0f);
        _blurAt = Time.unscaledTime;
        _blurReady = true;
    }

    /// <summary>
    /// Picks the first visible scroll track under the pointer and remembers where on the thumb the
    /// grab happened.
    /// </summary>
    private bool TryStartDrag(Vector2 pt)
    {
        // No drag starts while AltView is set.
        if (AltView) return false;
        foreach (ScrollArea a in _scrolls)
        {
            if (!a.Track.gameObject.activeSelf || !Contains(a.Track, pt)) continue;
            _drag = a;
            LocalPoint(a.Thumb, pt, out Vector2 lp);
            // A grab on the thumb keeps the grabbed point under the pointer. A click elsewhere on
            // the track uses half the thumb height, so the thumb centres on the pointer.
            _dragGrab = Contains(a.Thumb, pt) ? -lp.y : a.Thumb.rect.height / 2f;
            return true;
        }
        return false;
    }

    private void UpdateScrolling(Vector2 pt)
    {
        // The step is capped at 0.05 s so a long frame cannot make the easing jump.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
        if (AltView) _scroll = 0f;
        // A hovered knob uses up the wheel input before any scroll area sees it.
        if (Math.Abs(_scroll) > 0.01f && _hovered?.Knob != null)
        {
            TurnKnob(_hovered.Knob, _scroll > 0f ? 1 : -1);
            _scroll = 0f; // a knob was hovered - the wheel turns it, not the page
        }

        foreach (ScrollArea a in _scrolls)
        {
            float view = a.Viewport.rect.height;
            float max = Mathf.Max(0f, a.Height - view);
            // Only the area under the pointer takes the wheel, at 48 units per wheel step.
            if (Math.Abs(_scroll) > 0.01f && Contains(a.Viewport, pt))
                a.Target = Mathf.Clamp(a.Target + _scroll * 48f, 0f, max);
            // Clamping again every frame pulls the target back into range when the content
            // shrinks.
            a.Target = Mathf.Clamp(a.Target, 0f, max);

            float track = a.Track.rect.height;
            // With a 400-unit viewport and track and 1000 units of content, the thumb is 160
            // units, never less than 48. It fills the track when there is nothing to scroll.
            float thumb = max <= 0f ? track : Mathf.Max(48f, track * view / a.Height);
            if (_drag == a && LocalPoint(a.Track, pt, out Vector2 lp))
                a.Target = a.Pos = Mathf.Clamp01((-lp.y - _dragGrab) / Mathf.Max(1f, track - thumb)) * max;
            // Easing that does not depend on frame rate: at 60 fps each frame covers about 26% of
            // the remaining distance (1 - e^-0.3).
            a.Pos = Mathf.Lerp(a.Pos, a.Target, 1f - Mathf.Exp(-dt * 18f));
            a.Content.anchoredPosition = new Vector2(0f, a.Pos);

            // A hidden track also fails the activeSelf check in TryStartDrag, so it cannot be
            // dragged.
            a.Track.gameObject.SetActive(max > 0f);
            a.Thumb.sizeDelta = new Vector2(a.Thumb.sizeDelta.x, thumb);
            a.Thumb.anchoredPosition = new Vector2(0f, -(max <= 0f ? 0f : a.Pos / max) * (track - thumb));
            a.Hot = _drag == a || Contains(a.Track, pt);
            a.ThumbImg.color = a.Hot ? Bright : Dim;
        }

        // Wheel input is used up every frame and never carries over to the next one.
        _scroll = 0f;
    }

    private void Build(TradeManager.Session s)
    {
        var canvasGo = new GameObject("SkinTradeTerminal");
        DontDestroyOnLoad(canvasGo);
        _canvas = canvasGo.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // The high sorting order puts the terminal above other overlay canvases.
        _canvas.sortingOrder = 30000;
        _root = UiKit.Stretch(_canvas.transform, "Root");
        _rootGroup = _root.gameObject.AddComponent<CanvasGroup>();
        // The root starts invisible and ignores input.
        _rootGroup.alpha = 0f;
        _rootGroup.interactable = false;
        _rootGroup.blocksRaycasts = false;
        UiKit.Image(UiKit.Stretch(_root, "Dim"), new Color(0, 0, 0, 0.62f)).raycastTarget = false;

        // The glass background and glass image start with zero size. UpdateGlassView sizes and
        // places them.
        _glassBg = UiKit.Image(UiKit.Rect(_root, "GlassBg", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero), ScreenBg);
        _glassBg.raycastTarget = false;
        _glassImg = UiKit.Rect(_root, "Glass", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero).gameObject.AddComponent<CurvedRawImage>();
        _glassImg.raycastTarget = false;
        _glassImg.Curvature = Plugin.ScreenCurvature;

        // The housing plate.
        _termImg = Raw(UiKit.Stretch(_root, "Terminal"), null);
        // Labels that must stay crisp go on this overlay layer, not into the housing texture.
        // UpdateGlassView moves and scales it onto the drawn monitor.
        _sharp = UiKit.Rect(_root, "SharpLayer", Vector2.zero, Mid, Vector2.zero, new Vector2(MonitorW, MonitorH));

        // World-space rig for the two cameras.
        _rig = new GameObject("SkinTradeTerminalRig");
        DontDestroyOnLoad(_rig);
        _rig.transform.position = new Vector3(0f, -40000f, 0f); // far below the playable level

        _termCam = MakeCamera("HousingCam", Vector3.zero, new Color(0, 0, 0, 0));
        // The screen camera sits 10000 units to the side. Each orthographic camera then sees only
        // its own canvas, 100 units in front of it.
        _glassCam = MakeCamera("ScreenCam", new Vector3(10000f, 0f, 0f), ScreenBg);
        _termCanvas = MakeCameraCanvas("SkinTradeTerminalHousing", _termCam);
        _glassCanvas = MakeCameraCanvas("SkinTradeTerminalScreen", _glassCam);
        // This must run after _termImg and _glassImg exist, because it assigns the new render
        // textures to them.
        UpdateTargets(true);

        _termRoot = UiKit.Stretch(_termCanvas.transform, "Root");
        _glassRoot = UiKit.Stretch(_glassCanvas.transform, "Root");

        // The monitor, drawn by the housing camera.
        _monitor = UiKit.Rect(_termRoot, "Monitor", Mid, Mid, Vector2.zero, new Vector2(MonitorW, MonitorH));

        // The slot the glass is laid into.
        _meLeft = true; // the local player's own terminal is always the left one
        // The slot's 1208x788 size sets the aspect ratio that UpdateTargets gives the screen
        // texture.
        _glassSlot = UiKit.Rect(_monitor, "GlassSlot", TL, TL, new Vector2(36f, -36f), new Vector2(1208f, 788f));

        // The screen inside.
        _screen = UiKit.Stretch(_glassRoot, "Screen");
        UiKit.Image(_screen, ScreenBg);
        _content = UiKit.Rect(_screen, "Content", Mid, Mid, Vector2.zero, new Vector2(W, H));
        _contentGroup = _content.gameObject.AddComponent<CanvasGroup>();
        _contentGroup.interactable = false;
        _contentGroup.blocksRaycasts = false;

        BuildContent(s);

        // One CRT layer set: scanlines, tracking static, roll, vignette, glare.
        _scan = Raw(UiKit.Stretch(_screen, "Scanlines"), CrtKit.Scanlines());
        // Tiles the scanline texture vertically instead of stretching one copy.
        _scan.uvRect = new Rect(0f, 0f, 1f, 262.66666f);
        _noise = Raw(UiKit.Stretch(_screen, "Noise"), CrtKit.Noise());
        _static = Raw(UiKit.Stretch(_screen, "Static"), CrtKit.Static());
        _static.color = new Color(1f, 1f, 1f, 0f);
        _roll = UiKit.Rect(_screen, "Roll", new Vector2(0.5f, 1f), Mid, Vector2.zero, new Vector2(1208f, 180f));
        Raw(_roll, CrtKit.RollBand());
        Raw(UiKit.Stretch(_screen, "Vignette"), CrtKit.Vignette());
        Raw(UiKit.Stretch(_screen, "Glare"), CrtKit.Glare());
        _flash = UiKit.Image(UiKit.Rect(_screen, "Flash", Mid, Mid, Vector2.zero, new Vector2(W, H)), Color.clear);

        // Added after every screen layer so it draws last and sets the texture's alpha to opaque
        // across the whole screen, without changing its colours.
        AlphaSeal(UiKit.Stretch(_glassRoot, "AlphaSeal"), null);

        // The monitor housing: its texture is the whole panel background.
        RawImage housing = Raw(UiKit.Stretch(_monitor, "Housing"), CrtKit.HousingTexture(MonitorW, MonitorH, Inset, PanelTop, 46f, 30f));
        housing.color = Housing;
        var lip = UiKit.Rect(_monitor, "Lip", TL, TL, new Vector2(37f, -37f), new Vector2(1206f, 786f));
        UiKit.Image(lip, new Color(0f, 0f, 0f, 0.74f), CrtKit.RoundedBorder(32, 4)).type = Image.Type.Sliced;
        BuildPanel();
        // The nameplate sits on the sharp layer, so it is drawn at full screen resolution.
        PanelLabel(UiKit.Text(UiKit.Rect(_sharp, "Plate", new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -9), new Vector2(600f, 22f)), "SKINTRADE TERMINAL T-1", 15, LabelPaint, TextAlignmentOptions.Center));

        // Four screws, one per corner.
        Vector2 screenCenter = new Vector2(640f, -540f);
        // Each slot is turned towards the point (640, -540).
        foreach (Vector2 corner in new[] { new Vector2(24f, -24f), new Vector2(1256f, -24f), new Vector2(24f, -1056f), new Vector2(1256f, -1056f) })
            Screw(_monitor, corner, 18f, screenCenter);

        // Drawn on top of the housing and panel. It writes the housing texture's alpha, and the
        // housing camera clears to transparent, so everything outside the housing shape stays
        // see-through.
        AlphaSeal(UiKit.Stretch(_monitor, "AlphaSeal"), housing.texture);

        // Everything belongs on the interface layer - the cameras render nothing else.
        SetLayer(_termCanvas.transform);
        SetLayer(_glassCanvas.transform);
    }

    private Camera MakeCamera(string name, Vector3 offset, Color clear)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_rig.transform, false);
        go.transform.localPosition = offset;
        Camera c = go.AddComponent<Camera>();
        c.orthographic = true;
        c.orthographicSize = 5f;
        c.nearClipPlane = 0.1f;
        c.farClipPlane = 200f;
        c.clearFlags = CameraClearFlags.SolidColor;
        c.backgroundColor = clear;
        // Renders only the interface layer.
        c.cullingMask = 1 << UiLayer;
        c.depth = -90f;
        c.allowHDR = false;
        c.allowMSAA = false;
        c.useOcclusionCulling = false;
        return c;
    }

    private static Canvas MakeCameraCanvas(string name, Camera cam)
    {
        var go = new GameObject(name);
        go.layer = UiLayer;
        DontDestroyOnLoad(go);
        Canvas c = go.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceCamera;
        c.worldCamera = cam;
        // Puts the canvas plane well inside the cameras' 0.1 to 200 clip range.
        c.planeDistance = 100f;
        return c;
    }

    private static void SetLayer(Transform t)
    {
        t.gameObject.layer = UiLayer;
        for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i));
    }

    /// <summary>
    /// Lays a white raw image with the shared seal material over the given rect.
    /// One material instance is reused by every seal.
    /// </summary>
    private static void AlphaSeal(RectTransform rt, Texture shape)
    {
        // The material is made lazily on first use and kept in a static field.
        if (_alphaSeal == null)
        {
            _alphaSeal = new Material(Canvas.GetDefaultCanvasMaterial());
            // A colour mask of 1 is the alpha-only write mask, so seals change alpha and leave
            // colour alone.
            _alphaSeal.SetFloat("_ColorMask", 1f);
        }
        var seal = Raw(rt, shape);
        seal.material = _alphaSeal;
        seal.color = Color.white;
    }

    /// <summary>
    /// Sizes both camera target textures to the current screen, at most twice a
    /// second unless the screen size changed or the call is forced.
    /// </summary>
    private void UpdateTargets(bool force = false)
    {
        // Returns early when not forced, still inside the half-second wait and the screen size
        // unchanged.
        if (!force && Time.unscaledTime < _nextTargetCheck && Screen.width == _screenW && Screen.height == _screenH)
            return;
        _nextTargetCheck = Time.unscaledTime + 0.5f;
        _screenW = Screen.width;
        _screenH = Screen.height;
        int res = Plugin.HousingResolution;
        // Example: a resolution setting of 720 on a 1920x1080 screen gives f = 0.667 and a
        // 1280x720 housing texture. A setting of 0 or less keeps full resolution.
        float f = res <= 0 ? 1f : Mathf.Clamp(res / (float)Screen.height, 0.05f, 1f);
        int hw = Mathf.Clamp(Mathf.RoundToInt(Screen.width * f), 64, 8192);
        int hh = Mathf.Clamp(Mathf.RoundToInt(Screen.height * f), 64, 8192);
        if (_termRt == null || _termRt.width != hw || _termRt.height != hh)
        {
            RenderTexture old = _termRt;
            _termRt = new RenderTexture(hw, hh, 16) { name = "SkinTradeHousing" };
            // Scaled-down housing uses point filtering; full size uses bilinear.
            _termRt.filterMode = f < 0.999f ? FilterMode.Point : FilterMode.Bilinear;
            _termRt.Create();
            _termCam.targetTexture = _termRt;
            _termImg.texture = _termRt;
            // The old texture is released only after the camera and image point at the new one.
            if (old != null) { old.Release(); Destroy(old); }
        }
        _termCanvas.scaleFactor = hh / MonitorH;

        float pxPerUnit = Screen.height / MonitorH;
        float widthUnits = Screen.width / pxPerUnit;
        // The glass takes at most 90% of the monitor's height in screen units. It shrinks when 95%
        // of the screen width cannot hold the monitor.
        float fitG = Mathf.Min(0.9f, 0.95f * widthUnits / MonitorW);
        int gh = Mathf.Clamp(Mathf.RoundToInt(788f * fitG * pxPerUnit), 64, 4096);
        // Width follows from height at the slot's 1208:788 ratio.
        int gw = Mathf.Clamp(Mathf.RoundToInt(gh * 1208f / 788f), 64, 4096);
        if (_glassRt == null || _glassRt.width != gw || _glassRt.height != gh)
        {
            RenderTexture old = _glassRt;
            _glassRt = new RenderTexture(gw, gh, 16) { name = "SkinTradeScreen" };
            _glassRt.filterMode = FilterMode.Bilinear;
            _glassRt.wrapMode = TextureWrapMode.Repeat;
            _glassRt.Create();
            _glassCam.targetTexture = _glassRt;
            _glassImg.texture = _glassRt;
            if (old != null) { old.Release(); Destroy(old); }
        }
        // Scales the screen canvas so the 788-unit slot height fills the texture height.
        _glassCanvas.scaleFactor = gh / 788f;
    }

    /// <summary>
    /// Places the glass over the monitor's slot as the housing camera sees it, and
    /// lines the sharp layer up with the monitor.
    /// </summary>
    private void UpdateGlassView()
    {
        if (_glassSlot == null || _termCam == null || _termRt == null) return;
        var corners = new Vector3[4];
        _glassSlot.GetWorldCorners(corners);
        // World corner 0 is bottom-left and corner 2 is top-right. Both are projected into
        // housing-texture pixels.
        Vector2 lo = _termCam.WorldToScreenPoint(corners[0]);
        Vector2 hi = _termCam.WorldToScreenPoint(corners[2]);
        // The housing texture is stretched over the whole screen, so its pixels scale to screen
        // pixels. A 1280x720 texture on 1920x1080 gives 1.5.
        var toScreen = new Vector2(Screen.width / (float)_termRt.width, Screen.height / (float)_termRt.height);
        // Min and Max keep the rectangle the right way round even if the projection flips an axis.
        _glassMin = Vector2.Scale(Vector2.Min(lo, hi), toScreen);
        _glassSize = Vector2.Scale(Vector2.Max(lo, hi), toScreen) - _glassMin;
        foreach (RectTransform rt in new[] { _glassImg.rectTransform, _glassBg.rectTransform })
        {
            // Zero anchors and pivot measure anchoredPosition from the root's bottom-left corner.
            rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
            rt.anchoredPosition = _glassMin;
            rt.sizeDelta = _glassSize;
        }
        _glassImg.Curvature = Plugin.ScreenCurvature;

        _monitor.GetWorldCorners(corners);
        Vector2 bottomLeft = Vector2.Scale(_termCam.WorldToScreenPoint(corners[0]), toScreen);
        Vector2 topRight = Vector2.Scale(_termCam.WorldToScreenPoint(corners[2]), toScreen);
        // Centres the sharp layer on the monitor as drawn on screen.
        _sharp.anchoredPosition = (bottomLeft + topRight) * 0.5f;
        // Screen width of the drawn monitor per monitor unit, so sharp labels match the housing's
        // size.
        float scale = Mathf.Abs(topRight.x - bottomLeft.x) / MonitorW;
        _sharp.localScale = new Vector3(scale, scale, 1f);
    }

    /// <summary>
    /// One screw: a silver disc and a dark slot across it turned to face the given point.
    /// </summary>
    private void Screw(RectTransform parent, Vector2 pos, float size, Vector2 towards)
    {
        // Draws a disc with a thin dark slot centred on it, the slot turned to point at the given
        // point.
        UiKit.Image(UiKit.Rect(parent, "Screw", TL, Mid, pos, new Vector2(size, size)), new Color(0.62f, 0.6f, 0.52f), CrtKit.Rivet());
        RectTransform slot = UiKit.Rect(parent, "Slot", TL, Mid, pos, new Vector2(size * 0.72f, 2.5f));
        UiKit.Image(slot, new Color(0.10f, 0.10f, 0.08f, 0.9f));
        Vector2 d = towards - pos;
        slot.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
    }

    private static RawImage Raw(RectTransform rt, Texture tex = null)
    {
        // Raw images never take raycasts; input goes through the key hit areas instead.
        RawImage r = rt.gameObject.AddComponent<RawImage>();
        r.texture = tex;
        r.raycastTarget = false;
        return r;
    }

    /// <summary>
    /// The hardware row of the panel: deal and cancel keys, lamps, filter knobs,
    /// quick-message keys, the fairness gauge, receipts and block keys.
    /// </summary>
    private void BuildPanel()
    {
        _dealLeft = MakeKey("DEAL", new Vector2(200f, KeyRow), new Vector2(232f, 76f), PaintYellow, InkDark, 46f, 14);
        _lampLeft = MakeLamp(new Vector2(392f, KeyRow));
        _typeKnob = MakeKnob("TYPE FILTER", new Vector2(482f, KeyRow), TypeOptions, _typeIndex, i => { _typeIndex = i; ApplyFilters(); });
        _cancel = MakeKey("CANCEL", new Vector2(640f, KeyRow), new Vector2(214f, 70f), PaintRed, InkLight, 36f, 14);
        // "ALL" takes index 0, so rarity names start at index 1.
        string[] rarities = new[] { "ALL" }.Concat(GameBridge.RarityValues.Select(GameBridge.RarityName)).ToArray();
        // Clamps a stored index that may exceed a shorter rarity list.
        _rarityKnob = MakeKnob("RARITY FILTER", new Vector2(798f, KeyRow), rarities, Mathf.Min(_rarityIndex, rarities.Length - 1), i => { _rarityIndex = i; ApplyFilters(); });
        _lampRight = MakeLamp(new Vector2(888f, KeyRow));
        _dealRight = MakeKey("DEAL", new Vector2(1080f, KeyRow), new Vector2(232f, 76f), PaintYellow, InkDark, 46f, 14);
        // The local deal key works in the trade view when the trade can be edited and has content,
        // or when the player is ready during Trading.
        AddKeyHit(DealMine, () => _view == View.Trade && M.Current != null && ((M.CanEdit() && M.Current.HasContent) || (M.Current.MyReady && M.Current.Phase == TradeManager.Phase.Trading)), _ => PressDealKey());
        // In the alternate view this key goes back to the trade view, unless a glitch is running.
        // Otherwise it cancels the trade.
        AddKeyHit(_cancel, () => AltView ? !_glitchActive : M.CanCancel(), _ => { if (AltView) SwitchView(View.Trade); else M.Cancel("cancelled"); });
        // The other side's deal key is never pressable.
        AddKeyHit(DealTheirs, () => false, null);

        // The quick-message keys, centred on the panel.
        string[] msgs = TradeManager.QuickMessages;
        const float step = 146f;
        // Centres the row on x = 640. With four messages, first = 640 - 219 = 421, and the keys
        // sit at 421, 567, 713 and 859.
        float first = 640f - step * (msgs.Length - 1) / 2f;
        for (int i = 0; i < msgs.Length; i++)
        {
            // The C# for variable is shared across iterations, so each lambda needs its own copy
            // of the index.
            int idx = i;
            var k = MakeKey(msgs[i], new Vector2(first + i * step, MsgRow), new Vector2(128f, 42f), PaintKhaki, InkDark, 22f, 10);
            _msgKeys.Add(k);
            // Active from Trading onward, and not during try-on.
            AddKeyHit(k, () => M.Current != null && M.Current.Phase >= TradeManager.Phase.Trading && !TradeManager.LocalTryOn,
                _ => M.SendChat(idx));
        }

        BuildGauge(new Vector2(200f, MsgRow));

        _receiptsKey = MakeKey("RECEIPTS", new Vector2(1036f, MsgRow), new Vector2(110f, 42f), PaintKhaki, InkDark, 16f, 10);
        AddKeyHit(_receiptsKey, () => M.Current != null && M.Current.Phase == TradeManager.Phase.Trading && !_glitchActive, _ => SwitchView(View.Archive));
        _blockKey = MakeKey("BLOCK", new Vector2(1144f, MsgRow), new Vector2(70f, 42f), PaintKhaki, new Color(0.50f, 0.10f, 0.06f), 16f, 10);
        // Blocking is allowed whenever cancelling is, except in the intro phase.
        AddKeyHit(_blockKey, () => M.CanCancel() && M.Current.Phase != TradeManager.Phase.Intro, _ => PressBlock());
        // The receipt printer's slot.
        UiKit.Image(UiKit.Rect(_monitor, "PrinterSlot", TL, Mid, new Vector2(640f, -SlotY), new Vector2(380f, 14f)), new Color(0.02f, 0.02f, 0.015f), CrtKit.RoundedFill(6)).type = Image.Type.Sliced;
    }

    /// <summary>
    /// The fairness gauge: a recessed card with a face, a 0/50/100 scale, a needle
    /// with its cap, a glare, a rim and a label.
    /// </summary>
    private void BuildGauge(Vector2 center)
    {
        // Flips y because positions under a top-left anchor run downwards as negative values.
        Vector2 pos = new Vector2(center.x, -center.y);
        Vector2 size = new Vector2(200f, 92f);
        UiKit.Image(UiKit.Rect(_monitor, "GaugeRecess", TL, Mid, pos, size + new Vector2(20f, 18f)), Color.white, CrtKit.Recess(14)).type = Image.Type.Sliced;
        UiKit.Image(UiKit.Rect(_monitor, "GaugeFace", TL, Mid, pos, size), Color.white, CrtKit.GaugeFace());

        // The needle's pivot sits 12 units above the face's bottom edge.
        Vector2 bot = pos + new Vector2(0f, -size.y / 2f + 12f);
        // Starts at 55, the same value GaugeTarget returns with no session, which points at "0".
        _needleAngle = 55f;
        _needleVel = 0f;
        string[] labels = { "0", "50", "100" };
        float[] angleAt = { -55f, 0f, 55f };
        for (int i = 0; i < 3; i++)
        {
            string num = labels[i];
            float a = angleAt[i];
            float rad = a * Mathf.Deg2Rad;
            // The middle numeral sits slightly closer to the pivot than the two end numerals.
            float reach = a == 0f ? 47f : 50f;
            // Sine for x and cosine for y make angle 0 straight up and -55 to the left.
            TMP_Text n = UiKit.Text(UiKit.Rect(_monitor, "GaugeNum" + num, TL, Mid, bot + new Vector2(Mathf.Sin(rad) * reach, Mathf.Cos(rad) * reach), new Vector2(40f, 18f)), num, 13, new Color(0.22f, 0.17f, 0.10f), TextAlignmentOptions.Center);
            n.characterSpacing = 1f;
        }

        // A bottom-centre pivot makes the needle swing about the cap.
        _needle = UiKit.Rect(_monitor, "GaugeNeedle", TL, new Vector2(0.5f, 0f), bot, new Vector2(3f, 77f));
        UiKit.Image(_needle, new Color(0.62f, 0.10f, 0.06f));
        UiKit.Image(UiKit.Rect(_monitor, "GaugeCap", TL, Mid, bot, new Vector2(16f, 16f)), new Color(0.30f, 0.28f, 0.24f), CrtKit.Rivet());
        UiKit.Image(UiKit.Rect(_monitor, "GaugeGlare", TL, Mid, pos + new Vector2(-38f, 22f), new Vector2(150f, 44f)), new Color(1f, 1f, 1f, 0.1f), CrtKit.SoftGlow());
        UiKit.Image(UiKit.Rect(_monitor, "GaugeRim", TL, Mid, pos, size), new Color(0f, 0f, 0f, 0.5f), CrtKit.RoundedBorder(14, 3)).type = Image.Type.Sliced;
        PanelLabel(UiKit.Text(UiKit.Rect(_sharp, "GaugeLabel", TL, Mid, pos + new Vector2(0f, -size.y / 2f - 24f), new Vector2(160f, 20f)), "FAIRNESS", 15,
            LabelPaint, TextAlignmentOptions.Center));
    }

    /// <summary>
    /// Rarity-weighted value of one side: every skin counts two to the power of its
    /// rarity's place in the rarity list, and each token tier doubles after the last.
    /// </summary>
    private static float DealValue(IEnumerable<int> skins, int[] tokens)
    {
        float value = 0f;
        List<int> rarities = GameBridge.RarityValues;
        foreach (int skin in skins)
            value += Mathf.Pow(2f, Mathf.Max(0, rarities.IndexOf(GameBridge.AssetRarity(skin))));
        // Null tokens add nothing.
        for (int i = 0; tokens != null && i < tokens.Length; i++)
            value += tokens[i] * Mathf.Pow(2f, i);
        return value;
    }

    /// <summary>
    /// Returns a needle rotation from how even the two sides are. Z rotation turns
    /// counterclockwise, so +55 points at "0" and -55 at "100". Example: 8 against 4 gives 0.5,
    /// which is 0°, pointing at "50". Two empty sides give 0, which is +55.
    /// </summary>
    private float GaugeTarget()
    {
        TradeManager.Session s = M.Current;
        if (s == null) return 55f;
        float mine = DealValue(s.MySkins, s.MyTokens), theirs = DealValue(s.TheirSkins, s.TheirTokens);
        float hi = Mathf.Max(mine, theirs), lo = Mathf.Min(mine, theirs);
        float fair = hi <= 0f ? 0f : lo / hi;
        return 55f - 110f * fair;
    }

    /// <summary>
    /// Drives the needle towards its target with a damped spring and a little flutter on top.
    /// </summary>
    private void AnimateGauge(float now, float dt)
    {
        // Spring with stiffness 80 and damping 6.5. Critical damping would be about 17.9, so the
        // needle overshoots and settles.
        if (_needle == null) return;

        _needleVel += ((GaugeTarget() - _needleAngle) * 80f - _needleVel * 6.5f) * dt;
        _needleAngle += _needleVel * dt;
        // Flutter of at most ±0.3°.
        float flutter = (Mathf.PerlinNoise(now * 11f, 3.7f) - 0.5f) * 0.6f;
        // The ±62° limit lets an overshoot go 7° past either end of the scale.
        _needle.localRotation = Quaternion.Euler(0, 0, Mathf.Clamp(_needleAngle + flutter, -62f, 62f));
    }

    /// <summary>
    /// True only while the confirm dialog exists and is active.
    /// </summary>
    private bool ConfirmOpen => _confirm != null && _confirm.gameObject.activeSelf;
}
