using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ExitGames.Client.Photon;

namespace SkinTrade;

internal sealed partial class TradeWindow : MonoBehaviour
{
    // RectTransform -> canvas pixel point for EITHER render target: the curved glass face
    // is unwarped into its render texture, the CRT terminal is scaled from screen size.
    private bool ToCanvasPoint(RectTransform rt, Vector2 screenPt, out Vector2 canvasPt, out Camera cam)
    {
        canvasPt = screenPt;
        cam = null;
        if (_glassRoot != null && rt.IsChildOf(_glassRoot))       // glass face
        {
            cam = _glassCam;
            // A zero-sized glass rect would divide by zero, so it counts as a miss.
            if (_glassRt == null || _glassSize.x < 1f || _glassSize.y < 1f) return false;
            // Normalises to -1..1 across the glass rect, then undoes the curvature so hits match
            // the bent picture.
            var unwarped = CurvedRawImage.Unwarp(new Vector2(
                (screenPt.x - _glassMin.x) / _glassSize.x,
                (screenPt.y - _glassMin.y) / _glassSize.y) * 2f - Vector2.one, _glassImg.Curvature);
            // Points outside the curved face are a miss. Callers get false and must ignore
            // canvasPt.
            if (Mathf.Abs(unwarped.x) > 1f || Mathf.Abs(unwarped.y) > 1f) return false;
            canvasPt = new Vector2((unwarped.x + 1f) * 0.5f * _glassRt.width,
                                   (unwarped.y + 1f) * 0.5f * _glassRt.height);
            return true;
        }
        if (_termCam != null && _termRt != null)                  // CRT terminal
        {
            cam = _termCam;
            // Linear scale from screen to render texture. Example: with a 1920-wide screen and a
            // 2400-wide texture, x 960 maps to 1200.
            canvasPt = new Vector2(screenPt.x * _termRt.width / Screen.width,
                                   screenPt.y * _termRt.height / Screen.height);
        }
        // Without a terminal camera the screen point is returned unchanged with a null camera.
        return true;
    }

    private void Open()
    {
        if (_open || M.Current == null) return;
        // The canvas still exists while the close animation runs. It is torn down before
        // rebuilding so two windows never coexist.
        if (_canvas != null) DestroyWindow();          // closing mid-fade: restart clean
        // Remember the player's cursor state; the terminal's belongs to the window.
        _prevLock = Cursor.lockState;
        _prevVisible = Cursor.visible;
        Build(M.Current);
        _open = true;
        _closing = _finale = false;
        _openedAt = Time.unscaledTime;
        _lastCount = -1;
        _blurStarted = _blurReady = false;
        _crtOnPlayed = false;
        Refresh();
    }

    private void Close()
    {
        if (!_open) return;
        _open = false;
        _finale = false;
        _closing = true;
        _closingAt = Time.unscaledTime;
        _hits.Clear();
        _hovered = null;                                // tooltip must not outlive the window
        _clicks.Clear();
        _drag = null;
        _knobDrag = null;
        _padKnob = null;
        if (_tooltip != null) _tooltip.gameObject.SetActive(false);
        // Input goes back to the game now, although the window objects live until the CRT-off
        // timeline ends.
        GameBridge.SetGameInputBlocked(false);
        Cursor.lockState = _prevLock;
        Cursor.visible = _prevVisible;
        Sfx.CrtOff();
        // DestroyWindow runs when the CRT has finished shrinking.
    }

    private void DestroyWindow()
    {
        _closing = _afterFinale = false;
        _skins.Clear(); _coins.Clear(); _scrolls.Clear(); _grids.Clear(); _msgKeys.Clear();
        _dealLeft = _dealRight = _cancel = _blockKey = _receiptsKey = null;
        _confirm = null;
        _needle = null;
        _archive = null; _archivePaper = null;
        _archiveLines.Clear();
        _view = View.Trade; _tryOn?.Destroy(); _tryOn = null; _tryOnBtn = null; _mirror = null;
        _padCursor = null;
        _lampLeft = _lampRight = null;
        _typeKnob = _rarityKnob = null; _bubbleMine = _bubbleTheirs = null;
        if (_canvas != null) Destroy(_canvas.gameObject);
        if (_termCanvas != null) Destroy(_termCanvas.gameObject);
        if (_glassCanvas != null) Destroy(_glassCanvas.gameObject);
        if (_rig != null) Destroy(_rig);
        _canvas = _termCanvas = null; _glassCanvas = null;
        _termCam = _glassCam = null; _glassRoot = _termRoot = _glassSlot = null; _sharp = null;
        // Render textures are released before Destroy so their GPU memory is freed with the
        // window.
        if (_termRt != null)
        {
            _termRt.Release();
            Destroy(_termRt);
            _termRt = null;
        }
        if (_glassRt != null)
        {
            _glassRt.Release();
            Destroy(_glassRt);
            _glassRt = null;
        }
        if (_blurRt != null)
        {
            _blurRt.Release();
            Destroy(_blurRt);
            _blurRt = null;
        }
        // Cleared so the next countdown captures the background again.
        _blurStarted = _blurReady = false;
    }
    private void Toast(string text) => Toast(text, false);

