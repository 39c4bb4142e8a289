/*
 * Drives the trade window's controls and its try-on mirror. Each frame the mirror view works out
 * the incoming skins the robot should wear and passes them to the try-on preview, which it turns
 * by mouse drag or right stick. It then rebuilds the clothes rows and the give-away list only when
 * a signature string changes. The clear-all links, keys and knob bodies register Hit entries in
 * _hits, whose Enabled, OnClick and Visual delegates are evaluated elsewhere. Knobs step one
 * detent via TurnKnob, or follow the mouse through TryStartKnobDrag, UpdateKnobDrag each frame,
 * then EndKnobDrag. Both routes go through Snap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SkinTrade
{
    internal sealed partial class TradeWindow : MonoBehaviour
    {
        /// <summary>
        /// Each segment has a fixed loop position T in 0..1, and the head sweeps once per SnakeLoop
        /// seconds. Alpha is 1 at the head and fades out over SnakeFade. It stays 0 until SnakeFade
        /// before SnakeHole, ramps back to 1 by SnakeHole, and stays full after that. With
        /// SnakeFade 0.1 and SnakeHole 0.4, d = 0.05 gives 0.5, d = 0.2 gives 0, d = 0.35 gives 0.5
        /// and d = 0.6 gives 1.
        /// </summary>
        void AnimateSnake(float now)
        {
            // Nothing is animated while the try-on button is hidden or there are no segments.
            if (_snake.Count == 0 || _tryOnBtn == null || !_tryOnBtn.gameObject.activeInHierarchy) return;
            float head = (now / SnakeLoop) % 1f;
            foreach (SnakeSeg s in _snake)
            {
                // C# % keeps the sign of the dividend, so the value is wrapped twice. T = 0.1 and
                // head = 0.3 give -0.2, then 0.8, then 0.8.
                float d = ((s.T - head) % 1f + 1f) % 1f; // Distance from head: 0..1.
                float a = d < SnakeFade ? 1f - d / SnakeFade
                    : d < SnakeHole - SnakeFade ? 0f
                    : d < SnakeHole ? (d - (SnakeHole - SnakeFade)) / SnakeFade
                    : 1f;
                s.Img.color = new Color(_snakeColor.r, _snakeColor.g, _snakeColor.b, a);
            }
        }

        /// <summary>
        /// Runs the snake, the scan-line dimming and the try-on button visibility on every view,
        /// but returns early unless the mirror view is open.
        /// </summary>
        void AnimateMirror(float dt)
        {
            AnimateSnake(Time.unscaledTime);
            if (_scan != null) // Dims on the archive view.
            {
                // Alpha moves 4 units per second, so a full swing from 1 down to 0.22 takes about
                // 0.2 s.
                float aim = _view == View.Archive ? 0.22f : 1f;
                Color sc = _scan.color;
                sc.a = Mathf.MoveTowards(sc.a, aim, dt * 4f);
                _scan.color = sc;
            }
            if (_tryOnBtn != null)
                _tryOnBtn.gameObject.SetActive(_view == View.Trade && Trading);
            if (_view != View.Mirror) return;
            TradeManager.Session s = M.Current;
            // Once the session is gone or leaves the Trading phase, the mirror closes at once
            // rather than showing a stale deal.
            if (s == null || s.Phase != TradeManager.Phase.Trading) { CloseViewNow(); return; }

            // moved is true when the live session's skins no longer match the sets saved as
            // _snapMine and _snapTheirs. It drives the warning at the end of the list.
            List<int> gets = TryOnGets();
            List<int> loadout = GameBridge.TryOnLoadout(_snapMine, gets);
            bool moved = !new HashSet<int>(s.MySkins).SetEquals(_snapMine)
                      || !new HashSet<int>(s.TheirSkins).SetEquals(_snapTheirs);

            // A failed preview is skipped, so the rows and list below still update without a robot
            // image.
            if (_tryOn != null && !_tryOn.Failed)
            {
                _tryOn.Apply(loadout, gets);
                // Drag to turn him.
                float drag = 0f;
                bool holdSpin = _robotDrag;
                if (_robotDrag)
                {   // Pixel delta to design units.
                    // Moving the mouse left gives a positive drag. With Screen.height at twice
                    // MonitorH, a 10 px move gives 10 * 0.45 * 0.5 = 2.25 units.
                    drag = (_robotDragX - _mouse.x) * 0.45f * MonitorH / Mathf.Max(1f, Screen.height);
                    _robotDragX = _mouse.x;
                }
                // The 0.15 dead zone keeps stick drift from spinning the robot.
                if (Mathf.Abs(Pad.RightStick.x) > 0.15f)
                {
                    // Subtracting makes a rightward stick turn the robot the same way as a
                    // rightward mouse drag, which also yields negative drag.
                    drag -= Pad.RightStick.x * 200f * dt; // Design units per second, same scale as the mouse.
                    holdSpin = true;
                }
                _tryOn.Tick(dt, holdSpin, drag);
                _mirrorImg.texture = _tryOn.Texture;
                _mirrorImg.color = new Color(1f, 1f, 1f, _tryOn.RevealAlpha);
                // The note shows only until the preview starts to fade in.
                _mirrorNote.text = _tryOn.RevealAlpha <= 0f ? "DRESSING UP..." : "";
            }

            // Only the clothes list rebuilds; the robot keeps its view.
            string sig = string.Join(",", _snapMine) + "|" + string.Join(",", _snapTheirs) + "|"
                + string.Join(",", loadout) + "|" + string.Join(",", _tryOnHidden) + "|" + moved;
            // The early return keeps text layout and width measuring from running every frame.
            // Clicking a row sets _mirrorSig to null to force one rebuild.
            if (sig == _mirrorSig) return;
            _mirrorSig = sig;

            var covered = new HashSet<int>(loadout);
            // Rows are sorted by asset type and then by name, independent of click priority, so
            // rows do not jump around when clicked.
            List<int> clothes = _snapTheirs.OrderBy(GameBridge.AssetTypeIndex)
                .ThenBy(id => GameBridge.DisplayName(id)).ToList();
            int shown = Mathf.Min(clothes.Count, MirrorRows);
            for (int i = 0; i < _mirrorRows.Count; i++)
            {
                MirrorRow row = _mirrorRows[i];
                // Unused rows get Id 0, which ClickMirrorRow ignores and the sizing loop gives
                // full width. The first row shows the empty-deal message when nothing comes in.
                if (i >= shown)
                {
                    row.Id = 0;
                    row.Text.text = i == 0 && clothes.Count == 0
                        ? "<color=#8A6A2E>NOTHING NEW FROM THIS DEAL</color>" : "";
                    continue;
                }
                int id = clothes[i];
                row.Id = id;
                // A state of 2 means the player hid the skin, and 0 means it is in the loadout. A
                // state of 1 means it is not hidden but absent from the loadout, and it is
                // labelled COVERED.
                row.State = _tryOnHidden.Contains(id) ? 2 : covered.Contains(id) ? 0 : 1;
                string nm = GameBridge.DisplayName(id).ToUpperInvariant();
                string rh = ColorUtility.ToHtmlStringRGB(GameBridge.RarityColor(GameBridge.AssetRarity(id)));
                string tag = CategoryTag(id);
                row.Text.text = row.State == 0
                    ? "<color=#" + rh + ">+</color> " + nm + tag
                    : row.State == 1
                        ? "<color=#" + rh + ">+</color> <color=#8A6A2E>" + nm + "  (COVERED)</color>" + tag
                        : "<color=#5C4A28>o  " + nm + "  (HIDDEN)</color>" + tag;
            }
            // Size each row to its text.
            foreach (MirrorRow row in _mirrorRows)
            {
                // The width is the text's preferred width plus 16 of padding, clamped to 60..460.
                float w = row.Id == 0 ? 460f : Mathf.Clamp(row.Text.GetPreferredValues(row.Text.text).x + 16f, 60f, 460f);
                row.Rect.sizeDelta = new Vector2(w, MirrorRowH);
            }
            // This suffix is added after sizing, so it is not counted in the last row's width.
            if (clothes.Count > MirrorRows)
                _mirrorRows[MirrorRows - 1].Text.text += string.Format(
                    "   <color=#8A6A2E>... +{0} MORE</color>", clothes.Count - MirrorRows);

            // The list sits right under the rows.
            int rowsShown = Mathf.Max(1, shown);
            // rowsShown is at least 1, so the empty-deal message row still takes space. With 3
            // rows, y = 208 - 3 * MirrorRowH - 22.
            _mirrorList.rectTransform.anchoredPosition = new Vector2(40f, 208f - rowsShown * MirrorRowH - 22f);
            // Lists up to seven outgoing skins, struck through, with a count of the rest.
            var sb = new StringBuilder();
            sb.Append("<size=26><color=#FFE057>YOU GIVE AWAY</color></size>\n");
            if (_snapMine.Count == 0) sb.Append("<color=#8A6A2E>NO SKINS</color>\n");
            foreach (int id in _snapMine.Take(7))
                sb.Append("<color=#B38A40>- <s>" + GameBridge.DisplayName(id).ToUpperInvariant()
                    + "</s></color>" + CategoryTag(id) + "\n");
            if (_snapMine.Count > 7) sb.Append("<color=#B38A40>... +" + (_snapMine.Count - 7) + " MORE</color>\n");
            // The warning appears whenever the live deal differs from the snapshots. The rows
            // above still show the snapshot.
            if (moved)
                sb.Append("\n<size=18><color=#FFE057>THE DEAL HAS CHANGED SINCE YOU OPENED TRY ON\n"
                    + "PRESS BACK AND TRY ON AGAIN TO SEE IT</color></size>\n");
            _mirrorList.text = sb.ToString();
        }

        /// <summary>
        /// Returns an empty string when the skin has no category, so callers can append it
        /// unconditionally.
        /// </summary>
        static string CategoryTag(int id)
        {
            string ec = GameBridge.Category(id);
            return string.IsNullOrEmpty(ec) ? "" : "<size=16><color=#8A6A2E>   " + ec + "</color></size>";
        }

        // A CLEAR ALL link for one side of the deal.
        void MakeClearAll(bool mine, float x, bool left)
        {
            // The pivot x is 0 for a left link and 1 for a right one, so x marks the text's outer
            // edge and the link grows inward from it.
            RectTransform rect = UiKit.Rect(_content, mine ? "ClearMine" : "ClearTheirs",
                TL, new Vector2(left ? 0f : 1f, 0.5f), new Vector2(x, -747f), new Vector2(112f, 30f));
            TextMeshProUGUI label = UiKit.Text(UiKit.Stretch(rect, "Text"), "CLEAR ALL", 18f,
                Faint, left ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.MidlineRight);
            label.characterSpacing = 2f;
            rect.gameObject.SetActive(false); // Shown only when there is something to clear.
            // Enabled needs CanEdit, but Visual shows the link whenever there is something to
            // clear while trading. The link can therefore appear in Faint without responding.
            _hits.Add(new Hit
            {
                Rect = rect,
                Enabled = () => _view == View.Trade && M.CanEdit() && M.AddedCount(mine) > 0,
                OnClick = _ => M.ClearAdded(mine),
                Tooltip = () => new[] { "CLEAR ALL",
                    mine ? "TAKES OUT EVERYTHING YOU PUT IN ON YOUR SIDE" : "TAKES OUT EVERYTHING YOU PICKED FROM " + PartnerUpper,
                    "ONLY YOU SEE THIS" },
                Visual = hot =>
                {
                    bool any = _view == View.Trade && Trading && M.AddedCount(mine) > 0;
                    if (rect.gameObject.activeSelf != any) rect.gameObject.SetActive(any);
                    if (!any) return;
                    bool can = M.CanEdit();
                    label.color = !can ? Faint : hot ? Bright : Amber;
                    rect.localScale = Vector3.one * (hot && can ? 1.05f : 1f);
                },
            });
        }

        /// <summary>
        /// Hit test for the robot preview. It is true only in the mirror view with the image active
        /// and the point inside it.
        /// </summary>
        bool OverRobot(Vector2 pt)
        {
            return _view == View.Mirror && _mirrorImg != null && _mirrorImg.gameObject.activeInHierarchy
                && Contains(_mirrorImg.rectTransform, pt);
        }

        // What the robot wears: released skins fall away, the rest show most
        // recent click on top.
        List<int> TryOnGets()
        {
            // Hidden ids that have left the deal are dropped first, so they do not linger if the
            // skin returns. Unclicked skins share priority 0 and keep snapshot order, because
            // OrderBy is stable. Clicks on A and then B give A 1 and B 2, so B sorts last.
            _tryOnHidden.RemoveWhere(id => !_snapTheirs.Contains(id));
            return _snapTheirs.Where(id => !_tryOnHidden.Contains(id))
                .OrderBy(id => _tryOnPriority.TryGetValue(id, out int p) ? p : 0).ToList();
        }

        /// <summary>
        /// Clicking a worn row (state 0) hides it. Clicking a hidden or covered row unhides it and
        /// gives it the newest priority, moving it after every other skin in the try-on order.
        /// </summary>
        void ClickMirrorRow(MirrorRow row)
        {
            if (row.Id == 0) return;
            // Cycle: wearing -> hidden -> wearing (clicked ones win later layers).
            if (row.State == 0) _tryOnHidden.Add(row.Id);
            else { _tryOnHidden.Remove(row.Id); _tryOnPriority[row.Id] = ++_tryOnClicks; }
            _mirrorSig = null;
        }

        /// <summary>
        /// center uses y-down coordinates and is negated for the top-left anchor. The recess and
        /// the key root share that position, and the shadow sits 6 below the cap.
        /// </summary>
        Key MakeKey(string text, Vector2 center, Vector2 size, Color paint, Color ink, float fontSize, int radius = 14)
        {
            // The recess is 12 larger on each axis and uses a radius 3 wider than the cap's.
            Image recess = UiKit.Image(UiKit.Rect(_monitor, "Recess" + text, TL, Mid,
                new Vector2(center.x, -center.y), size + new Vector2(12f, 12f)), Color.white, CrtKit.Recess(radius + 3));
            recess.type = Image.Type.Sliced;

            RectTransform root = UiKit.Rect(_monitor, "Key" + text, TL, Mid,
                new Vector2(center.x, -center.y), size);
            var k = new Key { Root = root, Paint = paint };

            // Shadow plastic under the key.
            k.Shadow = UiKit.Image(UiKit.Rect(root, "Shadow", Mid, Mid, new Vector2(0f, -6f), size),
                new Color(0f, 0f, 0f, 0.65f), CrtKit.RoundedFill(radius));
            k.Shadow.type = Image.Type.Sliced;

            k.Cap = UiKit.Rect(root, "Cap", Mid, Mid, Vector2.zero, size);
            k.CapImg = UiKit.Image(k.Cap, paint, CrtKit.BevelCap(radius));
            k.CapImg.type = Image.Type.Sliced;

            // The label lives on the sharp layer, not under the key's root.
            RectTransform labelCap = UiKit.Rect(_sharp, "KeyLabel" + text, TL, Mid,
                new Vector2(center.x, -center.y), size);
            k.LabelCap = UiKit.Rect(labelCap, "Cap", Mid, Mid, Vector2.zero, size);
            k.Label = UiKit.Text(UiKit.Stretch(k.LabelCap, "Label"), text, fontSize, ink, TextAlignmentOptions.CenterGeoAligned);
            // Large labels get wider letter spacing, 5 instead of 2.
            k.Label.characterSpacing = fontSize > 30f ? 5f : 2f;
            k.Label.fontStyle = FontStyles.Bold;
            // The engrave style depends on whether the ink is dark, meaning grayscale below 0.5.
            Engrave(k.Label, ink.grayscale < 0.5f);
            return k;
        }

        /// <summary>
        /// The check wrapper writes k.Enabled each time Enabled or Visual evaluates it, so the
        /// key's look tracks the live condition. DealTheirs is never written here.
        /// </summary>
        void AddKeyHit(Key k, Func<bool> enabled, Action<int> onClick)
        {
            // Visual only reports Hot when the check passes, so gray keys don't
            // light up; the own deal key stays enabled while ready.
            Func<bool> check = () =>
            {
                bool on = enabled();
                if (k != DealTheirs) k.Enabled = on || (k == DealMine && M.Current != null && M.Current.MyReady);
                return on;
            };
            _hits.Add(new Hit { Rect = k.Root, Key = k,
                Enabled = check,
                OnClick = b => onClick?.Invoke(b),
                Visual = hot => { bool on = check(); k.Hot = hot && on; } });
        }

        /// <summary>
        /// Layers are created back to front: a 190 halo, 92 housing, 84 bezel, 64 lens, 40 inner
        /// glow and the tilted streak. Halo and Hot start clear, and only they and Lens are kept on
        /// the Lamp for later tinting.
        /// </summary>
        Lamp MakeLamp(Vector2 center)
        {
            var c2 = new Vector2(center.x, -center.y);
            var lamp = new Lamp { Halo = UiKit.Image(UiKit.Rect(_monitor, "LampHalo", TL, Mid, c2, new Vector2(190f, 190f)),
                Color.clear, CrtKit.SoftGlow()) };
            UiKit.Image(UiKit.Rect(_monitor, "LampHousing", TL, Mid, c2, new Vector2(92f, 92f)),
                new Color(0.06f, 0.06f, 0.05f), CrtKit.RoundedFill(20)).type = Image.Type.Sliced;
            UiKit.Image(UiKit.Rect(_monitor, "LampBezel", TL, Mid, c2, new Vector2(84f, 84f)),
                LampMetal, CrtKit.LampBezel(18, 9)).type = Image.Type.Sliced;
            lamp.Lens = UiKit.Image(UiKit.Rect(_monitor, "LampLens", TL, Mid, c2, new Vector2(64f, 64f)),
                GlassOff, CrtKit.Lens(13));
            lamp.Lens.type = Image.Type.Sliced;
            // Inner glow ring on top of the lens.
            lamp.Hot = UiKit.Image(UiKit.Rect(_monitor, "LampHot", TL, Mid, c2 + new Vector2(0f, 3f), new Vector2(40f, 40f)),
                Color.clear, CrtKit.SoftGlow());
            // A fixed specular streak.
            Image spec = UiKit.Image(UiKit.Rect(_monitor, "LampSpec", TL, Mid, c2 + new Vector2(-11f, 17f), new Vector2(26f, 10f)),
                new Color(1f, 1f, 1f, 0.42f), CrtKit.RoundedFill(5));
            spec.type = Image.Type.Sliced;
            spec.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 12f);
            return lamp;
        }

        /// <summary>
        /// Ticks sit 35 from the centre at each detent angle. The direction vector (-sin, cos) puts
        /// index 0 at 120° toward the lower left and the last index at -120° toward the lower
        /// right.
        /// </summary>
        Knob MakeKnob(string label, Vector2 center, string[] options, int index,
            Action<int> changed)
        {
            var c2 = new Vector2(center.x, -center.y);
            var k = new Knob { Options = options, Index = index };
            // Reports the new index and re-captions the knob.
            k.Changed = () => { changed(k.Index); KnobCaption(k, label); };

            // One tick per detent.
            for (int i = 0; i < options.Length; i++)
            {
                float deg = KnobAngle(options.Length, i) * Mathf.Deg2Rad;
                var d = new Vector2(-Mathf.Sin(deg), Mathf.Cos(deg));
                RectTransform tick = UiKit.Rect(_monitor, "Tick", TL, Mid, c2 + d * 35f, new Vector2(2.5f, 7f));
                UiKit.Image(tick, new Color(0.08f, 0.08f, 0.06f, 0.85f), null);
                tick.localRotation = Quaternion.Euler(0f, 0f, KnobAngle(options.Length, i));
            }
            UiKit.Image(UiKit.Rect(_monitor, "KnobShadow", TL, Mid, c2 + new Vector2(2f, -4f), new Vector2(60f, 60f)),
                new Color(0f, 0f, 0f, 0.5f), CrtKit.SoftGlow());
            RectTransform bodyRect = UiKit.Rect(_monitor, "Knob" + label, TL, Mid, c2, new Vector2(56f, 56f));
            k.Body = bodyRect;
            k.BasePos = c2;
            k.BodyImg = UiKit.Image(bodyRect, new Color(0.72f, 0.70f, 0.62f), CrtKit.Knob());
            k.Pointer = UiKit.Rect(bodyRect, "Pointer", Mid, Mid, Vector2.zero, new Vector2(56f, 56f));
            UiKit.Image(UiKit.Rect(k.Pointer, "Line", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -5f), new Vector2(4f, 18f)),
                new Color(0.96f, 0.92f, 0.80f), CrtKit.RoundedFill(2));
            k.Angle = KnobAngle(k);
            // Arrows on each side of the knob, with drop shadows.
            k.ArrowShadowL = MakeArrow(c2, -1, shadow: true);
            k.ArrowL = MakeArrow(c2, -1, shadow: false);
            k.ArrowShadowR = MakeArrow(c2, 1, shadow: true);
            k.ArrowR = MakeArrow(c2, 1, shadow: false);
            k.Label = UiKit.Text(UiKit.Rect(_sharp, "KnobLabel", TL, Mid, c2 + new Vector2(0f, -58f),
                new Vector2(170f, 40f)), label, 15f, LabelPaint, TextAlignmentOptions.Center);
            k.Label.lineSpacing = -18f;
            PanelLabel(k.Label);
            KnobCaption(k, label);
            // The knob hit has no OnClick here and is disabled only during _finale.
            _hits.Add(new Hit { Rect = bodyRect, Knob = k, Enabled = () => !_finale });
            return k;
        }

        /// <summary>
        /// An index outside Options gives an empty option line instead of throwing.
        /// </summary>
        static void KnobCaption(Knob k, string label)
        {
            if (k.Label == null) return;
            string opt = k.Options != null && k.Index >= 0 && k.Index < k.Options.Length ? k.Options[k.Index] : "";
            k.Label.text = label + "\n<color=#" + UiKit.Hex(Amber) + ">" + opt + "</color>";
        }

        // Sidelong horizontal shake after a move clamps, decaying over ~0.13s.
        // Returns the offset to add to the base x.
        static float Shiver(float age, out float strength)
        {
            // Strength falls linearly from 1 at age 0 to 0 at 0.13 s, so age 0.065 gives 0.5. The
            // sine runs at 120 rad/s, about 19 swings per second. Negative ages give no shake.
            const float dur = 0.13f;
            strength = age >= 0f && age < dur ? 1f - age / dur : 0f;
            return Mathf.Sin(age * 120f) * strength;
        }

        // Places an arrow for t=0 (tucked against the knob edge) through t=1
        // (pulled out), with a small constant-distance bob at t=1.
        static void PlaceArrow(Image arrow, Image shadow, Vector2 knob, float dir, float t, float bob)
        {
            // At t = 0 the arrow sits 30 from the knob centre and is fully transparent. At t = 1
            // it sits at 40 plus bob and is fully opaque. SmoothStep eases both ends.
            float slide = Mathf.SmoothStep(0f, 1f, t);
            Vector2 pos = knob + new Vector2(dir * (30f + 10f * slide + bob * slide), 0f);
            arrow.rectTransform.anchoredPosition = pos;
            shadow.rectTransform.anchoredPosition = pos + new Vector2(1f, -1.5f);
            arrow.color = new Color(LabelPaint.r, LabelPaint.g, LabelPaint.b, slide);
            shadow.color = new Color(0f, 0f, 0f, 0.55f * slide);
        }

        static float KnobAngle(int count, int index)
        {
            // Detents spread evenly over 240°. With five options the spacing is 60, giving 120,
            // 60, 0, -60 and -120. A single option sits at 0.
            return count > 1 ? (120f - index * (240f / (count - 1))) : 0f;
        }

        static float KnobAngle(Knob k) => KnobAngle(k.Options.Length, k.Index);

        Image MakeArrow(Vector2 c, float dir, bool shadow)
        {
            var img = UiKit.Image(UiKit.Rect(_sharp, shadow ? "KnobArrowShadow" : "KnobArrow",
                TL, Mid, c, new Vector2(13f, 15f)), Color.clear, CrtKit.Arrow());
            // A negative x scale mirrors the same arrow sprite for the left side.
            img.rectTransform.localScale = new Vector3(dir, 1f, 1f);
            img.raycastTarget = false;
            return img;
        }

        void TurnKnob(Knob k, int dir)
        {
            // At either end the clamp leaves the index unchanged, so the knob plays the deny sound
            // and neither fires Changed nor shakes.
            int next = Mathf.Clamp(k.Index + dir, 0, k.Options.Length - 1);
            if (next == k.Index) { Sfx.Deny(); return; }
            k.Index = next;
            Snap(k, dir);
        }

        // A detented click: says so, and triggers the knob's shiver.
        void Snap(Knob k, int dir)
        {
            Sfx.KnobTick();
            PadRumble("LetterTap");
            k.ShakeAt = Time.unscaledTime;
            // The shake starts opposite to the turn direction.
            k.ShakeDir = dir >= 0 ? -1f : 1f;
            k.Changed();
        }

        // Mouse drag on a knob: the dial follows the cursor and clicks on
        // each detent it passes.
        bool TryStartKnobDrag(Vector2 pt)
        {
            // Only the type and rarity knobs can be dragged, and no drag starts in AltView.
            if (AltView) return false;
            foreach (Knob c in new[] { _typeKnob, _rarityKnob })
            {
                if (c == null || !Contains(c.Body, pt)) continue;
                _knobDrag = c;
                c.Dragging = true;
                // The drag starts from the current detent's exact angle, so any leftover raw angle
                // from an earlier drag is discarded.
                c.RawAngle = KnobAngle(c);
                c.AtStop = false;
                _knobLastX = _mouse.x;
                return true;
            }
            return false;
        }

        void UpdateKnobDrag()
        {
            Knob k = _knobDrag;
            if (k == null) return;
            if (_finale) { EndKnobDrag(); return; }

            // The surface is scaled up by Screen.height/MonitorH pixels per unit.
            float dx = (_mouse.x - _knobLastX) / Mathf.Max(0.01f, Screen.height / MonitorH);
            _knobLastX = _mouse.x;

            int n = k.Options.Length;
            float spacing = n <= 1 ? 240f : 240f / (n - 1);
            float front = KnobAngle(n, 0);                 // Leftmost
            float back = KnobAngle(n, n - 1);         // Rightmost.
            // Clamp just past each endpoint so it reads as resting against the stop.
            k.RawAngle = Mathf.Clamp(k.RawAngle - dx * KnobDegPerUnit,
                back - spacing * 0.3f, front + spacing * 0.3f);

            // With three options the spacing is 120 and front is 120. A raw angle of 50 gives (120
            // - 50) / 120 = 0.58, which rounds to index 1.
            int nearest = Mathf.Clamp(Mathf.RoundToInt((front - k.RawAngle) / spacing), 0, n - 1);
            if (nearest != k.Index)
            {
                // A fast drag that skips several detents in one frame snaps once, with a single
                // tick.
                int dir = (nearest > k.Index) ? 1 : -1;
                k.Index = nearest;
                Snap(k, dir); // Fires Changed() and the usual tick.
            }

            // The 0.29 threshold sits just inside the 0.3 clamp, so a clamped angle always counts
            // as at the stop. AtStop latches, so the thunk fires only on arrival.
            bool atStop = k.RawAngle <= back - spacing * 0.29f || k.RawAngle >= front + spacing * 0.29f;
            if (atStop && !k.AtStop) { Sfx.Deny(); k.ShakeAt = Time.unscaledTime; } // Thunk wall feedback.
            k.AtStop = atStop;
        }

        /// <summary>
        /// Only clears the drag state. The index stays at the last detent reached, and RawAngle is
        /// reset when the next drag starts.
        /// </summary>
        void EndKnobDrag()
        {
            Knob k = _knobDrag;
            if (k == null) return;
            _knobDrag = null;
            k.Dragging = false;
        }
    }
}
