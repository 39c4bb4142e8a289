/*
 * Runs a two-player skin and coin trade over Photon. Each client publishes its inventory,
 * hand-grab target, zone and similar flags as player custom properties. It uses those to detect a
 * mutual right-hand handshake, then negotiates through targeted RaiseEvent messages. The initiator
 * becomes coordinator: it owns the authoritative deal, validates every change and re-broadcasts
 * the full state, while the acceptor only sends requests and mirrors what it receives. After both
 * ready up and a countdown passes, the coordinator opens a deal room property. The acceptor then
 * escrows and reports Prepared, and the coordinator escrows and compare-and-sets the property to
 * commit. Both sides settle by reading that property, and escrow stranded by an interrupted deal
 * is settled later against the partner's published list of finished deals.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;

namespace SkinTrade
{
    /// <summary>
    /// Photon coordination of a skin trade: negotiation messages ride on RaiseEvent, the final
    /// commit/abort decision is a room property written with compare-and-set.
    /// </summary>
    internal sealed class TradeManager : MonoBehaviour, IOnEventCallback
    {
        /// <summary>
        /// Every message uses this one event code; OnEvent drops other codes, and the Magic string
        /// in payload slot 0 rejects foreign events that happen to share the code.
        /// </summary>
        public const byte EventCode = 147;
        private const string Magic = "SKT2";

        /// <summary>
        /// Player custom property keys. PropVersion doubles as the marker HasMod looks for, so any
        /// player publishing it counts as running the mod.
        /// </summary>
        private const string PropVersion = "skintrade.ver";
        private const string PropInventory = "skintrade.inv";
        private const string PropTokens = "skintrade.tok";
        private const string PropAssetCount = "skintrade.ac";
        private const string PropGrab = "skintrade.grab";
        private const string PropGrabSince = "skintrade.since";
        private const string PropWish = "skintrade.wish";
        private const string PropWith = "skintrade.with";
        private const string PropDone = "skintrade.done";
        private const string PropZone = "skintrade.zone";
        private const string PropBlocks = "skintrade.blocks";
        private const string PropWorn = "skintrade.worn";
        /// <summary>
        /// Internal so other classes can read these flags from Photon players directly.
        /// </summary>
        internal const string PropBusy = "skintrade.busy";
        internal const string PropTryOn = "skintrade.tryon";
        /// <summary>
        /// PropOff and PropOvertime are only read here: InviteModlessPlayers skips a player whose
        /// PropOff is true or who has any PropOvertime key.
        /// </summary>
        private const string PropOff = "skintrade.off";
        private const string PropOvertime = "overtime.ver";

        /// <summary>
        /// All timings are seconds of Time.unscaledTime. The coordinator commits once
        /// CountdownSeconds plus CountdownGrace have passed, i.e. 3.0 + 0.35 = 3.35 s after the
        /// countdown began.
        /// </summary>
        public const float CountdownSeconds = 3.0f;
        private const float CountdownGrace = 0.35f;
        /// <summary>
        /// In Committing, an abort is requested after ProgressTimeout, and the session is dropped
        /// locally FinalTimeout after that request, so a stuck commit ends after about 6 + 8 = 14
        /// s.
        /// </summary>
        private const float ProgressTimeout = 6f;
        private const float FinalTimeout = 8f;
        /// <summary>
        /// Applied by EndSession when the ending carried a message; silent endings use 0.4 s
        /// instead.
        /// </summary>
        private const float CooldownAfterSession = 4f;
        private const float GrabGrace = 0.35f;  // how long a last-known right-hand target survives
        /// <summary>
        /// An invite banner that was already shown stays up this long after the asker's grab stops
        /// being seen.
        /// </summary>
        private const float InviteGrace = 0.6f;

        private const string ModHint = "Get the SkinTrade mod to trade skins with me!";

        /// <summary>
        /// Sent as Cancel reasons and shown as "Deal cancelled: &lt;reason&gt;"; internal so other
        /// classes can compare a received reason against them.
        /// </summary>
        internal const string TruckReason = "the truck is leaving";
        internal const string KnockedReason = "knocked over";
        internal const string ApartReason = "too far apart";

        /// <summary>
        /// While true and a session exists, PropTryOn is published as true, editing is locked by
        /// CanEdit, and chat is neither sent nor shown.
        /// </summary>
        public static bool LocalTryOn;

        private float _nextPublish;
        /// <summary>
        /// Fields named _published* hold the last value written to a property; their -1 or
        /// int.MinValue starting values differ from any real value, so the first pass always writes
        /// them.
        /// </summary>
        private int _publishedBusy = -1;
        private int _publishedBlocksVersion = -1;
        private string _publishedRoom;
        /// <summary>
        /// Photon server timestamp taken when the local grab target last changed, published as
        /// PropGrabSince so both players can tell who reached out first.
        /// </summary>
        private int _grabSince;
        private int _hintTarget;
        private float _hintSince;
        /// <summary>
        /// ResolvePending runs when unscaled time passes this, then it is pushed 2 s ahead.
        /// </summary>
        private float _nextResolve;
        private bool _pendingNoticeShown;
        /// <summary>
        /// Actor whose blocked status is being shown, and when that grab began; HandleBlocked waits
        /// HandshakeSeconds before prompting.
        /// </summary>
        private int _blockTarget;
        private float _blockSince;
        /// <summary>
        /// Actor currently in a mutual grab and when it started; a proposal is sent once it has
        /// lasted Plugin.HandshakeSeconds.
        /// </summary>
        private int _mutualWith;
        private float _mutualSince;
        private int _publishedWornSig = int.MinValue;
        private readonly System.Random _rng = new System.Random();
        private int _lastInvSignature = int.MinValue;
        private int _publishedActor = -1;
        private int _publishedGrab = -1;
        private int _lastGrabTarget;
        /// <summary>
        /// When the mutual grab broke during Proposed, or -1 while intact; a break longer than
        /// GrabGrace cancels the proposal.
        /// </summary>
        private float _brokenSince = -1f;
        /// <summary>
        /// When the partner first went beyond 1.3 times MaxDistance, or -1; more than 0.5 s apart
        /// cancels the deal.
        /// </summary>
        private float _apartSince = -1f;
        /// <summary>
        /// Until this time no prompt, invite or handshake is processed and incoming proposals are
        /// refused.
        /// </summary>
        private float _cooldownUntil;
        /// <summary>
        /// Set after a successful or messaged session end, or after an unblock, so the same held
        /// grab cannot reopen a deal; cleared once the published grab drops to 0.
        /// </summary>
        private bool _needRelease;
        /// <summary>
        /// Counts exceptions caught in Update across the component's life.
        /// </summary>
        private int _errors;
        /// <summary>
        /// These room fields are compared by reference with PhotonNetwork.CurrentRoom so each
        /// notice or reset happens once per room object.
        /// </summary>
        private object _pauseHintRoom;
        private object _versionRoom;
        private int _publishedWishVersion = -1;
        private int _publishedWith = -1;
        /// <summary>
        /// Starts 9 s in the past so the first quick chat is never throttled.
        /// </summary>
        private float _lastChat = -9f;
        private string _lastMonster;
        private string _safetyLine;
        private bool _safetyShowing;
        private int _inviteFrom;
        private float _inviteSince;
        /// <summary>
        /// Last time the current asker was still seen grabbing the local player; InviteGrace is
        /// measured from here.
        /// </summary>
        private float _inviteSeen;
        private bool _inviteShown;
        private readonly Dictionary<int, float> _hintShown = new Dictionary<int, float>();
        private int _publishedDoneVersion = -1;
        private int _publishedZone = -1;
        private float _tooFarSince = -1f;
        private object _hintRoom;
        private float _lastGrabTime = -99f;
        private float _versionReadySince = -1f;
        private int _lastSafety = -1;

        // lobby players without the mod — one chat line per sitting
        private readonly Dictionary<int, float> _seenFor = new Dictionary<int, float>();
        /// <summary>
        /// Actors already covered by a posted chat hint; cleared together with _seenFor when the
        /// room changes.
        /// </summary>
        private readonly HashSet<int> _hinted = new HashSet<int>();
        /// <summary>
        /// Starts far in the past so the first hint is not held back by the 120 s spacing.
        /// </summary>
        private float _lastModHint = -999f;
        /// <summary>
        /// One-sided grab tracking for WaitHint: the partner being waited on, the last one lost,
        /// and the times of both.
        /// </summary>
        private int _oneSidedWith;
        private int _oneSidedLostWith;
        private float _oneSidedSince;
        private float _oneSidedLostAt = -99f;
        private int _publishedTryOn = -1;

        /// <summary>
        /// Static map from actor number to the unscaled time until which HasBlockedMe reports true,
        /// filled when a partner answers with a "blocked" Cancel.
        /// </summary>
        private static readonly Dictionary<int, float> _refusedBy = new Dictionary<int, float>();

        /// <summary>
        /// Chat travels as an index into this array, so every client must keep the same order and
        /// length.
        /// </summary>
        public static readonly string[] QuickMessages = new string[] { "+1 COIN?", "MORE!", "NO WAY!", "OK!" };

        /// <summary>
        /// The entry containing {0} is filled with a monster name by NextSafetyLine.
        /// </summary>
        private static readonly string[] SafetyLines = new string[]
        {
            "SAFETY FIRST: TRADING ONLY INSIDE THE TRUCK!",
            "EXTRACT FIRST, SHAKE HANDS LATER!",
            "MONSTERS DON'T WAIT FOR HANDSHAKES. TRADE IN THE TRUCK!",
            "THAT HAND COULD BE A MONSTER. PLEASE TRADE INSIDE THE TRUCK.",
            "THE COMPANY VALUES YOUR SAFETY. MOSTLY YOUR LOOT. TRUCK ONLY!",
            "THE TAXMAN DOES NOT APPROVE OF FIELD TRADING. GET IN THE TRUCK!",
            "TRADING ONLY IN THE TRUCK. NO EXCEPTIONS. NOT EVEN FOR HATS.",
            "NO TRADING IN THE FIELD. {0} IS WATCHING.",
        };

        /// <summary>
        /// Fallback pool for the {0} slot when GameBridge.MonsterNames yields fewer than three
        /// names.
        /// </summary>
        private static readonly string[] Monsters = new string[]
        {
            "HUNTSMAN", "ROBE", "PEEPER", "HEADMAN", "CHEF", "BOWTIE", "CLOWN", "REAPER", "SHADOW CHILD", "SPEWER",
            "RUGRAT", "UPSCREAM", "MENTALIST", "TRUDGE", "HIDDEN", "GNOME", "APEX PREDATOR", "ANIMAL", "BANGER", "PONY",
        };

        /// <summary>
        /// Sent as an int in payload slot 1; the numbers are the wire format shared with other
        /// clients.
        /// </summary>
        private enum Msg
        {
            Propose = 1,
            State = 2,
            Toggle = 3,
            Ready = 4,
            Commit = 5,
            Done = 6,
            Cancel = 7,
            Accept = 8,
            Countdown = 9,
            Chat = 10,
            Prepared = 11,
            Celebrate = 12,
        }

        /// <summary>
        /// Declaration order matters: SendChat and OnEvent compare phases with &lt; and &gt;=, so
        /// Trading and Countdown count as "at least Trading".
        /// </summary>
        public enum Phase
        {
            Proposed,
            Intro,
            Trading,
            Countdown,
            Committing,
        }

        // --- per-session state

        public sealed class Session
        {
            /// <summary>
            /// A random positive int picked by the coordinator; it filters incoming messages and
            /// names the deal's room property.
            /// </summary>
            public int Id;
            public int Partner;
            public string PartnerName;
            public bool IsCoordinator;      // initiator = coordinator
            public Phase Phase;
            public float StartedAt;
            /// <summary>
            /// Start of Committing on this client, the base for ProgressTimeout in WatchCommit.
            /// </summary>
            public float CommitStartedAt;
            /// <summary>
            /// Start of the countdown on this client; only the coordinator's value decides when
            /// Commit runs.
            /// </summary>
            public float CountdownAt;
            public bool Prepared;           // my escrow is done
            public bool AwaitOpen;          // acceptor waiting for the deal to open
            /// <summary>
            /// Level and game-state snapshots taken at creation; SessionWatchdog cancels the deal
            /// once either differs.
            /// </summary>
            public object LevelToken;
            public string StateToken;
            public int Rev;                 // bumped at every skin/token change — stale Ready/Commit are ignored
            /// <summary>
            /// Token counts per rarity index, sized to GameBridge.RarityValues.Count. All side
            /// fields are from the local player's view, so on the acceptor they are the
            /// coordinator's fields swapped.
            /// </summary>
            public int[] MyTokens;
            public int[] TheirTokens;
            // Who added what — only your own shows in your lists.
            public int[] MyTokByMe;
            /// <summary>
            /// On the acceptor both ByMe arrays are recomputed by OnState from the coordinator's
            /// contributions rather than kept locally.
            /// </summary>
            public int[] TheirTokByMe;
            /// <summary>
            /// Both flags are cleared on every accepted change by ApplyToggle and DropWorn.
            /// </summary>
            public bool MyReady;
            public bool TheirReady;
            /// <summary>
            /// -1 means no abort requested yet; RequestAbort sets it once and WatchCommit measures
            /// FinalTimeout from it.
            /// </summary>
            public float AbortRequestedAt = -1f;
            public HashSet<int> MySkins = new HashSet<int>();
            public HashSet<int> TheirSkins = new HashSet<int>();
            /// <summary>
            /// One set covers both sides, because ApplyToggle refuses a skin the other side already
            /// owns.
            /// </summary>
            public HashSet<int> SkinsByMe = new HashSet<int>();
            /// <summary>
            /// PressDeal requires this, so an empty deal can never be readied.
            /// </summary>
            public bool HasContent
            {
                get
                {
                    return MySkins.Count > 0 || TheirSkins.Count > 0
                        || MyTokens.Any(c => c > 0) || TheirTokens.Any(c => c > 0);
                }
            }
        }

        /// <summary>
        /// Receipt of a finished deal as built by BuildRecord, with the local player always on the
        /// left.
        /// </summary>
        public sealed class DealRecord
        {
            public int Id;
            public DateTime Time;
            public string LeftName;
            public string RightName;
            public bool MeLeft;
            public List<string> LeftGave = new List<string>();
            public List<string> RightGave = new List<string>();

            /// <summary>Only one side gave something.</summary>
            public bool Gift
            {
                // True when exactly one side gave: left 2 items and right none gives (false) !=
                // (true), which is true; two empty lists give false.
                get { return (LeftGave.Count == 0) != (RightGave.Count == 0); }
            }

            public string Giver
            {
                // Meant for gifts; when neither side gave anything it falls back to RightName.
                get { return LeftGave.Count > 0 ? LeftName : RightName; }
            }

            public string Receiver
            {
                get { return LeftGave.Count > 0 ? RightName : LeftName; }
            }

            /// <summary>
            /// Seven pipe-separated fields in a fixed order; names and items are percent-escaped so
            /// a '|' or ',' inside them cannot split the line. Time is written as raw ticks.
            /// </summary>
            public string Serialize()
            {
                return string.Join("|", new string[]
                {
                    Id.ToString(), Time.Ticks.ToString(), Esc(LeftName), Esc(RightName),
                    string.Join(",", LeftGave.Select(Esc)), string.Join(",", RightGave.Select(Esc)),
                    MeLeft ? "1" : "0",
                });
            }

            /// <summary>
            /// Returns null for a null or short line and for any number or escape that fails to
            /// parse; fields past the seventh are ignored.
            /// </summary>
            public static DealRecord Parse(string line)
            {
                try
                {
                    string[] parts = (line ?? "").Split('|');
                    if (parts.Length < 7) return null;
                    return new DealRecord
                    {
                        Id = int.Parse(parts[0]),
                        Time = new DateTime(long.Parse(parts[1])),
                        LeftName = Unesc(parts[2]),
                        RightName = Unesc(parts[3]),
                        LeftGave = SplitList(parts[4]),
                        RightGave = SplitList(parts[5]),
                        MeLeft = parts[6] == "1",
                    };
                }
                catch
                {
                    return null;
                }
            }

            private static List<string> SplitList(string s)
            {
                // RemoveEmptyEntries turns an empty field into an empty list, so a deal side with
                // nothing in it round-trips as empty.
                return s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Unesc).ToList();
            }

            private static string Esc(string s) { return Uri.EscapeDataString(s ?? ""); }

            private static string Unesc(string s) { return Uri.UnescapeDataString(s ?? ""); }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                // Only the last five digits of the id are printed, zero-padded: id 1234567 prints
                // as #34567.
                sb.AppendLine(string.Format("SKINTRADE RECEIPT  #{0:00000}", Id % 100000));
                sb.AppendLine(Time.ToString("yyyy-MM-dd  HH:mm:ss"));
                sb.AppendLine(LeftName + " GAVE:");
                // DefaultIfEmpty prints a single NOTHING line for an empty side.
                foreach (string item in LeftGave.DefaultIfEmpty("NOTHING")) sb.AppendLine("  - " + item);
                sb.AppendLine(RightName + " GAVE:");
                foreach (string item in RightGave.DefaultIfEmpty("NOTHING")) sb.AppendLine("  - " + item);
                // Any deal that is not one-sided, including one where neither side gave, prints
                // APPROVED.
                sb.Append(Gift ? "GIFT" : "APPROVED");
                return sb.ToString();
            }
        }

        /// <summary>
        /// Set in Awake, so the most recently awakened component is the one returned.
        /// </summary>
        public static TradeManager Instance { get; private set; }

        /// <summary>
        /// Null whenever no deal is running; most public methods return early on null.
        /// </summary>
        public Session Current { get; private set; }

        /// <summary>Fires at every state change – the UI refreshes itself from Current.</summary>
        public event Action Changed;
        public event Action<Session> SessionProposed;
        public event Action<Session> SessionAccepted;
        public event Action<DealRecord> DealCompleted;
        public event Action<int, int> ChatReceived;    // sender, QuickMessages index
        public event Action<string> Hint;              // short notice
        public event Action<string> Notice;
        public event Action<int, int> Celebration;     // runner, giver
        /// <summary>
        /// The bool is success; a null message means a silent ending such as a released handshake.
        /// </summary>
        public event Action<bool, string> SessionEnded;

        /// <summary>
        /// Prompt, Status and Invite are recomputed every frame by UpdateInner and its helpers.
        /// </summary>
        public string Prompt { get; private set; }

        /// <summary>What's wrong, one line (a handshake in progress, a safety note…).</summary>
        public string Status { get; private set; }

        public string Invite { get; private set; }

        /// <summary>
        /// Null both without a session and once the partner has left the room.
        /// </summary>
        public Photon.Realtime.Player PartnerPlayer
        {
            get { return Current == null ? null : PlayerByActor(Current.Partner); }
        }

        /// <summary>
        /// A negative distance is treated as unknown and never too far. The factor scales
        /// Plugin.MaxDistance: with a MaxDistance of 2 and factor 1.3, only distances above 2.6
        /// count.
        /// </summary>
        private static bool TooFar(int actor, float factor)
        {
            float d = GameBridge.DistanceTo(actor);
            return d >= 0f && d > Plugin.MaxDistance * factor;
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnEnable()
        {
            // OnEvent is only called while the component is enabled and registered.
            PhotonNetwork.AddCallbackTarget(this);
        }

        private void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        private void OnApplicationQuit()
        {
            // A committing deal is moved from open to abort by compare-and-set, so a commit
            // already written stands; earlier phases just tell the partner.
            if (Current == null || !PhotonNetwork.InRoom) return;
            if (Current.Phase == Phase.Committing) SetDealState(Current.Id, "abort", "open");
            else Send(Current.Partner, Msg.Cancel, Current.Id, "left the game");
            PhotonNetwork.SendAllOutgoingCommands();      // the quit may not wait for the next frame
        }

        private void Update()
        {
            // Every frame's logic runs inside one try, so an exception skips the rest of that
            // frame.
            try { UpdateInner(); }
            catch (Exception e)
            {
                // After a few errors the mod pauses itself with a message instead of failing silently.
                _errors++;
                // The first three errors are logged; the third and every later one also pause the
                // mod, after which UpdateInner stops at HandlePaused while GameBridge.PauseReason
                // is set.
                if (_errors <= 3) Plugin.Log.LogError("SkinTrade error: " + e);
                if (_errors >= 3)
                    GameBridge.Pause("repeated errors (" + e.GetBaseException().Message + ")");
            }
        }

        private static System.Version ParseVersion(object v)
        {
            // Null for non-string values and for strings System.Version cannot parse.
            try { return v is string s ? new System.Version(s) : null; } catch { return null; }
        }

        private void CheckVersions()
        {
            // Skipped during a session and once the notice has been shown in this room; a room
            // with no newer version is rechecked every frame.
            if (_versionRoom == PhotonNetwork.CurrentRoom || Current != null) return;
            System.Version mine = ParseVersion(Plugin.Version);
            bool newer = false;
            foreach (Photon.Realtime.Player other in PhotonNetwork.PlayerListOthers)
            {
                System.Version theirs = ParseVersion(other?.CustomProperties[PropVersion]);
                if (mine != null && theirs != null && theirs > mine) { newer = true; break; }
            }
            // The notice waits until the player is out of a level, no menu or trade window is open
            // and the local avatar exists.
            bool ready = newer && !GameBridge.RunIsLevel() && !GameBridge.MenuOpen() && !TradeWindow.IsOpen
                && PhotonNetwork.LocalPlayer != null && GameBridge.AvatarOf(PhotonNetwork.LocalPlayer.ActorNumber) != null;
            if (!ready) { _versionReadySince = -1f; return; }
            if (_versionReadySince < 0f) _versionReadySince = Time.unscaledTime;
            // The conditions must hold for 4 continuous seconds; any frame that fails them resets
            // the timer to -1.
            if (Time.unscaledTime - _versionReadySince < 4f) return;
            _versionRoom = PhotonNetwork.CurrentRoom;
            Notice?.Invoke("SKINTRADE UPDATE AVAILABLE - UPDATE IT IN YOUR MOD MANAGER");
            Plugin.Log.LogInfo("Someone in this lobby has a newer SkinTrade version - update hint shown.");
        }

        private bool HandlePaused()
        {
            // Returns true while paused so UpdateInner skips everything else.
            if (GameBridge.PauseReason == null) return false;
            Prompt = null;
            Invite = null;
            // Committing or escrowed deals keep their watchdog so escrow can still settle, with
            // its exceptions swallowed; any earlier deal is cancelled.
            if (Current != null)
            {
                // A deal that is already committing or escrowed still needs its watchdog to settle it.
                if (Current.Phase == Phase.Committing || Current.Prepared)
                {
                    try { SessionWatchdog(); } catch { }
                }
                else
                {
                    Cancel("paused");
                }
            }
            // The paused notice is shown once per room, and only once GameBridge.Ready.
            if (PhotonNetwork.InRoom && _pauseHintRoom != PhotonNetwork.CurrentRoom && GameBridge.Ready)
            {
                _pauseHintRoom = PhotonNetwork.CurrentRoom;
                Notice?.Invoke("SKINTRADE IS PAUSED - WAITING FOR AN UPDATE");
            }
            return true;
        }

        private void UpdateInner()
        {
            // Cleared first so only conditions detected this frame can set it.
            Status = null;
            if (HandlePaused()) return;

            // Out of a room: the session ends locally. An escrowed deal keeps its pending record,
            // and clearing _publishedRoom forces a full republish after rejoining.
            if (!PhotonNetwork.InRoom)
            {
                Prompt = null;
                Invite = null;
                if (Current != null)
                    EndSession(false,
                        Current.Prepared ? "Connection lost - your items are reserved until you meet " + Current.PartnerName + " again." : null);
                _publishedRoom = null;
                return;
            }

            // Runs first so _publishedGrab reflects this frame's grab before the invite, prompt
            // and handshake logic read it.
            PublishProperties();
            CheckVersions();
            if (GameBridge.Ready) GameBridge.MonsterNames();

            InviteModlessPlayers();
            ShowReaching();
            UpdatePrompt();
            UpdateInvite();
            // ResolvePending is throttled to once every 2 s.
            if (Time.unscaledTime >= _nextResolve) { _nextResolve = Time.unscaledTime + 2f; ResolvePending(); }

            if (Current != null)
            {
                // BlockMap is called every frame once the deal is past Proposed.
                if (Current.Phase != Phase.Proposed) GameBridge.BlockMap();
                SessionWatchdog();
            }
            else
            {
                DetectHandshake();
                // Once the status stops showing the safety line, the next outside handshake picks
                // a fresh line.
                if (Status == null || !Status.Equals(_safetyLine)) _safetyShowing = false;
            }
        }

        /// <summary>One room property per player, updated only on change.</summary>
        private void PublishProperties()
        {
            int actor = PhotonNetwork.LocalPlayer.ActorNumber;
            string room = PhotonNetwork.CurrentRoom?.Name;
            // A changed room name or actor number forces every property to be written again, for
            // example after rejoining.
            bool force = room != _publishedRoom || actor != _publishedActor;

            // While in a deal or with a trade UI open, the published grab is 0.
            bool inSession = (Current != null && Current.Phase != Phase.Proposed) || TradeWindow.IsOpen || SkinTradeMenu.IsOpen;
            int grabbed = GameBridge.Ready && !inSession
                ? GameBridge.LocalGrabTargetActor() : 0;
            // If the grab target reads 0 for a moment but the same player was grabbed within
            // GrabGrace (0.35 s), is still present and the pose is fine, the old target is kept.
            // This stops a flicker from resetting _grabSince and breaking a mutual handshake.
            if (grabbed != 0) { _lastGrabTarget = grabbed; _lastGrabTime = Time.unscaledTime; }
            else if (!inSession && _publishedGrab > 0 && _lastGrabTarget == _publishedGrab
                     && Time.unscaledTime - _lastGrabTime < GrabGrace
                     && PlayerByActor(_publishedGrab) != null && GameBridge.LocalPoseOk())
                grabbed = _publishedGrab;

            // Diagnostics only: the room flag is read by reflection and logged as unknown when
            // absent.
            if (force && Plugin.Diagnostics && PhotonNetwork.CurrentRoom != null)
            {
                System.Reflection.PropertyInfo broadcast = PhotonNetwork.CurrentRoom.GetType().GetProperty("BroadcastPropertiesChangeToAll");
                Plugin.Log.LogInfo("[Diagnostics] room BroadcastPropertiesChangeToAll = "
                    + (broadcast?.GetValue(PhotonNetwork.CurrentRoom) ?? "unknown"));
            }

            Hashtable props = new Hashtable();

            // Grab and its timestamp travel together. The timestamp changes only when the target
            // does, so a forced republish keeps the original time used for the who-proposes
            // decision.
            if (grabbed != _publishedGrab || force)
            {
                if (grabbed != _publishedGrab)
                {
                    _grabSince = PhotonNetwork.ServerTimestamp;
                    if (Plugin.Diagnostics)
                        Plugin.Log.LogInfo(grabbed > 0
                            ? "[Diagnostics] reaching out to " + (PlayerByActor(grabbed)?.NickName ?? "?") + " (actor " + grabbed + ")"
                            : "[Diagnostics] hand withdrawn");
                }
                props[PropGrab] = grabbed;
                props[PropGrabSince] = _grabSince;
                _publishedGrab = grabbed;
            }

            // Inventory is checked at most once per second and only sent when its signature
            // changed or on force.
            if ((Time.unscaledTime >= _nextPublish || force) && GameBridge.Ready)
            {
                _nextPublish = Time.unscaledTime + 1f;
                // Only tradeable unlocks are published; ApplyToggle on the partner's coordinator
                // reads this list as proof of ownership.
                int[] inventory = GameBridge.Unlocks.Where(GameBridge.IsTradeable).ToArray();
                int[] tokens = GameBridge.TokenCounts();
                int signature = Signature(inventory, tokens);
                if (signature != _lastInvSignature || force)
                {
                    props[PropVersion] = Plugin.Version;
                    props[PropInventory] = inventory;
                    props[PropTokens] = tokens;
                    props[PropAssetCount] = GameBridge.AssetCount;
                    // _publishedRoom and _publishedActor only change here, so force stays true on
                    // later frames until GameBridge.Ready lets this block run.
                    _lastInvSignature = signature;
                    _publishedRoom = room;
                    _publishedActor = actor;
                }
            }

            if (Storage.BlockedVersion != _publishedBlocksVersion || force)
            {
                // Blocked identity keys ("uid:" or "nick:" strings) that other clients search in
                // HasBlockedMe.
                props[PropBlocks] = Storage.Blocked.Keys.ToArray();
                _publishedBlocksVersion = Storage.BlockedVersion;
            }

            if (GameBridge.Ready)
            {
                // Worn items reuse Signature with an empty token list to detect changes.
                int[] worn = GameBridge.EquippedList().ToArray();
                int sig = Signature(worn, Array.Empty<int>());
                if (sig != _publishedWornSig || force) { props[PropWorn] = worn; _publishedWornSig = sig; }
            }

            if ((Storage.WishlistVersion != _publishedWishVersion || force) && GameBridge.Ready)
            {
                props[PropWish] = Storage.WishIds();
                _publishedWishVersion = Storage.WishlistVersion;
            }

            // Try-on is published only while a session exists.
            int tryOn = LocalTryOn && Current != null ? 1 : 0;
            if (tryOn != _publishedTryOn || force) { props[PropTryOn] = tryOn == 1; _publishedTryOn = tryOn; }

            // PropBusy is true whenever GameBridge.LocalPoseOk fails.
            int busy = GameBridge.LocalPoseOk() ? 0 : 1;
            if (busy != _publishedBusy || force) { props[PropBusy] = busy == 1; _publishedBusy = busy; }

            int zone = GameBridge.CanTradeHere() ? 1 : 0;
            if (zone != _publishedZone || force) { props[PropZone] = zone == 1; _publishedZone = zone; }

            // The finished-deal list lets a partner holding stranded escrow decide in
            // ResolvePending whether the deal committed on this side.
            if (Storage.DoneVersion != _publishedDoneVersion || force)
            {
                props[PropDone] = Storage.DoneDeals.ToArray();
                _publishedDoneVersion = Storage.DoneVersion;
            }

            // who I'm trading with
            int with = Current != null && Current.Phase != Phase.Proposed ? Current.Partner : 0;
            // Partner actor once past Proposed, else 0. Others skip busy players through
            // TradingWith, and ResolvePending waits while a partner is still trading with us.
            if (with != _publishedWith || force) { props[PropWith] = with; _publishedWith = with; }

            // All changes go out in one SetCustomProperties call, and nothing is sent when the
            // table is empty.
            if (props.Count > 0)
                PhotonNetwork.LocalPlayer.SetCustomProperties(props);
        }

        private void ShowReaching()
        {
            if (!GameBridge.Ready) return;
            // The local reach pose follows the published grab; others get it only when they
            // publish a grab target and run the mod.
            if (_publishedGrab > 0)
                GameBridge.ReachPose(PhotonNetwork.LocalPlayer.ActorNumber);
            foreach (Photon.Realtime.Player other in PhotonNetwork.PlayerListOthers)
                if (GrabOf(other) != 0 && HasMod(other))
                    GameBridge.ReachPose(other.ActorNumber);
        }

        /// <summary>The key for reaching out — display-only.</summary>
        public static string GrabKey()
        {
            // Display text for the Grab binding, with fallbacks passed to GameBridge.KeyText.
            return GameBridge.KeyText("Grab", "LEFT CLICK", "GRAB");
        }

        private string NextSafetyLine()
        {
            // Redraws until the line differs from the previous one, when more than one line
            // exists.
            int pick; do { pick = _rng.Next(SafetyLines.Length); } while (pick == _lastSafety && SafetyLines.Length > 1);
            _lastSafety = pick;
            if (!SafetyLines[pick].Contains("{0}")) return SafetyLines[pick];
            List<string> live = GameBridge.MonsterNames();
            // Live monster names are used when at least three are known, otherwise the fixed list;
            // the same name is not picked twice in a row.
            string[] pool = live != null && live.Count >= 3 ? live.ToArray() : Monsters;
            string m; do { m = pool[_rng.Next(pool.Length)]; } while (m == _lastMonster && pool.Length > 1);
            _lastMonster = m;
            return string.Format(SafetyLines[pick], m);
        }

        /// <summary>Someone is holding out a hand towards the local player's right hand.</summary>
        private void UpdateInvite()
        {
            // Only someone grabbing the local player produces an invite, and the banner is cleared
            // during a session or the cooldown.
            Invite = null;
            if (Current != null || !GameBridge.Ready || Time.unscaledTime < _cooldownUntil)
            {
                _inviteFrom = 0; _inviteShown = false;
                return;
            }

            int me = PhotonNetwork.LocalPlayer.ActorNumber;
            Photon.Realtime.Player asker = null;
            foreach (Photon.Realtime.Player other in PhotonNetwork.PlayerListOthers)
            {
                // An asker must grab the local player, run the mod with the same cosmetic set, not
                // be trading, have a valid pose, and not be blocked in either direction.
                if (GrabOf(other) != me || !HasMod(other)
                    || !SameCosmeticSet(other) || TradingWith(other) != 0 || !GameBridge.HandshakePoseOk(other.ActorNumber)
                    || Storage.IsBlocked(IdentityOf(other)) || HasBlockedMe(other)) continue;
                // If the local player is already grabbing this asker back, the invite is skipped
                // and the handshake logic takes over.
                if (_publishedGrab == other.ActorNumber) continue;
                asker = other;
                break;
            }
            // No current asker: a banner already shown stays for InviteGrace (0.6 s) after the
            // asker was last seen, unless a block appeared meanwhile.
            if (asker == null)
            {
                Photon.Realtime.Player still = _inviteFrom != 0 && _inviteShown
                    && Time.unscaledTime - _inviteSeen < InviteGrace ? PlayerByActor(_inviteFrom) : null;
                if (still == null || Storage.IsBlocked(IdentityOf(still)) || HasBlockedMe(still))
                { _inviteFrom = 0; _inviteShown = false; return; }
                asker = still;
            }
            else
            {
                // A new asker restarts the timer and must persist 0.25 s before the banner
                // appears.
                if (_inviteFrom != asker.ActorNumber)
                {
                    _inviteFrom = asker.ActorNumber;
                    _inviteSince = Time.unscaledTime;
                    _inviteShown = false;
                }
                _inviteSeen = Time.unscaledTime;
                if (Time.unscaledTime - _inviteSince < .25f) return;
            }
            _inviteShown = true;
            // The second line is scaled down with a size tag in the text.
            Invite = (asker.NickName ?? "PLAYER").ToUpperInvariant() + " WANTS TO TRADE\n<size=60%>GRAB THEIR RIGHT HAND</size>";
        }

        private void UpdatePrompt()
        {
            Prompt = null;
            if (Current != null || !GameBridge.Ready || Time.unscaledTime < _cooldownUntil) return;

            // Prompts only concern the player being looked at, and nothing is shown when that
            // player's handshake pose is invalid.
            int looked = GameBridge.LookTargetActor();
            if (looked != 0 && !GameBridge.HandshakePoseOk(looked)) return;
            Photon.Realtime.Player target = looked != 0 ? PlayerByActor(looked) : null;
            if (target == null || !HasMod(target) || !SameCosmeticSet(target) || Storage.IsBlocked(IdentityOf(target))) return;

            // No prompt while out of range, outside the trading zone, or when the target published
            // that it is outside.
            if (TooFar(looked, 1.0f) || !GameBridge.CanTradeHere() || !ZoneOk(target)) return;

            bool holding = GameBridge.GameKeyHeld("Grab");
            // A block by the target is reported only while holding grab or aiming at the right
            // hand.
            if (HasBlockedMe(target))
            {
                if (holding || GameBridge.LookPartNow == GameBridge.LookPart.RightHand)
                    Prompt = (target.NickName ?? "PLAYER").ToUpperInvariant() + " HAS BLOCKED YOU - NO TRADING";
                return;
            }
            // Once the local player is reaching out, the handshake status messages replace
            // prompts.
            if (_publishedGrab > 0) return;

            // The left hand and body only get a correction while grab is held; the right hand gets
            // the instruction only while not holding.
            switch (GameBridge.LookPartNow)
            {
                case GameBridge.LookPart.RightHand:
                    if (!holding) Prompt = "HOLD " + GrabKey() + " TO SHAKE HANDS";
                    break;
                case GameBridge.LookPart.LeftHand:
                    if (holding) Prompt = "WRONG HAND - GRAB THE ONE WITHOUT THE FLASHLIGHT";
                    break;
                case GameBridge.LookPart.Body:
                    if (holding) Prompt = "AIM AT THEIR RIGHT HAND - THE ONE WITHOUT THE FLASHLIGHT";
                    break;
            }
        }

        /// <summary>Packs an inventory+token signature — enough to detect "has anything changed".</summary>
        private static int Signature(int[] inv, int[] tok)
        {
            // Order-sensitive hash that wraps on overflow: inventory {5} with no tokens gives 17 *
            // 31 + 5 = 532.
            unchecked
            {
                int h = 17;
                foreach (int i in inv) h = h * 31 + i;
                foreach (int t in tok) h = h * 37 + t;
                return h;
            }
        }

        /// <summary>Posts one chat line for lobby players without the mod once they have been around for a while.</summary>
        private void InviteModlessPlayers()
        {
            // Only the room's master client posts it, or the line would appear several times.
            if (!PhotonNetwork.IsMasterClient || !GameBridge.Ready || Current != null) return;

            // A new room resets the time counters and the record of who was already hinted.
            if (_hintRoom != PhotonNetwork.CurrentRoom)
            {
                _hintRoom = PhotonNetwork.CurrentRoom;
                _seenFor.Clear();
                _hinted.Clear();
            }

            float now = Time.unscaledTime;
            bool stateOk = !GameBridge.RunIsLevel() && GameBridge.CanTradeHere() && !GameBridge.MenuOpen()
                && PhotonNetwork.LocalPlayer != null && GameBridge.AvatarOf(PhotonNetwork.LocalPlayer.ActorNumber) != null;
            List<int> due = new List<int>();
            foreach (Photon.Realtime.Player other in PhotonNetwork.PlayerListOthers)
            {
                // Players with the mod, with PropOff true, with an overtime property, or already
                // hinted are skipped.
                if (other == null || _hinted.Contains(other.ActorNumber) || HasMod(other) || IsTurnedOff(other) || HasOvertime(other)) continue;
                _seenFor.TryGetValue(other.ActorNumber, out float seenFor);
                // Time only accumulates while the local state allows it and the other avatar
                // exists; a player is due after 25 s of such frames.
                if (stateOk && GameBridge.AvatarOf(other.ActorNumber) != null) seenFor += Time.unscaledDeltaTime;
                _seenFor[other.ActorNumber] = seenFor;
                if (seenFor >= 25f) due.Add(other.ActorNumber);
            }
            // At most one chat line per 120 s, covering every due player at once.
            if (!stateOk || due.Count == 0 || now - _lastModHint < 120f) return;

            if (!GameBridge.SendGameChat(ModHint)) return; // retry at the next opportunity
            // Due players are marked only after a successful send, so a failed send retries the
            // same players.
            _lastModHint = now;
            foreach (int a in due) _hinted.Add(a);
            Plugin.Log.LogInfo("Chat hint sent for " + due.Count + " player(s) without SkinTrade.");
        }

        /// <summary>
        /// Any published PropVersion, whatever its value, counts as having the mod.
        /// </summary>
        public static bool HasMod(Photon.Realtime.Player p)
        {
            return p != null && p.CustomProperties.ContainsKey(PropVersion);
        }

        /// <summary>
        /// Only a boolean true counts; a missing or differently typed value means on.
        /// </summary>
        private static bool IsTurnedOff(Photon.Realtime.Player p)
        {
            object off = p?.CustomProperties[PropOff];
            return off is bool b && b;
        }

        private static bool HasOvertime(Photon.Realtime.Player p)
        {
            return p != null && p.CustomProperties.ContainsKey(PropOvertime);
        }

        /// <summary>
        /// A missing or non-int asset count fails the check.
        /// </summary>
        public static bool SameCosmeticSet(Photon.Realtime.Player p)
        {
            return p?.CustomProperties[PropAssetCount] is int acs && acs == GameBridge.AssetCount;
        }

        public static int[] InventoryOf(Photon.Realtime.Player p)
        {
            return p?.CustomProperties[PropInventory] as int[] ?? Array.Empty<int>();
        }

        public static int[] TokensOf(Photon.Realtime.Player p)
        {
            // A missing list becomes zeros sized to the local rarity list.
            return p?.CustomProperties[PropTokens] as int[] ?? new int[GameBridge.RarityValues.Count];
        }

        private static int GrabOf(Photon.Realtime.Player p)
        {
            // Actor number the player is reaching for, or 0.
            return p?.CustomProperties[PropGrab] is int g ? g : 0;
        }

        private static int GrabSinceOf(Photon.Realtime.Player p)
        {
            return p?.CustomProperties[PropGrabSince] is int t ? t : 0;
        }

        public static int[] WishOf(Photon.Realtime.Player p)
        {
            return p?.CustomProperties[PropWish] as int[] ?? Array.Empty<int>();
        }

        public static int[] WornBy(Photon.Realtime.Player p)
        {
            return p?.CustomProperties[PropWorn] as int[] ?? Array.Empty<int>();
        }

        private static bool HasBlockedMe(Photon.Realtime.Player p)
        {
            if (p == null) return false;
            // A "blocked" refusal counts for 20 s even before the property arrives.
            if (_refusedBy.TryGetValue(p.ActorNumber, out float until) && Time.unscaledTime < until) return true;
            string[] blocks = p.CustomProperties[PropBlocks] as string[];
            if (blocks == null || blocks.Length == 0) return false;
            Photon.Realtime.Player me = PhotonNetwork.LocalPlayer;
            if (me == null) return false;
            // Matches the local player's "uid:" key when a UserId exists, and the "nick:" key in
            // any case.
            return (!string.IsNullOrEmpty(me.UserId) && blocks.Contains("uid:" + me.UserId))
                || blocks.Contains("nick:" + me.NickName);
        }

        public static int TradingWith(Photon.Realtime.Player p)
        {
            return p?.CustomProperties[PropWith] is int w ? w : 0;
        }

        /// <summary>True unless the player published that they are outside the trading zone.</summary>
        private static bool ZoneOk(Photon.Realtime.Player p)
        {
            // A missing or non-bool property counts as inside the zone.
            return !(p?.CustomProperties[PropZone] is bool inZone) || inZone;
        }

        /// <summary>
        /// Null when unpublished, which ResolvePending treats as not yet known.
        /// </summary>
        private static int[] DoneOf(Photon.Realtime.Player p)
        {
            return p?.CustomProperties[PropDone] as int[];
        }

        internal static string IdentityOf(Photon.Realtime.Player p)
        {
            // UserId is preferred; a player without one is keyed by nickname, and a null player
            // gives an empty string.
            return p == null ? "" : (string.IsNullOrEmpty(p.UserId) ? "nick:" + p.NickName : "uid:" + p.UserId);
        }

        /// <summary>
        /// True only when the local published grab and the other player's grab point at each other.
        /// </summary>
        private bool MutualWith(int actor)
        {
            Photon.Realtime.Player other = PlayerByActor(actor);
            return other != null && _publishedGrab == actor && GrabOf(other) == PhotonNetwork.LocalPlayer.ActorNumber;
        }

        /// <summary>
        /// Null outside a room or when the actor is not in it.
        /// </summary>
        private static Photon.Realtime.Player PlayerByActor(int actor)
        {
            return PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        }

        /// <summary>Both players hold each other's right hand long enough → the deal begins.</summary>
        private void DetectHandshake()
        {
            // The release requirement lifts once the published grab has dropped to 0.
            if (_needRelease && _publishedGrab == 0) _needRelease = false;
            if (Time.unscaledTime < _cooldownUntil || !GameBridge.Ready) { _mutualWith = 0; return; }
            if (_needRelease) return;

            int me = PhotonNetwork.LocalPlayer.ActorNumber;
            int pointing = _publishedGrab;
            Photon.Realtime.Player reached = pointing != 0 ? PlayerByActor(pointing) : null;
            // The missing-mod hint runs for any reached player, mutual or not.
            CheckMissingMod(reached);
            if (HandleBlocked(reached)) { _mutualWith = 0; return; }
            if (reached != null && HasBlockedMe(reached))
            {
                _mutualWith = 0;
                Status = (reached.NickName ?? "PLAYER").ToUpperInvariant() + " HAS BLOCKED YOU - NO TRADING";
                return;
            }

            // Mutual means the reached player runs the mod, shares the cosmetic set and grabs the
            // local player back.
            bool mutual = reached != null && HasMod(reached) && SameCosmeticSet(reached)
                && GrabOf(reached) == me;
            if (!mutual) { _mutualWith = 0; WaitHint(reached); return; }
            _oneSidedWith = 0;
            // The mutual timer restarts whenever the partner changes.
            if (_mutualWith != pointing) { _mutualWith = pointing; _mutualSince = Time.unscaledTime; }

            if (!GameBridge.CanTradeHere() || !ZoneOk(reached))
            {
                // Outside the truck: a safety line, kept until the hands part.
                if (Time.unscaledTime - _mutualSince >= Plugin.HandshakeSeconds)
                {
                    // A new line is drawn only when none is showing, so one line stays for the
                    // whole hold.
                    if (!_safetyShowing || _safetyLine == null) _safetyLine = NextSafetyLine();
                    _safetyShowing = true;
                    Status = _safetyLine;
                }
                return;
            }
            // While too far, the mutual timer keeps restarting, so only time spent close enough
            // counts toward the handshake.
            if (TooFar(reached.ActorNumber, 1.0f))
            {
                if (_tooFarSince < 0f) _tooFarSince = Time.unscaledTime;
                if (Time.unscaledTime - _tooFarSince >= Plugin.HandshakeSeconds)
                    Status = "TOO FAR AWAY - STEP CLOSER TO SHAKE HANDS";
                _mutualSince = Time.unscaledTime;
                return;
            }
            _tooFarSince = -1f;
            // Whoever grabbed first proposes; on a tie the lower actor number does.
            int age = _grabSince - GrabSinceOf(reached);
            if ((age < 0 || (age == 0 && me < pointing)) && Time.unscaledTime - _mutualSince >= Plugin.HandshakeSeconds)
            {
                // The id is random in 1 to int.MaxValue - 1, so it is never 0 or negative.
                Session s = NewSession(pointing, true, _rng.Next(1, int.MaxValue));
                // The partner may refuse in OnPropose with a Cancel, which ends this proposal
                // again.
                Send(pointing, Msg.Propose, s.Id);
                StartProposal(s);
            }
        }

        /// <summary>Only one side is holding out a hand: tells the local player the other one has to grab too.</summary>
        private void WaitHint(Photon.Realtime.Player other)
        {
            // When the reached player stops qualifying, who was being waited on and when is
            // remembered so a quick return can show the hint at once.
            if (other == null || !HasMod(other) || !SameCosmeticSet(other) || HasBlockedMe(other))
            {
                if (_oneSidedWith != 0)
                {
                    _oneSidedLostWith = _oneSidedWith;
                    _oneSidedLostAt = Time.unscaledTime;
                }
                _oneSidedWith = 0;
                return;
            }
            if (_oneSidedWith != other.ActorNumber)
            {
                // Returning to the same player within 1 s backdates the start by 10 s, which
                // passes the 0.8 s delay immediately.
                bool resumed = _oneSidedLostWith == other.ActorNumber && Time.unscaledTime - _oneSidedLostAt < 1f;
                _oneSidedWith = other.ActorNumber;
                _oneSidedSince = resumed ? Time.unscaledTime - 10f : Time.unscaledTime;
                if (!resumed) return;
            }
            // A fresh one-sided grab needs 0.8 s before the hint appears.
            if (Time.unscaledTime - _oneSidedSince < 0.8f) return;
            string who = (other.NickName ?? "PLAYER").ToUpperInvariant();
            Status = who + " HAS TO GRAB YOUR RIGHT HAND TOO";
        }

        private bool HandleBlocked(Photon.Realtime.Player other)
        {
            // Returning true keeps DetectHandshake from going further for a blocked player.
            if (other == null || !Storage.IsBlocked(IdentityOf(other))) { _blockTarget = 0; return false; }

            if (_blockTarget != other.ActorNumber)
            {
                _blockTarget = other.ActorNumber;
                _blockSince = Time.unscaledTime;
            }
            // The unblock prompt waits the same time as a handshake.
            if (Time.unscaledTime - _blockSince < Plugin.HandshakeSeconds) return true;

            string who = (other.NickName ?? "PLAYER").ToUpperInvariant();
            // Unblocking sets _needRelease, so the grab must be released before a new trade can
            // open.
            if (KeyInput.AcceptPressed())
            {
                Storage.Unblock(IdentityOf(other));
                _blockTarget = 0;
                _needRelease = true;                    // Do not immediately open a trade for the same hold.
                Hint?.Invoke(who + " UNBLOCKED");
            }
            else Status = who + " IS BLOCKED - PRESS " + KeyInput.AcceptKey() + " TO UNBLOCK";
            return true;
        }

        public void BlockPartner()
        {
            Session session = Current;
            // Only allowed when the session may still be cancelled, i.e. before escrow and commit.
            if (session == null || !CanCancel()) return;
            string key = IdentityOf(PlayerByActor(session.Partner));
            string who = (session.PartnerName ?? "PLAYER").ToUpperInvariant();
            // An empty key means the partner has left, and nothing is blocked then.
            if (string.IsNullOrEmpty(key)) return;

            Storage.Block(key, session.PartnerName);
            // The partner receives an ordinary "cancelled" reason, not "blocked".
            Cancel("cancelled");
            Hint?.Invoke(who + " BLOCKED - GRAB THEIR RIGHT HAND AND PRESS " + KeyInput.AcceptKey() + " TO UNBLOCK");
        }

        private void CheckMissingMod(Photon.Realtime.Player other)
        {
            // The hint is only for a player lacking the mod or with a different cosmetic set.
            if (other == null || (HasMod(other) && SameCosmeticSet(other))) { _hintTarget = 0; return; }
            // The first frame on a new target only records it, and the hint needs HandshakeSeconds
            // + 0.3 s of grabbing.
            if (_hintTarget != other.ActorNumber) { _hintTarget = other.ActorNumber; _hintSince = Time.unscaledTime; return; }
            if (Time.unscaledTime - _hintSince < Plugin.HandshakeSeconds + 0.3f) return;
            // At most one hint per player every 15 s.
            if (_hintShown.TryGetValue(other.ActorNumber, out float before) && Time.unscaledTime - before < 15f) return;
            _hintShown[other.ActorNumber] = Time.unscaledTime;
            string who = (other.NickName ?? "PLAYER").ToUpperInvariant();
            Hint?.Invoke(HasMod(other)
                ? who + " HAS A DIFFERENT GAME VERSION OR COSMETIC MODS"
                : who + " HAS NO SKINTRADE");
        }

        private Session NewSession(int partner, bool coordinator, int id)
        {
            // The name falls back to "Player <actor>" when the partner is not found; all token
            // arrays are sized to the local rarity list.
            Photon.Realtime.Player other = PlayerByActor(partner);
            return new Session
            {
                Id = id,
                Partner = partner,
                PartnerName = other?.NickName ?? "Player " + partner,
                IsCoordinator = coordinator,
                Phase = Phase.Proposed,
                StartedAt = Time.unscaledTime,
                LevelToken = GameBridge.LevelToken(),
                StateToken = GameBridge.GameStateToken(),
                MyTokens = new int[GameBridge.RarityValues.Count],
                TheirTokens = new int[GameBridge.RarityValues.Count],
                MyTokByMe = new int[GameBridge.RarityValues.Count],
                TheirTokByMe = new int[GameBridge.RarityValues.Count],
            };
        }

        /// <summary>
        /// Resets the handshake and distance timers so the watchdog starts clean for this proposal.
        /// </summary>
        private void StartProposal(Session s)
        {
            Current = s;
            _mutualWith = 0;
            _brokenSince = -1f;
            _apartSince = -1f;
            Plugin.Log.LogInfo("Handshake with " + s.PartnerName + " - deal " + s.Id + " proposed ("
                + (s.IsCoordinator ? "initiator" : "acceptor") + ").");
            SessionProposed?.Invoke(s);
        }

        /// <summary>
        /// Both sides enter Intro: the coordinator when the Accept message arrives, the acceptor
        /// right after sending it.
        /// </summary>
        private void Accepted()
        {
            Current.Phase = Phase.Intro;
            Plugin.Log.LogInfo("Deal " + Current.Id + " accepted.");
            SessionAccepted?.Invoke(Current);
        }

        /// <summary>The player finished reading the rules.</summary>
        public void IntroFinished()
        {
            // Each player finishes the intro separately; the coordinator then sends the initial
            // state so the acceptor mirrors it.
            if (Current == null || Current.Phase != Phase.Intro) return;
            Current.Phase = Phase.Trading;
            if (Current.IsCoordinator) BroadcastState();
            Changed?.Invoke();
        }

        /// <summary>Watches over the session and all of its hazards. Runs once per frame.</summary>
        private void SessionWatchdog()
        {
            // Current is never null here, because both callers check it first.
            Session s = Current;
            Photon.Realtime.Player other = PlayerByActor(s.Partner);

            // Commit handling comes first and alone, because a committing deal must settle even if
            // the partner or the zone is gone.
            if (s.Phase == Phase.Committing)
            {
                WatchCommit(s, other);
                return;
            }

            // A missing partner ends the session silently while still proposed.
            if (other == null)
            {
                EndSession(false, s.Phase == Phase.Proposed ? null : s.PartnerName + " left - deal cancelled.");
                return;
            }

            // Any change of game state or level, or the truck departing, cancels, silently while
            // still proposed.
            if (GameBridge.GameStateToken() != s.StateToken || GameBridge.LevelToken() != s.LevelToken
                || GameBridge.TruckDeparting())
            {
                Cancel(s.Phase == Phase.Proposed ? "released" : TruckReason);
                return;
            }
            // Leaving the trading zone on either side cancels the deal.
            if (!GameBridge.CanTradeHere() || !ZoneOk(other))
            {
                Cancel(s.Phase == Phase.Proposed ? "released" : "left the truck");
                return;
            }
            // Beyond 1.3 times MaxDistance, a proposal is dropped silently and an Intro ends at
            // once as too far apart.
            if (s.Phase == Phase.Proposed && TooFar(s.Partner, 1.3f)) { Cancel("released"); return; }
            if (s.Phase == Phase.Intro && TooFar(s.Partner, 1.3f)) { Cancel(ApartReason); return; }
            // In Trading and Countdown, a distance above 1.3 times must last more than 0.5 s
            // before cancelling; a knock-out cancels immediately.
            if (s.Phase == Phase.Intro || s.Phase == Phase.Trading || s.Phase == Phase.Countdown)
            {
                if (GameBridge.LocalKnockedOut()) { Cancel(KnockedReason); return; }
                if (TooFar(s.Partner, 1.3f))
                {
                    if (_apartSince < 0f) _apartSince = Time.unscaledTime;
                    else if (Time.unscaledTime - _apartSince > 0.5f) { Cancel(ApartReason); return; }
                }
                else _apartSince = -1f;
            }

            if (s.Phase == Phase.Proposed)
            {
                // Proposed needs the hands to stay joined; a break longer than GrabGrace cancels.
                if (MutualWith(s.Partner)) _brokenSince = -1f;
                else if (_brokenSince < 0f) _brokenSince = Time.unscaledTime;
                else if (Time.unscaledTime - _brokenSince > GrabGrace) { Cancel("released"); return; }

                // Only the acceptor accepts, and only while the hands are still joined.
                if (!s.IsCoordinator && _brokenSince < 0f && KeyInput.AcceptPressed())
                {
                    Send(s.Partner, Msg.Accept, s.Id);
                    Accepted();
                }
                return;
            }

            // Only the coordinator commits when its countdown ends; the acceptor waits for the
            // Commit message.
            if (s.Phase == Phase.Countdown && s.IsCoordinator && Time.unscaledTime - s.CountdownAt >= CountdownSeconds + CountdownGrace)
                Commit();
        }

        public void ToggleSkin(bool mine, int id)
        {
            // Edits need Trading, not ready and not trying on.
            if (!CanEdit()) return;

            // The coordinator applies the change and broadcasts; the acceptor sends a Toggle
            // request of kind 0 that the coordinator validates and answers with new state.
            if (Current.IsCoordinator)
            {
                if (ApplyToggle(mine, 0, id, 0, true)) BroadcastState();
            }
            else
            {
                Send(Current.Partner, Msg.Toggle, Current.Id, 0, mine, id, 0);
            }
        }

        /// <summary>Steps the token count of one colour up or down. Clears both players' ready flags.</summary>
        public void ChangeTokens(bool mine, int rarityIndex, int delta)
        {
            // Kind 1 carries the rarity index and delta; the coordinator clamps them in
            // ApplyToggle.
            if (!CanEdit()) return;

            if (Current.IsCoordinator)
            {
                if (ApplyToggle(mine, 1, rarityIndex, delta, true)) BroadcastState();
            }
            else
            {
                Send(Current.Partner, Msg.Toggle, Current.Id, 1, mine, rarityIndex, delta);
            }
        }

        public void PressDeal()
        {
            // An empty deal cannot be readied.
            if (!CanEdit() || !Current.HasContent) return;

            // The coordinator broadcasts and checks for the countdown; the acceptor sends Ready
            // with its Rev so a readiness that crossed a change is discarded.
            Current.MyReady = true;
            if (Current.IsCoordinator)
            {
                BroadcastState();
                TryCommit();
            }
            else
            {
                Changed?.Invoke();
                Send(Current.Partner, Msg.Ready, Current.Id, Current.Rev, true);
            }
        }

        /// <summary>How many items on one side the local player added.</summary>
        public int AddedCount(bool mine)
        {
            Session s = Current;
            if (s == null) return 0;
            // Counts skins on the chosen side that the local player added, plus the tokens it
            // added there.
            int n = (mine ? s.MySkins : s.TheirSkins).Count(id => s.SkinsByMe.Contains(id));
            int[] byMe = mine ? s.MyTokByMe : s.TheirTokByMe;
            if (byMe != null) n += byMe.Sum();
            return n;
        }

        public void ClearAdded(bool mine)
        {
            if (!CanEdit()) return;
            Session s = Current;
            // Snapshots are taken because the coordinator path changes the sets during the loop.
            // Every removal goes through ToggleSkin or ChangeTokens, so on the acceptor each one
            // becomes its own request.
            foreach (int id in (mine ? s.MySkins : s.TheirSkins).Where(id => s.SkinsByMe.Contains(id)).ToList())
                ToggleSkin(mine, id);
            int[] byMe = mine ? s.MyTokByMe : s.TheirTokByMe;
            if (byMe == null) return;
            int[] add = byMe.ToArray();
            for (int i = 0; i < add.Length; i++)
                if (add[i] > 0) ChangeTokens(mine, i, -add[i]);
        }

        public void Unready()
        {
            Session s = Current;
            // Only a ready player in Trading can unready.
            if (s == null || s.Phase != Phase.Trading || !s.MyReady) return;
            s.MyReady = false;
            if (s.IsCoordinator)
            {
                BroadcastState();
                return;
            }
            Changed?.Invoke();
            Send(s.Partner, Msg.Ready, s.Id, s.Rev, false);
        }

        public void Cancel(string reason = "cancelled")
        {
            if (Current == null) return;
            // Ignored while committing; that deal is settled through the room property instead.
            if (Current.Phase == Phase.Committing) return;
            Send(Current.Partner, Msg.Cancel, Current.Id, reason);
            // "released" ends silently, "cancelled" shows "Deal cancelled.", and any other reason
            // is appended after a colon.
            EndSession(false, reason == "released" ? null
                : reason == "cancelled" ? "Deal cancelled." : "Deal cancelled: " + reason);
        }

        public bool CanEdit()
        {
            return Current != null && Current.Phase == Phase.Trading && !Current.MyReady && !LocalTryOn;
        }

        /// <summary>
        /// Not allowed once escrow is done or the deal is committing.
        /// </summary>
        public bool CanCancel()
        {
            return Current != null && !Current.Prepared && Current.Phase != Phase.Committing;
        }

        public bool PartnerTryingOn
        {
            get { return PartnerPlayer?.CustomProperties[PropTryOn] is bool b && b; }
        }

        public bool CanRemoveSkin(int id)
        {
            // True when the skin is not in the deal yet or the local player added it: && binds
            // tighter than ||.
            return Current != null && (!Current.MySkins.Contains(id) && !Current.TheirSkins.Contains(id) || Current.SkinsByMe.Contains(id));
        }

        /// <summary>How many tokens of one colour the local player has put forward.</summary>
        public int TokensAddedByMe(bool mine, int index)
        {
            int[] a = Current == null ? null : mine ? Current.MyTokByMe : Current.TheirTokByMe;
            // Out-of-range indexes and a missing session give 0.
            return a == null || index < 0 || index >= a.Length ? 0 : a[index];
        }

        /// <summary>Applies one skin or token change on the coordinator. `sideA` is the coordinator's own side.</summary>
        private bool ApplyToggle(bool sideA, int kind, int value, int delta, bool local)
        {
            // Runs only on the coordinator. local is true when the change comes from the
            // coordinator's own player, false for an acceptor request.
            Session s = Current;
            Photon.Realtime.Player other = PlayerByActor(s.Partner);
            if (other == null) return false;

            // Ownership comes from the live local unlocks and the partner's published inventory.
            HashSet<int> unlocks = new HashSet<int>(GameBridge.Unlocks.Where(GameBridge.IsTradeable));
            HashSet<int> theirs = new HashSet<int>(InventoryOf(other));

            if (kind == 0)
            {
                HashSet<int> list = sideA ? s.MySkins : s.TheirSkins;
                // An existing skin is withdrawn, but only by whoever added it; SkinsByMe holds the
                // coordinator's adds, so its membership must equal local.
                if (list.Contains(value))
                {
                    // Only whoever added a skin may withdraw it.
                    if (s.SkinsByMe.Contains(value) != local) return false;
                    list.Remove(value);
                    s.SkinsByMe.Remove(value);
                }
                else
                {
                    // A new skin must be tradeable, owned by its side, not owned by the other
                    // side, and not worn by its owner.
                    HashSet<int> owned = sideA ? unlocks : theirs;
                    HashSet<int> otherOwned = sideA ? theirs : unlocks;
                    if (!GameBridge.IsTradeable(value) || !owned.Contains(value) || otherOwned.Contains(value)) return false;
                    // Worn skins can't be offered.
                    if ((sideA ? GameBridge.EquippedList() : WornBy(other).ToList()).Contains(value)) return false;
                    list.Add(value);
                    if (local) s.SkinsByMe.Add(value);
                }
            }
            else
            {
                // Token kind: the rarity index must be in range and tokens must be available.
                if (value < 0 || value >= s.MyTokens.Length || !GameBridge.TokensAvailable) return false;
                int[] sideTokens = sideA ? s.MyTokens : s.TheirTokens;
                int[] byMe = sideA ? s.MyTokByMe : s.TheirTokByMe;
                // The limit is the side's full token count; a partner list shorter than the index
                // counts as 0.
                int total = sideA ? GameBridge.TokenCounts()[value] : TokensOf(other).ElementAtOrDefault(value);
                // Tokens can't be pushed below what the other player put in. Local with 5 on the
                // side, 2 of them mine, delta -4: clamp gives 1, raised to 5 - 2 = 3, and my share
                // becomes 2 + 3 - 5 = 0. As a remote request, own is 3, so target becomes max(1,
                // 2) = 2 and my share stays 2.
                int target = Mathf.Clamp(sideTokens[value] + delta, 0, total);
                int own = local ? byMe[value] : sideTokens[value] - byMe[value];
                if (target < sideTokens[value]) target = Mathf.Max(target, sideTokens[value] - own);   // Never remove someone else's
                if (target == sideTokens[value]) return false;
                if (local) byMe[value] = Mathf.Clamp(byMe[value] + target - sideTokens[value], 0, target);
                else byMe[value] = Mathf.Min(byMe[value], target);
                sideTokens[value] = target;
            }

            // Every accepted change bumps Rev and clears both ready flags, so readiness always
            // refers to the deal as it stands.
            s.Rev++;
            s.MyReady = s.TheirReady = false;
            return true;
        }

        /// <summary>Drops worn skins from both lists. True when something was dropped.</summary>
        private bool DropWorn(Session s)
        {
            Photon.Realtime.Player partner = PlayerByActor(s.Partner);
            HashSet<int> myWorn = new HashSet<int>(GameBridge.EquippedList());
            HashSet<int> theirWorn = new HashSet<int>(WornBy(partner));
            // Worn skins are dropped from both sides. SkinsByMe is not touched here, but
            // BroadcastState prunes it before sending.
            int removed = s.MySkins.RemoveWhere(myWorn.Contains) + s.TheirSkins.RemoveWhere(theirWorn.Contains);
            if (removed == 0) return false;
            s.Rev++;
            s.MyReady = s.TheirReady = false;
            // The drop counts as a change, so both players must ready again.
            BroadcastState();
            Hint?.Invoke("WORN SKINS WERE REMOVED FROM THE DEAL - TAKE THEM OFF FIRST");
            return true;
        }

        /// <summary>The coordinator sends the whole deal to the acceptor.</summary>
        private void BroadcastState()
        {
            // Payload after the id, as OnState reads it: d[3] Rev, d[4]/d[5] coordinator's and
            // partner's skins, d[6]/d[7] their asset keys, d[8]/d[9] tokens, d[10]/d[11] ready
            // flags, d[12] skins the coordinator added, d[13]/d[14] the coordinator's token
            // contributions to each side.
            Session s = Current;
            if (s == null || !s.IsCoordinator) return;
            int[] my = s.MySkins.ToArray();
            int[] their = s.TheirSkins.ToArray();
            // Ids withdrawn from both sides are removed before the list is sent.
            s.SkinsByMe.RemoveWhere(id => !s.MySkins.Contains(id) && !s.TheirSkins.Contains(id));
            // Asset keys travel along so the acceptor can detect a different cosmetic list.
            Send(s.Partner, Msg.State, s.Id, s.Rev, my, their,
                my.Select(GameBridge.AssetKey).ToArray(), their.Select(GameBridge.AssetKey).ToArray(),
                s.MyTokens, s.TheirTokens, s.MyReady, s.TheirReady,
                s.SkinsByMe.ToArray(), s.MyTokByMe, s.TheirTokByMe);
            Changed?.Invoke();
        }

        /// <summary>Both are ready on the coordinator → countdown.</summary>
        private void TryCommit()
        {
            Session s = Current;
            if (s == null || !s.IsCoordinator || s.Phase != Phase.Trading || !s.MyReady || !s.TheirReady) return;
            string reason;
            // The coordinator checks it can still give its side, and cancels with GameBridge's
            // reason if not.
            if (!GameBridge.CanGive(s.MySkins, s.MyTokens, out reason)) { Cancel(reason); return; }
            // If worn skins were dropped, readiness was cleared and the countdown waits for new
            // readies.
            if (DropWorn(s)) return;
            s.Phase = Phase.Countdown;
            s.CountdownAt = Time.unscaledTime;
            // The countdown carries Rev, and the acceptor ignores it unless its mirrored state
            // matches.
            Send(s.Partner, Msg.Countdown, s.Id, s.Rev);
            Changed?.Invoke();
        }

        /// <summary>The countdown is over: the coordinator opens the deal.</summary>
        private void Commit()
        {
            Session s = Current;
            string reason;
            // CanGive is checked again, since inventory may have changed during the countdown.
            if (!GameBridge.CanGive(s.MySkins, s.MyTokens, out reason))
            {
                Cancel(reason);
                return;
            }
            s.Phase = Phase.Committing;
            s.CommitStartedAt = Time.unscaledTime;
            // The coordinator writes "open" unconditionally but escrows only later, when
            // OnPrepared arrives; the acceptor escrows first.
            SetDealState(s.Id, "open", null);
            Send(s.Partner, Msg.Commit, s.Id, s.Rev);
            Changed?.Invoke();
        }

        public void SendChat(int index)
        {
            if (Current == null || Current.Phase < Phase.Trading) return;
            if (index < 0 || index >= QuickMessages.Length) return;
            if (LocalTryOn) return;
            if (Time.unscaledTime - _lastChat < 0.8f) return;   // no button mashing
            _lastChat = Time.unscaledTime;
            Send(Current.Partner, Msg.Chat, Current.Id, index);
            // The sender's own line is shown locally through the same event.
            ChatReceived?.Invoke(PhotonNetwork.LocalPlayer.ActorNumber, index);
        }

        // --- receipts

        private DealRecord BuildRecord(Session s)
        {
            // The local player is always the left side, with the name upper-cased and the local
            // clock as the time.
            string me = PhotonNetwork.LocalPlayer?.NickName ?? "YOU";
            List<string> gave = Describe(s.MySkins, s.MyTokens);
            List<string> got = Describe(s.TheirSkins, s.TheirTokens);
            return new DealRecord
            {
                Id = s.Id,
                Time = DateTime.Now,
                MeLeft = true,
                LeftName = (me ?? "").ToUpperInvariant(),
                RightName = (s.PartnerName ?? "").ToUpperInvariant(),
                LeftGave = gave,
                RightGave = got,
            };
        }

        private static List<string> Describe(IEnumerable<int> skins, int[] tokens)
        {
            List<string> lines = skins
                .Select(id => GameBridge.DisplayName(id).ToUpperInvariant() + " (" + GameBridge.RarityName(GameBridge.AssetRarity(id)) + ")")
                .ToList();
            // Tokens appear only for counts above zero: {0, 3} adds one line "3x <rarity name>
            // COIN" for index 1.
            for (int i = 0; tokens != null && i < tokens.Length; i++)
                if (tokens[i] > 0)
                    lines.Add(tokens[i] + "x " + GameBridge.RarityName(GameBridge.RarityValues[i]) + " COIN");
            return lines;
        }

        private void Completed(Session s)
        {
            DealRecord record = BuildRecord(s);
            // The receipt is stored both as history text and as a record.
            Storage.AppendHistory(record.ToString());
            Storage.AddReceipt(record);
            DealCompleted?.Invoke(record);
        }

        private void Celebrate(Session s)
        {
            int me = PhotonNetwork.LocalPlayer.ActorNumber;
            object[] data = new object[] { Magic, (int)Msg.Celebrate, s.Id, me, s.Partner };
            // Goes to every other player, not just the partner, and OnEvent handles it before any
            // session check, so onlookers receive it as well.
            PhotonNetwork.RaiseEvent(EventCode, data, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            Celebration?.Invoke(me, s.Partner);
        }

        // --- messages

        private static void Send(int actor, Msg type, params object[] payload)
        {
            // Layout: Magic, message type as int, then the payload, with null entries sent as
            // empty strings; delivery is reliable and to one actor.
            object[] data = new object[payload.Length + 2];
            data[0] = Magic;
            data[1] = (int)type;
            for (int i = 0; i < payload.Length; i++)
                data[i + 2] = payload[i] ?? "";
            RaiseEventOptions options = new RaiseEventOptions { TargetActors = new[] { actor } };
            PhotonNetwork.RaiseEvent(EventCode, data, options, SendOptions.SendReliable);
        }

        public void OnEvent(EventData ev)
        {
            // Anything shorter than three elements or without the Magic string is ignored.
            if (ev.Code != EventCode) return;
            object[] d = ev.CustomData as object[];
            if (d == null || d.Length < 3 || !(d[0] is string magic) || magic != Magic) return;

            try
            {
                // Casts assume the sender's layout; any mismatch throws and is logged by the catch
                // below instead of breaking the frame.
                Msg type = (Msg)(int)d[1];
                int id = (int)d[2];
                int sender = ev.Sender;

                // Propose and Celebrate need no matching session.
                if (type == Msg.Propose)
                {
                    OnPropose(sender, id);
                    return;
                }
                if (type == Msg.Celebrate)
                {
                    if (d.Length >= 5) Celebration?.Invoke((int)d[3], (int)d[4]);
                    return;
                }

                Session s = Current;
                // Everything else must match the current session id and come from its partner,
                // otherwise OnStrayMessage handles it.
                if (s == null || s.Id != id || s.Partner != sender)
                {
                    OnStrayMessage(type, sender, id, d);
                    return;
                }

                switch (type)
                {
                    case Msg.State:
                        if (!s.IsCoordinator) OnState(d);
                        break;
                    case Msg.Toggle:
                        // Toggles are applied only by the coordinator in Trading. One arriving
                        // after the acceptor readied is dropped and the state re-sent, and the
                        // side flag is inverted because each player names sides from its own view.
                        if (s.IsCoordinator && s.Phase == Phase.Trading)
                        {
                            if (s.TheirReady) BroadcastState();
                            else if (ApplyToggle(!(bool)d[4], (int)d[3], (int)d[5], (int)d[6], false)) BroadcastState();
                        }
                        break;
                    case Msg.Accept:
                        if (s.IsCoordinator && s.Phase == Phase.Proposed) Accepted();
                        break;
                    case Msg.Countdown:
                        // The acceptor starts its countdown only when Rev matches the state it
                        // mirrors.
                        if (!s.IsCoordinator && s.Phase == Phase.Trading && (int)d[3] == s.Rev)
                        {
                            s.Phase = Phase.Countdown;
                            s.CountdownAt = Time.unscaledTime;
                            Changed?.Invoke();
                        }
                        break;
                    case Msg.Chat:
                        // Incoming chat is ignored before Trading and while trying on.
                        if (s.Phase >= Phase.Trading && !LocalTryOn) ChatReceived?.Invoke(sender, (int)d[3]);
                        break;
                    case Msg.Ready:
                        if (s.IsCoordinator) OnReady((int)d[3], (bool)d[4]);
                        break;
                    case Msg.Commit:
                        if (!s.IsCoordinator) OnCommit((int)d[3]);
                        break;
                    case Msg.Prepared:
                        if (s.IsCoordinator) OnPrepared((int)d[3]);
                        break;
                    case Msg.Cancel:
                    {
                        string reason = d.Length > 3 ? d[3] as string : null;
                        // During a commit a Cancel becomes an abort request on the room property.
                        // "blocked" marks the partner as refusing for 20 s with a 1 s cooldown,
                        // and "released" or a cancelled proposal ends silently.
                        if (s.Phase == Phase.Committing)
                        {
                            RequestAbort(s);
                        }
                        else if (reason == "blocked")
                        {
                            _refusedBy[s.Partner] = Time.unscaledTime + 20f;
                            EndSession(false, null);
                            _cooldownUntil = Time.unscaledTime + 1f;
                        }
                        else if (reason == "released" || s.Phase == Phase.Proposed)
                        {
                            EndSession(false, null);
                        }
                        else
                        {
                            EndSession(false, s.PartnerName + " cancelled"
                                + (string.IsNullOrEmpty(reason) || reason == "cancelled" ? "." : ": " + reason));
                        }
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Malformed SkinTrade message ignored: " + e.Message);
            }
        }

        private void OnPropose(int sender, int id)
        {
            // The local player must still be grabbing the sender, or have grabbed them within the
            // last 3 s.
            bool grabbing = _publishedGrab == sender || (_lastGrabTarget == sender && Time.unscaledTime - _lastGrabTime < 3f);
            // A blocked sender is told "blocked", which makes HasBlockedMe true on their side for
            // 20 s.
            if (Storage.IsBlocked(IdentityOf(PlayerByActor(sender))))
            {
                Send(sender, Msg.Cancel, id, "blocked");
                return;
            }
            // Any other reason to refuse is reported as "released", which ends the proposal
            // silently over there.
            if (Current != null || !GameBridge.Ready || !GameBridge.CanTradeHere() || !grabbing || Time.unscaledTime < _cooldownUntil)
            {
                Send(sender, Msg.Cancel, id, "released");
                return;
            }
            // The acceptor adopts the coordinator's id so later messages match.
            StartProposal(NewSession(sender, false, id));
        }

        private void OnState(object[] d)
        {
            Session s = Current;
            int rev = (int)d[3];
            int[] fromCoord = (int[])d[4];
            int[] toCoord = (int[])d[5];
            string[] fromCoordKeys = (string[])d[6];
            string[] toCoordKeys = (string[])d[7];
            // Every skin on both sides must map to the same asset key locally; any mismatch
            // cancels the deal.
            for (int i = 0; i < fromCoord.Length; i++)
            {
                if (GameBridge.AssetKey(fromCoord[i]) != fromCoordKeys[i])
                {
                    Cancel("cosmetic list mismatch (game version / mods)");
                    return;
                }
            }
            for (int i = 0; i < toCoord.Length; i++)
            {
                if (GameBridge.AssetKey(toCoord[i]) != toCoordKeys[i])
                {
                    Cancel("cosmetic list mismatch (game version / mods)");
                    return;
                }
            }
            // Rev is adopted so the next Ready or Commit check compares against this state.
            s.Rev = rev;
            // The coordinator's own side is "theirs" here and the reverse, for skins, tokens and
            // ready flags alike.
            s.TheirSkins = new HashSet<int>(fromCoord);
            s.MySkins = new HashSet<int>(toCoord);
            // from my point of view, with the coordinator's
            s.TheirTokens = (int[])d[8];
            s.MyTokens = (int[])d[9];
            s.TheirReady = (bool)d[10];
            s.MyReady = (bool)d[11];
            // With the optional tail, skins the coordinator did not add are the local player's.
            // Token shares are the count minus the coordinator's part, at least 0: 4 tokens with 1
            // from the coordinator gives 3.
            if (d.Length > 14 && d[12] is int[] skinsByCoord && d[13] is int[] coordTokByCoord && d[14] is int[] myTokByCoord)
            {
                HashSet<int> coord = new HashSet<int>(skinsByCoord);
                s.SkinsByMe = new HashSet<int>(s.MySkins.Concat(s.TheirSkins).Where(id => !coord.Contains(id)));
                s.MyTokByMe = s.MyTokens.Select((c, i) => Mathf.Max(0, c - (i < myTokByCoord.Length ? myTokByCoord[i] : 0))).ToArray();
                s.TheirTokByMe = s.TheirTokens.Select((c, i) => Mathf.Max(0, c - (i < coordTokByCoord.Length ? coordTokByCoord[i] : 0))).ToArray();
            }
            Changed?.Invoke();
        }

        private void OnReady(int rev, bool ready)
        {
            Session s = Current;
            // A stale Rev or wrong phase re-sends the state, so the acceptor resyncs, including
            // its ready flag.
            if (s.Phase != Phase.Trading || rev != s.Rev) { BroadcastState(); return; }
            // An unready clears the flag; a ready sets it and may start the countdown.
            if (!ready) { s.TheirReady = false; BroadcastState(); return; }
            s.TheirReady = true;
            BroadcastState();
            TryCommit();
        }

        private void OnCommit(int rev)
        {
            Session s = Current;
            // The acceptor commits only to the exact state it mirrored with both ready; otherwise
            // it cancels.
            if (rev != s.Rev || !s.MyReady || !s.TheirReady)
            {
                Cancel("deal changed");
                return;
            }

            s.Phase = Phase.Committing;
            s.CommitStartedAt = Time.unscaledTime;
            // The acceptor escrows later in WatchCommit, once the room property reads "open".
            s.AwaitOpen = true;
            Changed?.Invoke();
        }

        private void OnPrepared(int rev)
        {
            Session s = Current;
            // Prepared outside Committing aborts the deal by compare-and-set and cancels locally.
            if (s.Phase != Phase.Committing)
            {
                SetDealState(s.Id, "abort", "open");
                Cancel("abort");
                return;
            }
            // A changed Rev or an earlier abort request turns the escrow into an abort.
            if (rev != s.Rev || s.AbortRequestedAt >= 0f)
            {
                RequestAbort(s);
                return;
            }
            // The coordinator escrows its own side and then tries open to commit; a failed escrow
            // requests an abort inside EscrowMine.
            if (EscrowMine(s)) SetDealState(s.Id, "commit", "open");
        }

        // --- escrow handling

        private bool EscrowMine(Session s)
        {
            Photon.Realtime.Player partner = PlayerByActor(s.Partner);
            // A backup and the pending record are written before anything is taken, so later
            // receive or restore steps have the asset keys and token counts.
            Storage.BackupBeforeDeal(s.Id);
            // Token arrays are cloned so later changes to the session arrays cannot alter the
            // stored record.
            Storage.AddPending(new Storage.Pending
            {
                Id = s.Id,
                PartnerKey = IdentityOf(partner),
                PartnerName = s.PartnerName,
                GiveKeys = s.MySkins.Select(GameBridge.AssetKey).ToList(),
                GetKeys = s.TheirSkins.Select(GameBridge.AssetKey).ToList(),
                GiveTokens = (int[])s.MyTokens.Clone(),
                GetTokens = (int[])s.TheirTokens.Clone(),
                Created = DateTime.Now,
            });
            string reason;
            // A failed escrow drops the pending record and requests an abort.
            if (!GameBridge.Escrow(s.MySkins, s.MyTokens, out reason))
            {
                Storage.RemovePending(s.Id);
                Plugin.Log.LogWarning("Escrow failed: " + reason);
                RequestAbort(s);
                return false;
            }
            s.Prepared = true;
            // Resetting the signature makes the next publish send the reduced inventory.
            _lastInvSignature = int.MinValue;
            return true;
        }

        private void WatchCommit(Session s, Photon.Realtime.Player partner)
        {
            // The room property is read every frame; "commit" and "abort" are final, "open" means
            // still in progress.
            string state = DealState(s.Id);

            // A commit without local escrow is treated as a failure and nothing is received.
            if (state == "commit")
            {
                if (!s.Prepared)
                {
                    Plugin.Log.LogError("Deal " + s.Id + " sealed without my escrow?!");
                    EndSession(false, "Deal failed.");
                    return;
                }
                // The id goes into the published done list, which the partner's ResolvePending
                // reads, before the partner's items are added from the pending record.
                Storage.MarkDone(s.Id);
                ReceiveEscrow(s.Id);
                Completed(s);
                // Only the coordinator announces the celebration, so it is sent once per deal.
                if (s.IsCoordinator) Celebrate(s);
                EndSession(true, "DEAL!");
                return;
            }
            if (state == "abort")
            {
                // An abort returns the escrowed items, if any were taken.
                if (s.Prepared) RestoreEscrow(s.Id);
                EndSession(false, partner == null ? s.PartnerName + " left - deal cancelled." : "Deal cancelled.");
                return;
            }

            // The acceptor escrows once the coordinator has opened the deal.
            if (s.AwaitOpen && state == "open" && partner != null && s.AbortRequestedAt < 0f)
            {
                // The acceptor escrows once, when the deal is open, the partner is present and no
                // abort is pending, then reports Prepared with its Rev.
                s.AwaitOpen = false;
                if (EscrowMine(s)) Send(s.Partner, Msg.Prepared, s.Id, s.Rev);
                return;
            }

            // A vanished partner or ProgressTimeout triggers one abort request; FinalTimeout after
            // that request the session ends locally, leaving any escrow to ResolvePending.
            bool gone = partner == null || Time.unscaledTime - s.CommitStartedAt > ProgressTimeout;
            if (gone && s.AbortRequestedAt < 0f) RequestAbort(s);
            if (Current == s && s.AbortRequestedAt >= 0f && Time.unscaledTime - s.AbortRequestedAt > FinalTimeout)
                EndSession(false, s.Prepared
                    ? "No answer from the server - your items are reserved until you meet " + s.PartnerName + " again."
                    : "Deal cancelled.");
        }

        private void RequestAbort(Session s)
        {
            // Runs once per session; later calls return immediately.
            if (s == null || s.AbortRequestedAt >= 0f) return;
            s.AbortRequestedAt = Time.unscaledTime;
            // Once escrowed or open, only the open-to-abort compare-and-set is attempted, and
            // WatchCommit waits to see whether commit or abort won.
            if (s.Prepared || DealState(s.Id) == "open")
            {
                SetDealState(s.Id, "abort", "open");
                return;
            }
            // Before the deal opened, the partner is told, the abort is written, and the session
            // ends at once.
            Send(s.Partner, Msg.Cancel, s.Id, "abort");
            SetDealState(s.Id, "abort", "open");
            EndSession(false, "Deal cancelled.");
        }

        /// <summary>
        /// One room property per deal id holds "open", "commit" or "abort".
        /// </summary>
        private static string DealKey(int id) { return "skintrade.deal." + id; }

        /// <summary>
        /// Null outside a room or before the property exists.
        /// </summary>
        private static string DealState(int id)
        {
            return PhotonNetwork.CurrentRoom?.CustomProperties?[DealKey(id)] as string;
        }

        /// <summary>
        /// Photon's expected-properties check rejects a write whose expected value no longer
        /// matches, so "commit" and "abort" both written from "open" race and only the first
        /// applies.
        /// </summary>
        private static void SetDealState(int id, string value, string expected)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null) return;
            Hashtable props = new Hashtable { { DealKey(id), value } };
            // The expected value makes this a compare-and-set; expected == null is an unconditional write.
            room.SetCustomProperties(props, expected != null ? new Hashtable { { DealKey(id), expected } } : null);
        }

        /// <summary>
        /// Every other stray message type is ignored.
        /// </summary>
        private void OnStrayMessage(Msg type, int sender, int id, object[] d)
        {
            // A partner escrowed for a session we no longer have: make sure that deal is aborted.
            if (type == Msg.Prepared) SetDealState(id, "abort", "open");
        }

        /// <summary>
        /// Asset keys that map to no local id (negative) are dropped.
        /// </summary>
        private static List<int> Ids(IEnumerable<string> keys)
        {
            return keys.Select(GameBridge.IdOfKey).Where(i => i >= 0).ToList();
        }

        private void ReceiveEscrow(int id)
        {
            // Nothing happens without a pending record.
            Storage.Pending pending = Storage.PendingDeals.FirstOrDefault(x => x.Id == id);
            if (pending == null) return;
            string reason;
            // The pending record is removed only when adding succeeds; otherwise it stays and
            // ResolvePending tries again.
            if (GameBridge.AddItems(Ids(pending.GetKeys), pending.GetTokens, out reason))
                Storage.RemovePending(id);
            else
                Plugin.Log.LogError("Receiving items of deal " + id + " failed (" + reason + ") - will retry.");
            _lastInvSignature = int.MinValue;
        }

        /// <summary>
        /// Same as ReceiveEscrow but returns the local player's own given items and tokens.
        /// </summary>
        private void RestoreEscrow(int id)
        {
            Storage.Pending pending = Storage.PendingDeals.FirstOrDefault(x => x.Id == id);
            if (pending == null) return;
            string reason;
            if (GameBridge.AddItems(Ids(pending.GiveKeys), pending.GiveTokens, out reason))
                Storage.RemovePending(id);
            else
                Plugin.Log.LogError("Returning items of deal " + id + " failed (" + reason + ") - will retry.");
            _lastInvSignature = int.MinValue;
        }

        /// <summary>Settles escrowed deals from earlier sessions once the partner is back in the lobby.</summary>
        private void ResolvePending()
        {
            // Each stranded deal is settled against its partner.
            if (!GameBridge.Ready || Storage.PendingDeals.Count == 0) return;
            int me = PhotonNetwork.LocalPlayer.ActorNumber;
            foreach (Storage.Pending p in Storage.PendingDeals.ToArray())
            {
                if (Current != null && Current.Id == p.Id) continue;
                // Records younger than 20 s are left alone, as are the current deal and partners
                // who are absent, have no done list, or are trading with us now.
                if ((DateTime.Now - p.Created).TotalSeconds < 20d) continue;
                Photon.Realtime.Player partner = PhotonNetwork.PlayerListOthers.FirstOrDefault(x => IdentityOf(x) == p.PartnerKey);
                int[] done = DoneOf(partner);
                if (partner == null || done == null || TradingWith(partner) == me) continue;
                string who = (p.PartnerName ?? "").ToUpperInvariant();
                // If the partner's done list contains the id, the deal committed there and the
                // items are received; otherwise the local items come back.
                if (done.Contains(p.Id))
                {
                    ReceiveEscrow(p.Id);
                    Hint?.Invoke("UNFINISHED DEAL WITH " + who + " COMPLETED");
                }
                else
                {
                    RestoreEscrow(p.Id);
                    Hint?.Invoke("UNFINISHED DEAL WITH " + who + " UNDONE - ITEMS RETURNED");
                }
            }
            // The reminder is shown once per component lifetime, naming the first deal still
            // pending.
            if (!_pendingNoticeShown && Storage.PendingDeals.Count > 0)
            {
                _pendingNoticeShown = true;
                Storage.Pending first = Storage.PendingDeals[0];
                Hint?.Invoke("UNFINISHED DEAL WITH " + (first.PartnerName ?? "").ToUpperInvariant() + " - MEET THEM AGAIN TO SETTLE IT");
            }
        }

        private void EndSession(bool success, string message)
        {
            if (Current == null) return;
            Plugin.Log.LogInfo("Deal session " + Current.Id + " ended: " + (success ? "success" : "cancelled") + " " + message);
            Current = null;
            // Silent endings allow a new handshake after 0.4 s, messaged ones after
            // CooldownAfterSession.
            _cooldownUntil = Time.unscaledTime + (message == null ? 0.4f : CooldownAfterSession);
            _mutualWith = 0;
            // After success or a messaged ending the grab must be released before the next
            // handshake.
            _needRelease = success || message != null;
            SessionEnded?.Invoke(success, message);
            Changed?.Invoke();
        }
    }
}
