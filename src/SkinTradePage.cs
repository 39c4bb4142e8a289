/*
 * Builds and drives a two-tab menu page at runtime: one tab shows stored trade receipts one sheet
 * at a time with a slide-in flip, and the other lists the room's Photon players and the blocked
 * list, with keys that block or unblock. Start wires the page's named buttons, calls BuildContent
 * to create the elements inside a wrapper scaled from a 1080-unit-tall layout, then shows the
 * receipts tab. Each frame, Update animates the sheet on tab 0. On tab 1 it rebuilds both lists
 * when the block-list version or the roster signature changes, then runs key hover and click, and
 * scrolling for the fallback viewports. The game's scroll lists, hover test, wheel axis and popups
 * are reached through reflection, and most of those calls log or fall back on failure instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SkinTrade;

// The Trade page of the game's menu: a receipt archive tab and a players tab whose rows
// carry block/unblock keys, hosted in the page's scroll lists or in fallback viewports.
internal sealed class SkinTradePage : MonoBehaviour
{
	/// <summary>
	/// Covers instance and static, public and non-public members, so the reflection lookups below
	/// can reach private fields such as "scroller" and static helpers on SemiFunc.
	/// </summary>
	private const BindingFlags All = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
	/// <summary>
	/// Number of text lines created on the sheet; ShowReceipt shortens longer receipts to exactly
	/// this many.
	/// </summary>
	private const int MaxLines = 20;
	/// <summary>
	/// Rows a list viewport shows: with RowH 50 the viewport is 300 page units tall, and fallback
	/// scrolling can move at most Count - 6 rows.
	/// </summary>
	private const int VisibleRows = 6;
	/// <summary>
	/// Vertical pitch between sheet lines in page units; it also sets the sheet height in
	/// ShowReceipt.
	/// </summary>
	private const float LineH = 30f;
	private const float PaperW = 540f;
	private const float RowH = 50f;
	/// <summary>
	/// The native list's left edge goes at ListInset - ListW / 2 = 50 - 360 = -310 page units from
	/// the page centre.
	/// </summary>
	private const float ListW = 720f;
	private const float ListInset = 50f;
	private static readonly Color Amber = new(1f, 0.74f, 0.14f);
	private static readonly Color Ink = new(0.20f, 0.17f, 0.12f);
	private static readonly Color NameColor = new(0.86f, 0.86f, 0.86f);
	private static readonly Color DimColor = new(0.55f, 0.55f, 0.55f);
	// key cap paint colours (red for BLOCK, khaki otherwise) and their label colours
	private static readonly Color PaintRed = new(0.74f, 0.20f, 0.13f);
	private static readonly Color PaintKhaki = new(0.60f, 0.58f, 0.45f);
	private static readonly Color InkLight = new(0.96f, 0.90f, 0.74f);
	private static readonly Color InkDark = new(0.15f, 0.10f, 0.03f);
	/// <summary>
	/// Looked up on first use and cached once found; a failed lookup leaves null and is retried on
	/// the next call.
	/// </summary>
	private static MethodInfo? _hover;
	private static MethodInfo? _scrollY;
	/// <summary>
	/// The two pile sheets drawn behind the displayed sheet; ShowReceipt shows one per extra
	/// receipt.
	/// </summary>
	private readonly RectTransform[] _stack = new RectTransform[2];
	private readonly List<TextMeshProUGUI> _lines = [];
	/// <summary>
	/// Starts far in the past, so the first Update already sees the flip finished (t clamps to 1)
	/// and the sheet rests straight and opaque.
	/// </summary>
	private float _flipAt = -9f;
	/// <summary>
	/// The template label's font size in wrapper units, so sizes derived from it come out the
	/// template's size after the wrapper's scale.
	/// </summary>
	private float _nativeFont = 34f;
	/// <summary>
	/// Screen height divided by 1080, set in BuildContent; objects outside the scaled wrapper
	/// multiply their sizes by it.
	/// </summary>
	private float _scale = 1f;
	private readonly PlayerList _session = new();
	private readonly PlayerList _blocked = new();
	/// <summary>
	/// Every live key on the players tab across both lists; each is tagged with its list so Clear
	/// can drop just that list's keys.
	/// </summary>
	private readonly List<MenuKey> _keys = [];
	/// <summary>
	/// Negative until Corner reads the root canvas's reference pixels per unit.
	/// </summary>
	private float _refPpu = -1f;
	/// <summary>
	/// Popup component created on the first confirmation and reused after that.
	/// </summary>
	private Component? _popup;
	/// <summary>
	/// The game's menu page component on this object, used for isInteractable, selectionBox and as
	/// the hover test's page argument.
	/// </summary>
	private Component? _page;
	private RectTransform? _content;
	private RectTransform? _receiptsRoot;
	private RectTransform? _playersRoot;
	private RectTransform? _paper;
	private TextMeshProUGUI? _title;
	private TextMeshProUGUI? _pageText;
	private TextMeshProUGUI? _empty;
	private GameObject? _prev;
	private GameObject? _next;
	/// <summary>
	/// 0 is the receipt archive, 1 the players tab.
	/// </summary>
	private int _tab;
	private int _index;
	/// <summary>
	/// Sign of the last flip (-1 or 1); it chooses which side the sheet slides in from.
	/// </summary>
	private float _flipDir;
	private CanvasGroup? _paperGroup;
	/// <summary>
	/// Page centre in the parent's local space; PagePos measures from here.
	/// </summary>
	private Vector2 _center;
	/// <summary>
	/// Signature the lists were last built from; Update rebuilds when the current one differs.
	/// </summary>
	private string? _signature;

	/// <summary>
	/// Per-list state shared by setup, layout, row building and scrolling; Scroll is null for a
	/// fallback viewport and set for a native list.
	/// </summary>
	private sealed class PlayerList
	{
		public GameObject? Root;
		public Component? Scroll;
		/// <summary>
		/// Parent of the row objects: the native list's scroller, or the fallback's own child rect.
		/// </summary>
		public RectTransform? Scroller;
		public TextMeshProUGUI? Header;
		public TextMeshProUGUI? Empty;
		/// <summary>
		/// Top edge of the rows in page units, 28 below the header line.
		/// </summary>
		public float TopY;
		/// <summary>
		/// True once the root has been laid out; fallbacks start true, so LayoutNative runs only
		/// for native lists.
		/// </summary>
		public bool Laid;
		/// <summary>
		/// Fallback scroll position in whole rows from the top, clamped to 0..Count-6.
		/// </summary>
		public float FallbackOffset;
		public int Count;
		/// <summary>
		/// Set once the native list's resting handle and scroller positions have been written, so
		/// later rebuilds keep them.
		/// </summary>
		public bool TopSet;
		public string Title = "";
	}

	/// <summary>
	/// A drawn block/unblock key; UpdateKeys reads it each frame for hover, press animation and
	/// click.
	/// </summary>
	private sealed class MenuKey
	{
		public RectTransform Root = null!;
		public RectTransform Cap = null!;
		public Image CapImg = null!;
		/// <summary>
		/// The cap's base colour; the hover tint is computed from it each frame, so brightening
		/// never builds up.
		/// </summary>
		public Color Paint;
		/// <summary>
		/// Time of the last press; the far-past start means no shrink animation until a click.
		/// </summary>
		public float PressAt = -9f;
		public Action? Click;
		public PlayerList? List;
		/// <summary>
		/// Last frame's hover state, so the hover sound plays only on the frame the cursor enters.
		/// </summary>
		public bool Hot;
	}

	/// <summary>
	/// The most recently started page; OnDestroy clears it only if no newer page has replaced it.
	/// </summary>
	public static SkinTradePage? Current { get; private set; }

	private void Start()
	{
		Current = this;
		_page = GetComponent(SkinTradeMenu.MenuPageType);
		Wire("ST_Receipts", () => ShowTab(0));
		Wire("ST_Blocked", () => ShowTab(1));
		Wire("ST_Back", SkinTradeMenu.BackToPauseMenu);
		// If building throws, the failure is logged and the wired tab buttons stay live; ShowTab
		// returns early when the receipts root was never created.
		try { BuildContent(); ShowTab(0); }
		catch (Exception ex) { Plugin.Log.LogWarning($"SkinTrade menu content failed: {ex.GetBaseException().Message}"); }
	}

	private void OnDestroy()
	{
		if (Current == this)
			Current = null;
	}

	/// <summary>
	/// Finds the first descendant with this exact name, inactive ones included, and replaces its
	/// button's click event so only this action runs; a missing object or Button is ignored.
	/// </summary>
	private void Wire(string name, Action action)
	{
		var t = GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == name);
		var b = t != null ? t.GetComponent<Button>() : null;
		if (b == null) return;
		b.onClick = new Button.ButtonClickedEvent();
		b.onClick.AddListener(() => action());
	}

	private bool Interactable()
	{
		// Reads the page's isInteractable by reflection; a null page gives false, and any lookup
		// or cast failure gives true so the page stays usable.
		try { return _page != null && (bool)SkinTradeMenu.MenuPageType.GetProperty("isInteractable", All)!.GetValue(_page)!; }
		catch { return true; }
	}

	/// <summary>
	/// Previous frame's interactability: since Back needs both frames, a Back press in the first
	/// frame the page turns interactable is ignored.
	/// </summary>
	private bool _wasInteractable;

	private void Update()
	{
		var interactable = Interactable();
		// return to the pause menu on the game's back key, only while the page is and was
		// interactable
		bool back = GameBridge.GameKeyDown("Back") &&
		            interactable && _wasInteractable;
		_wasInteractable = interactable;
		if (back)
		{
			SkinTradeMenu.BackToPauseMenu();
			return;
		}

		// receipt flip: the sheet slides in from the flip side, turns straight and fades up
		if (_tab == 0 && _paper != null)
		{
			// Eases from 0 to 1 over 0.22 s of unscaled time, so it runs while the game is paused.
			// For example, 0.11 s after a flip with dir 1: t = 0.5, offset 45, roll -2 degrees,
			// alpha 0.6.
			float t = Mathf.SmoothStep(0f, 1f,
				Mathf.Clamp01((Time.unscaledTime - _flipAt) / 0.22f));
			float off = _flipDir * 90f * (1f - t);
			float roll = -_flipDir * 4f * (1f - t);
			_paper.anchoredPosition = new Vector2(off, 0f);
			_paper.localRotation = Quaternion.Euler(0f, 0f, roll);
			// _paperGroup is created together with _paper in BuildContent, so it is set whenever
			// _paper is.
			_paperGroup!.alpha = Mathf.Lerp(0.2f, 1f, t);
		}

		if (_tab == 1)
		{
			// Queries the roster every frame but rebuilds the rows only when the block-list
			// version or a player's number or nickname changes.
			if (Signature() != _signature) RebuildLists();
			UpdateKeys();
			FallbackScroll(_session);
			FallbackScroll(_blocked);
		}
	}


	/// <summary>
	/// Clones the game's button template into parent; returns null when no template was captured,
	/// which is why callers check _prev and _next before use.
	/// </summary>
	private GameObject? MakeButton(RectTransform parent, string text, Vector2 pos, float size, Action onClick, bool center = false)
	{
		if (SkinTradeMenu.ButtonTemplate == null) return null;
		var b = Instantiate(SkinTradeMenu.ButtonTemplate, parent, false);
		b.name = "ST_" + text;
		SkinTradeMenu.PrepareButton(b, text);
		b.SetActive(true); // the template is inactive
		SkinTradeMenu.PlaceButton(b, new Vector3(pos.x, pos.y, 0f), size, center);
		var btn = b.GetComponent<Button>();
		btn.onClick = new Button.ButtonClickedEvent();
		btn.onClick.AddListener(() => onClick());
		return b;
	}

	/// <summary>
	/// Places text by its centre, offset from the parent's centre.
	/// </summary>
	private TextMeshProUGUI Text(RectTransform parent, string name, Vector2 pos, Vector2 size,
		string text, float fs, Color c, TextAlignmentOptions align) =>
		UiKit.Text(UiKit.Rect(parent, name, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), pos, size),
			text, fs, c, align);

	private void BuildContent()
	{
		// measure the holder's parent when it has a size, else the holder itself, and lay
		// everything out at 1080p inside a scaled wrapper
		var parentRt = transform.parent as RectTransform;
		// Heights of 10 or less count as not yet measured; the size falls back to 1920 x 1080 when
		// neither rect has a usable size.
		var r = parentRt != null && parentRt.rect.height > 10f ? parentRt.rect : ((RectTransform)transform).rect;
		float h = r.height > 10f ? r.height : 1080f, w = r.width > 10f ? r.width : 1920f;
		// For example, a 1440-tall parent gives s = 1.333, and the whole wrapper is drawn at that
		// scale.
		float s = h / 1080f;
		_scale = s;
		var c = new Vector2(0.5f, 0.5f);
		// the font size of the template button's label
		_nativeFont = 34f;
		if (SkinTradeMenu.ButtonTemplate != null)
		{
			var sample = SkinTradeMenu.ButtonTemplate.GetComponentInChildren<TMP_Text>(true);
			// Divides by s to get wrapper units: a template label of 34 at s = 1.333 stores about
			// 25.5, which scales back to 34 on screen.
			if (sample != null && sample.fontSize > 1f) _nativeFont = sample.fontSize / s;
		}
		_content = UiKit.Rect(transform, "SkinTradeContent", c, c, Vector2.zero, new Vector2(1100f, 960f));
		_content.localScale = new Vector3(s, s, 1f);
		// the page centre sits right of the measured rect's centre
		_center = r.center + new Vector2(w * 0.14f, -h * 0.02f);
		_content.localPosition = new Vector3(_center.x, _center.y, 0f);
		_title = Text(_content, "Title", new Vector2(0f, 400f), new Vector2(1000f, 70f), "", 50f, Amber,
			TextAlignmentOptions.Center);
		_title.characterSpacing = 8f;

		// receipt viewer: the displayed sheet over a small pile of paper sheets
		_receiptsRoot = UiKit.Rect(_content, "Receipts", c, c, Vector2.zero, new Vector2(1100f, 960f));
		// Rotation in degrees and offset of each pile sheet, so the pile shows around the
		// displayed sheet.
		float[] tilts = [-4f, 3f];
		Vector2[] shifts = [new Vector2(-16f, -16f), new Vector2(14f, -12f)];
		var holder = UiKit.Rect(_receiptsRoot, "PaperHolder", c, c, new Vector2(0f, 10f),
			new Vector2(PaperW, 600f));
		for (int i = 0; i < 2; i++)
		{
			_stack[i] = UiKit.Rect(holder, "Pile" + i, c, c, shifts[i], new Vector2(PaperW, 600f));
			var pile = _stack[i].gameObject.AddComponent<RawImage>();
			pile.texture = CrtKit.Paper();
			pile.color = new Color(0.62f, 0.58f, 0.50f);
			pile.raycastTarget = false;
			_stack[i].localRotation = Quaternion.Euler(0f, 0f,
				tilts[i]);
		}
		// Added after the pile sheets, so it draws on top of them as the later sibling.
		_paper = UiKit.Rect(holder, "Paper", c, c, Vector2.zero, new Vector2(PaperW, 600f));
		// One alpha for the sheet and all its text lines, which lets the flip fade them together.
		_paperGroup = _paper.gameObject.AddComponent<CanvasGroup>();
		var bg = _paper.gameObject.AddComponent<RawImage>();
		bg.texture = CrtKit.Paper();
		bg.color = new Color(0.95f, 0.92f, 0.84f);
		bg.raycastTarget = false;
		for (int i = 0; i < MaxLines; i++)
		{
			_lines.Add(UiKit.Text(UiKit.Rect(_paper, "Line" + i, new Vector2(0f, 1f), new Vector2(0f, 1f),
				new Vector2(26f, -26f - i * LineH + 12f), new Vector2(488f, 54f)), "", 23f, Ink,
				TextAlignmentOptions.MidlineLeft));
			_lines[i].overflowMode = TextOverflowModes.Ellipsis;
		}

		_empty = Text(_receiptsRoot, "Empty", Vector2.zero, new Vector2(1000f, 60f),
			"NO RECEIPTS YET - MAKE YOUR FIRST DEAL!", 34f, Amber, TextAlignmentOptions.Center);
		_pageText = Text(_receiptsRoot, "Page", new Vector2(0f, -360f), new Vector2(400f, 40f), "",
			30f, Amber, TextAlignmentOptions.Center);
		// The arrows sit at ±345, outside the 540-wide sheet whose edges are at ±270.
		_prev = MakeButton(_receiptsRoot, "<", new Vector2(-345f, 10f), _nativeFont * 1.6f,
			() => Flip(-1), true);
		_next = MakeButton(_receiptsRoot, ">", new Vector2(345f, 10f), _nativeFont * 1.6f,
			() => Flip(1), true);

		// players tab: the page's own scroll lists, or masked fallback viewports
		_playersRoot = UiKit.Rect(_content, "Players", c, c, Vector2.zero, new Vector2(1100f, 960f));
		// Headers at 330 and -40 put the list tops at 302 and -68; the 300-tall session viewport
		// ends at 2, above the blocked header.
		SetupList(_session, "ST_SessionList", 330f, "CURRENT SESSION PLAYERS", "");
		SetupList(_blocked, "ST_BlockedList", -40f, "BLOCKED PLAYERS", "NOBODY IS BLOCKED");
	}

	/// <summary>
	/// Converts page units to this transform's local space, for objects parented here instead of
	/// under the scaled wrapper. At s = 1 with centre (268.8, -21.6), (-310, 302) becomes (-41.2,
	/// 280.4).
	/// </summary>
	private Vector2 PagePos(float x, float y) => _center + new Vector2(x, y) * _scale;

	/// <summary>Sets up one player list: its header and empty text, and the page's native scroll
	/// list of that name when present, else a masked fallback viewport with its own scroller.</summary>
	private void SetupList(PlayerList list, string name, float headerY, string header, string empty)
	{
		// Header and empty text go under _playersRoot, inside the scaled wrapper, so they use page
		// units; the viewports below do not.
		list.Header = Text(_playersRoot!, name + "Header", new Vector2(38f, headerY),
			new Vector2(ListW, 44f), header, 30f, Amber, TextAlignmentOptions.MidlineLeft);
		list.Header.characterSpacing = 4f;
		list.Title = header;
		list.TopY = headerY - 28f;
		float height = VisibleRows * RowH;
		list.Empty = Text(_playersRoot!, name + "Empty", new Vector2(38f, list.TopY - 25f),
			new Vector2(ListW, 50f), empty, 30f, DimColor, TextAlignmentOptions.MidlineLeft);
		// A native scroll list is used only if a descendant has exactly this name and the scroll
		// type was resolved.
		var src = GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == name);
		if (src != null && SkinTradeMenu.ScrollType != null)
		{
			// the page's native scroll list supplies the scroller the rows go into
			list.Root = src.gameObject;
			list.Scroll = src.GetComponent(SkinTradeMenu.ScrollType);
			list.Scroller = SkinTradeMenu.ScrollType.GetField("scroller", All)?.GetValue(list.Scroll)
				as RectTransform;
		}
		// Also taken when the native list has no scroll component or its private scroller field is
		// empty.
		if (list.Scroll == null || list.Scroller == null)
		{
			// Parented to this transform, outside the scaled wrapper, so width and height are
			// multiplied by _scale here; the top-centre pivot makes localPosition the top edge's
			// midpoint.
			list.Root = UiKit.Rect(transform, name + "Fallback", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 1f),
				Vector2.zero, new Vector2(ListW * _scale, height * _scale)).gameObject;
			var topCenter = PagePos(0f, list.TopY);
			list.Root.transform.localPosition = new Vector3(topCenter.x, topCenter.y, 0f);
			// Clips rows outside the six visible ones; KeyVisible and FallbackScroll use this root
			// as the viewport.
			list.Root.AddComponent<RectMask2D>();
			list.Scroll = null;
			list.Scroller = UiKit.Rect(list.Root.transform, "Scroller", new Vector2(0.5f, 1f),
				new Vector2(0.5f, 1f), Vector2.zero, new Vector2(ListW * _scale, 0f));
			list.Laid = true; // the fallback needs no native layout
		}
		// Hidden until ShowTab(1) turns it on.
		list.Root.SetActive(false);
	}

	/// <summary>
	/// Runs once per native list, the first time the players tab opens, and fits the game's scroll
	/// list to the 720 x 300 page-unit viewport at the list's top line.
	/// </summary>
	private void LayoutNative(PlayerList list)
	{
		if (list.Laid || list.Scroll == null) return;
		list.Laid = true;
		var type = SkinTradeMenu.ScrollType!;
		var root = (RectTransform)list.Root!.transform;
		float width = ListW * _scale;
		float height = VisibleRows * RowH * _scale;
		// no padding between rows
		type.GetField("heightPadding", All)?.SetValue(list.Scroll, 0f);
		var nativeBar = type.GetField("scrollBar", All)?.GetValue(list.Scroll) as GameObject;
		var bar = nativeBar?.transform as RectTransform;
		var barBack = type.GetField("scrollBarBackground", All)?.GetValue(list.Scroll) as RectTransform;
		var mask = list.Root.GetComponentInChildren<RectMask2D>(true);
		var maskRt = mask != null ? mask.transform as RectTransform : null;
		// the scrollbar strip's width: the bar's, else its background's, else a fixed strip
		float barWidth = bar != null && bar.rect.width > 1f ? bar.rect.width
			: barBack != null && barBack.rect.width > 1f ? barBack.rect.width : 10f * _scale;
		// anchor the scroll root to the centre and place it on the page
		root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
		// The top-left pivot makes localPosition the root's top-left corner.
		root.pivot = new Vector2(0f, 1f);
		root.localScale = Vector3.one;
		root.localRotation = Quaternion.identity;
		root.sizeDelta = new Vector2(width, height);
		// With the top-left pivot, the root's left edge sits at x = 50 - 360 = -310 page units,
		// at the list's top line.
		var topLeft = PagePos(ListInset - (ListW * 0.5f), list.TopY);
		root.localPosition = new Vector3(topLeft.x, topLeft.y, 0f);

		// the mask fills the root except for the scrollbar strip on the right
		if (maskRt != null && maskRt != root)
		{
			maskRt.anchorMin = Vector2.zero;
			maskRt.anchorMax = Vector2.one;
			maskRt.offsetMin = new Vector2(0f, 0f);
			// Leaves the bar's width plus an 8-unit gap free on the right; e.g. a 10-unit bar at s
			// = 1 trims 18 units.
			maskRt.offsetMax = new Vector2(-(barWidth + 8f * _scale), 0f);
		}
		// the bar and its background take the full-height strip on the right edge
		if (bar != null && bar != root && bar != maskRt)
		{
			// A bar inside the mask is left where it is.
			if (maskRt == null || !bar.IsChildOf(maskRt))
			{
				bar.anchorMin = new Vector2(1f, 0f);
				bar.anchorMax = new Vector2(1f, 1f);
				bar.pivot = new Vector2(1f, 0.5f);
				bar.anchoredPosition = Vector2.zero;
				bar.sizeDelta = new Vector2(barWidth, 0f);
			}
		}
		if (barBack != null && barBack != bar && barBack != root)
		{
			if (maskRt == null || !barBack.IsChildOf(maskRt))
			{
				// A background parented to the bar simply fills the bar; otherwise it takes the
				// same right-edge strip.
				if (bar != null && barBack.parent == bar)
				{
					barBack.anchorMin = Vector2.zero;
					barBack.anchorMax = Vector2.one;
					barBack.offsetMin = barBack.offsetMax = Vector2.zero;
				}
				else
				{
					barBack.anchorMin = new Vector2(1f, 0f);
					barBack.anchorMax = new Vector2(1f, 1f);
					barBack.pivot = new Vector2(1f, 0.5f);
					barBack.anchoredPosition = Vector2.zero;
					barBack.sizeDelta = new Vector2(barWidth, 0f);
				}
			}
		}
		// Zero height across the top edge, so rows placed at -index * rowHeight hang down from the
		// top.
		var sr = list.Scroller!;
		sr.anchorMin = new Vector2(0f, 1f);
		sr.anchorMax = new Vector2(1f, 1f);
		sr.pivot = new Vector2(0.5f, 1f);
		sr.anchoredPosition = Vector2.zero;
		sr.sizeDelta = Vector2.zero;
		sr.localScale = Vector3.one;
	}

	/// <summary>After the rows are built, gives the native scroll list the page's selection box
	/// when it has none, sets its resting handle and scroller positions once, and lets it
	/// recalculate its scroll height.</summary>
	private void FinishNative(PlayerList list)
	{
		// Fallback lists and lists whose root is inactive are skipped.
		if (list.Scroll == null || !list.Root!.activeInHierarchy) return;
		var type = SkinTradeMenu.ScrollType!;
		try
		{
			var selectionField = type.GetField("menuSelectionBox", All);
			if (selectionField != null && selectionField.GetValue(list.Scroll) == null && _page != null)
			{
				object? selection = SkinTradeMenu.MenuPageType.GetField("selectionBox", All)?.GetValue(_page);
				if (selection != null && selectionField.FieldType.IsInstanceOfType(selection))
					selectionField.SetValue(list.Scroll, selection);
			}
			// Taken only on the first finish, from the handle and scroller as they stand then;
			// later rebuilds keep these positions.
			if (!list.TopSet)
			{
				list.TopSet = true;
				// resting positions taken from the current handle and scroller
				var handle = type.GetField("scrollHandle", All)?.GetValue(list.Scroll) as RectTransform;
				if (handle != null)
					type.GetField("scrollHandleTargetPosition", All)?.SetValue(list.Scroll,
						handle.localPosition.y);
				type.GetField("scrollerTopPosition", All)?.SetValue(list.Scroll,
					list.Scroller!.localPosition.y);
			}
			var recalc = type.GetMethod("RecalculateScrollHeight", All);
			// Passes true when the method takes one argument, and no arguments otherwise.
			if (recalc != null) recalc.Invoke(list.Scroll, recalc.GetParameters().Length == 1
				? new object[] { true } : null);
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning($"Scroll list refresh failed: {ex.GetBaseException().Message}");
		}
	}

	/// <summary>The game's own hover test (<c>SemiFunc.UIMouseHover</c>), called with its
	/// arguments matched by parameter type.</summary>
	private bool MouseOver(RectTransform rt)
	{
		// Any failure, including a missing SemiFunc or UIMouseHover, counts as the cursor being
		// over the rect.
		try
		{
			var semi = GameBridge.FindType("SemiFunc");
			// Takes the first method with this name, whatever its overload.
			_hover ??= semi?.GetMethods(All).FirstOrDefault(m => m.Name == "UIMouseHover");
			if (_hover == null) return true;
			var ps = _hover.GetParameters();
			var args = new object?[ps.Length];
			for (int i = 0; i < ps.Length; i++)
			{
				var t = ps[i].ParameterType;
				// Arguments are filled by type: the page for any parameter type that accepts it,
				// checked first, then the rect, empty strings, declared defaults, and zero or null
				// for the rest.
				if (t.IsInstanceOfType(_page)) args[i] = _page;
				else if (t == typeof(RectTransform)) args[i] = rt;
				else if (t == typeof(string)) args[i] = "";
				else if (ps[i].HasDefaultValue) args[i] = ps[i].DefaultValue;
				else args[i] = t.IsValueType ? Activator.CreateInstance(t) : null;
			}
			return (bool)_hover.Invoke(null, args)!;
		}
		catch { return true; }
	}

	// the game's own wheel axis (SemiFunc.InputScrollY)
	private static float ScrollY()
	{
		try
		{
			// Only the parameterless overload is looked up; its result is converted to a float,
			// and failures read as no wheel input.
			_scrollY ??= GameBridge.FindType("SemiFunc")?.GetMethod("InputScrollY", All, null, Type.EmptyTypes,
				null);
			return _scrollY != null ? Convert.ToSingle(_scrollY.Invoke(null, null)) : 0f;
		}
		catch { return 0f; }
	}

	/// <summary>Fallback viewport scrolling: the wheel moves whole rows while the cursor is over
	/// the list, and the scroller eases toward the target.</summary>
	private void FallbackScroll(PlayerList list)
	{
		// Runs only for fallback viewports that are currently shown.
		if (list.Scroll != null || list.Root == null || !list.Root.activeInHierarchy) return;
		// For example, 9 rows give a maximum offset of 3 rows; 6 or fewer rows pin the list to the
		// top.
		int maxOffset = Mathf.Max(0, list.Count - VisibleRows);
		if (maxOffset == 0)
		{
			list.FallbackOffset = 0f;
			list.Scroller!.anchoredPosition = Vector2.zero;
			return;
		}
		var mask = (RectTransform)list.Root.transform;
		float wheel = ScrollY();
		if (Mathf.Abs(wheel) > 0.01f && MouseOver(mask))
			list.FallbackOffset = Mathf.Clamp(list.FallbackOffset - Mathf.Sign(wheel), 0f, maxOffset);
		// Moving the scroller up by offset rows brings lower rows into view: offset 2 at s = 1
		// targets y = 100.
		float target = Mathf.Round(list.FallbackOffset) * RowH * _scale;
		var now = list.Scroller!.anchoredPosition;
		// Each frame closes 1 - e^(-18 dt) of the gap, about 26% at 60 fps, independent of frame
		// rate.
		list.Scroller.anchoredPosition = new Vector2(0f,
			Mathf.Lerp(now.y, target, 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime)));
	}

	/// <summary>
	/// Shows one tab and refreshes its content; callers pass 0 or 1.
	/// </summary>
	private void ShowTab(int tab)
	{
		_tab = tab;
		if (_receiptsRoot == null) return;
		_receiptsRoot.gameObject.SetActive(tab == 0);
		_playersRoot!.gameObject.SetActive(tab == 1);
		_title!.text = tab == 0 ? "RECEIPT ARCHIVE" : "PLAYERS";
		// Lays out the native lists before their roots are turned on, and rebuilds rows after that
		// so FinishNative sees the roots active.
		if (tab == 1) { LayoutNative(_session); LayoutNative(_blocked); }
		if (_session.Root != null) _session.Root.SetActive(tab == 1);
		if (_blocked.Root != null) _blocked.Root.SetActive(tab == 1);
		if (tab == 0) ShowReceipt();
		else RebuildLists();
	}

	/// <summary>
	/// With 3 receipts at index 2, Flip(1) clamps to 2 and returns without sound or animation; with
	/// none it clamps to 0.
	/// </summary>
	private void Flip(int dir)
	{
		int count = Storage.Receipts.Count;
		int target = Mathf.Clamp(_index + dir, 0, Mathf.Max(0, count - 1));
		if (target == _index) return;
		_index = target;
		// Restarts the slide-in timer read by Update.
		_flipAt = Time.unscaledTime;
		_flipDir = dir;
		Sfx.PaperFlip();
		ShowReceipt();
	}

	private void ShowReceipt()
	{
		var list = Storage.Receipts;
		bool any = list.Count > 0;
		_empty!.gameObject.SetActive(!any);
		// Hides the sheet holder, pile included, when there are no receipts.
		_paper!.parent.gameObject.SetActive(any);
		// One pile sheet per extra receipt, up to two.
		_stack[0].gameObject.SetActive(list.Count > 1);
		_stack[1].gameObject.SetActive(list.Count > 2);
		if (_prev != null) _prev.SetActive(any && _index > 0);
		if (_next != null) _next.SetActive(any && _index < list.Count - 1);
		_pageText!.text = any ? $"{_index + 1} / {list.Count}" : "";
		if (!any) return;
		var receiptLines = TradeWindow.ReceiptLines(list[_index]);
		// Long receipts keep the first 17 lines, one count line and the last 2, exactly 20 in all.
		// For 25 lines: hidden = 25 - 19 = 6, which matches the 6 lines dropped.
		if (receiptLines.Count > MaxLines)
		{
			int hidden = receiptLines.Count - (MaxLines - 1);
			receiptLines = receiptLines.Take(MaxLines - 3).Concat([$"  ... +{hidden} MORE"])
				.Concat(receiptLines.Skip(receiptLines.Count - 2)).ToList();
		}

		for (int i = 0; i < _lines.Count; i++)
			_lines[i].text = i < receiptLines.Count ? receiptLines[i] : "";
		// 26 units above the lines, 34 below and 30 per line; 20 lines give 660.
		_paper.sizeDelta = new Vector2(PaperW, 26f + receiptLines.Count * LineH + 34f);
		// the pile sheets take the displayed sheet's size
		foreach (var ghost in _stack) ghost.sizeDelta = _paper.sizeDelta;
	}


	/// <summary>
	/// Empty outside a room or on any exception; null entries are dropped, and the local player
	/// comes first, then the others by actor number.
	/// </summary>
	private static List<Player> SessionPlayers()
	{
		try
		{
			if (!PhotonNetwork.InRoom) return [];
			var me = PhotonNetwork.LocalPlayer;
			return PhotonNetwork.PlayerList.Where(p => p != null)
				.OrderBy(p => p == me ? 0 : 1).ThenBy(p => p.ActorNumber).ToList();
		}
		catch { return []; }
	}

	/// <summary>
	/// A null player or empty nickname gives "PLAYER" plus the actor number, or "PLAYER 0" for
	/// null.
	/// </summary>
	private static string NameOf(Player? p) =>
		!string.IsNullOrEmpty(p?.NickName) ? p!.NickName.ToUpperInvariant() : "PLAYER " + (p?.ActorNumber ?? 0);

	/// <summary>
	/// For example "5|1:A,3:B"; it changes when the block-list version changes or a player joins,
	/// leaves or is renamed.
	/// </summary>
	private string Signature() => Storage.BlockedVersion + "|" +
	                              string.Join(",", SessionPlayers().Select(p => $"{p.ActorNumber}:{p.NickName}"));

	/// <summary>
	/// Stores the signature first, then rebuilds the session rows and the blocked rows from
	/// scratch.
	/// </summary>
	private void RebuildLists()
	{
		_signature = Signature();
		var me = SafeLocal();
		var players = SessionPlayers();
		Clear(_session);
		int row = 0;
		foreach (var p in players)
		{
			// The local player gets a dimmed row with no key, blocked players an immediate
			// UNBLOCK, and others a BLOCK that passes their name on so the click first asks for
			// confirmation.
			string key = TradeManager.IdentityOf(p);
			string name = NameOf(p);
			if (p == me) AddRow(_session, row++, name + " (YOU)", null, null, null);
			else if (Storage.IsBlocked(key))
				AddRow(_session, row++, name + " (BLOCKED)", "UNBLOCK", () => Storage.Unblock(key), null);
			else AddRow(_session, row++, name, "BLOCK", () => Storage.Block(key, p.NickName), name);
		}
		Finish(_session, row);
		Clear(_blocked);
		row = 0;
		// Iterates a snapshot; a blocked entry with no stored nickname shows its key instead.
		foreach (var (key, nick) in Storage.Blocked.ToList())
		{
			string name = string.IsNullOrEmpty(nick) ? key : nick.ToUpperInvariant();
			AddRow(_blocked, row++, name, "UNBLOCK", () => Storage.Unblock(key), null);
		}
		Finish(_blocked, row);
	}

	private static Player? SafeLocal()
	{
		try { return PhotonNetwork.LocalPlayer; }
		catch { return null; }
	}

	/// <summary>
	/// Drops the list's keys before destroying its rows, so no key keeps pointing at a destroyed
	/// object.
	/// </summary>
	private void Clear(PlayerList list)
	{
		if (list.Scroller == null) return;
		_keys.RemoveAll(k => k.List == list);
		for (int i = list.Scroller.childCount - 1; i >= 0; i--)
		{
			var ch = list.Scroller.GetChild(i);
			// Only rows this page created are removed, walking backwards so child indices stay
			// valid; destruction is immediate so the new rows of the same name replace them within
			// this frame.
			if (ch.name.StartsWith("ST_Row")) DestroyImmediate(ch.gameObject);
		}
	}

	private void Finish(PlayerList list, int count)
	{
		// Count drives fallback scrolling limits.
		list.Count = count;
		if (list.Header != null)
			list.Header.text = count > 0 ? $"{list.Title}  ({count})" : list.Title;
		if (list.Empty != null)
			list.Empty.gameObject.SetActive(count == 0 && !string.IsNullOrEmpty(list.Empty.text));
		FinishNative(list);
	}

	/// <summary>
	/// Rows live under the list's scroller, outside the scaled wrapper, so each size is multiplied
	/// by _scale.
	/// </summary>
	private void AddRow(PlayerList list, int index, string name, string? action, Action? click,
		string? confirmName)
	{
		if (list.Scroller == null) return;
		float s = _scale;
		float rowHeight = RowH * s;
		// Falls back to 690 scaled units when the scroller has no width yet.
		float listWidth = list.Scroller!.rect.width > 1f ? list.Scroller.rect.width : 690f * s;
		var row = UiKit.Rect(list.Scroller, "ST_Row" + index, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
			new Vector2(0f, -index * rowHeight), new Vector2(listWidth, rowHeight));
		// the name cuts off with an ellipsis, in regular weight
		var nameText = UiKit.Text(UiKit.Rect(row, "Name", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
				Vector2.zero, new Vector2(listWidth, rowHeight)), name, 32f * s,
			action == null ? DimColor : NameColor,
			TextAlignmentOptions.MidlineLeft);
		nameText.overflowMode = TextOverflowModes.Ellipsis;
		nameText.fontStyle = FontStyles.Normal;

		// a key with a drop shadow and a painted cap, sized to its label and placed at the
		// row's right edge; the name is narrowed to leave room for it
		float pad = 50f * s;
		// Room for the name when there is no key: the row width minus the 50-unit left pad and a
		// 16-unit right margin.
		float available = listWidth - pad - 16f * s;
		float nameWidth = nameText.GetPreferredValues(name).x + 2f * s;
		// Rows without an action or click end here with the name only.
		if (action == null || click == null)
		{
			nameWidth = Mathf.Min(nameWidth, available);
			nameText.rectTransform.anchoredPosition = new Vector2(pad, 0f);
			nameText.rectTransform.sizeDelta = new Vector2(nameWidth, rowHeight);
			return;
		}
		bool blocking = action == "BLOCK";
		float keyH = 40f * s;
		float capH = 26f * s;
		// Created with a placeholder width, then resized once the label has been measured.
		var key = UiKit.Rect(row, "Key" + action, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
			Vector2.zero, new Vector2(10f, keyH));
		var shadow = UiKit.Image(UiKit.Stretch(key, "Shadow"), new Color(0f, 0f, 0f, 0.65f),
			CrtKit.RoundedFill(10));
		shadow.type = Image.Type.Sliced;
		// Both offsets move the shadow 4 units down without changing its size.
		shadow.rectTransform.offsetMin = new Vector2(0f, -4f * s);
		shadow.rectTransform.offsetMax = new Vector2(0f, -4f * s);
		Corner(shadow, keyH * 12f / 42f);
		var capRt = UiKit.Stretch(key, "Cap");
		var capImg = UiKit.Image(capRt, blocking ? PaintRed : PaintKhaki,
			CrtKit.BevelCap(10));
		capImg.type = Image.Type.Sliced;
		Corner(capImg, keyH * 13f / 42f);
		var label = UiKit.Text(UiKit.Stretch(capRt, "Label"), action, 21f * s,
			blocking ? InkLight : InkDark, TextAlignmentOptions.CenterGeoAligned);
		label.characterSpacing = 3f;
		label.fontStyle = FontStyles.Bold;
		UiKit.SoftShadow(label, 0f);
		// Label width plus 40 units of padding.
		float keyWidth = label.GetPreferredValues(action).x + 40f * s;
		float keyRight = listWidth - 14f * s;
		float keyLeft = keyRight - keyWidth;
		// For example, at s = 1 in a 720-wide list a 100-wide key spans 606 to 706, so the name is
		// capped at 606 - 26 - 50 = 530; it never drops below 40.
		nameWidth = Mathf.Min(nameWidth, Mathf.Max(40f * s, keyLeft - capH - pad));
		nameText.rectTransform.anchoredPosition = new Vector2(pad, 0f);
		nameText.rectTransform.sizeDelta = new Vector2(nameWidth, rowHeight);
		key.anchoredPosition = new Vector2(keyLeft, 0f);
		key.sizeDelta = new Vector2(keyWidth, keyH);
		var k = new MenuKey
		{
			Root = key, Cap = capRt, CapImg = capImg, Paint = capImg.color, List = list
		};
		// Keys given a name go through the confirmation popup before running their action.
		if (confirmName != null) k.Click = () => Confirm(confirmName, click!);
		else k.Click = click;
		_keys.Add(k);
	}

	/// <summary>
	/// Sets the sliced sprite's multiplier so its corner is drawn units wide: border 10, reference
	/// and sprite at 100 px per unit, and units 11.43 (a 40-tall key at s = 1) give 0.875. Errors
	/// are ignored.
	/// </summary>
	private void Corner(Image img, float units)
	{
		// the corner size comes from the sprite's pixels-per-unit multiplier, relative to the
		// root canvas's reference pixels per unit
		try
		{
			if (_refPpu < 0f)
			{
				var canvas = GetComponentInParent<Canvas>();
				// Read once from the root canvas; 100 is used when there is no canvas or its value
				// is not positive.
				_refPpu = canvas != null && canvas.rootCanvas != null &&
				          canvas.rootCanvas.referencePixelsPerUnit > 0
					? canvas.rootCanvas.referencePixelsPerUnit
					: 100f;
			}

			var sp = img.sprite;
			if (sp == null || units <= 0.01f) return;
			img.pixelsPerUnitMultiplier =
				Mathf.Max(0.01f, sp.border.x * (_refPpu / sp.pixelsPerUnit) / units);
		}
		catch
		{
		}
	}

	private bool KeyVisible(MenuKey k)
	{
		if (k.Root == null || !k.Root.gameObject.activeInHierarchy) return false;
		// only rows inside their own list's viewport
		var mask = k.List!.Root != null ? k.List.Root.GetComponentInChildren<RectMask2D>(true) : null;
		// A key outside any masked list counts as visible.
		if (mask == null) return true;
		// GetWorldCorners gives bottom-left first and top-left second, so the key's centre must
		// fall between the viewport's bottom and top edges.
		var corners = new Vector3[4];
		((RectTransform)mask.transform).GetWorldCorners(corners);
		float y = k.Root.transform.position.y;
		return y >= corners[0].y && y <= corners[1].y;
	}

	private void UpdateKeys()
	{
		bool ok = Interactable();
		// Clicks come only from the game's key check with this identifier, and only while the page
		// is interactable.
		bool clicked = ok && GameBridge.GameKeyDown("34");
		MenuKey? fired = null;
		foreach (var k in _keys)
		{
			if (k.Root == null) continue;
			// A key is hot only when interactable, inside its viewport, and under the cursor.
			bool hot = ok && KeyVisible(k) && MouseOver(k.Root);
			// hover sound when the cursor enters a key
			if (hot && !k.Hot) GameBridge.MenuEffect("MenuEffectHover", null);
			k.Hot = hot;
			// Only the first hot key in list order fires in a frame.
			if (hot && clicked && fired == null) fired = k;
			// press shrink with a quick settle; the cap brightens while hovered
			float t = Mathf.Clamp01((Time.unscaledTime - k.PressAt) / 0.14f);
			float scale = Mathf.Lerp(0.94f, hot ? 1.05f : 1f, Mathf.SmoothStep(0f, 1f, t));
			k.Root.localScale = new Vector3(scale, scale, 1f);
			float brighten = hot ? 1.14f : 1f;
			// Hovering brightens each channel by 14%, capped at 1, from the stored base paint.
			k.CapImg.color = new Color(Mathf.Min(1f, k.Paint.r * brighten), Mathf.Min(1f, k.Paint.g * brighten),
				Mathf.Min(1f, k.Paint.b * brighten), 1f);
		}

		if (fired != null)
		{
			// The action runs only after every key has been updated this frame.
			fired.PressAt = Time.unscaledTime;
			GameBridge.MenuEffect("MenuEffectClick", "Action");
			fired.Click?.Invoke();
		}
	}

	/// <summary>
	/// Asks the game's two-option popup before blocking; if the popup type, manager or method is
	/// missing, or anything throws, the action runs straight away.
	/// </summary>
	private void Confirm(string name, Action yes)
	{
		try
		{
			var popType = GameBridge.FindType("MenuButtonPopUp");
			var mgrType = SkinTradeMenu.MenuManagerType;
			var mgr = SkinTradeMenu.Manager;
			var twoOptions = mgrType?.GetMethods(All).FirstOrDefault(m => m.Name == "PagePopUpTwoOptions");
			if (popType == null || mgr == null || twoOptions == null)
			{
				yes();
				return;
			}
			// Created once under this page and reused for later confirmations.
			if (_popup == null)
			{
				var go = new GameObject("ST_Popup");
				go.transform.SetParent(transform, false);
				_popup = go.AddComponent(popType);
			}
			// option 1 confirms, option 2 does nothing; the popup's strings, colour and flags
			// are filled in by parameter type
			var yesEvent = new UnityEngine.Events.UnityEvent();
			yesEvent.AddListener(() => yes());
			popType.GetField("option1Event", All)?.SetValue(_popup, yesEvent);
			popType.GetField("option2Event", All)?.SetValue(_popup, new UnityEngine.Events.UnityEvent());
			// String parameters take these in order; any further strings get "".
			var texts = new Queue<string>(["BLOCK PLAYER?", $"{name} won't be able to trade with you anymore.", "YES", "NO"]);
			var ps = twoOptions.GetParameters();
			var args = new object?[ps.Length];
			for (int i = 0; i < ps.Length; i++)
			{
				var t = ps[i].ParameterType;
				// The popup instance is matched first, before the string, colour and bool checks.
				if (t.IsInstanceOfType(_popup)) args[i] = _popup;
				else if (t == typeof(string)) args[i] = texts.Count > 0 ? texts.Dequeue() : "";
				else if (t == typeof(Color)) args[i] = SkinTradeMenu.PopupHeaderColor;
				else if (t == typeof(bool)) args[i] = false;
				else args[i] = t.IsValueType ? Activator.CreateInstance(t) : null;
			}
			// Called on the manager, with option1Event holding the action and option2Event empty.
			twoOptions.Invoke(mgr, args);
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning($"Block confirmation not available: {ex.GetBaseException().Message}");
			yes();
		}
	}
}
