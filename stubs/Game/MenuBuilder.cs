// Stands in for the game's menu assets (Assembly-CSharp): builds, per world, the menu canvas, the
// MenuManager and the page prefabs the game ships - the pause page (CONTINUE, SETTINGS, SELF DESTRUCT,
// MAIN MENU, QUIT GAME, the robot preview), the settings page with its scroll list, and the
// two-option pop-up - laid out in 1920x1080 units, with the buttons' click events as persistent calls.
using System;
using StandIn.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds one world's menu. Build makes a screen-space overlay canvas and a stretched holder, both
/// kept across scene loads, then a MenuManager that it sets as the instance, and registers three
/// page prefabs under their page indexes. Each page starts from PrefabPage and is assembled from
/// the Rect, Stretch, Child, Image and Text helpers. Buttons get their click events as persistent
/// calls to named methods on the page's own component. Every text made through Text shares the font
/// cached per thread in _font.
/// </summary>
public static class MenuBuilder
{
    /// <summary>The game's UI font in this world.</summary>
    [ThreadStatic] private static TMP_FontAsset _font;

    private static readonly Vector2 Mid = new Vector2(0.5f, 0.5f);
    private static readonly Color Yellow = new Color(1f, 0.74f, 0.14f);
    private static readonly Color Grey = new Color(0.85f, 0.85f, 0.85f);
    private static readonly Color PopUpRed = new Color(1f, 0.33f, 0.2f);

    /// <summary>The game's UI font (made once per world).</summary>
    public static TMP_FontAsset Font
    {
        get
        {
            if (_font == null)
            {
                // The font asset is a bare instance with only a name set. A shipped TextMeshPro
                // font asset carries its source font, glyph table and atlas textures.
                _font = ScriptableObject.CreateInstance<TMP_FontAsset>();
                _font.name = "Teko-SemiBold SDF";
            }
            return _font;
        }
    }

    /// <summary>The menu canvas, the MenuManager and the registered page prefabs.</summary>
    public static MenuManager Build()
    {
        var canvasGo = new GameObject("Menu Canvas");
        canvasGo.AddComponent<RectTransform>();
        var canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 20;
        UnityEngine.Object.DontDestroyOnLoad(canvasGo);
        var holder = Stretch(canvasGo.transform, "Menu Holder");

        var go = new GameObject("MenuManager");
        UnityEngine.Object.DontDestroyOnLoad(go);
        var mm = go.AddComponent<MenuManager>();
        MenuManager.instance = mm;
        mm.menuHolder = holder;
        mm.menuPages.Add(new MenuManager.MenuPages { menuPageIndex = MenuPageIndex.Escape, menuPage = BuildEscPage() });
        mm.menuPages.Add(new MenuManager.MenuPages { menuPageIndex = MenuPageIndex.Settings, menuPage = BuildSettingsPage() });
        mm.menuPages.Add(new MenuManager.MenuPages { menuPageIndex = MenuPageIndex.PopUpTwoOptions, menuPage = BuildPopUpPage() });
        return mm;
    }

    // ---- the pause page -------------------------------------------------------------------------

    private static GameObject BuildEscPage()
    {
        var page = PrefabPage("Menu Page Esc", MenuPageIndex.Escape, "PAUSED");
        var root = page.gameObject;
        var esc = root.AddComponent<MenuPageEsc>();

        // The button column on its panel.
        var column = Rect(root.transform, "Menu Buttons", Mid, Mid, new Vector2(-640f, 0f), new Vector2(440f, 420f));
        Image(Rect(column, "Panel", Mid, Mid, new Vector2(0f, 40f), new Vector2(440f, 230f)), new Color(0f, 0f, 0f, 0.55f));
        page.selectionBox = SelectionBox(column);
        MakeButton(column, "Button - Continue", "CONTINUE", 120f, esc, "ButtonEventContinue");
        MakeButton(column, "Button - Settings", "SETTINGS", 80f, esc, "ButtonEventSettings");
        MakeButton(column, "Button - Self Destruct", "SELF DESTRUCT", 40f, esc, "ButtonEventSelfDestruct");
        var main = MakeButton(column, "Button - Main Menu", "MAIN MENU", 0f, esc, "ButtonEventQuitToMenu");
        AddPopUp(main, "MAIN MENU?", "Leave the game and return to the main menu?", esc, "ButtonEventQuitToMenu");
        var quit = MakeButton(column, "Button - Quit Game", "QUIT GAME", -40f, esc, "ButtonEventQuit");
        AddPopUp(quit, "QUIT GAME?", "Leave the game and quit to the desktop?", esc, "ButtonEventQuit");

        // The robot wearing the player's cosmetics, filmed into the preview.
        var preview = new RenderTexture(420, 520, 24);
        preview.name = "Menu Avatar Preview";
        var previewRt = Rect(root.transform, "Avatar Preview", Mid, Mid, new Vector2(420f, -20f), new Vector2(420f, 520f));
        var raw = previewRt.gameObject.AddComponent<RawImage>();
        raw.texture = preview;
        raw.raycastTarget = false;

        var avatarGo = new GameObject("Player Avatar Menu");
        avatarGo.transform.SetParent(root.transform, false);
        avatarGo.transform.localPosition = new Vector3(0f, -5000f, 0f);
        var robot = new GameObject("Robot");
        robot.transform.SetParent(avatarGo.transform, false);
        var cosmetics = robot.AddComponent<PlayerCosmetics>();
        cosmetics.previewCosmetics = true;
        var camStuff = new GameObject("Camera And Stuff");
        camStuff.transform.SetParent(avatarGo.transform, false);
        camStuff.transform.localPosition = new Vector3(0f, 1f, 3f);
        camStuff.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        var cam = camStuff.AddComponent<Camera>();
        cam.targetTexture = preview;
        cam.fieldOfView = 30f;
        var light = new GameObject("Light").AddComponent<Light>();
        light.transform.SetParent(camStuff.transform, false);
        light.type = LightType.Directional;
        var avatarMenu = avatarGo.AddComponent<PlayerAvatarMenu>();
        avatarMenu.cameraAndStuff = camStuff.transform;
        page.playerAvatarMenu = avatarMenu;
        return root;
    }

