/*
 * Builds the trade window's visible content. It draws a decorative centre divider and logo, two
 * side panels (the local player's and the partner's) with coin tiles and scrollable skin grids,
 * give/get texts, clear-all controls and speech bubbles, plus a hidden countdown, approval stamp
 * and tooltip. _meLeft decides which column each side takes, and every left/right choice below
 * derives from it. BuildSide fills the shared _coins, _skins, _grids and _scrolls lists, and only
 * then does ApplyFilters position the tiles and size each grid's scroll content. Coin tiles
 * register entries in _hits whose click, highlight and tooltip callbacks call into M.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;


namespace SkinTrade;



internal sealed partial class TradeWindow : MonoBehaviour
{
    /// <summary>
    /// Creates every element under _content in one pass and leaves the transient pieces (blur,
    /// countdown, stamp, tooltip, bubbles) inactive. Parents are set as each element is created, so
    /// later siblings draw over earlier ones.
    /// </summary>
    void BuildContent(TradeManager.Session s)
    {
        UiKit.Image(UiKit.Rect(_content, "TitleGlow", new(.5f, 1f), Mid, new(0f, -80f), new(760f, 170f)),
                    new(1f, .5f, .05f, .18f), CrtKit.SoftGlow()); // warm halo behind the logo

        BuildLogo();

        // Two stacked fade lines at the same spot: a 26-wide glow at 8% alpha behind a 2-wide line
        // at 45%, both 570 tall and starting at y -150.
        Raw(UiKit.Rect(_content, "DividerGlow", new(.5f, 1f), new(.5f, 1f), new(0, -150), new(26, 570)), CrtKit.FadeLine()).color = new(Amber.r, Amber.g, Amber.b, .08f);
        Raw(UiKit.Rect(_content, "Divider", new(.5f, 1f), new(.5f, 1f), new(0, -150), new(2, 570)), CrtKit.FadeLine()).color = new(Amber.r, Amber.g, Amber.b, .45f);

        // Places ticks at y = -190, -234, … down to -674, which makes 12 ticks.
        for(float y = -190; y > -680; y -= 44) // ticks along the divider
        {
            // InverseLerp maps -150 to 0 and -720 to 1, and the sine of that times pi peaks at the
            // midpoint -435, where the diamond sits. For y = -190, t ≈ 0.07, sin ≈ 0.22 and the
            // alpha is about 0.18.
            float fade = Mathf.Sin(Mathf.InverseLerp(-150, -720, y) * Mathf.PI); // fade toward the ends like the divider

            UiKit.Image(UiKit.Rect(_content, "Tick", new(.5f, 1f), Mid, new(0, y), new(12, 2)), new(Faint.r, Faint.g, Faint.b, .8f * fade));
        }

        // A rounded square turned 45 degrees becomes the diamond. Sliced mode keeps the 3-pixel
        // corner radius from stretching.
        Image diamond = UiKit.Image(UiKit.Rect(_content, "Diamond", new(.5f, 1f), Mid, new(0, -435), new(14, 14)), Amber, CrtKit.RoundedFill(3));
        diamond.type = Image.Type.Sliced;
        diamond.rectTransform.localRotation = Quaternion.Euler(0, 0, 45);
        UiKit.Image(UiKit.Rect(_content, "DiamondGlow", new(.5f, 1f), Mid, new(0, -435), new(70, 70)),
                    new(Amber.r, Amber.g, Amber.b, .25f), CrtKit.SoftGlow());

        // Falls back to "YOU" when there is no local player or its nickname is null.
        string mine = PhotonNetwork.LocalPlayer?.NickName ?? "YOU";

        float colLeft = Margin, colRight = 644;

        // The local side is always built with mine = true, and _meLeft chooses both its alignment
        // and its column. The partner gets the opposite column.
        BuildSide(true, _meLeft, _meLeft ? colLeft : colRight, mine + " (YOU)");
        BuildSide(false, !_meLeft, _meLeft ? colRight : colLeft, s.PartnerName);
        // Must run after both BuildSide calls, because it positions the tiles those calls created
        // and sizes each grid's scroll content.
        ApplyFilters();

        _giveText = UiKit.Text(UiKit.Rect(_content, "Give", TL, TL, new(_meLeft ? colLeft : colRight, -730), new(ColW, 34)), "", 22, Dim, a: TextAlignmentOptions.Center);
        _getText = UiKit.Text(UiKit.Rect(_content, "Get", TL, TL, new(_meLeft ? colRight : colLeft, -730), new(ColW, 34)), "", 22, Dim, a: TextAlignmentOptions.Center);

        // Passes the column's left edge when the side is on the left and its right edge (colRight
        // + ColW) when it is on the right. The third argument says which case applies.
        MakeClearAll(true, _meLeft ? colLeft : colRight + ColW, _meLeft);
        MakeClearAll(false, _meLeft ? colRight + ColW : colLeft, !_meLeft);

        _bubbleMine = MakeBubble(_meLeft ? colLeft : colRight);
        _bubbleTheirs = MakeBubble(_meLeft ? colRight : colLeft);

        BuildConfirm();

        _blur = Raw(UiKit.Rect(_content, "Blur", Mid, Mid, Vector2.zero, new(1208, 788)));
        _blur.gameObject.SetActive(false);

        // raycastTarget is off so the large glow never blocks pointer input to elements beneath
        // it.
        _countGlow = UiKit.Image(UiKit.Rect(_content, "CountGlow", Mid, Mid, new(0, -30), new(560, 560)), new(1f, .6f, .05f, .42f), CrtKit.SoftGlow());
        _countGlow.raycastTarget = false;
        _countGlow.gameObject.SetActive(false);

        _countText = UiKit.Text(UiKit.Rect(_content, "Countdown", Mid, Mid, new(0, -40), new(500, 360)), "3", 220, Bright, a: TextAlignmentOptions.Center);
        _countText.fontStyle = FontStyles.Bold;
        _countText.extraPadding = true;
        Outline(_countText, .2f);
        _countText.gameObject.SetActive(false);

        _stamp = UiKit.Rect(_content, "Stamp", Mid, Mid, new(0, -30), new(560, 160));

        // The CanvasGroup alpha starts at 0, so the stamp and all its children stay invisible even
        // once the object is activated.
        _stamp.gameObject.AddComponent<CanvasGroup>().alpha = 0f;

        UiKit.Image(_stamp, StampRed, CrtKit.RoundedBorder(16, 8)).type = Image.Type.Sliced;

        UiKit.Image(UiKit.Rect(_stamp, "Inner", Mid, Mid, Vector2.zero, new(528, 128)), StampRed, CrtKit.RoundedBorder(10, 3)).type = Image.Type.Sliced;

        _stampText = UiKit.Text(UiKit.Stretch(_stamp, "Text"), "APPROVED", 96, StampRed, a: TextAlignmentOptions.Center);
        _stampText.fontStyle = FontStyles.Bold;
        _stampText.characterSpacing = 10f;

        // A dark noise layer over the stamp. The uvRect repeats the noise 4 times across and 1.2
        // times down, starting at (.3, .6). The whole stamp is then tilted 11 degrees.
        RawImage ink = Raw(UiKit.Stretch(_stamp, "Ink"), CrtKit.Noise());
        ink.color = new(.05f, .04f, .03f, 1f);
        ink.uvRect = new(.3f, .6f, 4f, 1.2f);
        _stamp.localRotation = Quaternion.Euler(0f, 0f, 11f);

        _stamp.gameObject.SetActive(false);

        _tooltip = UiKit.Rect(_content, "Tooltip", Mid, TL, Vector2.zero, new(420, 112));

        UiKit.Image(_tooltip, new(.055f, .045f, .025f, .97f), CrtKit.RoundedFill(10)).type = Image.Type.Sliced;

        UiKit.Image(UiKit.Stretch(_tooltip, "Frame"), Amber, CrtKit.RoundedBorder(10, 2)).type = Image.Type.Sliced;

        _ttPreviewBg = UiKit.Image(UiKit.Rect(_tooltip, "PreviewBg", TL, TL, new(16, -12), new(200, 200)), new(0, 0, 0, .5f), CrtKit.RoundedFill(8));
        _ttPreviewBg.type = Image.Type.Sliced;

        _ttPreview = Raw(UiKit.Rect(_tooltip, "Preview", TL, TL, new(16, -12), new(200, 200)));

        const float textX = 16, textW = 388;

        _ttTitle = UiKit.Text(UiKit.Rect(_tooltip, "T", TL, TL, new(textX, -10), new(textW, 36)), "", 28, Bright, a: TextAlignmentOptions.TopLeft);
        Outline(_ttTitle, .15f);

        _ttSub = UiKit.Text(UiKit.Rect(_tooltip, "S", TL, TL, new(textX, -46), new(textW, 26)), "", 20, Amber, a: TextAlignmentOptions.TopLeft);

        _ttHint = UiKit.Text(UiKit.Rect(_tooltip, "H", TL, TL, new(textX, -74), new(textW, 26)), "", 17, Dim, a: TextAlignmentOptions.TopLeft);

        _tooltip.gameObject.SetActive(false);

        BuildArchive();
        BuildMirror();
    }

    /// <summary>
    /// Uses the logo texture when CrtKit.Logo returns one, 600 wide with height from its aspect
    /// ratio: a 1200×400 texture gives 200. Otherwise it composes the title from layered text
    /// copies.
    /// </summary>
    void BuildLogo()
    {
        Texture2D logoTex = CrtKit.Logo();

        if(logoTex != null)
        {
            float w = 600, height = w * logoTex.height / logoTex.width;

            RawImage logo = Raw(UiKit.Rect(_content, "Logo", new(.5f, 1), Mid, new(0, -74), new(w, height)), logoTex);
            logo.raycastTarget = false;


            return;
        }

        float lh = 49f;

        TMP_FontAsset font = GameBridge.TitleFont();

        for(int i = 0; i < 2; i++)
        {
            // The top row sits at y -26 and the bottom row at -26 - 49 - 6 = -81.
            RectTransform row = UiKit.Rect(_content, i == 0 ? "LogoTop" : "LogoBottom", new(.5f, 1f), new(.5f, 1f), new(0, i == 0 ? -26 : -26 - lh - 6), new(940, lh));

            // The mask clips each row to its 49-unit height, so each row shows only one horizontal
            // slice of the 104-tall text.
            row.gameObject.AddComponent<RectMask2D>();

            // Bottom-row copies are raised by the same 55 units the row was lowered, so both rows
            // hold the text at one screen position. The top row shows its upper 49 units and the
            // bottom row the part below 55, leaving a 6-unit band of glyphs hidden between them.
            float d = i == 0 ? 0 : lh + 6;

            // Twelve dark copies every 30 degrees on a 4-unit circle, nudged down 1.5, form a
            // thick outline behind the face.
            for(var j = 0; j < 12; j++)
            {
                float th = j * Mathf.PI / 6;

                LogoCopy(row, font, new(Mathf.Cos(th) * 4, d + Mathf.Sin(th) * 4 - 1.5f));
            }

            // One extra dark copy offset right 1.5 and down 6 acts as a drop shadow.
            LogoCopy(row, font, new(1.5f, d - 6));

            // Eight face-coloured copies every 45 degrees at radius 1.7 thicken the glyphs. The
            // centred face copy is then added last so it draws on top.
            for(var j = 0; j < 8; j++)
            {
                float th = j * Mathf.PI / 4;

                LogoCopy(row, font, new(Mathf.Cos(th) * 1.7f, d + Mathf.Sin(th) * 1.7f), face: true);
            }

            LogoCopy(row, font, new(0, d), face: true);
        }
    }

    /// <summary>
    /// A null or false face gives a dark brown copy; only face == true gets the vertical colour
    /// gradient.
    /// </summary>
    static void LogoCopy(RectTransform parent, TMP_FontAsset font, Vector2 offset, bool? face = null)
    {
        TextMeshProUGUI t = UiKit.Text(
            UiKit.Rect(parent, "L", new(.5f, 1), new(.5f, 1), offset, new(900, 104)),
            "SkinTrade",
            92,
            Color.white,
            a: TextAlignmentOptions.Center);

        if(font != null) t.font = font;

        t.fontStyle = FontStyles.Normal;
        t.characterSpacing = 4;

        if(face == true)
        {
            t.enableVertexGradient = true;
            // VertexGradient takes top-left, top-right, bottom-left and bottom-right, so this
            // fades from LogoTopColor at the top to LogoBottomColor at the bottom.
            t.colorGradient = new(LogoTopColor, LogoTopColor, LogoBottomColor, LogoBottomColor);
        }
        else t.color = new(.12f, .05f, .00f, 1f);
    }

    /// <summary>
    /// The bubble is centred over the column given by x0 at y -400 and returned inactive.
    /// </summary>
    Bubble MakeBubble(float x0)
    {
        RectTransform rt = UiKit.Rect(_content, "Bubble", TL, Mid, new(x0 + ColW / 2, -400), new(300, 76));

        Image img = UiKit.Image(rt, new(.06f, .05f, .03f, .96f), CrtKit.RoundedFill(14));
        img.type = Image.Type.Sliced;
        Image r = UiKit.Image(UiKit.Stretch(rt, "Frame"), Bright, CrtKit.RoundedBorder(14, 3));
        r.type = Image.Type.Sliced;

        TextMeshProUGUI t = UiKit.Text(UiKit.Stretch(rt, "Text"), "", 38, Bright, a: TextAlignmentOptions.Center);
        t.characterSpacing = 3;
        Outline(t, .2f);
        Glow(t, new(1f, .6f, .05f, .35f));

        rt.gameObject.SetActive(false);

        return new() { Rect = rt, Text = t };
    }

    void BuildSide(bool mine, bool left, float x0, string name)
    {
        // The label and hint share a row and align to opposite ends, so on a left side the hint
        // sits at the right and vice versa.
        TextAlignmentOptions align = left ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.TopRight,
                             hintAlign = left ? TextAlignmentOptions.TopRight : TextAlignmentOptions.TopLeft;

        Outline(UiKit.Text(UiKit.Rect(_content, "Name", TL, TL, new(x0, -104), new(ColW, 44)), (name ?? "").ToUpperInvariant(), 36, Amber, a: align), .2f);
        UiKit.Image(UiKit.Rect(_content, "Rule", TL, TL, new(x0, -150), new(ColW, 2)), Faint);

        UiKit.Text(UiKit.Rect(_content, "CoinsLabel", TL, TL, new(x0, -156), new(ColW, 28)), "COINS", 22, Dim, a: align);
        UiKit.Text(UiKit.Rect(_content, "CoinsHint", TL, TL, new(x0, -156), new(ColW, 28)), "LEFT CLICK +1  /  RIGHT CLICK -1", 22, Faint, a: hintAlign);

        if(!GameBridge.TokensAvailable)
            UiKit.Text(UiKit.Rect(_content, "NoCoins", TL, TL, new(x0, -188), new(ColW, 84)), "COINS UNAVAILABLE", 22, Faint, a: align);
        else
        {
            int n = GameBridge.RarityValues.Count;

            for(var i = 0; i < n; i++)
            {
                // Left sides lay coins out from x0 in steps of 98. Right sides right-align them,
                // with the last coin at x0 + ColW - 84. With 4 rarities, coin 0 sits at x0 + ColW
                // - 84 - 294. Index order stays left to right either way.
                float x = left ? x0 + i * 98 : x0 + ColW - 84 - (n - 1 - i) * 98;

                _coins.Add(BuildCoin(i, mine, new(x, -188)));
            }
        }

        var grid = new SideGrid { Mine = mine, Left = left, X0 = x0 };

        grid.Label = UiKit.Text(UiKit.Rect(_content, "SkinsLabel", TL, TL, new(x0, -284), new(ColW, 28)), "SKINS", 22, Dim, a: align);
        grid.Hint = UiKit.Text(UiKit.Rect(_content, "SkinsHint", TL, TL, new(x0, -284), new(ColW, 28)), mine ? "HOVER FOR NAME  /  CLICK TO OFFER" : "CLICK TO ASK  /  RIGHT CLICK = WISHLIST", 22, Faint, a: hintAlign);

        RectTransform viewport = UiKit.Rect(_content, "Viewport", TL, TL, new(x0, -316), new(ColW, 384));

        UiKit.Image(viewport, new(0, 0, 0, .35f), CrtKit.RoundedFill(10)).type = Image.Type.Sliced;

        viewport.gameObject.AddComponent<RectMask2D>();

        UiKit.Image(UiKit.Rect(_content, "ViewportFrame", TL, TL, new(x0, -316), new(ColW, 384)), Faint, CrtKit.RoundedBorder(10, 2)).type = Image.Type.Sliced;

        // Filters out non-tradeable entries, removes duplicate ids, then sorts by rarity
        // descending and by display name ignoring case.
        var tradeable = (mine ? GameBridge.Unlocks : TradeManager.InventoryOf(M.PartnerPlayer).ToList())
            .Where(GameBridge.IsTradeable)
            .Distinct()
            .OrderByDescending(GameBridge.AssetRarity)
            .ThenBy(GameBridge.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        RectTransform content = UiKit.Rect(viewport, "Content", TL, TL, Vector2.zero, new(ColW, 10));

        // The scroll track goes on the viewport edge facing the centre divider: the right edge for
        // a left side, x 6 for a right side.
        float trackx = left ? ColW - 6 - ScrollW : 6;

        var track = UiKit.Rect(viewport, "Track", TL, TL, new(trackx, -8), new(ScrollW, 368));

        UiKit.Image(track, new(0, 0, 0, .55f), CrtKit.RoundedFill(6)).type = Image.Type.Sliced;

        var thumbRt = UiKit.Rect(track, "Thumb", new(.5f, 1), new(.5f, 1), Vector2.zero, new(ScrollW - 2, 60));

        Image thumbImg = UiKit.Image(thumbRt, Dim, CrtKit.RoundedFill(6));
        thumbImg.type = Image.Type.Sliced;

        grid.Area = new() { Viewport = viewport, Content = content, Track = track, Thumb = thumbRt, ThumbImg = thumbImg };
        _scrolls.Add(grid.Area);

        // A right side pushes the 494-wide grid to its right edge. Pad then centres a 472 span
        // within it, adding 11.
        float gridW = 494, offset = left ? 0 : ColW - gridW;

        grid.Pad = offset + (gridW - 472f) / 2f;

        foreach(var id in tradeable)
        {
            SkinTile st = BuildSkin(id, mine, content, viewport);

            grid.Tiles.Add(st);
            _skins.Add(st);
        }

        _grids.Add(grid);
    }

    void ApplyFilters()
    {
        // The clamp keeps a stale or out-of-range _typeIndex from indexing past TypeOptions.
        string type = TypeOptions[Mathf.Clamp(_typeIndex, 0, TypeOptions.Length - 1)];
        // Index 0 means every rarity. Any index past the end of RarityValues also disables the
        // rarity filter (see the show test).
        int rarity = _rarityIndex - 1; // -1 = ALL

        foreach(SideGrid grid in _grids)
        {
            int n = 0;

            foreach(SkinTile st in grid.Tiles)
            {
                bool show = (type == "ALL" || st.Category == type)
                         && (rarity < 0 || rarity >= GameBridge.RarityValues.Count || st.RarityValue == GameBridge.RarityValues[rarity]);

                st.Rect.gameObject.SetActive(show);

                if(!show) continue;

                // n counts only shown tiles, so hidden tiles leave no gaps and shown ones fill
                // rows in order.
                int col = n % Cols, row = n / Cols;

                if(!grid.Left) col = Cols - 1 - col; // start at the right edge, growing leftward
                st.Rect.anchoredPosition = new(grid.Pad + col * Step + 44, -8 - row * Step - 44);

                n++;
            }

            // Ceiling division. If Cols were 4, 7 shown tiles would need 2 rows. Zero shown tiles
            // give 0 rows and a content height of 14.
            int rows = (n + Cols - 1) / Cols;

            grid.Area.Height = rows * Step + 14;
            grid.Area.Content.sizeDelta = new(ColW, grid.Area.Height);
            grid.Area.Target = 0;

            var parts = new List<string>();

            if(type != "ALL") parts.Add(type);

            if(rarity >= 0 && rarity < GameBridge.RarityValues.Count) parts.Add(GameBridge.RarityName(GameBridge.RarityValues[rarity]));

            // When filters are active, they are appended in a TMP rich-text colour tag, e.g.
            // "SKINS (3)  [HAT / <rarity name>]", with the tag using the Bright colour.
            grid.Label.text = parts.Count == 0 ? $"SKINS ({n})" : $"SKINS ({n})  <color=#{UiKit.Hex(Bright)}>[{string.Join(" / ", parts)}]</color>";

            if(grid.Hint != null) // shrink the hint when it would collide with the label
            {
                // Resets to 22 before measuring so that a shrink from an earlier filter change
                // does not carry over.
                grid.Hint.fontSize = 22;

                float avail = ColW - grid.Label.preferredWidth - 18;

                float hw = grid.Hint.preferredWidth;

                // Scales in proportion to the space left, with a floor of 13; a 300-wide hint with
                // 240 available becomes 0.8 of 22. The hw > 0 check avoids dividing by zero.
                if(hw > avail && hw > 0) grid.Hint.fontSize = Mathf.Max(13, 22f * avail / hw);
            }
        }
    }


    /// <summary>
    /// The coin's tint comes from RarityValues[index], so index must be within that list. The
    /// tile's hit entry is added to _hits.
    /// </summary>
    CoinTile BuildCoin(int index, bool mine, Vector2 pos)
    {
        RectTransform rt = UiKit.Rect(_content, $"Coin{index}", TL, TL, pos, new(84, 84));

        var tile = new CoinTile { Index = index, Mine = mine, Rect = rt };

        tile.Bg = UiKit.Image(rt, TileBg, CrtKit.RoundedFill(12));
        tile.Bg.type = Image.Type.Sliced;

        tile.Coin = UiKit.Image(UiKit.Rect(rt, "Coin", Mid, Mid, new(0, 4), new(54, 54)), GameBridge.RarityColor(GameBridge.RarityValues[index]), CrtKit.Coin());
        tile.Frame = UiKit.Image(UiKit.Stretch(rt, "Frame"), Faint, CrtKit.RoundedBorder(12, 3));
        tile.Frame.type = Image.Type.Sliced;

        tile.Count = UiKit.Text(UiKit.Rect(rt, "Count", new(1, 0), new(1, 0), new(-8, 2), new(70, 26)), "", 20, Bright, a: TextAlignmentOptions.BottomRight);
        Outline(tile.Count, .25f);

        const float badgeW = 34;

        RectTransform badge = UiKit.Rect(rt, "Badge", TL, TL, new(-8, 8), new(badgeW, 28));

        tile.Badge = UiKit.Image(badge, Bright, CrtKit.RoundedFill(8));
        tile.Badge.type = Image.Type.Sliced;
        tile.BadgeText = UiKit.Text(UiKit.Stretch(badge, "N"), "", 20, InkDark, a: TextAlignmentOptions.Center);

        int captured = index;

        // Enabled defers to M.CanEdit. Button 0 adds one coin, and any other button removes one,
        // but only when M.TokensAddedByMe is positive; otherwise it plays the deny sound and, if
        // coins are in the deal, shows a toast. The frame turns Bright while InDeal > 0 and Amber
        // on hover. The tooltip's third line is LockedHint() when non-null, otherwise the click
        // help.
        _hits.Add(new()
        {
            Rect = rt,
            Enabled = () => M.CanEdit(),
            OnClick = b => { if(b != 0 && M.TokensAddedByMe(mine, captured) <= 0) { Sfx.Deny(); if(tile.InDeal > 0) Toast($"ONLY {PartnerUpper} CAN TAKE THOSE COINS OUT"); return; } M.ChangeTokens(mine, captured, b == 0 ? 1 : -1); },
            Visual = hot => { rt.localScale = Vector3.one * (hot && M.CanEdit() ? 1.07f : 1); tile.Frame.color = tile.InDeal > 0 ? Bright : hot ? Amber : Faint; },
            Tooltip = () => { int r = GameBridge.RarityValues[captured]; int[] owned = mine ? GameBridge.TokenCounts() : TradeManager.TokensOf(M.PartnerPlayer); return new[] { $"{GameBridge.RarityName(r)} COIN", $"{(mine ? "YOU HAVE" : "THEY HAVE")} {At(owned, captured)}  -  {tile.InDeal} IN DEAL", LockedHint() ?? (mine ? "LEFT CLICK +1  /  RIGHT CLICK -1" : "CLICK TO ASK FOR ONE (RIGHT CLICK -1)") }; }
        });

        return tile;
    }
}