    private void Toast(string text, bool sticky)
    {
        if (_toastCanvas == null)
        {
            // The toast canvas is made once and reused. It is not destroyed with the window.
            _toastCanvas = UiKit.CreateCanvas("SkinTradeToast", 31001, true);
            _toastPanel = UiKit.Rect(_toastCanvas.transform, "ToastPanel", new Vector2(0.5f, 1f),
                                     new Vector2(0.5f, 0.5f), new Vector2(0, -308f), new Vector2(600, 84));
            _toastPanelGroup = _toastPanel.gameObject.AddComponent<CanvasGroup>();
            UiKit.Image(_toastPanel, new Color(0.06f, 0.05f, 0.03f, 0.96f), CrtKit.RoundedFill(14)).type = Image.Type.Sliced;
            UiKit.Image(UiKit.Stretch(_toastPanel, "Frame"), Bright, CrtKit.RoundedBorder(14, 3)).type = Image.Type.Sliced;
            _toastPanel.gameObject.SetActive(false);

            var r = UiKit.Rect(_toastCanvas.transform, "Toast", new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f),
                               new Vector2(0, -308f), new Vector2(1600, 70));
            _toast = UiKit.Text(r, "", 38f, SoftYellow, TextAlignmentOptions.Center);
            _toast.characterSpacing = 2f;
            UiKit.SoftShadow(_toast, 0.08f);
        }
        _toast.text = UiKit.UpperKeepTags(text);
        // The panel is 80 wider than the text, capped at 1560 so it stays inside the 1600-wide
        // text rect.
        _toastPanel.sizeDelta = new Vector2(Mathf.Min(1560f, _toast.GetPreferredValues(_toast.text).x + 80f), 84f);
        _toast.maxVisibleCharacters = 0;
        _toastTyped = 0;
        _toastAt = Time.unscaledTime;
        // Typing time is the character count, tags included, over ToastCps, plus a 4s hold. Sticky
        // toasts never time out.
        _toastUntil = sticky ? float.MaxValue : _toastAt + _toast.text.Length / ToastCps + ToastTime;
        _toastSticky = sticky;
        _toastStickyText = sticky ? text : null;
    }

    // Fit the monitor into the view with a margin on all sides.
    private void FitToScreen()
    {
        var vr = _termRoot.rect;
        // Before layout the rect can be zero, which would give a zero scale. That frame is
        // skipped.
        if (vr.height <= 0 || vr.width <= 0) return;
        // Keeps a 10% vertical and a 5% horizontal margin, whichever side binds first.
        float s = Mathf.Min(0.9f * vr.height / MonitorH, 0.95f * vr.width / MonitorW);

        // finale: monitor shrinks away a beat after the stamp lands
        float ft = _finale || _afterFinale
            ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.unscaledTime - _finaleAt - RiseStart) / RiseTime)) : 0f;
        s *= Mathf.Lerp(1f, 0.8f, ft);

        // Open: grows in and fades up; Close: shrinks slightly and fades out once the CRT is off.
        float now = Time.unscaledTime;
        float openK = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((now - _openedAt) / AppearTime));
        // The fade starts only after CrtOffTime, so the power-off animation is seen first.
        float closeK = _closing ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((now - _closingAt - CrtOffTime) / VanishTime)) : 0f;
        s *= Mathf.Lerp(0.94f, 1f, openK) * Mathf.Lerp(1f, 0.97f, closeK);
        _rootGroup.alpha = openK * (1f - closeK);

        _monitor.localScale = new Vector3(s, s, 1f);
        // rises from below while opening, moves up during the finale
        _monitor.anchoredPosition = new Vector2(0f, Mathf.Lerp(0f, 0.120f * vr.height, ft) + Mathf.Lerp(-30f, 0f, openK));
    }

    private void StartFinale()
    {
        _finale = _afterFinale = true;
        _finaleAt = Time.unscaledTime;
        _printed = false;
        _hits.Clear();
        _hovered = null;
        if (_tooltip != null) _tooltip.gameObject.SetActive(false);
        _countText.gameObject.SetActive(false);
        if (_countGlow != null) _countGlow.gameObject.SetActive(false);
        // This covers a finale reached without a countdown, so the background is still captured.
        if (!_blurStarted) StartBlur();
        CloseViewNow();
        if (_stampText != null)
            _stampText.text = _pendingRecord != null && _pendingRecord.Gift ? "GIFT" : "APPROVED";
        _stamp.gameObject.SetActive(true);
        Sfx.Stamp();
        BuildReceipt(_pendingRecord);
    }

    private void EndFinale()
    {
        // Close runs first. The toast has its own canvas, so it outlives the window teardown.
        Close();
        var rec = _pendingRecord;
        if (rec != null && rec.Gift)
        {
            // The giver is whichever side gave items. MeLeft picks which of the two is the local
            // player.
            bool sent = (rec.MeLeft ? rec.LeftGave : rec.RightGave).Count > 0;   // my side gave the items
            Toast(sent ? "Gift sent - the taxman is moved to tears." : "You got a gift - check your cosmetics!");
        }
        else Toast("Deal done - check your cosmetics.");
    }
    // ---- the paper ----

    internal static List<string> ReceiptLines(TradeManager.DealRecord rec)
    {
        var L = new List<string>();
        if (rec.Gift)
        {
            L.Add("<b>SKINTRADE  GIFT RECEIPT</b>");
            // Shows only the last five digits, zero padded. Id 1234567 prints 34567 and Id 42
            // prints 00042.
            L.Add($"NO. {rec.Id % 100000:00000}   {rec.Time:yyyy-MM-dd  HH:mm}");
            L.Add("");
            L.Add("<b>" + rec.Giver + "</b> GAVE:");
            // A gift has one giving side, so the non-empty list is used. If both are empty, no
            // item lines are printed.
            L.AddRange((rec.LeftGave.Count > 0 ? rec.LeftGave : rec.RightGave).Select(l => "  " + l));
            L.Add("TO <b>" + rec.Receiver + "</b> - FOR FREE!");
            L.Add("");
            L.Add("<b>*** GIFT ***</b>");
            L.Add("THE TAXMAN IS MOVED TO TEARS");
            return L;
        }
        L.Add("<b>SKINTRADE  RECEIPT</b>");
        L.Add($"NO. {rec.Id % 100000:00000}   {rec.Time:yyyy-MM-dd  HH:mm}");
        L.Add("");
        L.Add("<b>" + rec.LeftName + "</b> GAVE:");
        // An empty side prints NOTHING, so every trade receipt has at least one item line per
        // side.
        L.AddRange((rec.LeftGave.Count > 0 ? rec.LeftGave : new List<string> { "NOTHING" }).Select(l => "  " + l));
        L.Add("<b>" + rec.RightName + "</b> GAVE:");
        L.AddRange((rec.RightGave.Count > 0 ? rec.RightGave : new List<string> { "NOTHING" }).Select(l => "  " + l));
        L.Add("");
        L.Add("<b>*** APPROVED ***</b>");
        L.Add("THE TAXMAN THANKS YOU");
        return L;
    }

    // Timeline: stamp punches in over 0.12s and shakes the monitor until 0.4s,
    // the paper feeds from PrintStart, the window closes 1.9s after printing ends.
    private void AnimateFinale(float now)
    {
        float ft = now - _finaleAt;
        const float punchIn = 0.12f;
        float rt = Mathf.Clamp01(ft / punchIn);
        // Squared ease: at half the punch the scale is 2.4 - 1.4 * 0.25 = 2.05.
        float stampScale = Mathf.Lerp(2.4f, 1f, rt * rt);       // quadratic punch-in
        _stamp.localScale = Vector3.one * stampScale;
        _stamp.GetComponent<CanvasGroup>().alpha = Mathf.Lerp(0f, 0.92f, rt);
        // A short shake (visual only) that fades out.
        float shakeAmp = ft > punchIn && ft < 0.4f ? (1f - (ft - punchIn) / 0.28f) * 9f : 0f;
        _content.anchoredPosition = new Vector2(UnityEngine.Random.Range(-shakeAmp, shakeAmp),
                                                UnityEngine.Random.Range(-shakeAmp, shakeAmp));

        // Example: 10 lines give 1.6 + 10 * 0.21 + 0.25 = 3.95s, and the window closes at 5.85s
        // into the finale.
        float printLen = 1.6f + _receiptLines * Sfx.PrinterLine + Sfx.PrinterTail; // feed finishes, tail at the slot
        if (_receipt != null)
        {
            // _printed is reset in StartFinale, so the printer sound plays once per finale.
            if (ft >= PrintStart && !_printed)
            {
                _printed = true;
                Sfx.Printer(_receiptLines);
            }
            float tp = ft - PrintStart;               // seconds since feed started
            float travel = PaperTravel(tp, out bool printing);
            float ox = printing ? Mathf.Sin(ft*173f) * 0.7f : 0f;   // jitter while printing
            float oy = printing ? Mathf.Sin(ft*241f) * 0.4f : 0f;
            // Starting at y = _receiptH the whole paper sits above the slot and is clipped by the
            // mask. Travel lowers it into view.
            _receipt.anchoredPosition = new Vector2(ox, _receiptH - travel + oy);
            float bt = ft - printLen;
            float sway = bt > 0 ? 2.6f * Mathf.Exp(-bt * 2.3f) * Mathf.Sin(bt * 7.5f) : 0f;
            _receipt.localRotation = Quaternion.Euler(0, 0, sway);
        }

        if (ft > printLen + 1.9f) EndFinale();
    }

    // Paper travel profile: slot snap -> print pause/line -> ... -> head + tail at rest.
    private float PaperTravel(float tp, out bool printing)
    {
        printing = false;
        if (tp <= 0f) return 0f;
        if (tp < Sfx.PrinterLead) return PaperBottom * Mathf.SmoothStep(0f, 1f, tp / Sfx.PrinterLead);   // slot -> mouth
        float y = PaperBottom; tp -= Sfx.PrinterLead;
        for (int i = 0; i < _receiptLines; i++)
        {
            if (tp < Sfx.PrinterPrint) { printing = true; return y; }
            tp -= Sfx.PrinterPrint;
            if (tp < Sfx.PrinterFeed) return y + LineH * Mathf.SmoothStep(0f, 1f, tp / Sfx.PrinterFeed);
            tp -= Sfx.PrinterFeed;
            y += LineH;
        }
        if (tp < Sfx.PrinterTail) return y + PaperTop * Mathf.SmoothStep(0f, 1f, tp / Sfx.PrinterTail);
        // The final travel is PaperBottom + lines * LineH + PaperTop, which equals _receiptH, so the
        // paper's top edge comes to rest level with the slot's top.
        return y + PaperTop;
    }

    private void BuildReceipt(TradeManager.DealRecord rec)
    {
        // No record means no receipt. AnimateFinale then skips the paper but still ends on its
        // timer.
        if (rec == null) return;
        var lines = ReceiptLines(rec);
        _receiptLines = lines.Count;
        // Height is PaperTop + a row per line + PaperBottom. It must match PaperTravel's end point,
        // or the paper stops short of or past the slot.
        float h = _receiptH = PaperTop + lines.Count * LineH + PaperBottom;
        // The mask is the printer slot.
        _receiptMask = UiKit.Rect(_sharp, "ReceiptMask", TL, new Vector2(0.5f, 1f),
            new Vector2(640f, -1053f), new Vector2(350f, 900f));
        // RectMask2D clips the receipt to this rect, so paper outside the slot is never drawn.
        _receiptMask.gameObject.AddComponent<RectMask2D>();
        _receipt = UiKit.Rect(_receiptMask, "Receipt", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                              new Vector2(0, h), new Vector2(330f, h));
        var paper = Raw(_receipt, CrtKit.Paper());
        paper.color = new Color(0.95f, 0.92f, 0.84f);         // thermal paper, warm cream
        for (int i = 0; i < lines.Count; i++)
        {
            UiKit.Text(UiKit.Rect(_receipt, "Line" + i, TL, TL,
                new Vector2(18f, -(PaperTop + i * LineH) + 9.6f), new Vector2(294f, 1.35f * LineH)),
                lines[i], 17f, new Color(0.2f, 0.17f, 0.12f), TextAlignmentOptions.CaplineLeft).overflowMode = TextOverflowModes.Ellipsis;
        }
    }

    private void Animate()
    {
        // dt is capped at 0.05s so a frame hitch cannot make the eases below jump.
        float now = Time.unscaledTime, dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);

        // ---- OPEN / CLOSE ANIMATION (CRT power on/off) ----
        // ~0.3s of black, then the tube warms up: a horizontal line grows out of a dot,
        // then the picture snaps open vertically. Close: vertical back to the line,
        // line pinches out, a beat of black.
        float scaleX = 1f, scaleY = 1f, flash = 0f;
        if (_closing)
        {
            // Close timeline: 0-0.14s shrink to a line, then the line pinches out until
            // CrtOffTime, black until 0.56s, then teardown.
            float et = now - _closingAt;
            if (et < 0.14f)
            {
                float p = et / 0.14f;                           // phosphor shrink + dot
                scaleY = Mathf.Lerp(1f, 0.008f, p);
                flash = p;
            }
            else if (et < CrtOffTime)
            {
                scaleY = 0.008f;                                // line held
                scaleX = Mathf.Lerp(1f, 0.004f, (et - 0.14f) / 0.12f); // line pinch
                flash = 1f;
            }
            else if (et < 0.56f) scaleX = scaleY = 0f;       // beat of black
            else { DestroyWindow(); return; }
        }
        else
        {
            // The first 0.3s after opening stays black. The power-on click fires once when t
            // reaches zero.
            float t = now - _openedAt - PowerOnDelay;
            if (t >= 0f && !_crtOnPlayed)
            {
                _crtOnPlayed = true;   // power-on click
                Sfx.CrtOn();
            }
            if (t < 0f) scaleX = scaleY = 0f;                // black frame until the CRT clicks
            else if (t < 0.120f)
            {
                scaleY = 0.01f;
                scaleX = Mathf.Lerp(0.05f, 1f, t / 0.120f);  // stroke expands from the dot
                flash = 1f;
            }
            else if (t < 0.320f)
            {
                float k = (t - 0.120f) / 0.200f;
                scaleY = 0.01f + (1f - 0.01f) * (k * k);        // accelerating vertical snap-open
                flash = 1f - k;
            }
        }

        // scaleX is the horizontal scale, so the picture collapses to a dot rather than
        // fading.
        _content.localScale = new Vector3(scaleX, scaleY, 1f);
        var fr = _flash.rectTransform;
        // The flash keeps at least 0.01 height so the phosphor line stays visible while the
        // content is flat.
        fr.localScale = new Vector3(scaleX, Mathf.Max(scaleY, 0.01f), 1f);
        _flash.color = new Color(1f, 0.95f, 0.8f, flash * 0.9f);
        _contentGroup.alpha = 0.95f + 0.05f * Mathf.PerlinNoise(now * 9f, 0.3f);

        // fresh grain each frame + rolling scanline
        _noise.uvRect = new Rect(UnityEngine.Random.value, UnityEngine.Random.value,
                                 2400f / 256f, 1560f / 256f);
        float rollPhase = now * 0.12f % 1.3f;
        _roll.anchoredPosition = new Vector2(0f, -rollPhase * 980f + 100f);

        // captured background fades in once it is ready
        if (_blur != null && _blurReady)
        {
            float bi = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((now - _blurAt) / 0.5f));
            _blur.color = new Color(0.72f, 0.72f, 0.72f, bi);
        }

        if (_finale) { AnimateFinale(now); }
        else AnimateCountdown(now);

        AnimateGauge(now, dt);
        AnimateBlockKey(now);
        AnimateArchive(now);
        AnimateMirror(dt);
        AnimateGlitch(now);
        AnimatePadCursor();

        // keys: rubber press + shiver
        foreach (var k in AllKeys())
        {
            float goal = k.Held ? 1f : 0f;
            // An exponential ease gives the same feel at any frame rate. At dt 0.016 it covers
            // about 47% of the gap.
            k.Depth = Mathf.Lerp(k.Depth, goal, 1f - Mathf.Exp(-dt * 40f));   // 0.025s rubber

            float angle = Shiver(now - k.ShakeAt, out float amp);

            float grow = 1f - 0.06f * k.Depth;             // pressed keys shrink a little
            k.Cap.anchoredPosition = new Vector2(angle * 0.9f, Mathf.Sin((now - k.ShakeAt) * 95f) * amp * 0.5f);
            k.Cap.localRotation = Quaternion.Euler(0, 0, angle * 0.6f);
            k.Cap.localScale = new Vector3(grow, grow, 1f);
            if (k.LabelCap != null)                          // label layer follows the cap
            {
                k.LabelCap.anchoredPosition = k.Cap.anchoredPosition;
                k.LabelCap.localRotation = k.Cap.localRotation;
                k.LabelCap.localScale = k.Cap.localScale;
            }

            // depressed key's shadow contracts toward the base
            k.Shadow.color = new Color(0, 0, 0, 0.65f - 0.4f * k.Depth);
            k.Shadow.rectTransform.anchoredPosition = new Vector2(0, -6f + 4f * k.Depth);
            k.Shadow.rectTransform.localScale = new Vector3(1f - 0.04f * k.Depth, 1f - 0.04f * k.Depth, 1f);

            // color is state - hover brightens, disabled keys go grey
            var paint = k.Enabled ? k.Paint : Color.Lerp(k.Paint, new Color(0.3f, 0.3f, 0.26f), 0.6f);
            float bright = (k.Hot ? 1.12f : 1f) * (1f - 0.16f * k.Depth);
            // In the other views every key but Cancel dims.
            k.Off = Mathf.MoveTowards(k.Off, AltView && k != _cancel ? 1f : 0f, dt / 0.2f);
            paint = Color.Lerp(paint, new Color(0.17f, 0.17f, 0.15f), 0.72f * k.Off);
            k.CapImg.color = new Color(Mathf.Clamp01(paint.r * bright),
                                       Mathf.Clamp01(paint.g * bright),
                                       Mathf.Clamp01(paint.b * bright));
            k.Label.alpha = Mathf.Lerp(k == _blockKey ? _blockBlink : 1f, 0.3f, k.Off);
        }

        // lamps: flickering lens, pulsing halo and hotspot while on
        foreach (var lamp in new[] { _lampLeft, _lampRight })
        {
            if (lamp == null) continue;
            float nf = 0.92f + 0.08f * Mathf.PerlinNoise(now * 14f, lamp == _lampLeft ? 0f : 5f);
            lamp.Lens.color = lamp.On ? new Color(GlassOn.r * nf, GlassOn.g * nf, GlassOn.b * nf) : GlassOff;
            lamp.Halo.color = new Color(GlowGreen.r, GlowGreen.g, GlowGreen.b,
                lamp.On ? (0.42f + 0.1f * Mathf.Sin(now * 5f)) * nf : 0f);
            lamp.Hot.color = new Color(1f, 1f, 0.9f, lamp.On ? 0.75f * nf : 0f);
        }

        // knobs: ease to target, lagging behind the grip while dragged
        foreach (var kn in new[] { _typeKnob, _rarityKnob })
        {
            if (kn == null) continue;
            float target = KnobAngle(kn);
            // While dragged the pointer shows 35% of the grip's overshoot past the snapped angle.
            float goal = kn.Dragging ? target + (kn.RawAngle - target) * 0.35f : target;
            kn.Angle = Mathf.Lerp(kn.Angle, goal, 1f - Mathf.Exp(-dt * (kn.Dragging ? 40f : 25f)));
            float shakeAge = now - kn.ShakeAt;
            // Knobs shiver like keys
            float sa = Shiver(shakeAge, out float amp);
            kn.Pointer.localRotation = Quaternion.Euler(0, 0, kn.Angle + sa * 1.6f * kn.ShakeDir);
            kn.Off = Mathf.MoveTowards(kn.Off, AltView ? 1f : 0f, dt / 0.2f);
            kn.BodyImg.color = Color.Lerp(new Color(0.72f, 0.7f, 0.62f), new Color(0.30f, 0.29f, 0.26f), kn.Off);
            kn.Label.alpha = Mathf.Lerp(1f, 0.3f, kn.Off);
            kn.Body.anchoredPosition = kn.BasePos + new Vector2(sa * 0.9f, Mathf.Sin(shakeAge * 95f) * amp * 0.5f);
            // Arrows show the directions still selectable while dragging or on the pad.
            int n = kn.Options.Length;
            // An arrow only shows while its direction still has an option, so index 0 never shows
            // a left arrow.
            kn.ArrowLeftT = Mathf.MoveTowards(kn.ArrowLeftT, (kn.Dragging || kn == _padKnob) && kn.Index > 0 ? 1f : 0f, dt / 0.18f);
            kn.ArrowRightT = Mathf.MoveTowards(kn.ArrowRightT, (kn.Dragging || kn == _padKnob) && kn.Index < n - 1 ? 1f : 0f, dt / 0.18f);
            float bob = 1.5f + 1.5f * Mathf.Sin(now * 6f);
            PlaceArrow(kn.ArrowL, kn.ArrowShadowL, kn.BasePos, -1f, kn.ArrowLeftT, bob);
            PlaceArrow(kn.ArrowR, kn.ArrowShadowR, kn.BasePos, +1f, kn.ArrowRightT, bob);
        }

        // speech bubbles: spring pop, typewriter, then fade out
        foreach (var b in new[] { _bubbleMine, _bubbleTheirs })
        {
            if (b == null) continue;
            float bt = now - b.At;
            // Lifetime is typing time plus a 0.15s delay plus a 2.2s hold. The last 0.4s fades
            // out.
            float bLife = b.Text.text.Length / BubbleCps + 0.15f + 2.2f;
            bool show = bt < bLife;
            b.Rect.gameObject.SetActive(show);
            if (!show) continue;
            b.Rect.localScale = Vector3.one * UiKit.Spring(bt, 0.30f, 28f, 11f);
            TypeOn(b.Text, bt - 0.15f, BubbleCps, ref b.Typed);
            b.Text.alpha = Mathf.Clamp01((bLife - bt) / 0.4f);
        }
    }

    private void AnimateCountdown(float now)
    {
        var s = M.Current;
        bool counting = s != null && s.Phase == TradeManager.Phase.Countdown;

        // the count starts the background capture
        if (counting && !_blurStarted) StartBlur();

        _countText.gameObject.SetActive(counting && _blurReady);
        if (_countGlow != null) _countGlow.gameObject.SetActive(counting && _blurReady);
        // Resetting here makes the next countdown start again at 3 with a fresh beep.
        if (!counting) { _lastCount = -1; _countStart = -1; return; }
        // The count waits for the background capture. Until then no number shows and no beep
        // plays.
        if (!_blurReady) return;

        // self-timed from the moment the capture is ready
        if (_countStart < 0f) _countStart = now;
        float rem = 3f - (now - _countStart);
        // The clamp holds 1 once time runs out. rem 2.3 shows 3, rem 0.5 shows 1, and rem -1 still
        // shows 1.
        int shown = Mathf.Clamp(Mathf.CeilToInt(rem), 1, 3);
        if (shown != _lastCount)
        {
            _lastCount = shown;
            _countText.text = shown.ToString();
            // last second beeps differently
            Sfx.Beep(shown == 1);
        }
        // pop on each beat
        float beat = 1f - (rem - (shown - 1));
        float pop = UiKit.Spring(Mathf.Max(0f, beat), 0.40f, 28f, 11f);
        _countText.transform.localScale = Vector3.one * pop;
        _countText.alpha = Mathf.Clamp01(1.2f - beat * 0.6f);           // full, then fade
        // amber glow, matched to the number's own fade+pop
        if (_countGlow != null)
        {
            _countGlow.transform.localScale = Vector3.one * pop;
            _countGlow.color = new Color(1f, 0.6f, 0.05f, 0.42f * _countText.alpha);
        }
    }

    // Background blur: capture the view once behind the window.
    private void StartBlur()
    {
        // Set before the coroutine starts so the countdown and the finale cannot both start a
        // capture.
        _blurStarted = true;
        _hovered = null;
        if (_tooltip != null) _tooltip.gameObject.SetActive(false);
        // Hide any speech bubbles.
        foreach (var b in new[] { _bubbleMine, _bubbleTheirs })
            if (b != null) b.At = -9f;
        StartCoroutine(CaptureBlur());
    }
}
