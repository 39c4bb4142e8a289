using System;
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SkinTrade
{
    /// <summary>
    /// The trade terminal: one big dark monitor (curved glass) with two keypads carrying the DEAL buttons,
    /// a message pad and rotary knobs. Final dealing happens only after both sides confirm DEAL.
    /// </summary>
    internal sealed partial class TradeWindow : MonoBehaviour
    {
        /// <summary>The physical screen area we design against, in points (not pixels - see <see cref="FitToScreen"/>).</summary>
        private const float MonitorW = 1280f;
        /// <summary>
        /// Screen height divided by this value gives the design-to-pixel scale used by the pad
        /// cursor and the focus jumps.
        /// </summary>
        private const float MonitorH = 1080f;
        private const float Inset = 40f; // fixed gap around the browser
        private const float W = 1200f; // the terminal housing
        private const float H = 780f;
        private const float PanelTop = 820f; // panel: bottom-anchored, below the browser
        private const float KeyRow = 885f;
        private const float MsgRow = 994f;
        private const float SlotY = 1049f;
        private const float ColW = 520f; // one keypad
        private const float Margin = 36f;
        private const float Tile = 88f;
        private const float Step = Tile + 8f;
        private const float ScrollW = 12f;
        private const int Cols = 5;
        private const float BubbleCps = 26f; // how fast trade chat bubbles type in (chars/sec)
        private const float ToastCps = 42f; // terminal status feed typing speed

        private int _toastTyped;          // toast chars already typed in
        private DealAnnouncer _announcer;

        // --- screen ---
        private Canvas _canvas;
        private Canvas _toastCanvas;
        private const int UiLayer = 30; // never drawn by the player camera nor the game's billboard cameras
        private GameObject _rig; // UI camera + render textures + canvases
        private Canvas _termCanvas;
        private Canvas _glassCanvas;
        private Camera _termCam;
        private Camera _glassCam;
        private RenderTexture _termRt;
        private RenderTexture _glassRt;
        private RectTransform _termRoot;
        private RectTransform _glassRoot;
        private RectTransform _glassSlot;
        private RectTransform _sharp;    // non-curved content
        private RawImage _termImg;
        private CurvedRawImage _glassImg;
        private Image _glassBg;
        private Vector2 _glassMin, _glassSize; // design-pixel rect of the glass display
        private float _nextTargetCheck;
        private int _screenW, _screenH;

        private static Material _alphaSeal;

        private TextMeshProUGUI _toast;
        private float _toastUntil, _toastAt;
        private const float ToastTime = 4f;

        // --- state ---
        private bool _open, _closing, _finale, _afterFinale;
        private bool _crtOnPlayed;
        private static TradeWindow _instance;
        private CanvasGroup _rootGroup;

        // --- animation clocks ---
        private const float AppearTime = 0.45f;
        private const float PowerOnDelay = 0.3f;
        private const float CrtOffTime = 0.26f;
        private const float VanishTime = 0.3f;
        private float _openedAt, _closingAt, _finaleAt;
        private RectTransform _root, _monitor, _screen, _content, _tooltip, _roll;
        private CanvasGroup _contentGroup;
        private RawImage _noise, _ttPreview, _scan;
        private Image _flash, _ttPreviewBg;
        private TextMeshProUGUI _ttTitle, _ttSub, _ttHint;
        private TextMeshProUGUI _giveText, _getText, _countText;
        private RectTransform _stamp;
        private RectTransform _receiptMask, _receipt;
        private TradeManager.DealRecord _pendingRecord;
        private Image _countGlow;
        private const float RiseStart = 0.6f, RiseTime = 0.5f, PrintStart = 1.3f;
        private const float PaperTop = 22f, PaperBottom = 40f, LineH = 24f;
        private int _receiptLines;
        private float _receiptH;
        private RawImage _blur;
        private RenderTexture _blurRt;
        private bool _blurStarted, _blurReady;
        private float _blurAt;
        private bool _printed;

        // --- keys ---
        private Key _dealLeft, _dealRight, _cancel, _receiptsKey, _blockKey;

        // --- needle ---
        private RectTransform _needle;
        private float _needleAngle, _needleVel;

        // --- archive ---
        private const int ArchiveMaxLines = 18;
        private const float ArchiveLineH = 27f;
        private const float ArchivePaperW = 480f;
        private RectTransform _archive, _archivePaper;
        private CanvasGroup _archivePaperGroup;
        private TextMeshProUGUI _archivePage, _archiveEmpty;
        private RectTransform[] _archiveStack;
        private Image _archivePrev, _archiveNext;

        // --- views: MERCHANDISE, try-on MIRROR and the ARCHIVE ---
        private View _view;
        private View _glitchTarget; // the view to switch to behind the TV noise
        private TryOnPreview _tryOn;
        private RectTransform _mirror, _tryOnBtn;
        private RawImage _mirrorImg;
        private TextMeshProUGUI _mirrorList, _mirrorNote, _tryOnBtnText;
        private string _mirrorSig;
        private bool _padMode; // gamepad drives a ring cursor on the screen instead of the hardware one
        private Vector2 _padPos, _realMouse;
        private RectTransform _padCursor;
        private int _archiveIndex;
        private float _archiveFlipDir; // which stack is fanning: -1 left, +1 right, 0 none
        private const float GlitchTime = 0.5f;
        private bool _glitchSwapped, _glitchActive;
        private RawImage _static;
        private TextMeshProUGUI _stampText;

        // --- per-frame lamps ---
        private Lamp _lampLeft, _lampRight;
        private Knob _typeKnob, _rarityKnob;

        // --- trade chat bubbles ---
        private Bubble _bubbleMine, _bubbleTheirs;
        private bool _meLeft;

        // --- input ---
        private Hit _hovered;
        private Vector2 _mouse;     // GUI content space (top-left origin)
        private float _scroll;
        private bool _escape;
        private ScrollArea _drag;
        private Knob _knobDrag;
        private float _knobLastX;
        private const float KnobDegPerUnit = 1.1f; // dial: degrees of turn per point of drag
        private float _dragGrab;
        private CursorLockMode _prevLock;
        private bool _prevVisible;

        private static int _typeIndex, _rarityIndex;
        private int _errors;
        private bool _toastSticky, _partnerTryShown;
        private RectTransform _toastPanel;
        private CanvasGroup _toastPanelGroup;
        private string _toastStickyText;
        private RectTransform _confirm;
        private TextMeshProUGUI _confirmText;
        private Action _confirmYes;
        private bool _confirmDeal;
        private const float SnakeLoop = 5.3f, SnakeHole = 0.055f, SnakeFade = 0.012f;
        private Knob _padKnob;
        private bool _robotDrag;
        private float _robotDragX;
        private const int MirrorRows = 9;
        private const float MirrorRowH = 34f;
        private int _tryOnClicks;

        /// <summary>
        /// Reveals text at cps characters per second of age, clamped to the text length. With age
        /// 0.5 s at 42 cps, 21 characters show. It plays at most one tick per frame and only when a
        /// newly shown character is not whitespace. `typed` must be reset by the caller whenever
        /// the text is replaced, or the new text starts silent.
        /// </summary>
        private static int TypeOn(TMP_Text t, float age, float cps, ref int typed)
        {
            int total = t.text.Length;
            int vis = Mathf.Clamp(Mathf.FloorToInt(age * cps), 0, total);
            if (vis > typed)
            {
                for (int i = typed; i < vis; i++)
                {
                    if (!char.IsWhiteSpace(t.text[i]))
                    {
                        Sfx.TypeTick();
                        break; // one tick per frame, no matter how many letters land
                    }
                }
                // Progress is recorded even when every new character was whitespace, so those
                // characters never tick later.
                typed = vis;
            }
            t.maxVisibleCharacters = vis;
            return vis;
        }

        public static bool IsOpen => _instance != null && _instance._open;

        private bool AltView => _view != View.Trade;

        private RectTransform ViewRoot
            => _view == View.Archive ? _archive : _view == View.Mirror ? _mirror : _content;

        private Key DealMine => _meLeft ? _dealLeft : _dealRight;

        private Key DealTheirs => _meLeft ? _dealRight : _dealLeft;

        private Lamp LampMine => _meLeft ? _lampLeft : _lampRight;

        private Lamp LampTheirs => _meLeft ? _lampRight : _lampLeft;

        private static TradeManager M => TradeManager.Instance;
        /// <summary>
        /// Returns false whenever there is no current session.
        /// </summary>
        private static bool Trading => M.Current != null && M.Current.Phase == TradeManager.Phase.Trading;

        // ---------- lifecycle ----------

        private void Start()
        {
            _instance = this;
            _announcer = gameObject.AddComponent<DealAnnouncer>();
            M.SessionProposed += OnProposed;
            M.SessionAccepted += OnAccepted;
            M.SessionEnded += OnSessionEnded;
            M.DealCompleted += rec => _pendingRecord = rec;
            M.ChatReceived += OnChat;
            M.Hint += msg => { Toast(msg); Sfx.Deny(); };
            M.Notice += msg => Toast(msg);
            M.Changed += Refresh;
            CrtKit.HousingTexture(MonitorW, MonitorH, Inset, PanelTop, 46f, 30f);
        }

        private void OnProposed(TradeManager.Session s)
        {
            // The coordinator waits on the partner. A null partner name prints as empty.
            _announcer.ShowAsk(s.IsCoordinator ? "WAITING FOR " + (s.PartnerName ?? "").ToUpperInvariant() + "..." : "PRESS " + KeyInput.AcceptKey() + " TO TRADE");
        }

        private void OnAccepted(TradeManager.Session s)
        {
            // The session is captured, so if it ended or was replaced while the confirm animation
            // played, the terminal stays shut and IntroFinished is not sent for a stale session.
            _announcer.PlayConfirm(() => { if (M.Current != s) return; Open(); M.IntroFinished(); });
        }

        /// <summary>Failed-deal script lines: "Deal cancelled - X moved too far apart" and friends.</summary>
        private static string ResultSubtitle(string message)
        {
            // Null or empty messages, and messages with none of the known endings, give no
            // subtitle.
            if (string.IsNullOrEmpty(message)) return null;
            bool cancel = message.StartsWith("Deal cancelled");
            if (message.EndsWith("the truck is leaving")) return "THE TRUCK IS LEAVING";
            // A message not starting with "Deal cancelled" takes the name from the text before "
            // cancelled". For example, "X cancelled - knocked over" becomes "X GOT KNOCKED OVER".
            if (message.EndsWith("knocked over")) return cancel ? "YOU GOT KNOCKED OVER" : message.Substring(0, message.IndexOf(" cancelled")).ToUpperInvariant() + " GOT KNOCKED OVER";
            if (message.EndsWith("too far apart")) return "TOO FAR APART";
            return null;
        }

        private void OnSessionEnded(bool success, string message)
        {
            // A failure with no message while the terminal is closed is cleanup, so no result is
            // announced.
            if (message == null && !success && !_open) { _announcer.Stop(); return; } // cleanup, not a result
            _announcer.Stop();
            // A success while the terminal is open plays the finale instead of closing. The
            // announcer result and the toasts are skipped.
            if (success && _open) { StartFinale(); return; }
            Close();
            string sub = success ? null : ResultSubtitle(message);
            _announcer.PlayResult(success, success ? "DEAL!" : "NO DEAL", sub);
            // A failure text with no matching subtitle is shown as a toast so it is not lost.
            if (!success && sub == null && !string.IsNullOrEmpty(message)) Toast(message);
            if (success) Toast("Deal done - check your cosmetics.");
        }

        /// <summary>A quick message: a bubble on the sender's side of the desk, and a ping when it is the partner's.</summary>
        private void OnChat(int actor, int index)
        {
            // Chats are dropped while the terminal is closed, during the finale, or when the index
            // falls outside QuickMessages.
            if (!_open || _finale || index < 0 || index >= TradeManager.QuickMessages.Length) return;
            bool mine = actor == PhotonNetwork.LocalPlayer.ActorNumber;
            Bubble b = mine ? _bubbleMine : _bubbleTheirs;
            if (b == null) return;
            b.Text.text = TradeManager.QuickMessages[index];
            // These reset the type-in state so TypeOn replays the new text from its first
            // character.
            b.Text.maxVisibleCharacters = 0;
            b.Typed = 0;
            b.At = Time.unscaledTime;
            b.Rect.SetAsLastSibling(); // newest bubble floats above everything for its short life
            if (!mine) Sfx.Ping();
        }

        private void Update()
        {
            // The error count is never reset here. The first three errors are logged, and from the
            // third one on each error pauses the bridge and closes the terminal.
            try { UpdateInner(); }
            catch (Exception e)
            {
                _errors++;
                if (_errors <= 3) Plugin.Log.LogError("SkinTrade terminal error: " + e);
                if (_errors >= 3) // never let persistent trouble invert input or leave a phantom terminal on screen
                {
                    GameBridge.Pause("repeated terminal errors (" + e.GetBaseException().Message + ")");
                    // Close runs inside its own try so that a failure while tearing down cannot
                    // escape Update and repeat every frame.
                    try { if (_open) Close(); } catch { }
                }
            }
        }

        private void UpdateInner()
        {
            if (PhotonNetwork.InRoom && GameBridge.Ready) { Sfx.LogClipsOnce(); GameBridge.LogDiagnosticsOnce(); }
            // toasts, deal announcer, trade UI
            bool menuOpen = GameBridge.MenuOpen();
            // The status line is only relayed while the terminal and the game menu are both
            // closed.
            string status = _open || menuOpen ? null : M.Status;
            if (status != null) _statusSeenAt = Time.unscaledTime;
            else if (_toastSticky && !menuOpen && !_open && Time.unscaledTime - _statusSeenAt <= 0.4f)
                status = _toastStickyText; // another writer briefly cleared it: keep the sticky red up
            // A timed, non-sticky toast still on screen is not overwritten by the status line.
            bool urgent = _toast != null && !_toastSticky && _toastUntil > Time.unscaledTime;
            if (status != null)
            {
                // The status is re-toasted only when the text changes, so its type-in does not
                // restart every frame.
                if (!urgent && (!_toastSticky || _toast == null || _toastStickyText != status))
                    Toast(status, true);
            }
            else if (_toastSticky && Time.unscaledTime - _statusSeenAt > 0.4f) // the status is really gone: let go
            {
                _toastSticky = false;
                _toastStickyText = null;
                // A sticky toast whose status has vanished fades out within 0.6 s at most. An
                // already shorter remaining time is kept.
                _toastUntil = Mathf.Min(_toastUntil, Time.unscaledTime + 0.6f);
            }
            bool suppressed = _toast != null && _toastUntil > Time.unscaledTime && !menuOpen; // a toast still owns center stage
            if (_toast != null)
            {
                float left = _toastUntil - Time.unscaledTime;
                float age = Time.unscaledTime - _toastAt;
                _toast.gameObject.SetActive(left > 0f && !menuOpen);
                bool showPanel = left > 0f && !menuOpen && _open; // at the game menu the plate clears away as well
                _toastPanel.gameObject.SetActive(showPanel);
                if (left > 0f)
                {
                    TypeOn(_toast, age, ToastCps, ref _toastTyped); // the status types in, then lingers
                    // The alpha fades in over 0.15 s and fades out over the last 0.6 s. With
                    // 0.3 s left the second factor is SmoothStep at 0.5, which is 0.5.
                    // The cap of 10 keeps long sticky deadlines from overflowing the ramp.
                    _toast.alpha = Mathf.SmoothStep(0f, 1f, age / 0.15f) * Mathf.SmoothStep(0f, 1f, Mathf.Min(left, 10f) / 0.6f);
                    // the monitor's own alert panel springs in
                    float k = showPanel ? UiKit.Spring(age, 0.30f, 28f, 11f) : 1f;
                    if (showPanel)
                    {
                        _toastPanelGroup.alpha = _toast.alpha;
                        _toastPanel.localScale = Vector3.one * k;
                    }
                    _toast.transform.localScale = Vector3.one * k; // typeface grows while it types in, settles to 1 after
                }
            }
            // tells the partner whether this side is trying on
            TradeManager.LocalTryOn = _open && _view == View.Mirror;
            bool tryShown = _open && M.Current != null && M.Current.Phase == TradeManager.Phase.Trading && M.PartnerTryingOn;
            // The notice appears only on the merchandise view, and only when the partner's try-on
            // state flips.
            if (tryShown != _partnerTryShown && _open && M.Current != null && _view == View.Trade)
                Toast(tryShown ? PartnerUpper + " IS TRYING ON" : PartnerUpper + " IS BACK FROM TRY ON");
            _partnerTryShown = tryShown;
            UpdateGamepad();
            if (_canvas != null)
            {
                UpdateTargets(false);
                FitToScreen();
                UpdateGlassView();
                Animate();
            }
            if (_open)
            {
                IconFactory.Process(6);
                UpdateIcons();
            }
            if (_announcer != null)
            {
                // The prompt and invite are hidden while the terminal or menu is open. The invite
                // is also held back while a toast is showing.
                _announcer.SetPrompt(_open || menuOpen ? null : M.Prompt);
                _announcer.SetInvite(_open || menuOpen || suppressed ? null : M.Invite);
            }
        }

        private void LateUpdate()
        {
            if (!_open) return;
            // These are reapplied every frame while open, not just once on opening.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = !_padMode;
            GameBridge.SetGameInputBlocked(true);
            if (_finale)
            {
                // Escape is consumed, and all pending clicks are discarded while the finale runs.
                if (_escape) { _escape = false; EndFinale(); } // escape skips the rest of the finale
                _clicks.Clear();
                return;
            }
            // Escape (or the pad's B) does what the CANCEL key does: cancel, or BACK from another view.
            Hit back = _escape ? _hits.Find(h => h.Key == _cancel) : null;
            _escape = false;
            if (back != null && back.Enabled()) { back.OnClick(0); if (!_open) return; }
            // GUI y runs downward and screen y runs upward. At a height of 1080, GUI y 100 becomes
            // screen y 980.
            Vector2 screen = new Vector2(_mouse.x, Screen.height - _mouse.y); // GUI -> screen space
            UpdateKnobDrag();
            Hit under = null;
            if (_drag == null && _knobDrag == null)
            {
                foreach (var h in _hits)
                {
                    if (!h.Rect.gameObject.activeInHierarchy) continue;
                    if (ConfirmOpen && !h.Rect.IsChildOf(_confirm)) continue; // the confirm sheet owns all input
                    // Cancel stays reachable from every view. Other controls count only inside the
                    // active view's root.
                    if (AltView && h.Key != _cancel && !h.Rect.IsChildOf(ViewRoot)) continue; // the other view owns its input
                    if (h.Clip != null && !Contains(h.Clip, screen)) continue;
                    if (!Contains(h.Rect, screen)) continue;
                    under = h;
                    break; // hit list is ordered with the front-most things first
                }
            }
            // The hover sound plays only on entering a different, enabled control, not on leaving
            // one.
            if (under != _hovered && under != null && under.Enabled()) Sfx.Hover();
            _hovered = under;
            foreach (var h in _hits) h.Visual?.Invoke(h == _hovered);
            UpdateTooltip(screen);
            UpdateScrolling(screen);

            if (_clicks.Count == 0) return;
            int[] clicks = _clicks.ToArray(); // a click's own activation may swap the scene and open a sheet
            _clicks.Clear();              //   ... and the rest of that batch must not fire against the new one
            foreach (int button in clicks)
            {
                if (_hovered == null) continue;
                // Keys shake on every click, including disabled ones, so a denied press still
                // shows feedback.
                if (_hovered.Key != null) _hovered.Key.ShakeAt = Time.unscaledTime;
                if (!_hovered.Enabled())
                {
                    Sfx.Deny();
                    PadRumble("Deny");
                    continue;
                }
                if (_hovered.Key != null) { _hovered.Key.Held = true; Sfx.KeyDown(); PadRumble(_hovered.Key == _dealLeft || _hovered.Key == _dealRight || _hovered.Key == _cancel ? "BigButton" : "ConfirmTap"); }
                else if (_hovered.Knob == null) { Sfx.Click(); PadRumble("ConfirmTap"); }
                _hovered.OnClick?.Invoke(button);
                if (!_open) return; // this click tore the whole terminal down - the batch is moot
            }
        }

        /// <summary>
        /// Tracks the mouse and turns GUI events into clicks, drags, scrolling and escape while the terminal is up.
        /// </summary>
        private void OnGUI()
        {
            Event e = Event.current;
            if (e.type == EventType.MouseMove || e.type == EventType.MouseDrag || e.type == EventType.MouseDown)
            {
                // A real move (or any physical button) hands the ring cursor back to the hardware one.
                if ((e.mousePosition - _realMouse).magnitude > 2f) _padMode = false;
            }
            _realMouse = e.mousePosition;
            if (!_padMode) _mouse = _realMouse;
            if (!_open) return;
            // Only the left and right buttons become clicks. Other buttons pass through to the
            // game.
            if (e.type == EventType.MouseDown && (e.button == 0 || e.button == 1))
            {
                // A physical click takes over from the pad cursor.
                _padMode = false;
                _mouse = _realMouse;
                Vector2 guiPt = new Vector2(_mouse.x, Screen.height - _mouse.y);
                // A press on the robot starts dragging it
                if (e.button == 0 && OverRobot(guiPt)) { _robotDrag = true; _robotDragX = _mouse.x; e.Use(); return; }
                if (e.button == 0 && !_finale && (TryStartDrag(guiPt) || TryStartKnobDrag(guiPt))) // slider handles and the rotary knob win over key clicks
                {
                    e.Use();
                    return;
                }
                _clicks.Add(e.button);
                e.Use(); // the game must not also fire whatever is under this click
            }
            else if (e.type == EventType.MouseUp)
            {
                // Any release ends every drag and releases every held key, wherever the pointer
                // is.
                _robotDrag = false;
                _drag = null;
                EndKnobDrag();
                foreach (var k in AllKeys()) if (k.Held) { k.Held = false; Sfx.KeyUp(); }
            }
            else if (e.type == EventType.ScrollWheel)
            {
                // Wheel deltas accumulate here and the pad's right stick adds to the same total.
                _scroll += e.delta.y;
                e.Use();
            }
            else if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { _escape = true; e.Use(); }
        }

        /// <summary>
        /// The pad drives the same ring cursor a mouse does, across the whole screen: the left stick moves it,
        /// the d-pad jumps between controls, A clicks or grabs, X right-clicks, B backs out and the right stick scrolls.
        /// </summary>
        private void UpdateGamepad()
        {
            Pad.Poll();
            if (!_open) return;
            if (Pad.Active && !_padMode) { _padMode = true; _padPos = _mouse; } // first pad touch picks the cursor up
            if (!_padMode) { _padKnob = null; return; }
            // The frame time is capped at 0.05 s, so a stall moves the ring at most one twentieth
            // of a second's travel.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 1f / 20f); // no jump after a hitch
            if (_padKnob != null) // a held knob: LEFT/RIGHT turn it one step per press, A or B lets it go
            {
                if (AltView || _padKnob.Body == null || !_padKnob.Body.gameObject.activeInHierarchy) { _padKnob = null; }
                else
                {
                    if (Pad.LeftDown) TurnKnob(_padKnob, -1);
                    if (Pad.RightDown) TurnKnob(_padKnob, 1);
                    if (Pad.BDown || Pad.ADown) { _padKnob = null; Sfx.Click(); PadRumble("ConfirmTap"); }
                    return;
                }
            }
            // At a 2160-pixel-high screen the scale is 2, so the cursor crosses the same fraction
            // of the screen per second.
            float scale = Screen.height / MonitorH; // design rates feel the same at any resolution
            Vector2 stick = Pad.LeftStick;
            if (stick.sqrMagnitude > 0f)
            {
                // The speed curve uses the stick magnitude squared. At half tilt, 0.25 gives 380 +
                // 0.25 × 1120 = 660 points per second before scaling.
                float speed = Mathf.Lerp(380f, 1500f, stick.magnitude * stick.magnitude) * scale;
                if (_hovered != null && _knobDrag == null && _drag == null) speed *= 0.5f; // eases down over controls so thumbs do not overshoot
                _padPos += new Vector2(stick.x, -stick.y) * (speed * dt);
            }
            if (Pad.UpDown) JumpFocus(new Vector2(0f, 1f));
            if (Pad.DownDown) JumpFocus(new Vector2(0f, -1f));
            if (Pad.LeftDown) JumpFocus(new Vector2(-1f, 0f));
            if (Pad.RightDown) JumpFocus(new Vector2(1f, 0f));
            _padPos.x = Mathf.Clamp(_padPos.x, 0f, Screen.width);
            _padPos.y = Mathf.Clamp(_padPos.y, 0f, Screen.height); // the WHOLE physical screen, not just the panel
            _mouse = _padPos;
            Vector2 guiPt = new Vector2(_padPos.x, Screen.height - _padPos.y);
            if (Pad.ADown)
            {
                // The ring arms the same robot-grab path the mouse uses.
                if (OverRobot(guiPt)) { _robotDrag = true; _robotDragX = _padPos.x; }
                else if (!_finale && !AltView && _hovered?.Knob != null) // A on a knob takes hold of it
                {
                    _padKnob = _hovered.Knob;
                    Sfx.Click();
                    PadRumble("ConfirmTap");
                }
                else if (_finale || !TryStartDrag(guiPt)) _clicks.Add(0);
            }
            if (Pad.AUp)
            {
                _robotDrag = false;
                _drag = null;
                EndKnobDrag();
                foreach (var k in AllKeys()) if (k.Held) { k.Held = false; Sfx.KeyUp(); }
            }
            if (Pad.XDown) _clicks.Add(1);
            if (Pad.BDown) _escape = true;
            // Stick up gives a negative scroll. At full tilt that is 14 units per second, scaled
            // by the capped frame time.
            if (Mathf.Abs(Pad.RightStick.y) > 0f) _scroll += -Pad.RightStick.y * dt * 14f; // the shelf list scrolls
        }

        /// <summary>The d-pad nudge: walks every live control and lands on the nearest one in that direction.</summary>
        private void JumpFocus(Vector2 dir)
        {
            Vector2 ring = new Vector2(_padPos.x, Screen.height - _padPos.y);
            float best = float.MaxValue;
            bool found = false;
            Vector2 target = Vector2.zero;
            foreach (var h in _hits)
            {
                if (!h.Rect.gameObject.activeInHierarchy) continue;
                if (ConfirmOpen && !h.Rect.IsChildOf(_confirm)) continue;
                if (AltView && h.Key != _cancel && !h.Rect.IsChildOf(ViewRoot)) continue;
                if (AltView && h.Enabled != null && !h.Enabled.Invoke()) continue; // in the other views, only enabled controls
                if (_padKnob != null) continue; // a held knob takes the d-pad itself
                if (!ScreenCenter(h.Rect, out Vector2 c)) continue;
                if (h.Clip != null && !Contains(h.Clip, c)) continue; // scrolled out of view
                Vector2 delta = c - ring;
                float ahead = Vector2.Dot(delta, dir);
                // Targets must lie at least 10 design points ahead, which is 10 pixels at a height
                // of 1080. Otherwise the control under the ring could be picked again.
                if (ahead < 10f * Screen.height / MonitorH) continue; // behind the ring, no wrap-around surprises
                // Since dir is a unit axis, this cross product is the perpendicular distance from
                // the line of travel.
                float off = Mathf.Abs(delta.x * dir.y - delta.y * dir.x); // how far to the side it sits
                // Sideways offset costs 2.5 times as much as distance ahead, so a control straight
                // ahead beats a closer diagonal one.
                float score = ahead + off * 2.5f; // nearest in the pressed direction, biased to stay in line
                if (score < best) { best = score; target = c; found = true; }
            }
            if (!found) { Sfx.Deny(); PadRumble("Deny"); return; }
            // The target is converted back from screen space (y up) to the GUI space that _padPos
            // uses.
            _padPos = new Vector2(target.x, Screen.height - target.y); // the control's centre, already inside its own hit box
        }

        /// <summary>The interactive rect's centre on the physical screen, the way <see cref="LocalPoint"/> answers the mouse, just pointing the other way.</summary>
        private bool ScreenCenter(RectTransform rt, out Vector2 screen)
        {
            screen = Vector2.zero;
            Vector3[] world = new Vector3[4];
            rt.GetWorldCorners(world);
            // Corners 0 and 2 are opposite corners, so their midpoint is the rect's centre.
            Vector3 c = (world[0] + world[2]) * 0.5f;
            if (_glassRoot != null && rt.IsChildOf(_glassRoot))
            {
                if (_glassCam == null || _glassRt == null) return false;
                Vector2 pRt = _glassCam.WorldToScreenPoint(c);
                // The render-texture point is normalised to -1..1, bent by the same curvature as
                // the glass image, then mapped into the glass rect on the screen.
                Vector2 pRaw = CurvedRawImage.Warp(new Vector2(pRt.x / _glassRt.width, pRt.y / _glassRt.height) * 2f - Vector2.one, _glassImg.Curvature);
                screen = _glassMin + Vector2.Scale((pRaw + Vector2.one) * 0.5f, _glassSize);
                return true;
            }
            if (_termCam == null || _termRt == null) return false;
            Vector2 pcam = _termCam.WorldToScreenPoint(c);
            // This rescales from render-texture pixels to physical screen pixels, because the
            // texture size can differ from the screen size.
            screen = new Vector2(pcam.x * Screen.width / _termRt.width, pcam.y * Screen.height / _termRt.height);
            return true;
        }

        /// <summary>The pad's ring, drawn on the monitor canvas so it crosses everything. The hardware cursor is hidden by <see cref="LateUpdate"/>.</summary>
        private void AnimatePadCursor()
        {
            if (_canvas == null) return;
            if (_padCursor == null)
            {
                _padCursor = UiKit.Rect(_root, "PadCursor", Vector2.zero, Mid, Vector2.zero, new Vector2(34f, 34f));
                UiKit.Image(UiKit.Rect(_padCursor, "Shadow", Mid, Mid, new Vector2(1.5f, -1.5f), new Vector2(38f, 38f)), new Color(0f, 0f, 0f, 0.6f), CrtKit.Ring());
                UiKit.Image(UiKit.Stretch(_padCursor, "Ring"), Bright, CrtKit.Ring());
            }
            _padCursor.SetAsLastSibling();
            _padCursor.gameObject.SetActive(_padMode && _open);
            if (!_padMode) return;
            // The ring grows 18% over a control and shrinks to 85% while A is held, on top of the
            // resolution scale.
            float ringS = Screen.height / MonitorH * (_hovered != null ? 1.18f : 1f) * (Pad.AHeld ? 0.85f : 1f);
            _padCursor.anchoredPosition = new Vector2(_padPos.x, Screen.height - _padPos.y);
            // This eases 35% of the way each frame, so the settling speed depends on the frame
            // rate.
            _padCursor.localScale = Vector3.Lerp(_padCursor.localScale, new Vector3(ringS, ringS, 1f), 0.35f);
        }

        /// <summary>
        /// Rumble fires only in pad mode, so mouse clicks never shake a connected controller.
        /// </summary>
        private void PadRumble(string type) { if (_padMode) GameBridge.Rumble(type); }

        private IEnumerable<Key> AllKeys()
        {
            foreach (var k in new[] { _dealLeft, _dealRight, _cancel, _receiptsKey, _blockKey })
                if (k != null) yield return k;
            foreach (var k in _msgKeys) yield return k;
        }

        /// <summary>
        /// Returns false when the point cannot be mapped onto the rect's canvas.
        /// </summary>
        private bool Contains(RectTransform rt, Vector2 screenPt)
            => ToCanvasPoint(rt, screenPt, out var p, out var c) && RectTransformUtility.RectangleContainsScreenPoint(rt, p, c);

        private bool LocalPoint(RectTransform rt, Vector2 screenPt, out Vector2 local)
        {
            local = Vector2.zero;
            return ToCanvasPoint(rt, screenPt, out var p, out var c)
                   && RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, p, c, out local);
        }
    }
}