    private static void AddPopUp(MenuButton button, string header, string text, UnityEngine.Object target, string method)
    {
        var popUp = button.gameObject.AddComponent<MenuButtonPopUp>();
        popUp.headerText = header;
        popUp.headerColor = PopUpRed;
        popUp.bodyText = text;
        popUp.option1Text = "YES";
        popUp.option2Text = "NO";
        popUp.option1Event.AddPersistentCall(target, method);
        button.menuButtonPopUp = popUp;
    }

    // ---- the settings page ----------------------------------------------------------------------

    private static readonly string[] SettingsRows =
    {
        "GAMEPLAY", "GRAPHICS", "AUDIO", "CONTROLS", "LANGUAGE", "MOUSE SENSITIVITY", "FIELD OF VIEW", "CAMERA SHAKE",
    };

    private static GameObject BuildSettingsPage()
    {
        var page = PrefabPage("Menu Page Settings", MenuPageIndex.Settings, "SETTINGS");
        var root = page.gameObject;
        var settings = root.AddComponent<MenuPageSettings>();
        page.selectionBox = SelectionBox(root.transform);

        // The scroll list: a mask with the scroller inside, and the scroll bar on the right.
        var boxRt = Rect(root.transform, "Scroll Box", Mid, Mid, new Vector2(0f, 20f), new Vector2(720f, 300f));
        var box = boxRt.gameObject.AddComponent<MenuScrollBox>();
        var mask = Stretch(boxRt, "Mask");
        mask.offsetMax = new Vector2(-20f, 0f);
        mask.gameObject.AddComponent<RectMask2D>();
        var scroller = Rect(mask, "Scroller", new Vector2(0f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(0f, 0f));
        scroller.anchorMax = new Vector2(1f, 1f);
        Rect(scroller, "[ALWAYS] Top", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(0f, 0f));
        for (int i = 0; i < SettingsRows.Length; i++)
        {
            var row = Rect(scroller, "Row - " + SettingsRows[i], new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -i * 50f), new Vector2(680f, 50f));
            Text(row, SettingsRows[i], 30f, Grey, TextAlignmentOptions.MidlineLeft);
        }
        var barRt = Rect(boxRt, "Scroll Bar", new Vector2(1f, 0.5f), new Vector2(1f, 0.5f), Vector2.zero, new Vector2(12f, 0f));
        barRt.anchorMin = new Vector2(1f, 0f);
        barRt.anchorMax = new Vector2(1f, 1f);
        var barBack = Stretch(barRt, "Background");
        Image(barBack, new Color(1f, 1f, 1f, 0.15f));
        var handle = Rect(barRt, "Handle", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(0f, 90f));
        handle.anchorMin = new Vector2(0f, 1f);
        handle.anchorMax = new Vector2(1f, 1f);
        Image(handle, Yellow);
        box.scroller = scroller;
        box.scrollHandle = handle;
        box.scrollBarBackground = barBack;
        box.scrollBar = barRt.gameObject;
        box.menuSelectionBox = page.selectionBox;
        box.heightPadding = 20f;

        MakeButton(root.transform, "Button - Back", "BACK", -260f, settings, "ButtonEventBack", -360f);
        return root;
    }

