using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SkinTrade
{
    // Adds a "SkinTrade" button to the game's pause menu (MenuPageEsc). The
    // mod's UI is its own menu page: a copy of the native pause page, registered
    // in MenuManager's page list under the reserved index 77.
    //
    // All game types are resolved by reflection. A failed injection is logged
    // once and retried on the next scan; the rest of the mod runs regardless.
    internal sealed class SkinTradeMenu : MonoBehaviour
    {
        internal const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private const string ButtonName = "SkinTradeMenuButton";
        private const string MenuLabel = "SKINTRADE MENU";
        // Mod-reserved page index.
        internal const int PageIndexValue = 77;
        internal static Type EscType, MenuButtonType, MenuPageType, MenuManagerType, PageIndexType, PagesType;

        private float _nextScan;
        private GameObject _injected;
        private UnityEngine.Component _injectedFor;
        private UnityEngine.Component _scanFor;
        private bool _warned;
        private static GameObject _holder;      // inactive template holder
        private static GameObject _template;    // SkinTradeMenuPage, the page to copy
        internal static GameObject ButtonTemplate;  // native pause button to clone on the templates' page
        internal static Color PopupHeaderColor = new Color(1f, 0.33f, 0.2f);
        public static bool IsOpen { get { return SkinTradePage.Current != null; } }
        private static bool _returnFocus;       // hover the SkinTrade button on return

        // Menu spacing: the SkinTrade button sits one line below MAIN MENU,
        // QUIT GAME is moved down where needed and the panel behind the column
        // grows with it. The line step is measured from the native layout every
        // frame, so other languages (or other native positions) are handled too.
        private UnityEngine.UI.Button _main;
        private UnityEngine.UI.Button _quit;
        private RectTransform _panel;
        private float _quitNativeY, _lastMainY = float.NaN, _lastStep = float.NaN;
        private Vector2 _panelNativeMin;
        private UnityEngine.Component _arrangeFor;
        private bool _moonsLast;

        private static bool Resolve()
        {
            // Once MenuManager is found the lookups are not repeated and the cached result is
            // returned, so a type missing at that point stays missing.
            if (MenuManagerType != null) return EscType != null && MenuButtonType != null && MenuPageType != null && PageIndexType != null && PagesType != null;
            EscType = GameBridge.FindType("MenuPageEsc");
            MenuButtonType = GameBridge.FindType("MenuButton");
            MenuPageType = GameBridge.FindType("MenuPage");
            MenuManagerType = GameBridge.FindType("MenuManager");
            PageIndexType = GameBridge.FindType("MenuPageIndex");
            PagesType = MenuManagerType?.GetNestedType("MenuPages", All);
            return EscType != null && MenuButtonType != null && MenuPageType != null && PageIndexType != null && PagesType != null;
        }

        internal static object Manager { get { return MenuManagerType?.GetField("instance", All)?.GetValue(null); } }

        private void Update()
        {
            try { EnsureButton(); }
            catch (Exception e)
            {
                // _warned is never reset and is shared with the MAIN MENU warning, so at most one
                // of these warnings is logged per component.
                if (!_warned) { _warned = true; Plugin.Log.LogWarning("SkinTrade menu button in the pause menu not available: " + e.GetBaseException().Message); }
            }
        }

        private void EnsureButton()
        {
            if (!Resolve()) return;
            var esc = EscType.GetField("instance", All)?.GetValue(null) as UnityEngine.Component;
            if (esc == null || !esc.gameObject.activeInHierarchy) return;
            // If the same page instance still has the button, only the arrangement runs, and it
            // returns early when nothing changed. A new page instance goes through the full scan.
            if (_injected != null && _injectedFor == esc) { Arrange(esc); return; }
            // Rescans of the same page are throttled to four per second.
            if (Time.unscaledTime < _nextScan && _scanFor == esc) return;
            _scanFor = esc; _nextScan = Time.unscaledTime + 0.25f;
            UnityEngine.UI.Button[] btns = esc.GetComponentsInChildren<UnityEngine.UI.Button>(true);
            // A button that already carries the mod's name is adopted, so a rescan never adds a
            // second copy.
            UnityEngine.UI.Button existing = btns.FirstOrDefault(b => b != null && b.gameObject.name == ButtonName);
            if (existing != null) { _injected = existing.gameObject; _injectedFor = esc; BeginArrange(esc, btns, null); return; }

            // MAIN MENU: found by its language-safe button event, else by its
            // English label, else by its position in the menu column. The self
            // destruct button next to it gives the line offset.
            UnityEngine.UI.Button main = ByEvent(btns, "ButtonEventQuitToMenu");
            UnityEngine.UI.Button selfDestruct = ByEvent(btns, "ButtonEventSelfDestruct");
            if (main == null) main = btns.FirstOrDefault(x => x != null && Label(x).Replace(" ", "") == "MAINMENU");
            if (main == null) main = GuessMainMenu(btns);
            if (main == null)
            {
                if (!_warned) { _warned = true; Plugin.Log.LogWarning("Pause menu: MAIN MENU button not found - SkinTrade menu button skipped. Buttons: " + string.Join(", ", btns.Where(x => x != null).Select(x => "'" + Label(x) + "' (" + x.gameObject.name + ")"))); }
                return;
            }
            if (selfDestruct == null)
            {
                // Otherwise the nearest labelled button above MAIN MENU.
                float baseY = main.transform.position.y;
                // The score is the height above MAIN MENU plus half the sideways distance.
                // Example: a button 40 up and 0 across scores 40, which beats one 30 up and 30
                // across at 45.
                selfDestruct = btns.Where(x => x != null && x != main && x.transform.position.y > baseY + 0.0001f && !string.IsNullOrEmpty(Label(x)))
                    .OrderBy(x => x.transform.position.y - baseY + Mathf.Abs(x.transform.position.x - main.transform.position.x) * 0.5f).FirstOrDefault();
            }

            // The clone is made under MAIN MENU's parent with local values kept, so it takes MAIN
            // MENU's look, size and MenuButton setup.
            GameObject go = Instantiate(main.gameObject, main.transform.parent, false);
            go.name = ButtonName;
            PrepareButton(go, MenuLabel);
            // The listener is added after PrepareButton because that call replaces onClick and
            // would drop an earlier listener.
            go.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(OpenPage);
            var rt = go.transform as RectTransform;

            // In a layout group the copy goes right after MAIN MENU in sibling
            // order; otherwise it is placed one line below MAIN MENU and the
            // arrangement pass spaces the column.
            bool inLayoutGroup = main.transform.parent.GetComponent<UnityEngine.UI.LayoutGroup>() != null;
            if (inLayoutGroup)
            {
                // A layout group positions its children by sibling order and would override a
                // position set here; BeginArrange is skipped for the same reason.
                rt.SetSiblingIndex(main.transform.GetSiblingIndex() + 1);
            }
            else
            {
                // MAIN MENU's position minus that of the button above it is one line downward in
                // world space. Example: a neighbour at y 100 and MAIN MENU at 70 give -30, so the
                // copy sits at 40. x is zeroed to keep the copy in MAIN MENU's column.
                Vector3 offset = selfDestruct != null ? main.transform.position - selfDestruct.transform.position : Vector3.zero;
                offset.x = 0f;
                // This is used when no neighbour above was found, or when it sits level with MAIN
                // MENU. The offset is 60 units of MAIN MENU's own local space, turned into a world
                // offset pointing downward.
                if (offset.sqrMagnitude < 1e-8f) offset = main.transform.position - main.transform.TransformPoint(new Vector3(0f, 60f, 0f));
                rt.position = main.transform.position + offset;
                // Writing the position back through PlaceButton keeps MenuButton's stored original
                // position in step with the new spot.
                PlaceButton(go, rt.localPosition, -1f);
            }
            go.SetActive(true);
            _injected = go;
            _injectedFor = esc;
            if (!inLayoutGroup) BeginArrange(esc, btns, main);
            Plugin.Log.LogInfo("SkinTrade menu button added to the pause menu (below \"" + Label(main) + "\").");
            // The flag is consumed only when a button is newly created here; an adopted button
            // leaves it set. A failure leaves the hover unchanged.
            if (_returnFocus)
            {
                _returnFocus = false;
                try
                {
                    var mb = go.GetComponent(MenuButtonType);
                    object id = MenuButtonType.GetProperty("MenuID", All)?.GetValue(mb);
                    object mm = Manager;
                    if (id != null && mm != null) MenuManagerType.GetField("lastHoverMenuID", All)?.SetValue(mm, id);
                }
                catch { }
            }
        }

        // Finds QUIT GAME and the panel image behind it, records their native
        // positions and arranges the column.
        private void BeginArrange(UnityEngine.Component esc, UnityEngine.UI.Button[] btns, UnityEngine.UI.Button main)
        {
            _arrangeFor = null; _panel = null;
            // Inside a layout group there is nothing to arrange, since the group positions the
            // buttons itself.
            if (_injected == null || _injected.transform.parent.GetComponent<UnityEngine.UI.LayoutGroup>() != null) return;
            if (main == null)
            {
                main = ByEvent(btns, "ButtonEventQuitToMenu") ?? btns.FirstOrDefault(x => x != null && Label(x).Replace(" ", "") == "MAINMENU");
            }
            if (main == null) return;
            // QUIT GAME is found by its button event, then by an object name ending in QUITGAME,
            // then as the lowest active sibling below MAIN MENU.
            UnityEngine.UI.Button qg = ByEvent(btns, "ButtonEventQuit")
                ?? btns.FirstOrDefault(x => x != null && x.gameObject != _injected && x.name.Replace(" ", "").ToUpperInvariant().EndsWith("QUITGAME"))
                ?? btns.Where(x => x != null && x != main && x.gameObject != _injected && x.transform.parent == main.transform.parent && x.gameObject.activeSelf && x.transform.localPosition.y < main.transform.localPosition.y - 0.5f).OrderBy(x => x.transform.localPosition.y).FirstOrDefault();
            // localPosition values of the three buttons are compared, so QUIT must share the
            // copy's parent.
            if (qg == null || qg.transform.parent != _injected.transform.parent)
            {
                Plugin.Log.LogInfo("Pause menu: QUIT GAME not found next to SkinTrade - spacing left as is.");
                return;
            }
            _main = main; _quit = qg;
            _quitNativeY = qg.transform.localPosition.y;
            _lastMainY = float.NaN; _lastStep = float.NaN;
            Transform container = qg.transform.parent;
            Vector3 qgWorld = qg.transform.position;
            float best = float.MaxValue;
            // The panel is the smallest non-button Image sibling whose world rectangle contains
            // QUIT's pivot. Corner 0 is bottom-left and corner 2 top-right.
            for (int i = 0; i < container.childCount; i++)
            {
                var t = container.GetChild(i) as RectTransform;
                if (t == null || t.GetComponent<UnityEngine.UI.Button>() != null || t.GetComponent<UnityEngine.UI.Image>() == null) continue;
                var c = new Vector3[4];
                t.GetWorldCorners(c);
                if (qgWorld.x < c[0].x || qgWorld.x > c[2].x || qgWorld.y < c[0].y || qgWorld.y > c[2].y) continue;
                float area = (c[2].x - c[0].x) * (c[2].y - c[0].y);
                if (area < best) { best = area; _panel = t; }
            }
            // offsetMin holds the bottom-left offset, and its native value is the base for every
            // later resize.
            if (_panel != null) _panelNativeMin = _panel.offsetMin;
            _arrangeFor = esc;
            Arrange(esc);
        }

        private void Arrange(UnityEngine.Component esc)
        {
            if (_arrangeFor != esc || _main == null || _quit == null || _injected == null) return;
            var moons = EscType.GetField("moonsObject", All)?.GetValue(esc) as GameObject;
            bool moonsOff = moons != null && !moons.activeSelf;
            float mainY = _main.transform.localPosition.y;
            // Both cached values are NaN after BeginArrange, and NaN never equals a float, so the
            // first pass always runs.
            if (mainY == _lastMainY && moonsOff == _moonsLast) return;   // measured-from-native inputs unchanged

            // Native step: the line pitch of the menu column.
            float step = float.NaN;
            Transform parent = _main.transform.parent;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform t = parent.GetChild(i);
                if (t == _main.transform || t == _quit.transform || t.gameObject == _injected || !t.gameObject.activeSelf) continue;
                if (t.GetComponent(MenuButtonType) == null) continue;
                float d = t.localPosition.y - mainY;
                // The step is the smallest positive height from MAIN MENU to another active
                // MenuButton. Gaps of 0.5 or less count as the same line. Example: buttons 32 and
                // 64 above give a step of 32.
                if (d > 0.5f && (float.IsNaN(step) || d < step)) step = d;
            }
            // When the neighbours disappear, the last measured step is kept; 32 applies only
            // before any measurement.
            if (float.IsNaN(step)) step = float.IsNaN(_lastStep) ? 32f : _lastStep; // pause menu variant without neighbours
            _lastStep = step; _lastMainY = mainY; _moonsLast = moonsOff;

            // 1) SkinTrade: one step below MAIN MENU.
            Vector3 sp = _injected.transform.localPosition;
            float sy = mainY - step;
            if (Mathf.Abs(sp.y - sy) > 0.01f) PlaceButton(_injected, new Vector3(sp.x, sy, sp.z), -1f);

            // 2) QUIT GAME moves down to make room, less so while the moons are
            //    hidden; it never goes above its native line and stays at least
            //    one step below SkinTrade.
            float qgNeed = mainY - _quitNativeY - (moonsOff ? 32f : 0f);
            if (qgNeed < step) qgNeed = step;                               // QUIT never above SkinTrade
            float qgY = Mathf.Min(_quitNativeY, sy - qgNeed);
            var qp = _quit.transform.localPosition;
            if (Mathf.Abs(qp.y - qgY) > 0.01f) PlaceButton(_quit.gameObject, new Vector3(qp.x, qgY, qp.z), -1f);

            // 3) The image the column sits on grows downward by the QUIT move,
            //    so the button keeps its original gap below the panel.
            if (_panel != null) _panel.offsetMin = _panelNativeMin - new Vector2(0f, _quitNativeY - qgY);
            Plugin.Log.LogInfo("Pause menu arranged: step " + step.ToString("0.#") + ", SkinTrade at " + sy.ToString("0.#") + ", Quit at " + qgY.ToString("0.#") + " (native " + _quitNativeY.ToString("0.#") + "), moons " + (moonsOff ? "hidden" : "shown") + ".");
        }

        internal static UnityEngine.UI.Button ByEvent(IEnumerable<UnityEngine.UI.Button> buttons, string method)
        {
            // Only persistent listeners are seen, so handlers added in code, like the mod's own,
            // never match. The first button in array order wins.
            foreach (UnityEngine.UI.Button b in buttons)
                if (b != null)
                    for (int i = 0; i < b.onClick.GetPersistentEventCount(); i++)
                        if (b.onClick.GetPersistentMethodName(i) == method) return b;
            return null;
        }

        // Language-independent last resort: the second-lowest button of the menu
        // column (needs at least four buttons and a measurable gap between them).
        private static UnityEngine.UI.Button GuessMainMenu(IEnumerable<UnityEngine.UI.Button> buttons)
        {
            List<UnityEngine.UI.Button> col = MenuColumn(buttons);
            // Null is returned with fewer than four labelled column buttons, or when no
            // consecutive pair has a positive gap. Otherwise the result is the second-lowest
            // button.
            if (col.Count < 4) return null;
            int big = -1; float bigGap = 0f;
            for (int i = 0; i < col.Count - 1; i++)
            {
                float g = col[i].transform.localPosition.y - col[i + 1].transform.localPosition.y;
                if (g > bigGap) { bigGap = g; big = i; }
            }
            if (big < 0) return null;
            float typical = (col[0].transform.localPosition.y - col[col.Count - 1].transform.localPosition.y - bigGap) / Mathf.Max(1, col.Count - 2);
            if (bigGap > typical * 1.6f && big == col.Count - 2) return col[big];
            return col[col.Count - 2];
        }

        internal static List<UnityEngine.UI.Button> MenuColumn(IEnumerable<UnityEngine.UI.Button> buttons)
        {
            // The column is the parent holding the most labelled MenuButtons; on a tie the group
            // met first wins. The result is sorted top to bottom and is empty when nothing
            // qualifies.
            var col = buttons
                .Where(x => x != null && x.GetComponent(MenuButtonType) != null && !string.IsNullOrEmpty(Label(x)))
                .ToList()
                .GroupBy(x => x.transform.parent)
                .OrderByDescending(g => g.Count())
                .FirstOrDefault();
            return col == null ? new List<UnityEngine.UI.Button>() : col.OrderByDescending(x => x.transform.localPosition.y).ToList();
        }

        internal static string Label(UnityEngine.UI.Button b)
        {
            TMPro.TMP_Text t = b.GetComponentInChildren<TMPro.TMP_Text>(true);
            return (t != null ? t.text : "").Trim().ToUpperInvariant();
        }

        // Clears the clone's copied state (localization components, pop-up
        // links, click handlers) and sets the label (MenuButton keeps its
        // current font size).
        internal static void PrepareButton(GameObject go, string text)
        {
            // Localization components are matched by type name and destroyed at once, so none can
            // rewrite the new label.
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
                if (c != null && c.GetType().Name.IndexOf("Locali", StringComparison.OrdinalIgnoreCase) >= 0) UnityEngine.Object.DestroyImmediate(c);
            Type popups = GameBridge.FindType("MenuButtonPopUp");
            if (popups != null)
                foreach (Component p in go.GetComponentsInChildren(popups, true))
                    UnityEngine.Object.DestroyImmediate(p);
            var btn = go.GetComponent<UnityEngine.UI.Button>();
            // A new event drops every listener copied from the source button, persistent or not.
            if (btn != null) btn.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            var menuBtn = go.GetComponent(MenuButtonType);
            if (menuBtn != null)
            {
                MenuButtonType.GetField("menuButtonPopUp", All)?.SetValue(menuBtn, null);
                MenuButtonType.GetField("buttonTextString", All)?.SetValue(menuBtn, text);
                var tmp = MenuButtonType.GetField("buttonText", All)?.GetValue(menuBtn) as TMP_Text;
                if (tmp != null) tmp.text = text;
            }
            // This also covers any further texts of the clone beyond MenuButton's own.
            foreach (TMP_Text t in go.GetComponentsInChildren<TMP_Text>(true)) t.text = text;
        }

        // Placement goes through PlaceAt, which also syncs MenuButton's
        // originalButtonPosition (and font size) and resizes the button to its
        // text. centerOnText then nudges the button so the text's visible
        // center, not its pivot, lands on the requested point.
        internal static void PlaceButton(GameObject go, Vector3 localPos, float fontSize = -1f, bool centerOnText = false)
        {
            PlaceAt(go, localPos, fontSize);
            if (!centerOnText) return;
            var rt = go.transform as RectTransform;
            TMP_Text tmp = go.GetComponentInChildren<TMP_Text>(true);
            if (tmp == null) return;
            try
            {
                // Example: with the text center at (4, -2) from the pivot, the button is placed at
                // the requested point minus (4, -2).
                tmp.ForceMeshUpdate();                                  // textBounds is valid at the new size
                Bounds tb = tmp.textBounds;
                if (tb.size.x <= 0.01f) return;                         // layout not valid yet
                Vector3 tc = rt.InverseTransformPoint(tmp.transform.TransformPoint(tb.center));
                PlaceAt(go, localPos - new Vector3(tc.x, tc.y, 0f), -1f);
            }
            catch { }
        }

        private static void PlaceAt(GameObject go, Vector3 localPos, float fontSize)
        {
            var rt = go.transform as RectTransform;
            Component menuBtn = go.GetComponent(MenuButtonType);
            rt.localPosition = localPos;
            if (menuBtn != null)
            {
                FieldInfo opb = MenuButtonType.GetField("originalButtonPosition", All);
                if (opb != null)
                {
                    // Fields of any other type are left untouched.
                    if (opb.FieldType == typeof(Vector2)) opb.SetValue(menuBtn, (Vector2)localPos);
                    else if (opb.FieldType == typeof(Vector3)) opb.SetValue(menuBtn, localPos);
                }
                if (fontSize > 0f)
                {
                    MenuButtonType.GetField("originalFontSize", All)?.SetValue(menuBtn, fontSize);
                    var tmp = MenuButtonType.GetField("buttonText", All)?.GetValue(menuBtn) as TMP_Text;
                    if (tmp != null) tmp.fontSize = fontSize;
                }
                // Only the parameterless overload is called, and an exception from it is ignored.
                try { MenuButtonType.GetMethod("ResizeToText", All, null, Type.EmptyTypes, null)?.Invoke(menuBtn, null); } catch { }
            }
            // The position is set again so the requested point holds even if ResizeToText moved
            // the button.
            rt.localPosition = localPos;
        }

        /// <summary>
        /// Enum.Parse throws for a name the enum doesn't define.
        /// </summary>
        internal static object PageIndex(string name) { return Enum.Parse(PageIndexType, name); }
        /// <summary>
        /// Enum.ToObject accepts 77 even if MenuPageIndex defines no member with that value.
        /// </summary>
        internal static object OwnIndex { get { return Enum.ToObject(PageIndexType, PageIndexValue); } }

        private static void OpenPage()
        {
            try
            {
                object mm = Manager;
                if (mm == null || !EnsureRegistered(mm)) { Plugin.Log.LogWarning("SkinTrade menu could not be registered."); return; }
                MethodInfo ps = MenuManagerType.GetMethod("PageSwap", All);
                // Either method is invoked with the page index as its only argument; any failure
                // ends in the warning below.
                if (ps != null) ps.Invoke(mm, new object[] { OwnIndex }); else MenuManagerType.GetMethod("PageOpenOnTop", All)?.Invoke(mm, new object[] { OwnIndex });
            }
            catch (Exception e) { Plugin.Log.LogWarning("Opening the SkinTrade menu failed: " + e.GetBaseException().Message); }
        }

        // Adds the SkinTrade page pair (own index + template page) to the
        // manager's page list on first use. The template is built from the
        // native Esc page; the other pages are collected for their scroll lists.
        private static bool EnsureRegistered(object mm)
        {
            var list = MenuManagerType.GetField("menuPages", All)?.GetValue(mm) as System.Collections.IList;
            if (list == null) return false;
            FieldInfo idxF = PagesType.GetField("menuPageIndex", All);
            FieldInfo pagF = PagesType.GetField("menuPage", All);

            // An existing registration is kept, so the pair is never added twice.
            object escMenuPage = null;
            var prefabs = new List<GameObject>();   // native page instances (scroll lists to copy from)
            foreach (object e in list)
            {
                if (e == null) continue;
                var gp = pagF.GetValue(e) as GameObject;
                if (gp != null) prefabs.Add(gp);
                int iv = Convert.ToInt32(idxF.GetValue(e));
                // A registration with a live page returns at once, before the remaining pages are
                // collected.
                if (iv == PageIndexValue) { var existing = pagF.GetValue(e) as GameObject; if (existing != null) return true; }
                if (iv == Convert.ToInt32(PageIndex("Escape"))) escMenuPage = pagF.GetValue(e);
            }

            // The template is static and its holder survives scene loads, so later managers reuse
            // it.
            if (_template == null)
            {
                var escPage = escMenuPage as GameObject;                                   // MenuPages.menuPage is a GameObject, not the component
                if (escPage == null) return false;
                BuildTemplate(escPage, prefabs);
                if (_template == null) return false;   // the next click retries
            }

            // MenuPages must be creatable without arguments.
            object pages = Activator.CreateInstance(PagesType);
            idxF.SetValue(pages, OwnIndex);
            pagF.SetValue(pages, _template);
            list.Add(pages);
            return true;
        }

        // The template page: a copy of the native pause page with its own header
        // and three of its native buttons kept as RECEIPTS, PLAYERS and BACK.
        // Everything else of the pause page (its script, the other buttons, the
        // avatar preview, the texts) is removed. One more cloned button serves
        // as the template for the page's own buttons.
        private static void BuildTemplate(GameObject escPrefab, List<GameObject> prefabs)
        {
            _holder = new GameObject("SkinTradeMenuTemplates");
            // The holder is inactive so the copied page's components stay dormant. It is a root
            // object, as DontDestroyOnLoad requires.
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            GameObject go = Instantiate(escPrefab, _holder.transform, false);
            go.name = "SkinTradeMenuPage";

            Plugin.Log.LogInfo("Pause menu layout: " + Describe(go.transform, 0));

            // The kept buttons: found by their language-safe button events, with
            // their position in the menu column as fallback.
            UnityEngine.UI.Button[] btns = go.GetComponentsInChildren<UnityEngine.UI.Button>(true);
            List<UnityEngine.UI.Button> col = MenuColumn(btns);
            // With fewer than three column buttons, or no three distinct kept buttons, the copy and
            // its holder are discarded. _template stays null and the next click retries.
            if (col.Count < 3) { UnityEngine.Object.DestroyImmediate(_holder); return; }
            UnityEngine.UI.Button first = ByEvent(btns, "ButtonEventContinue") ?? col[0];
            UnityEngine.UI.Button second = ByEvent(btns, "ButtonEventSettings") ?? col.FirstOrDefault(x => x != first);   // continue / settings
            UnityEngine.UI.Button last = ByEvent(btns, "ButtonEventQuit") ?? col[col.Count - 1];
            if (second == null || second == last || first == last) { UnityEngine.Object.DestroyImmediate(_holder); return; }

            // The header color of the native pop-ups is captured for the mod's
            // own pop-ups.
            Type popUps = GameBridge.FindType("MenuButtonPopUp");
            if (popUps != null)
                foreach (Component pop in go.GetComponentsInChildren(popUps, true))
                {
                    object hc = popUps.GetField("headerColor", All)?.GetValue(pop);
                    // The first pop-up whose header color has alpha above 0.05 wins; fully
                    // transparent ones are skipped.
                    if (hc is Color) { Color c = (Color)hc; if (c.a > 0.05f) { PopupHeaderColor = c; break; } }
                }

            // Objects of the pause page the template doesn't need
            Component esc = go.GetComponent(EscType) ?? go.GetComponentInChildren(EscType, true);
            var toRemove = new List<GameObject>();
            if (esc != null)
            {
                foreach (string name in new[] { "moonsObject", "customizeHighlightObj" })
                {
                    var o = EscType.GetField(name, All)?.GetValue(esc) as GameObject;
                    if (o != null) toRemove.Add(o);
                }
                Component cust = EscType.GetField("customizeButton", All)?.GetValue(esc) as Component;
                if (cust != null) toRemove.Add(cust.gameObject);
            }
            foreach (Component p in go.GetComponentsInChildren(EscType, true)) UnityEngine.Object.DestroyImmediate(p);    // the pause page's own script goes
            // The avatar preview and its render textures go too
            Type avatarUi = GameBridge.FindType("PlayerAvatarMenu");
            if (avatarUi != null)
                foreach (Component a in go.GetComponentsInChildren(avatarUi, true))
                    if (a != null) toRemove.Add(a.gameObject);
            foreach (UnityEngine.UI.RawImage ri in go.GetComponentsInChildren<UnityEngine.UI.RawImage>(true))
                if (ri != null && ri.texture is RenderTexture) toRemove.Add(ri.gameObject);

            // Template for the page's own buttons, cloned from the second kept button
            ButtonTemplate = Instantiate(second.gameObject, _holder.transform, false);
            ButtonTemplate.name = "SkinTradeButtonTemplate";
            PrepareButton(ButtonTemplate, "");

            // Remaining menu buttons of the page are removed
            var keep = new HashSet<GameObject> { first.gameObject, second.gameObject, last.gameObject };
            foreach (UnityEngine.UI.Button b in btns)
                if (b != null && !keep.Contains(b.gameObject) && b.GetComponent(MenuButtonType) != null) toRemove.Add(b.gameObject);

            var mp = go.GetComponent(MenuPageType);
            TMP_Text menuHeader = null;
            if (mp != null)
            {
                MenuPageType.GetField("menuPageIndex", All)?.SetValue(mp, OwnIndex);
                MenuPageType.GetField("playerAvatarMenu", All)?.SetValue(mp, null);
                MenuPageType.GetField("menuHeaderName", All)?.SetValue(mp, "SKINTRADE");
                menuHeader = MenuPageType.GetField("menuHeader", All)?.GetValue(mp) as TMP_Text;
            }

            // Other texts are removed; a text that holds a kept button is only disabled
            foreach (TMP_Text tmp in go.GetComponentsInChildren<TMP_Text>(true))
            {
                if (tmp == null || tmp == menuHeader) continue;
                if (keep.Any(k => tmp.transform.IsChildOf(k.transform))) continue;
                if (menuHeader != null && menuHeader.transform.IsChildOf(tmp.transform)) continue;
                // Disabling instead of destroying preserves the kept button nested inside this
                // text's object.
                if (keep.Any(k => k.transform.IsChildOf(tmp.transform))) { tmp.enabled = false; continue; }
                toRemove.Add(tmp.gameObject);
            }

            // Remove the collected objects, except those that hold a kept button
            // or the header
            foreach (GameObject g in toRemove)
                if (g != null && !keep.Any(k => k.transform.IsChildOf(g.transform)) && (menuHeader == null || !menuHeader.transform.IsChildOf(g.transform)))
                    UnityEngine.Object.DestroyImmediate(g);

            if (menuHeader != null)
            {
                foreach (Component c in menuHeader.GetComponents<Component>())
                    if (c != null && c.GetType().Name.IndexOf("Locali", StringComparison.OrdinalIgnoreCase) >= 0) UnityEngine.Object.DestroyImmediate(c);
                menuHeader.text = "SKINTRADE";
            }

            first.gameObject.name = "ST_Receipts"; PrepareButton(first.gameObject, "RECEIPTS");
            second.gameObject.name = "ST_Blocked"; PrepareButton(second.gameObject, "PLAYERS");
            last.gameObject.name = "ST_Back"; PrepareButton(last.gameObject, "BACK");

            try
            {
                AddScrollBoxes(go, prefabs);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Native scroll list not available: " + e.GetBaseException().Message); }

            // The page script is added last, on the finished page, while the holder is still
            // inactive.
            go.AddComponent<SkinTradePage>();
            _template = go;
        }

        // The smallest complete native scroll list (MenuScrollBox) of the game's
        // menu pages is cloned twice for the mod's own lists, its content
        // cleared except for '[ALWAYS' objects and its own selection box.
        // Without any the page uses a simple list.
        internal static Type ScrollType;

        private static void AddScrollBoxes(GameObject tpl, List<GameObject> prefabs)
        {
            ScrollType = GameBridge.FindType("MenuScrollBox");
            if (ScrollType == null) return;
            UnityEngine.Component source = null;
            int best = int.MaxValue;
            foreach (GameObject pg in prefabs)
                foreach (UnityEngine.Component c in pg.GetComponentsInChildren(ScrollType, true))
                {
                    if (c == null) continue;
                    if (!(ScrollType.GetField("scroller", All)?.GetValue(c) is RectTransform)) continue;
                    if (!(ScrollType.GetField("scrollHandle", All)?.GetValue(c) is RectTransform)) continue;
                    if (!(ScrollType.GetField("scrollBarBackground", All)?.GetValue(c) is RectTransform)) continue;
                    if (!(ScrollType.GetField("scrollBar", All)?.GetValue(c) is GameObject)) continue;
                    if (c.GetComponentInChildren<RectMask2D>(true) == null) continue;
                    // The smallest complete scroll list is used
                    int cost = c.GetComponentsInChildren<Transform>(true).Length;
                    if (cost < best) { best = cost; source = c; }
                }
            if (source == null) { Plugin.Log.LogWarning("No native scroll list found in the game menus - using a simple list."); return; }
            Plugin.Log.LogInfo("Scroll list template: " + Describe(source.transform, 0));
            for (int n = 0; n < 2; n++)
            {
                GameObject go = Instantiate(source.gameObject, tpl.transform, false);
                go.name = n == 0 ? "ST_SessionList" : "ST_BlockedList";
                Component sb = go.GetComponent(ScrollType);
                var scroller = ScrollType.GetField("scroller", All).GetValue(sb) as RectTransform;
                FieldInfo selF = ScrollType.GetField("menuSelectionBox", All);
                Component sel = selF != null ? selF.GetValue(sb) as Component : null;
                // A selection box outside the copy is not kept, and the reference to it is
                // cleared.
                bool keepSel = sel != null && sel.transform.IsChildOf(go.transform);
                if (!keepSel) selF?.SetValue(sb, null);
                // The loop walks backwards because immediate destruction shifts child indices.
                for (int i = scroller.childCount - 1; i >= 0; i--)
                {
                    Transform ch = scroller.GetChild(i);
                    if (ch.name.StartsWith("[ALWAYS")) continue;
                    if (keepSel && sel.transform.IsChildOf(ch)) continue;
                    UnityEngine.Object.DestroyImmediate(ch.gameObject);
                }
                foreach (UnityEngine.Component c in go.GetComponentsInChildren<UnityEngine.Component>(true))
                    if (c != null && c.GetType().Name.IndexOf("Locali", StringComparison.OrdinalIgnoreCase) >= 0) UnityEngine.Object.DestroyImmediate(c);
                // The copies stay inactive until the page shows them.
                go.SetActive(false);
            }
        }

        private static string Describe(Transform t, int depth)
        {
            // Depth and child count are capped to keep the log line bounded.
            if (t == null || depth > 3) return "";
            string comps = string.Join("+", t.GetComponents<UnityEngine.Component>().Where(c => c != null && !(c is UnityEngine.Transform)).Select(c => c.GetType().Name));
            string s = "[" + t.name + ":" + comps;
            for (int i = 0; i < t.childCount && i < 24; i++) s += " " + Describe(t.GetChild(i), depth + 1);
            return s + "]";
        }

        // Closes all pages and reopens the native pause menu, with the SkinTrade
        // button hovered once it is back.
        internal static void BackToPauseMenu()
        {
            try
            {
                object mm = Manager;
                if (mm == null) return;
                // The flag is set before the pages close so the button created on return picks it
                // up.
                _returnFocus = true;
                MenuManagerType.GetMethod("PageCloseAll", All, null, Type.EmptyTypes, null)?.Invoke(mm, null);
                MethodInfo open = MenuManagerType.GetMethods(All).FirstOrDefault(m => m.Name == "PageOpen" && m.GetParameters().Length >= 1 && m.GetParameters()[0].ParameterType == PageIndexType);
                if (open == null) return;
                ParameterInfo[] pi = open.GetParameters();
                object[] args = new object[pi.Length];
                args[0] = PageIndex("Escape");
                // Parameters after the page index get their declared defaults, otherwise zero for
                // value types and null for references.
                for (int i = 1; i < pi.Length; i++) args[i] = pi[i].HasDefaultValue ? pi[i].DefaultValue : pi[i].ParameterType.IsValueType ? Activator.CreateInstance(pi[i].ParameterType) : null;
                open.Invoke(mm, args);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Returning to the pause menu failed: " + e.GetBaseException().Message); }
        }
    }
}
