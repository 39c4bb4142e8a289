/*
 * Builds the skin and coin tiles of a two-sided trade window, refreshes them from the current
 * trade state, and lays out the hover tooltip; it also declares the small data classes the window
 * uses. BuildSkin creates a tile's UI objects and registers a Hit whose Enabled, OnClick, Visual
 * and Tooltip closures read the tile's flags. Refresh rewrites those flags from M.Current and the
 * partner's inventory, wishlist and worn items, then restyles tiles, coin counts and summary text.
 * UpdateIcons swaps initials for real icons once IconFactory has them. UpdateTooltip asks the
 * hovered Hit for its text and places the panel near the pointer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Photon.Pun;

namespace SkinTrade
{
    internal sealed partial class TradeWindow : MonoBehaviour
    {
        private enum View { Trade, Archive, Mirror }
        private readonly List<MirrorRow> _mirrorRows = new List<MirrorRow>();
        private readonly HashSet<int> _tryOnHidden = new HashSet<int>();
        private readonly Dictionary<int, int> _tryOnPriority = new Dictionary<int, int>();
        /// <summary>
        /// Own skin ids that the preset toast has already announced; Refresh adds to it and prunes
        /// it, so each partner request toasts once.
        /// </summary>
        private readonly HashSet<int> _presetWarned = new HashSet<int>();
        private List<int> _snapMine = new List<int>();
        private List<int> _snapTheirs = new List<int>();

        // ---------- skins ----------

        private SkinTile BuildSkin(int id, bool mine, RectTransform parent, RectTransform clip)
        {
            // The tile is a Tile-by-Tile square created at zero offset.
            var rect = UiKit.Rect(parent, "Skin" + id, TL, Mid, Vector2.zero, new Vector2(Tile, Tile));
            int rarity = GameBridge.AssetRarity(id);
            // Rarity value, its colour and the category are looked up once and cached on the tile
            // for styling and the tooltip.
            var t = new SkinTile { Id = id, Mine = mine, Rect = rect, RarityValue = rarity, Category = GameBridge.Category(id), Rarity = GameBridge.RarityColor(rarity) };
            t.Bg = UiKit.Image(rect, TileBg, CrtKit.RoundedFill(12));
            t.Bg.type = Image.Type.Sliced;
            var icon = UiKit.Rect(rect, "Icon", Mid, Mid, Vector2.zero, new Vector2(76, 76));
            t.Tex = icon.gameObject.AddComponent<RawImage>();
            t.Tex.raycastTarget = false;
            // The texture and sprite holders start hidden, so the initials show until UpdateIcons
            // enables exactly one of them.
            t.Tex.enabled = false;
            t.Spr = UiKit.Image(UiKit.Rect(rect, "Sprite", Mid, Mid, Vector2.zero, new Vector2(74, 74)), Color.white, null);
            t.Spr.preserveAspect = true;
            t.Spr.enabled = false;
            // Splits the display name on space, underscore and hyphen, drops empty pieces, and
            // takes the uppercased first letter of up to two words, e.g. "red_fox hat" gives "RF";
            // a name with no words gives an empty label.
            string initials = new string(GameBridge.DisplayName(id).Split(new[] { ' ', '_', '-' }, StringSplitOptions.RemoveEmptyEntries)
                .Take(2).Select(w => char.ToUpperInvariant(w[0])).ToArray());
            t.Initials = UiKit.Text(UiKit.Stretch(rect, "Initials"), initials, 30, t.Rarity, TextAlignmentOptions.Center);
            Outline(t.Initials, 0.2f);
            t.Frame = UiKit.Image(UiKit.Stretch(rect, "Frame"), Faint, CrtKit.RoundedBorder(12, 3));
            t.Frame.type = Image.Type.Sliced;
            // The star sits in the top-right corner, inset 12; Refresh shows it when the tile is
            // Wanted.
            t.Star = UiKit.Image(UiKit.Rect(rect, "Star", new Vector2(1, 1), Mid, new Vector2(-12, -12), new Vector2(24, 24)), Bright, CrtKit.Star());
            t.Star.gameObject.SetActive(false);
            // The worn badge with its shirt icon sits top-left and starts hidden; Refresh toggles
            // it from the Worn flag.
            var worn = UiKit.Rect(rect, "Worn", TL, Mid, new Vector2(15, -15), new Vector2(24, 24));
            t.WornBadge = UiKit.Image(worn, new Color(0.06f, 0.05f, 0.03f, 0.92f), UiKit.Circle());
            UiKit.Image(UiKit.Rect(worn, "Shirt", Mid, Mid, Vector2.zero, new Vector2(17, 17)), Bright, CrtKit.Shirt());
            worn.gameObject.SetActive(false);
            // Only own tiles get a preset badge, so PresetBadge stays null on partner tiles, which
            // Refresh checks before using it.
            if (mine)
            {
                var preset = UiKit.Rect(rect, "Preset", new Vector2(0, 0), Mid, new Vector2(15, 15), new Vector2(24, 24));
                UiKit.Image(preset, new Color(0.06f, 0.05f, 0.03f, 0.92f), UiKit.Circle());
                UiKit.Text(UiKit.Stretch(preset, "P"), "P", 17, Bright, TextAlignmentOptions.CenterGeoAligned);
                t.PresetBadge = preset;
                preset.gameObject.SetActive(false);
            }
            // The closures capture t, so they always read the flags as Refresh last set them.
            // Enabled requires M.CanEdit; a tile already in the deal is clickable only if
            // M.CanRemoveSkin allows it; otherwise an own tile must be neither blocked nor worn,
            // while a partner tile need only be unblocked, which keeps right-click wishlisting on
            // worn items.
            _hits.Add(new Hit
            {
                Rect = rect,
                Clip = clip,
                PreviewId = id,
                Enabled = () => M.CanEdit() && (t.InDeal ? M.CanRemoveSkin(id) : (!t.Blocked && !t.Worn) || (!mine && t.Worn && !t.Blocked)),
                OnClick = b =>
                {
                    // Right-click on a partner tile only toggles the local wishlist and refreshes,
                    // without touching the deal.
                    if (!mine && b == 1) { Storage.ToggleWish(id); Sfx.KnobTick(); Refresh(); return; }
                    // A worn skin not yet in the deal cannot be added; a worn skin that is in the
                    // deal can still be removed.
                    if (t.Worn && !t.InDeal) { Sfx.Deny(); PadRumble("Deny"); return; }
                    // Read before ToggleSkin so it describes the state the click started from.
                    bool adding = !t.InDeal;
                    M.ToggleSkin(mine, id);
                    // The preset toast fires only when adding one of your own skins whose
                    // PresetText is non-null.
                    string p = mine && adding ? GameBridge.PresetText(id) : null;
                    if (p != null) Toast("PART OF YOUR " + p);
                },
                Visual = hot => StyleSkin(t, hot),
                Tooltip = () =>
                {
                    // Hint precedence: the locked hint after pressing deal, then in-deal, blocked,
                    // worn, and finally the offer or ask text with its wishlist variants.
                    string hint = LockedHint() ?? (t.InDeal
                        ? (M.CanRemoveSkin(id) ? "IN THE DEAL - CLICK TO REMOVE" : "ADDED BY " + PartnerUpper + " - ONLY THEY CAN REMOVE IT")
                        : t.Blocked ? (mine ? "THEY ALREADY HAVE THIS" : "YOU ALREADY HAVE THIS")
                        : t.Worn ? (mine ? "TAKE IT OFF FIRST TO TRADE IT"
                            : t.Wanted ? "THEY HAVE TO TAKE IT OFF FIRST  /  ON YOUR WISHLIST" : "THEY HAVE TO TAKE IT OFF FIRST  /  RIGHT CLICK = WISHLIST")
                        : mine ? (t.Wanted ? "THEY WANT THIS!  -  CLICK TO OFFER" : "CLICK TO OFFER")
                        : t.Wanted ? "ON YOUR WISHLIST  -  CLICK TO ASK" : "CLICK TO ASK  /  RIGHT CLICK = WISHLIST");
                    // Subtitle joins rarity name, category when non-empty, who is wearing it, and
                    // the preset name for own skins; the three returned strings become
                    // UpdateTooltip's title, sub and hint.
                    string sub = GameBridge.RarityName(t.RarityValue) + (string.IsNullOrEmpty(t.Category) ? "" : "  -  " + t.Category);
                    if (t.Worn) sub += mine ? "  -  YOU ARE WEARING IT" : "  -  " + PartnerUpper + " IS WEARING IT";
                    string set = mine ? GameBridge.PresetText(id) : null;
                    if (set != null) sub += "  -  PART OF " + set;
                    return new[] { GameBridge.DisplayName(id).ToUpperInvariant(), sub, hint };
                }
            });
            return t;
        }

        /// <summary>
        /// Restyles one tile from its flags; hot means hovered.
        /// </summary>
        private static void StyleSkin(SkinTile t, bool hot)
        {
            // Blocked outranks worn when not in the deal: a blocked tile fades to 0.32, a worn one
            // to 0.5, anything in the deal stays at 1.
            float alpha = t.Blocked && !t.InDeal ? 0.32f : t.Worn && !t.InDeal ? 0.5f : 1f;
            t.Tex.color = new Color(1, 1, 1, alpha);
            t.Spr.color = new Color(1, 1, 1, alpha);
            t.Initials.alpha = alpha;
            t.Bg.color = t.InDeal ? Color.Lerp(TileBg, Amber, 0.28f) : TileBg;
            // Frame precedence: bright when in the deal, amber when hovered and usable, dark brown
            // when blocked or worn, else the rarity colour mixed 45% toward the tile background.
            t.Frame.color = t.InDeal ? Bright
                : hot && !t.Blocked && !t.Worn ? Amber
                : t.Blocked || t.Worn ? new Color(0.2f, 0.17f, 0.1f)
                : Color.Lerp(t.Rarity, TileBg, 0.45f);
            // Hover grows the tile to 1.08 only while editing is allowed and the tile is usable or
            // in the deal; in-deal tiles rest at 1.03.
            t.Rect.localScale = Vector3.one * (hot && M.CanEdit() && ((!t.Blocked && !t.Worn) || t.InDeal) ? 1.08f : t.InDeal ? 1.03f : 1f);
        }

        /// <summary>
        /// Does nothing while closed, during the finale, or with no current trade. The lookups are
        /// built as hash sets once per call, so each per-tile test is a set lookup.
        /// </summary>
        private void Refresh()
        {
            if (!_open || _finale) return;
            var S = M.Current; if (S == null) return;
            var partner = M.PartnerPlayer;

            // Tell you when THEY ask for one of YOUR named presets.
            foreach (int id in S.MySkins)
            {
                // Skips skins you added yourself (SkinsByMe), so only the partner's requests
                // toast; Add returning false skips ids already announced.
                if (S.SkinsByMe.Contains(id) || !_presetWarned.Add(id)) continue;
                string p = GameBridge.PresetText(id);
                if (p != null) Toast(PartnerUpper + " WANTS A SKIN FROM YOUR " + p);
            }
            // Ids that have left the deal are forgotten, so a later request for the same skin
            // warns again.
            _presetWarned.RemoveWhere(id => !S.MySkins.Contains(id));

            // A null unlock list counts as owning nothing.
            var mine = new HashSet<int>(GameBridge.Unlocks ?? new List<int>());
            var theirs = new HashSet<int>(TradeManager.InventoryOf(partner));
            var wish = new HashSet<int>(TradeManager.WishOf(partner));
            var wear = new HashSet<int>(GameBridge.EquippedList());
            var theirWear = new HashSet<int>(TradeManager.WornBy(partner));
            var myTokens = GameBridge.TokenCounts();
            var theirTokens = TradeManager.TokensOf(partner);

            foreach (var t in _skins)
            {
                t.InDeal = t.Mine ? S.MySkins.Contains(t.Id) : S.TheirSkins.Contains(t.Id);
                // Blocked means the receiver already owns it: your tile is blocked when the
                // partner has it, a partner tile when you have it.
                t.Blocked = t.Mine ? theirs.Contains(t.Id) : mine.Contains(t.Id);
                // Your tile is Wanted only if it is on the partner's wishlist and they don't
                // already own it; partner tiles use your local wishlist.
                t.Wanted = t.Mine ? wish.Contains(t.Id) && !t.Blocked : Storage.IsWished(t.Id);
                t.Star.gameObject.SetActive(t.Wanted);
                t.Worn = t.Mine ? wear.Contains(t.Id) : theirWear.Contains(t.Id);
                t.WornBadge.gameObject.SetActive(t.Worn);
                // Shows on any skin a named preset turns on, trade or not - the filter goes beyond the trade.
                if (t.PresetBadge != null) t.PresetBadge.gameObject.SetActive(GameBridge.PresetSlots(t.Id).Count > 0);
                StyleSkin(t, false);
            }

            foreach (var c in _coins)
            {
                // At returns 0 for null arrays and indexes past the end, so missing token data
                // shows as x0 and not in the deal.
                int have = c.Mine ? At(myTokens, c.Index) : At(theirTokens, c.Index);
                c.InDeal = c.Mine ? At(S.MyTokens, c.Index) : At(S.TheirTokens, c.Index);
                c.Count.text = "x" + have;
                c.Badge.gameObject.SetActive(c.InDeal > 0);
                c.BadgeText.text = c.InDeal.ToString();
                var rc = GameBridge.RarityColor(GameBridge.RarityValues[c.Index]);
                // A coin you neither hold nor have offered is faded 75% toward the tile
                // background.
                c.Coin.color = have == 0 && c.InDeal == 0 ? Color.Lerp(rc, TileBg, 0.75f) : rc;
                c.Frame.color = c.InDeal > 0 ? Bright : Faint;
                c.Bg.color = c.InDeal > 0 ? Color.Lerp(TileBg, Amber, 0.28f) : TileBg;
            }

            // SetLamp only clicks on an off-to-on change, so repeated refreshes stay quiet.
            SetLamp(LampMine, S.MyReady);
            SetLamp(LampTheirs, S.TheirReady);
            // Deal is pressable to commit while editable with content, or to take back once you
            // are ready.
            DealMine.Enabled = (M.CanEdit() && S.HasContent) || S.MyReady;

            // During countdown or commit both summary lines are replaced by a single closing
            // message.
            if (S.Phase == TradeManager.Phase.Countdown || S.Phase == TradeManager.Phase.Committing)
                _giveText.text = _getText.text = "CLOSING THE DEAL...";
            else if (!S.HasContent)
                { _giveText.text = "CLICK SKINS OR COINS TO OFFER"; _getText.text = "CLICK SKINS OR COINS TO ASK FOR"; }
            else
            {
                // Describe counts skins and sums every coin denomination.
                _giveText.text = "YOU GIVE: " + Describe(S.MySkins.Count, S.MyTokens);
                _getText.text = "YOU GET: " + Describe(S.TheirSkins.Count, S.TheirTokens);
            }
        }

        // A lamp clicks once when it switches on.
        private static void SetLamp(Lamp l, bool on) { if (l.On == on) return; l.On = on; if (on) Sfx.Relay(); }

        /// <summary>
        /// Each tile is resolved once: TryGet returning false means not ready, so the tile is
        /// retried on the next call; a null icon marks it done and keeps the initials.
        /// </summary>
        private void UpdateIcons()
        {
            foreach (var t in _skins)
            {
                if (t.IconDone || !IconFactory.TryGet(t.Id, out var icon)) continue;
                t.IconDone = true;
                if (icon == null) continue;
                // A sprite is preferred; the raw texture is the fallback.
                if (icon.Sprite != null) { t.Spr.sprite = icon.Sprite; t.Spr.enabled = true; }
                else { t.Tex.texture = icon.Texture; t.Tex.enabled = true; }
                t.Initials.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Calls the hovered Hit's Tooltip closure on every update so the text follows live state;
        /// hides the panel when nothing is hovered or the closure returns null.
        /// </summary>
        private void UpdateTooltip(Vector2 screenPt)
        {
            if (_tooltip == null) return;
            var tip = _hovered?.Tooltip?.Invoke();
            if (tip == null) { _tooltip.gameObject.SetActive(false); return; }

            // The live render angle is 155 plus 50 per second of unscaled time, so the preview
            // turns even when time is scaled to zero; the cached icon is only tried if this
            // returns null.
            Texture img = _hovered.PreviewId >= 0 ? IconFactory.RenderLive(_hovered.PreviewId, 155f + Time.unscaledTime * 50f) : null; // live outfit preview
            var uv = new Rect(0, 0, 1, 1);
            float srcAspect = 1;
            if (img == null && _hovered.PreviewId >= 0 && IconFactory.TryGet(_hovered.PreviewId, out var ic) && ic != null)
            {
                if (ic.Sprite != null && ic.Sprite.texture != null)
                {
                    img = ic.Sprite.texture;
                    var r = ic.Sprite.textureRect;
                    // Normalises the sprite's textureRect by the atlas size so only its region
                    // shows, e.g. a 64x64 rect at (128,0) in a 512x256 atlas gives uv (0.25, 0,
                    // 0.125, 0.25).
                    uv = new Rect(r.x / img.width, r.y / img.height, r.width / img.width, r.height / img.height);
                    srcAspect = r.height > 0 ? r.width / r.height : 1;
                }
                else { img = ic.Texture; if (img != null && img.height > 0) srcAspect = (float)img.width / img.height; }
            }
            bool hasImage = img != null;
            _ttPreview.texture = img; _ttPreview.uvRect = uv; _ttPreview.gameObject.SetActive(hasImage); _ttPreviewBg.gameObject.SetActive(hasImage);

            // Text starts below the 200-high image and its margins when there is one, else near
            // the top.
            float imageBottom = hasImage ? -222f : -10f;
            _ttTitle.text = tip[0]; _ttSub.text = tip.Length > 1 ? tip[1] : ""; _ttHint.text = tip.Length > 2 ? tip[2] : "";
            float textW = Mathf.Max(_ttTitle.preferredWidth, _ttSub.preferredWidth, _ttHint.preferredWidth);
            // Width is the widest line plus 34, clamped between 232 (220 with no image) and 560,
            // e.g. a 150-wide line with an image gives 232.
            float w = Mathf.Clamp(textW + 34, hasImage ? 232f : 220f, 560f);
            float h = (hasImage ? 212f : 0) + 112f;
            _tooltip.sizeDelta = new Vector2(w, h);
            _ttTitle.rectTransform.anchoredPosition = new Vector2(16, imageBottom);
            _ttSub.rectTransform.anchoredPosition = new Vector2(16, imageBottom - 36);
            _ttHint.rectTransform.anchoredPosition = new Vector2(16, imageBottom - 64);
            foreach (var t in new[] { _ttTitle, _ttSub, _ttHint }) t.rectTransform.sizeDelta = new Vector2(w - 32, t.rectTransform.sizeDelta.y);
            if (hasImage)
            {
                var fr = _ttPreview.rectTransform;
                // Fits the preview into a 200x200 box keeping its aspect and centres it; aspect 2
                // gives 200x100 at y = -12 - 50 = -62.
                float iw = srcAspect >= 1 ? 200 : 200 * srcAspect, ih = srcAspect >= 1 ? 200 / srcAspect : 200;
                fr.sizeDelta = new Vector2(iw, ih);
                fr.anchoredPosition = new Vector2((w - iw) / 2, -12 - (200 - ih) / 2);
                _ttPreviewBg.rectTransform.anchoredPosition = new Vector2((w - 200) / 2, -12);
            }
            // The panel sits 22 right of and below the pointer, flips left if it would pass x 530
            // and upward if it would pass y -320, then is clamped inside ±530 by ±320 in _content
            // space; e.g. pointer x 400, width 232: 422 + 232 > 530, so x = 400 - 22 - 232 = 146.
            if (LocalPoint(_content, screenPt, out var p))
            {
                var pos = p + new Vector2(22, -22);
                if (pos.x + w > 530) pos.x = p.x - 22 - w;
                if (pos.y - h < -320) pos.y = p.y + 22 + h;
                pos.x = Mathf.Clamp(pos.x, -530, 530 - w); pos.y = Mathf.Clamp(pos.y, -320 + h, 320);
                _tooltip.anchoredPosition = pos;
            }
            // Moving it to the last sibling draws the tooltip above the other children.
            _tooltip.SetAsLastSibling();
            _tooltip.gameObject.SetActive(true);
        }

        private static int At(int[] a, int i) => a == null || i >= a.Length ? 0 : a[i];
        /// <summary>
        /// Falls back to "THEY" when there is no trade or no partner name.
        /// </summary>
        private static string PartnerUpper => M.Current?.PartnerName?.ToUpperInvariant() ?? "THEY";

        // Why a reclaim will not go through, or null.
        private static string LockedHint()
        {
            // The only locked case shown is having pressed deal yourself.
            if (M.Current == null || !M.Current.MyReady) return null;
            return "YOU PRESSED DEAL - PRESS IT AGAIN TO TAKE IT BACK";
        }

        private static string Describe(int skins, int[] tokens)
        {
            // E.g. 1 skin with tokens {2,0,1} gives "1 SKIN + 3 COINS"; nothing at all gives
            // "NOTHING".
            int coins = tokens != null ? tokens.Sum() : 0;
            if (skins == 0 && coins == 0) return "NOTHING";
            var p = new List<string>();
            if (skins > 0) p.Add(skins + (skins == 1 ? " SKIN" : " SKINS"));
            if (coins > 0) p.Add(coins + (coins == 1 ? " COIN" : " COINS"));
            return string.Join(" + ", p);
        }

        // ---------- helpers ----------

        private static readonly Color Amber = new Color(1f, 0.74f, 0.14f);
        private static readonly Color Bright = new Color(1f, 0.88f, 0.34f);
        private static readonly Color Dim = new Color(0.70f, 0.54f, 0.25f);
        private static readonly Color Faint = new Color(0.45f, 0.35f, 0.17f);
        private static readonly Color ScreenBg = new Color(0.045f, 0.038f, 0.026f);
        private static readonly Color TileBg = new Color(0.09f, 0.075f, 0.045f);
        private static readonly Color Housing = new Color(0.27f, 0.27f, 0.21f);
        private static readonly Color LampMetal = new Color(0.78f, 0.74f, 0.62f);
        private static readonly Color GlassOff = new Color(0.13f, 0.22f, 0.11f);
        private static readonly Color GlassOn = new Color(0.50f, 1f, 0.45f);
        private static readonly Color GlowGreen = new Color(0.35f, 1f, 0.30f);
        private static readonly Color PaintYellow = new Color(0.88f, 0.67f, 0.20f);
        private static readonly Color PaintRed = new Color(0.74f, 0.20f, 0.13f);
        private static readonly Color PaintKhaki = new Color(0.60f, 0.58f, 0.45f);
        private static readonly Color InkDark = new Color(0.15f, 0.10f, 0.03f);
        private static readonly Color InkLight = new Color(0.96f, 0.90f, 0.74f);
        private static readonly Color LabelPaint = new Color(0.88f, 0.84f, 0.70f);
        private static readonly Color StampRed = new Color(0.86f, 0.13f, 0.10f);
        private static readonly string[] TypeOptions = { "ALL", "HEAD", "BODY", "ARMS", "LEGS" };
        private static readonly Color SoftYellow = new Color(1f, 0.86f, 0.45f);
        /// <summary>
        /// TL is the top-left corner (0,1) in normalised UI coordinates and Mid is the centre
        /// (0.5,0.5).
        /// </summary>
        private static readonly Vector2 TL = new Vector2(0, 1), Mid = new Vector2(0.5f, 0.5f);
        // Game accent: pale canary at the top easing into orange.
        private static readonly Color LogoTopColor = new Color(1f, 0.92f, 0.35f);
        private static readonly Color LogoBottomColor = new Color(1f, 0.50f, 0.06f);

        /// <summary>
        /// One clickable screen region; its closures supply the click rule, the action, hover
        /// styling and tooltip text.
        /// </summary>
        private sealed class Hit
        {
            public RectTransform Rect;
            public RectTransform Clip;
            public Func<bool> Enabled = () => true;
            public Key Key;
            public Knob Knob;
            public Action<int> OnClick; // button: 0 left, 1 right
            public Func<string[]> Tooltip;
            public Action<bool> Visual;
            /// <summary>
            /// -1 means no preview; UpdateTooltip renders only for ids of 0 or more.
            /// </summary>
            public int PreviewId = -1;
        }

        /// <summary>
        /// UI references are built by BuildSkin; InDeal, Blocked, Wanted and Worn are rewritten on
        /// every Refresh, and IconDone is set once by UpdateIcons.
        /// </summary>
        private sealed class SkinTile
        {
            public int Id;
            public bool Mine;
            public RectTransform Rect;
            public Image Bg, Frame, Star;
            public RawImage Tex;
            public Image Spr;
            public TextMeshProUGUI Initials;
            public bool IconDone;
            public bool InDeal, Blocked, Wanted, Worn;
            public Image WornBadge;
            public RectTransform PresetBadge;
            public Color Rarity;
            public int RarityValue;
            public string Category;
        }

        /// <summary>
        /// Index selects a slot in the token count arrays and in RarityValues; InDeal is how many
        /// of that coin are in the deal.
        /// </summary>
        private sealed class CoinTile
        {
            public int Index;
            public bool Mine;
            public RectTransform Rect;
            public Image Bg, Frame, Coin, Badge;
            public TextMeshProUGUI Count, BadgeText;
            public int InDeal;
        }

        private sealed class ScrollArea
        {
            public RectTransform Viewport, Content, Track, Thumb;
            public Image ThumbImg;
            public float Height, Pos, Target;
            public bool Hot;
        }

        // One trade seat: its own scrolling grid of tiles.
        private sealed class SideGrid
        {
            public bool Mine, Left;
            public ScrollArea Area;
            public float Pad;
            public TextMeshProUGUI Label, Hint;
            public float X0;
            public readonly List<SkinTile> Tiles = new List<SkinTile>();
        }

        private sealed class Key
        {
            public RectTransform Root, Cap, LabelCap;
            public Image CapImg, Shadow;
            public TextMeshProUGUI Label;
            public Color Paint;
            public bool Hot, Held, Enabled = true;
            public float Depth, Off, ShakeAt = -9f;
        }

        private sealed class Lamp
        {
            public Image Halo, Lens, Hot;
            public bool On;
        }

        private sealed class Knob
        {
            public RectTransform Body, Pointer;
            public Vector2 BasePos;
            public string[] Options;
            public int Index;
            public float Angle;
            public Action Changed;
            public bool Dragging;
            public float RawAngle;
            public bool AtStop;
            public Image ArrowL, ArrowR, ArrowShadowL, ArrowShadowR;
            public float ArrowLeftT, ArrowRightT;
            public Image BodyImg;
            public TextMeshProUGUI Label;
            public float Off, ShakeAt = -9f, ShakeDir = 1;
        }

        private sealed class Bubble
        {
            public RectTransform Rect;
            public TextMeshProUGUI Text;
            public int Typed;
            public float At = -9f;
        }

        private sealed class MirrorRow
        {
            public RectTransform Rect;
            public TextMeshProUGUI Text;
            public int Id;
            public int State;
        }

        // ---------- chrome ----------

        // Dark outline around a TMP label.
        private static void Outline(TMP_Text t, float width = 0.18f)
        {
            // Any exception is swallowed, leaving the label without an outline.
            try { t.outlineWidth = width; t.outlineColor = new Color32(28, 12, 0, 255); } catch { }
        }

        // Soft coloured underlay around the text, read as a halo.
        private static void Glow(TMP_Text t, Color color)
        {
            try
            {
                // Reading fontMaterial gives this label its own material instance in TextMeshPro,
                // so the underlay affects only this text.
                var m = t.fontMaterial;
                m.EnableKeyword(ShaderUtilities.Keyword_Underlay);
                m.SetColor(ShaderUtilities.ID_UnderlayColor, color);
                m.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.60f);
                m.SetFloat(ShaderUtilities.ID_UnderlayDilate, 0.2f);
            } catch { }
        }

        // Wide, bold, engraved label.
        private static void PanelLabel(TMP_Text t)
        {
            // Spacing and bold are set first, then the light-on-dark engraving shadow.
            t.characterSpacing = 3; t.fontStyle = FontStyles.Bold;
            Engrave(t, false);
        }

        // Drop shadow beneath the text: paint reads engraved, not pasted on.
        private static void Engrave(TMP_Text t, bool darkInk)
        {
            try
            {
                var m = t.fontMaterial;
                m.EnableKeyword(ShaderUtilities.Keyword_Underlay);
                // Dark ink gets a pale translucent underlay and light ink a 55% black one; both
                // sit 0.6 below the glyphs with a nearly hard edge.
                m.SetColor(ShaderUtilities.ID_UnderlayColor, darkInk ? new Color(1f, 0.95f, 0.80f, 0.35f) : new Color(0, 0, 0, 0.55f));
                m.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -0.6f);
                m.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.05f);
            } catch { }
        }


        private int _lastCount = -1;
        private float _countStart = -1;
        /// <summary>
        /// Filled by BuildSkin, one entry per tile.
        /// </summary>
        private readonly List<Hit> _hits = new List<Hit>();
        /// <summary>
        /// The tiles that Refresh and UpdateIcons iterate.
        /// </summary>
        private readonly List<SkinTile> _skins = new List<SkinTile>();
        private readonly List<CoinTile> _coins = new List<CoinTile>();
        private readonly List<ScrollArea> _scrolls = new List<ScrollArea>();
        private readonly List<SideGrid> _grids = new List<SideGrid>();
        private readonly List<Key> _msgKeys = new List<Key>();

        private float _blockBlink = 1f;
        private readonly List<TextMeshProUGUI> _archiveLines = new List<TextMeshProUGUI>();
        private float _archiveFlipAt = -9f;
        private float _glitchAt = -9f;
        private readonly List<int> _clicks = new List<int>();
        private float _statusSeenAt = -99f;
        private float _confirmAt = -9f;
        private readonly List<SnakeSeg> _snake = new List<SnakeSeg>();
        private Color _snakeColor = Amber;

        private sealed class SnakeSeg
        {
            public Image Img;
            public float T;
        }
    }
}