    // ---- the two-option pop-up ------------------------------------------------------------------

    private static GameObject BuildPopUpPage()
    {
        var page = PrefabPage("Menu Page Pop Up", MenuPageIndex.PopUpTwoOptions, null);
        var root = page.gameObject;
        var two = root.AddComponent<MenuPageTwoOptions>();
        Image(Stretch(root.transform, "Dim"), new Color(0f, 0f, 0f, 0.6f));
        var box = Rect(root.transform, "Box", Mid, Mid, Vector2.zero, new Vector2(760f, 300f));
        Image(box, new Color(0.08f, 0.08f, 0.1f, 0.95f));
        page.selectionBox = SelectionBox(box);
        var header = Text(Rect(box, "Header", Mid, Mid, new Vector2(0f, 100f), new Vector2(700f, 60f)), "", 44f, PopUpRed, TextAlignmentOptions.Center);
        var body = Text(Rect(box, "Text", Mid, Mid, new Vector2(0f, 20f), new Vector2(700f, 90f)), "", 28f, Grey, TextAlignmentOptions.Center);
        body.textWrappingMode = TextWrappingModes.Normal;
        page.menuHeader = header;
        two.headerText = header;
        two.bodyText = body;
        two.option1Button = MakeButton(box, "Button - Option 1", "YES", -90f, two, "ButtonEventOption1", -200f);
        two.option2Button = MakeButton(box, "Button - Option 2", "NO", -90f, two, "ButtonEventOption2", 100f);
        return root;
    }

    // ---- parts ----------------------------------------------------------------------------------

    /// <summary>A page prefab: its root fills the menu holder and carries the page, with the page's
    /// header when it has one. It is an asset from the start, so its components stay dormant until
    /// the page is instantiated.</summary>
    private static MenuPage PrefabPage(string name, MenuPageIndex index, string header)
    {
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        EngineWorld.MakePrefab(go);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.pivot = Mid;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        var page = go.AddComponent<MenuPage>();
        page.menuPageIndex = index;
        if (header == null) return page;
        page.menuHeaderName = header;
        page.menuHeader = Text(Rect(go.transform, "Header", Mid, Mid, new Vector2(-640f, 330f), new Vector2(600f, 90f)),
            header, 64f, Yellow, TextAlignmentOptions.MidlineLeft);
        return page;
    }

    /// <summary>A menu button: left-aligned label, its click event a persistent call to the method.</summary>
    private static MenuButton MakeButton(Transform parent, string objectName, string label, float y, UnityEngine.Object target, string method, float x = -200f)
    {
        var rt = Rect(parent, objectName, Mid, new Vector2(0f, 0.5f), new Vector2(x, y), new Vector2(300f, 36f));
        var button = rt.gameObject.AddComponent<Button>();
        button.onClick.AddPersistentCall(target, method);
        var text = Text(Stretch(rt, "Text"), label, 30f, Grey, TextAlignmentOptions.MidlineLeft);
        var mb = rt.gameObject.AddComponent<MenuButton>();
        mb.buttonText = text;
        mb.buttonTextString = label;
        mb.originalFontSize = 30f;
        mb.originalButtonPosition = rt.localPosition;
        mb.ResizeToText();
        return mb;
    }

    private static MenuSelectionBox SelectionBox(Transform parent)
    {
        var rt = Rect(parent, "Selection Box", Mid, Mid, Vector2.zero, new Vector2(10f, 10f));
        var raw = rt.gameObject.AddComponent<RawImage>();
        raw.raycastTarget = false;
        raw.enabled = false;
        var box = rt.gameObject.AddComponent<MenuSelectionBox>();
        box.rawImage = raw;
        return box;
    }

    private static RectTransform Rect(Transform parent, string name, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size)
    {
        var rt = Child(parent, name);
        rt.anchorMin = anchor;
        rt.anchorMax = anchor;
        rt.pivot = pivot;
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        return rt;
    }

    private static RectTransform Stretch(Transform parent, string name)
    {
        var rt = Child(parent, name);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.pivot = Mid;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        return rt;
    }

    /// <summary>A new UI object (layer 5) under the parent.</summary>
    private static RectTransform Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        go.layer = 5;
        return rt;
    }

    private static Image Image(RectTransform rt, Color color)
    {
        var img = rt.gameObject.AddComponent<Image>();
        img.color = color;
        img.raycastTarget = false;
        return img;
    }

    private static TextMeshProUGUI Text(RectTransform rt, string text, float size, Color color, TextAlignmentOptions align)
    {
        var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
        t.font = Font;
        t.text = text;
        t.fontSize = size;
        t.color = color;
        t.alignment = align;
        t.raycastTarget = false;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        return t;
    }
}
