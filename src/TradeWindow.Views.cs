/*
 * Builds and drives the secondary screens of the trade window: a YES/NO confirmation popup, a
 * receipt archive, a try-on mirror, a glitch transition between views and a ring of dots around
 * the TRY ON button. Each Build method creates its widgets once, hidden, and registers clickable
 * regions in _hits whose Enabled lambdas gate them by the current view or popup state. Requests to
 * change view go through SwitchView, which starts a timed glitch; AnimateGlitch performs the
 * actual swap mid-effect through ShowViewNow or CloseViewNow. The Animate methods take the current
 * unscaled time and update state on every call, closing views or popups that the trade state no
 * longer allows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SkinTrade
{
    internal sealed partial class TradeWindow : MonoBehaviour
    {
        // ---- confirmations ----

        private void BuildConfirm()
        {
            // The popup is built once at the default (non-deal) size; ShowConfirm resizes it each
            // time it opens.
            _confirm = UiKit.Rect(_content, "Confirm", Mid, Mid, new Vector2(0f, 40f),
                                  new Vector2(ColW, 190f));
            UiKit.Image(_confirm, new Color(0.06f, 0.05f, 0.03f, 0.97f),
                        CrtKit.RoundedFill(14)).type = Image.Type.Sliced;
            UiKit.Image(UiKit.Stretch(_confirm, "Frame"), Bright,
                        CrtKit.RoundedBorder(14, 3)).type = Image.Type.Sliced;
            _confirmText = UiKit.Text(UiKit.Rect(_confirm, "Text", new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f), new Vector2(0f, -22f), new Vector2(500f, 80f)),
                "", 38f, Bright, TextAlignmentOptions.Center);
            _confirmText.characterSpacing = 3f;
            _confirmText.overflowMode = TextOverflowModes.Ellipsis;
            Outline(_confirmText, 0.2f);
            Glow(_confirmText, new Color(1f, 0.6f, 0.05f, 0.35f));
            // The pending action is taken and cleared before it runs, so it can fire only once,
            // and an action that opens another confirmation keeps its own new _confirmYes instead
            // of having it wiped.
            ConfirmOption("YES", new Vector2(-95f, -50f), delegate
            {
                CloseConfirm();
                var action = _confirmYes;
                _confirmYes = null;
                action?.Invoke();
            });
            // NO only hides the popup and leaves _confirmYes set, but the next ShowConfirm always
            // replaces it before YES can be pressed again.
            ConfirmOption("NO", new Vector2(95f, -50f), CloseConfirm);
            _confirm.gameObject.SetActive(false);
        }

        /// <summary>
        /// Creates one popup button and registers it as a hit region. It only responds while the
        /// popup is open, so the hidden buttons can't be clicked during normal trading.
        /// </summary>
        private void ConfirmOption(string label, Vector2 pos, Action onClick)
        {
            var rt = UiKit.Rect(_confirm, label, Mid, Mid, pos, new Vector2(150f, 52f));
            var bg = UiKit.Image(rt, new Color(0.1f, 0.08f, 0.04f, 1f),
                                 CrtKit.RoundedFill(10));
            bg.type = Image.Type.Sliced;
            var fr = UiKit.Image(UiKit.Stretch(rt, "Frame"), Amber,
                                 CrtKit.RoundedBorder(10, 2));
            fr.type = Image.Type.Sliced;
            var t = UiKit.Text(UiKit.Stretch(rt, "Text"), label, 30f, Amber, TextAlignmentOptions.CenterGeoAligned);
            t.characterSpacing = 3f;
            // Visual receives whether the pointer is over the button: the frame and label switch
            // to Bright, the fill lightens 18% toward Amber and the button grows by 6%.
            _hits.Add(new Hit
            {
                Rect = rt,
                Enabled = () => ConfirmOpen,
                OnClick = _ => onClick(),
                Visual = hot =>
                {
                    var c = hot ? Bright : Amber;
                    fr.color = c;
                    t.color = c;
                    bg.color = hot ? Color.Lerp(new Color(0.1f, 0.08f, 0.04f, 1f), Amber, 0.18f)
                                   : new Color(0.1f, 0.08f, 0.04f, 1f);
                    rt.localScale = Vector3.one * (hot ? 1.06f : 1f);
                },
            });
        }

        /// <summary>
        /// If the popup was never built, the block runs straight away with no question asked.
        /// </summary>
        private void PressBlock()
        {
            // The confirmation is what guarantees BLOCK can't happen by accident.
            if (_confirm == null)
            {
                M.BlockPartner();
                return;
            }
            // Without a current trade or a partner name the question reads "BLOCK PLAYER?". The
            // name is uppercased to match the all-caps display font.
            var name = M.Current?.PartnerName ?? "PLAYER";
            ShowConfirm("BLOCK " + name.ToUpperInvariant() + "?", M.BlockPartner, false);
        }

        /// <summary>
        /// DEAL normally just readies you - but if the deal gives away a skin
        /// that's in a preset, it stops and asks first.
        /// </summary>
        private void PressDealKey()
        {
            // The key toggles: a player who is already ready is un-readied and no popup appears.
            var s = M.Current;
            if (s == null) return;
            if (s.MyReady)
            {
                M.Unready();
                return;
            }
            if (_confirm != null)
            {
                // Asks GameBridge about every id in MySkins and counts as at risk any skin that
                // sits in at least one preset slot. A single match is enough to require
                // confirmation.
                bool lostFromPreset = s.MySkins.Any(id => GameBridge.PresetSlots(id).Count > 0);
                if (lostFromPreset)
                {
                    // The inner size tag shrinks the warning line so the two-line question fits
                    // the wider deal box.
                    ShowConfirm(
                        "<size=24>THIS DEAL GIVES AWAY SKINS FROM YOUR PRESETS.</size>\nDEAL ANYWAY?",
                        M.PressDeal, true);
                    return;
                }
            }
            M.PressDeal();
        }

        /// <summary>
        /// The deal flag does more than choose the box size: AnimateBlockKey reads it to close a
        /// deal question once editing is no longer allowed.
        /// </summary>
        private void ShowConfirm(string text, Action yes, bool deal)
        {
            _confirmYes = yes;
            _confirmDeal = deal;

            // the deal question is longer, so its box is bigger
            _confirm.sizeDelta = deal ? new Vector2(700f, 210f) : new Vector2(ColW, 190f);
            _confirmText.rectTransform.sizeDelta = deal ? new Vector2(680f, 100f) : new Vector2(500f, 80f);
            _confirmText.text = text;
            _confirm.gameObject.SetActive(true);
            // Moves the popup to the end of its parent's children so it draws above every other
            // view.
            _confirm.SetAsLastSibling();
            // The open time drives the spring scale-in in AnimateBlockKey.
            _confirmAt = Time.unscaledTime;
            Sfx.Ping();
        }

        private void CloseConfirm()
        {
            if (_confirm != null) _confirm.gameObject.SetActive(false);
        }

        /// <summary>
        /// Runs on every update. It springs the popup open from the moment it was shown and shuts
        /// it when its question no longer applies, then refreshes the BLOCK and CANCEL key labels.
        /// </summary>
        private void AnimateBlockKey(float now)
        {
            if (ConfirmOpen)
            {
                // something else (the deal finishing) can close out from under the popup
                if (!M.CanCancel() || AltView || (_confirmDeal && !M.CanEdit())) CloseConfirm();
                else _confirm.localScale = Vector3.one * UiKit.Spring(now - _confirmAt, 0.3f, 28f, 11f);
            }

            if (_blockKey == null) return;
            _blockKey.Label.text = "BLOCK";
            _blockBlink = 1f;
            // Outside the trade view the cancel key returns to the deal, so its label reads BACK.
            if (_cancel != null) _cancel.Label.text = AltView ? "BACK" : "CANCEL";
        }


        // ---- archive ----

        private void BuildArchive()
        {
            // The archive fills the whole content area with an opaque copy of the screen
            // background, hiding the trade view under it.
            _archive = UiKit.Stretch(_content, "Archive");
            UiKit.Image(_archive, new Color(ScreenBg.r, ScreenBg.g, ScreenBg.b, 1f), null);
            var title = UiKit.Text(UiKit.Rect(_archive, "Title", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -78f), new Vector2(800f, 50f)), "RECEIPT ARCHIVE",
                40f, Bright, TextAlignmentOptions.Center);
            title.characterSpacing = 6f;
            Outline(title, 0.15f);
            Glow(title, new Color(1f, 0.55f, 0.1f, 0.3f));

            // All sheets are centred 44 units below the middle. The two pile sheets are offset and
            // tilted (-4 and +3 degrees) so they peek out behind the current sheet like a stack of
            // paper.
            Vector2 stack = new Vector2(0f, -44f);
            _archiveStack = new RectTransform[2];
            float[] rot = { -4f, 3f };
            Vector2[] off = { new Vector2(-14f, -6f), new Vector2(12f, -2f) };
            for (int i = 0; i < 2; i++)
            {
                _archiveStack[i] = UiKit.Rect(_archive, "Pile" + i, Mid, Mid,
                    stack + off[i], new Vector2(ArchivePaperW, 500f));
                Raw(_archiveStack[i], CrtKit.Paper()).color = new Color(0.62f, 0.58f, 0.5f);
                _archiveStack[i].localRotation = Quaternion.Euler(0f, 0f, rot[i]);
            }
            _archivePaper = UiKit.Rect(_archive, "Paper", Mid, Mid, stack,
                                       new Vector2(ArchivePaperW, 500f));
            // The CanvasGroup lets AnimateArchive fade the whole sheet, text included, during a
            // flip.
            _archivePaperGroup = _archivePaper.gameObject.AddComponent<CanvasGroup>();
            Raw(_archivePaper, CrtKit.Paper()).color = new Color(0.95f, 0.92f, 0.84f);
            // Builds a fixed set of ArchiveMaxLines text rows spaced ArchiveLineH apart.
            // ShowArchivePage fills them and blanks the unused ones. For row 0, rowY is -20, so
            // the row sits at y -9.2 from the sheet's top-left.
            for (int r = 0; r < ArchiveMaxLines; r++)
            {
                float rowY = -20f - r * ArchiveLineH;
                var line = UiKit.Text(UiKit.Rect(_archivePaper, "Line" + r, TL, TL,
                    new Vector2(18f, rowY + 10.8f), new Vector2(444f, 48.6f)),
                    "", 20f, new Color(0.2f, 0.17f, 0.12f),
                    TextAlignmentOptions.MidlineLeft);
                line.overflowMode = TextOverflowModes.Ellipsis;
                _archiveLines.Add(line);
            }
            _archiveEmpty = UiKit.Text(UiKit.Rect(_archive, "Empty", Mid, Mid, Vector2.zero,
                                               new Vector2(800f, 60f)),
                "NO RECEIPTS YET - MAKE YOUR FIRST DEAL!", 30f, Dim,
                TextAlignmentOptions.Center);

            _archivePrev = UiKit.Image(UiKit.Rect(_archive, "Prev", Mid, Mid,
                new Vector2(-310f, -44f), new Vector2(46f, 54f)), Amber, CrtKit.Arrow());
            // Mirroring the arrow horizontally makes the same arrow sprite point left.
            _archivePrev.rectTransform.localScale = new Vector3(-1f, 1f, 1f);
            _archiveNext = UiKit.Image(UiKit.Rect(_archive, "Next", Mid, Mid,
                new Vector2(310f, -44f), new Vector2(46f, 54f)), Amber, CrtKit.Arrow());
            // The arrows are clickable only inside the archive, and only while a previous or next
            // receipt exists.
            _hits.Add(new Hit { Rect = _archivePrev.rectTransform,
                Enabled = () => _view == View.Archive && _archiveIndex > 0,
                OnClick = _ => FlipArchive(-1) });
            _hits.Add(new Hit { Rect = _archiveNext.rectTransform,
                Enabled = () => _view == View.Archive && _archiveIndex < Storage.Receipts.Count - 1,
                OnClick = _ => FlipArchive(1) });

            _archivePage = UiKit.Text(UiKit.Rect(_archive, "Page", new Vector2(0.5f, 0f),
                new Vector2(0.5f, 0f), new Vector2(0f, 40f), new Vector2(600f, 30f)),
                "", 22f, Amber, TextAlignmentOptions.Center);

            UiKit.Text(UiKit.Rect(_archive, "Hint", new Vector2(0.5f, 0f),
                new Vector2(0.5f, 0f), new Vector2(0f, 14f), new Vector2(900f, 24f)),
                "ARROWS: FLIP   -   BACK: RETURN TO THE DEAL", 17f, Amber,
                TextAlignmentOptions.Center);
            _archive.gameObject.SetActive(false);
        }

        // ---- view glitch ----

        private void SwitchView(View target)
        {
            if (_glitchActive || target == _view || _archive == null) return;
            _glitchActive = true;
            _glitchAt = Time.unscaledTime;
            _glitchTarget = target;
            _glitchSwapped = false;
            Sfx.ChannelSwitch();
            PadRumble("MenuUp");
        }

        /// <summary>Open a view NOW - used when it comes straight out of a deal.</summary>
        private void ShowViewNow(View target)
        {
            // Always resets to the trade view first, so at most one of archive or mirror is ever
            // active.
            CloseViewNow();
            if (target == View.Archive) OpenArchiveNow();
            else if (target == View.Mirror) OpenMirrorNow();
        }

        private void CloseViewNow()
        {
            if (_archive != null) _archive.gameObject.SetActive(false);
            if (_mirror != null) _mirror.gameObject.SetActive(false);
            // The try-on preview belongs to the mirror view and is destroyed whenever the mirror
            // closes.
            if (_view == View.Mirror) { _tryOn?.Destroy(); _tryOn = null; }
            _view = View.Trade;
        }

        private void OpenArchiveNow()
        {
            if (_archive == null) return;
            _view = View.Archive;
            // Opening always starts at receipt 0. A flip direction of 0 means the sheet fades in
            // without sliding or turning.
            _archiveIndex = 0;
            _archiveFlipAt = Time.unscaledTime;
            _archiveFlipDir = 0f;
            _archive.gameObject.SetActive(true);
            _archive.SetAsLastSibling();
            // Hides any open tooltip, since the full-screen view now covers the element it
            // described.
            if (_tooltip != null) _tooltip.gameObject.SetActive(false);
            ShowArchivePage();
        }

        /// <summary>Switches views behind a short glitch on the glass: the swap
        /// happens at the peak, and the effect has faded out by the end.</summary>
        private void AnimateGlitch(float now)
        {
            if (!_glitchActive) return;
            // t is seconds since SwitchView. Glass distortion, tint and static all follow the
            // envelope, which is sin(pi * t / GlitchTime): 0 at the start, 1 halfway and 0 again
            // at the end.
            float t = now - _glitchAt;

            // the swap happens in a single frame, hidden behind the glitch
            if (!_glitchSwapped && t >= 0.225f)
            {
                // Set before swapping so the swap happens only once per glitch.
                _glitchSwapped = true;
                var s = M.Current;
                // Returning to the trade view always happens. Archive or mirror open only while
                // the trade is still in the Trading phase; otherwise the glitch plays without
                // changing anything.
                if (_glitchTarget == View.Trade) CloseViewNow();
                else if (s != null && s.Phase == TradeManager.Phase.Trading) ShowViewNow(_glitchTarget);
            }

            if (t >= GlitchTime)
            {
                // Once time is up, every effect is reset to neutral so no leftover distortion
                // stays on the glass.
                _glitchActive = false;
                _glassImg.SetGlitch(0f, 0f, 0f);
                _glassImg.color = Color.white;
                _static.color = new Color(1f, 1f, 1f, 0f);
                return;
            }

            float fade = t / GlitchTime;
            float envelope = Mathf.Sin(Mathf.PI * fade);
            // Perlin noise sampled fast in time switches the strength between full and 55%, which
            // gives a flickering signal.
            float level = Mathf.PerlinNoise(now * 38f, 1.3f) > 0.62f ? 1f : 0.55f;

            // glitchIn eases from 0 to 1 over the first 62.5% of the effect, and glitch eases from
            // 0 to 1 between 55% and 100%. Their product-based droop rises early and falls back at
            // the end, plus a small noisy wobble scaled by the envelope.
            float glitchIn = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(fade * 1.6f));
            float glitch = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((fade - 0.55f) / 0.45f));
            float droop = (glitchIn * (1f - glitch)) * 0.22f + (Mathf.PerlinNoise(now * 30f, 7f) - 0.5f) * 0.03f * envelope;
            // slide advances in whole steps 24 times per second, so the shader's offset jumps
            // instead of drifting.
            float slide = Mathf.Floor(now * 24f);
            _glassImg.SetGlitch(envelope * level, droop, slide);

            // Noise minus 0.4 can go negative, so the glass flickers both darker and brighter. For
            // example, noise 0.9 at the peak gives 1 + 0.35 * 0.5 = 1.175, which is clamped to 1.
            float brighten = 1f + 0.35f * envelope * (Mathf.PerlinNoise(now * 50f, 2f) - 0.4f);
            _glassImg.color = new Color(Mathf.Clamp01(brighten), Mathf.Clamp01(brighten), Mathf.Clamp01(brighten), 1f);
            _static.color = new Color(1f, 1f, 1f, Mathf.Clamp01(0.75f * envelope * level + 0.1f * envelope));
            // A random offset each call makes the noise texture jump every frame. The size tiles
            // it about 4.7 by 3 times across the static image.
            _static.uvRect = new Rect(UnityEngine.Random.value, UnityEngine.Random.value, 300f / 64f, 195f / 64f);
        }

        // ---- archive flipping ----

        private void FlipArchive(int dir)
        {
            // The upper bound is never below 0, so an empty archive clamps to index 0. For
            // example, at index 0 with 3 receipts, dir -1 clamps back to 0 and plays the deny
            // sound with no flip.
            int next = Mathf.Clamp(_archiveIndex + dir, 0, Math.Max(0, Storage.Receipts.Count - 1));
            if (next == _archiveIndex) { Sfx.Deny(); return; }
            _archiveIndex = next;
            _archiveFlipAt = Time.unscaledTime;
            // The direction is stored as a float for AnimateArchive: +1 slides the new sheet in
            // from the right, -1 from the left.
            _archiveFlipDir = dir;
            ShowArchivePage();
            Sfx.PaperFlip();
            PadRumble("LetterTap");
        }

        /// <summary>
        /// Refreshes everything in the archive from Storage.Receipts and _archiveIndex.
        /// OpenArchiveNow and FlipArchive call it after changing the index.
        /// </summary>
        private void ShowArchivePage()
        {
            var receipts = Storage.Receipts;
            bool any = receipts.Count > 0;
            _archiveEmpty.gameObject.SetActive(!any);
            _archivePaper.gameObject.SetActive(any);
            _archivePrev.gameObject.SetActive(any);
            _archiveNext.gameObject.SetActive(any);
            // The pile shows one sheet behind the current one when there are at least 2 receipts,
            // and both when there are at least 3.
            _archiveStack[0].gameObject.SetActive(receipts.Count > 1);
            _archiveStack[1].gameObject.SetActive(receipts.Count > 2);
            // The page counter is 1-based, so index 1 of 5 receipts reads "2 / 5".
            _archivePage.text = any ? (_archiveIndex + 1) + " / " + receipts.Count : "";
            if (!any) return;

            var lines = ReceiptLines(receipts[_archiveIndex]);
            // A long receipt keeps its first 15 lines, one "+N MORE" line and its last 2 lines, 18
            // entries in all. N counts the dropped middle: 25 lines give "+8 MORE", since 25 - 17
            // = 8.
            if (lines.Count > ArchiveMaxLines)
                lines = lines.Take(15).Concat(
                    new[] { "  ... +" + (lines.Count - 17) + " MORE" })
                    .Concat(lines.Skip(lines.Count - 2)).ToList();
            // Fills exactly as many rows as were built. Rows past the receipt's length are cleared
            // so text from a longer receipt doesn't remain.
            for (int i = 0; i < _archiveLines.Count; i++)
                _archiveLines[i].text = i < lines.Count ? lines[i] : "";

            // the sheet grows with its receipt - PER receipt, so a short deal
            // after a long one doesn't leave the long one's page behind
            float h = 20f + lines.Count * ArchiveLineH + 26f;
            // The pile sheets take the same height so the stack edges line up with the current
            // sheet.
            _archivePaper.sizeDelta = new Vector2(ArchivePaperW, h);
            foreach (var pile in _archiveStack) pile.sizeDelta = new Vector2(ArchivePaperW, h);
        }

        /// <summary>The current sheet slides and turns in from the side it was
        /// flipped toward; the archive closes if the trade is no longer running.</summary>
        private void AnimateArchive(float now)
        {
            // Does nothing outside the archive. The trade ending or leaving the Trading phase
            // closes the archive at once, without a glitch.
            if (_view != View.Archive) return;
            var s2 = M.Current;
            if (s2 == null || s2.Phase != TradeManager.Phase.Trading) { CloseViewNow(); return; }

            // p eases from 0 to 1 over 0.22 s after a flip. The sheet starts 90 units toward the
            // flip side, tilted 4 degrees, at 20% opacity. For example, a forward flip starts at x
            // = 90 and settles at 0.
            float p = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((now - _archiveFlipAt) / 0.22f));
            _archivePaper.anchoredPosition = new Vector2(_archiveFlipDir * 90f * (1f - p), -44f);
            _archivePaper.localRotation = Quaternion.Euler(0f, 0f, -_archiveFlipDir * 4f * (1f - p));
            _archivePaperGroup.alpha = Mathf.Lerp(0.2f, 1f, p);
            // An arrow at the end of the list is drawn half-transparent Faint, matching its
            // disabled hit region.
            _archivePrev.color = _archiveIndex > 0 ? Amber : new Color(Faint.r, Faint.g, Faint.b, 0.5f);
            _archiveNext.color = _archiveIndex < Storage.Receipts.Count - 1 ? Amber : new Color(Faint.r, Faint.g, Faint.b, 0.5f);
        }

        // ---- try on ----

        private void BuildMirror()
        {
            // The TRY ON button sits on the trade view itself. The mirror screen built below
            // replaces the whole content area when opened.
            _tryOnBtn = UiKit.Rect(_content, "TryOn", TL, Mid, new Vector2(600f, -736f), new Vector2(116f, 38f));
            UiKit.Image(UiKit.Rect(_tryOnBtn, "Glow", Mid, Mid,
                Vector2.zero, new Vector2(170f, 80f)), new Color(Amber.r, Amber.g, Amber.b, 0.1f),
                CrtKit.SoftGlow()).raycastTarget = false;
            UiKit.Image(_tryOnBtn, new Color(0.08f, 0.065f, 0.04f, 0.95f),
                        CrtKit.RoundedFill(9)).type = Image.Type.Sliced;
            // light traveling around the rounded-rectangle border
            BuildSnake(_tryOnBtn, 116f, 38f, 9f, 150);
            _tryOnBtnText = UiKit.Text(UiKit.Stretch(_tryOnBtn, "Text"), "TRY ON",
                                       22f, Amber, TextAlignmentOptions.CenterGeoAligned);
            _tryOnBtnText.characterSpacing = 2f;
            // Clickable only in the trade view while trading and while no glitch is running, so it
            // can't queue a second switch.
            _hits.Add(new Hit
            {
                Rect = _tryOnBtn,
                Enabled = () => _view == View.Trade && Trading && !_glitchActive,
                OnClick = _ => SwitchView(View.Mirror),
                Tooltip = () => (M.Current?.MyReady ?? false)
                    ? new[] { "TRY ON", "SEE YOURSELF WITH WHAT YOU WOULD GET", "YOUR DEAL IS TAKEN BACK - PRESS DEAL AGAIN AFTER" }
                    : new[] { "TRY ON", "SEE YOURSELF WITH WHAT YOU WOULD GET", "ONLY YOU SEE THIS PREVIEW" },
                Visual = hot =>
                {
                    var c = hot ? Bright : Amber;
                    _snakeColor = c;
                    _tryOnBtnText.color = c;
                    _tryOnBtn.localScale = Vector3.one * (hot ? 1.06f : 1f);
                },
            });

            _mirror = UiKit.Stretch(_content, "Mirror");
            UiKit.Image(_mirror, new Color(ScreenBg.r, ScreenBg.g, ScreenBg.b, 1f), null);
            var mt = UiKit.Text(UiKit.Rect(_mirror, "Title", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -78f), new Vector2(800f, 50f)), "TRY ON", 40f, Bright, TextAlignmentOptions.Center);
            mt.characterSpacing = 6f;
            Outline(mt, 0.15f);
            Glow(mt, new Color(1f, 0.55f, 0.1f, 0.3f));
            UiKit.Image(UiKit.Rect(_mirror, "Floor", Mid, Mid, new Vector2(-250f, -250f),
                                   new Vector2(380f, 90f)),
                        new Color(1f, 0.6f, 0.15f, 0.28f), CrtKit.SoftGlow());
            _mirrorImg = Raw(UiKit.Rect(_mirror, "Robot", Mid, Mid, new Vector2(-250f, -20f),
                                         new Vector2(416f, 520f)), null);
            _mirrorNote = UiKit.Text(UiKit.Rect(_mirror, "Note", Mid, Mid, new Vector2(-250f, -20f),
                new Vector2(420f, 120f)), "", 24f, Dim, TextAlignmentOptions.Center);

            UiKit.Text(UiKit.Rect(_mirror, "WearHead", Mid, new Vector2(0f, 1f), new Vector2(40f, 250f),
                new Vector2(ColW, 40f)), "YOU WOULD WEAR", 26f, new Color(1f, 0.88f, 0.34f), TextAlignmentOptions.TopLeft);

            // YOU WOULD WEAR is a click-to-hide list: each row is shown, covered
            // by another skin of the same kind, or hidden in the preview
            _mirrorRows.Clear();
            for (int i = 0; i < MirrorRows; i++)
            {
                // Each row sits MirrorRowH below the previous one, starting 208 units above centre
                // in the right-hand column.
                var cell = UiKit.Rect(_mirror, "Wear" + i, Mid, new Vector2(0f, 1f), new Vector2(40f, 208f - i * MirrorRowH),
                                      new Vector2(460f, MirrorRowH));
                var txt = UiKit.Text(UiKit.Stretch(cell, "Text"), "", 22f, Amber,
                                     TextAlignmentOptions.MidlineLeft);
                txt.overflowMode = TextOverflowModes.Ellipsis;
                // row is declared inside the loop, so each hit region's lambdas capture their own
                // row object. An Id of 0 marks an empty row, which can't be clicked and has no
                // tooltip.
                var row = new MirrorRow { Rect = cell, Text = txt };
                _mirrorRows.Add(row);
                _hits.Add(new Hit
                {
                    Rect = cell,
                    Enabled = () => _view == View.Mirror && row.Id != 0,
                    OnClick = _ => ClickMirrorRow(row),
                    Tooltip = () => row.Id == 0 ? null : new[] {
                        GameBridge.DisplayName(row.Id).ToUpperInvariant(),
                        row.State == 0 ? "SHOWN IN THE PREVIEW" : row.State == 1
                            ? "COVERED BY ANOTHER SKIN OF THE SAME KIND" : "HIDDEN IN THE PREVIEW",
                        row.State == 0 ? "CLICK TO HIDE IT" : "CLICK TO SHOW THIS ONE" },
                    Visual = hot => row.Rect.localScale =
                        Vector3.one * (hot && row.Id != 0 ? 1.04f : 1f),
                });
            }
            _mirrorList = UiKit.Text(UiKit.Rect(_mirror, "List", Mid, new Vector2(0f, 1f),
                new Vector2(40f, 250f), new Vector2(ColW, 400f)), "", 22f, Amber,
                TextAlignmentOptions.TopLeft);
            _mirrorList.lineSpacing = 6f;
            UiKit.Text(UiKit.Rect(_mirror, "Hint", new Vector2(0.5f, 0f),
                new Vector2(0.5f, 0f), new Vector2(0f, 14f), new Vector2(900f, 24f)),
                "PREVIEW ONLY - NOTHING CHANGES UNTIL THE DEAL IS DONE   -   BACK: RETURN TO THE DEAL", 17f, Amber,
                TextAlignmentOptions.Center);
            _mirror.gameObject.SetActive(false);
        }

        private void OpenMirrorNow()
        {
            // Opening the mirror always un-readies the player first, so a deal can't complete on a
            // preview the player is still looking at.
            if (_mirror == null) return;
            M.Unready();
            _robotDrag = false;
            // both lists, taken as they stand for this preview
            _snapMine = M.Current != null ? new List<int>(M.Current.MySkins) : new List<int>();
            _snapTheirs = M.Current != null ? new List<int>(M.Current.TheirSkins) : new List<int>();
            _view = View.Mirror;
            _mirrorSig = null; // force the first rebuild

            _mirror.gameObject.SetActive(true);
            _mirror.SetAsLastSibling();
            if (_tooltip != null) _tooltip.gameObject.SetActive(false);

            // A fresh preview is made on each opening and destroyed by CloseViewNow. If Ensure
            // reports failure, the robot image is hidden and a note is shown in its place.
            _tryOn = new TryOnPreview();
            var ok = _tryOn.Ensure();
            _mirrorImg.gameObject.SetActive(ok);
            _mirrorNote.text = ok ? "" : "PREVIEW NOT AVAILABLE HERE";
        }

        // ---- the border dots ----

        private void BuildSnake(RectTransform parent, float w, float h, float r, int count)
        {
            // Clearing means only the dots from the most recent BuildSnake call remain tracked for
            // animation.
            _snake.Clear();
            // one border pixel per dot, packed EDGE TO EDGE along the unrolled
            // rounded-rect path: straights then quarter-arcs, perimeter P
            float sw = w - 2 * r, sh = h - 2 * r;          // straight run lengths
            float arc = Mathf.PI * r / 2f;                 // quarter-circle length
            // For the TRY ON button: sw = 98, sh = 20, arc = 9 * pi / 2, about 14.14, so P is
            // about 292.55 and the stride is about 1.95.
            float P = 2 * sw + 2 * sh + 4 * arc;
            float stride = P / count;
            for (int i = 0; i < count; i++)
            {
                // Each dot is placed at the middle of its stride, so the dots split the perimeter
                // evenly without crowding at the start point.
                SnakePoint((i + 0.5f) / count * P, w, h, r, sw, sh, arc, out var pos, out float ang);
                // Each dot is 0.8 units longer than its stride so neighbours overlap slightly and
                // the border reads as a continuous line. Rotating it to the tangent lets it follow
                // the curve at the corners.
                var dot = UiKit.Rect(parent, "Snake", Mid, Mid, pos, new Vector2(stride + 0.8f, 2.2f));
                dot.localRotation = Quaternion.Euler(0f, 0f, ang);
                var img = UiKit.Image(dot, _snakeColor, null); // pixel, no shape
                img.raycastTarget = false;
                // T stores the dot's fraction of the way around the border, 0 up to just under 1.
                _snake.Add(new SnakeSeg { Img = img, T = (float)i / count });
            }
        }

        /// <summary>Perimeter parameter -> (position, tangent angle), clockwise
        /// from the top-left; Unity's y is up, so traveling 0->1 reads clockwise.</summary>
        private static void SnakePoint(float d, float w, float h, float r,
                                       float sw, float sh, float arc,
                                       out Vector2 pos, out float ang)
        {
            // d is subtracted segment by segment: top wall, top-right arc, right wall,
            // bottom-right arc, bottom wall, bottom-left arc, left wall, then the top-left arc.
            // Positions are relative to the rectangle's centre. For example, d = 0 on the TRY ON
            // button gives (-49, 19).
            float x0 = w / 2f;     // half extents
            float y0 = h / 2f;
            if (d < sw)            // top wall, going right
            {
                pos = new Vector2(-x0 + r + d, y0);
                ang = 0f;
                return;
            }
            d -= sw;
            if (d < arc)           // top-right corner
            {
                // The angle sweeps from 90 down to 0 degrees around the corner's circle centre.
                // Subtracting 90 turns the radius direction into the clockwise tangent, which runs
                // from 0 to -90.
                float a = 90f - (d / arc) * 90f;
                pos = new Vector2(x0 - r, y0 - r) + Polar(a, r);
                ang = a - 90f;
                return;
            }
            d -= arc;
            if (d < sh)            // right wall, going down
            {
                pos = new Vector2(x0, y0 - r - d);
                ang = -90f;
                return;
            }
            d -= sh;
            if (d < arc)           // bottom-right corner
            {
                // Sweeps 0 to -90 degrees around the bottom-right centre, so the tangent turns
                // from -90 toward -180, pointing left along the bottom wall.
                float a = -(d / arc) * 90f;
                pos = new Vector2(x0 - r, -y0 + r) + Polar(a, r);
                ang = a - 90f;
                return;
            }
            d -= arc;
            if (d < sw)            // bottom wall, going left
            {
                pos = new Vector2(x0 - r - d, -y0);
                ang = 180f;
                return;
            }
            d -= sw;
            if (d < arc)           // bottom-left corner
            {
                // Sweeps -90 to -180 degrees, bringing the tangent around to point up the left
                // wall.
                float a = -90f - (d / arc) * 90f;
                pos = new Vector2(-x0 + r, -y0 + r) + Polar(a, r);
                ang = a - 90f;
                return;
            }
            d -= arc;
            if (d < sh)            // left wall, going up
            {
                pos = new Vector2(-x0, -y0 + r + d);
                ang = 90f;
                return;
            }
            d -= sh;
            // Whatever remains is the final arc, sweeping 180 to 90 degrees back to the start of
            // the top wall.
            float ac = 180f - (d / arc) * 90f; // top-left corner
            pos = new Vector2(-x0 + r, y0 - r) + Polar(ac, r);
            ang = ac - 90f;
        }

        /// <summary>
        /// Converts an angle in degrees and a radius into an offset; 0 degrees points along +x, and
        /// angles grow counter-clockwise.
        /// </summary>
        private static Vector2 Polar(float deg, float r)
        {
            return new Vector2(Mathf.Cos(deg * Mathf.Deg2Rad), Mathf.Sin(deg * Mathf.Deg2Rad)) * r;
        }
    }
}
