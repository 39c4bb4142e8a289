// Stands in for the game's menu system (Assembly-CSharp): the MenuManager with its page list and
// page stack, the pages (MenuPage, the pause page MenuPageEsc, the settings page, the two-option
// pop-up), menu buttons with their pop-ups, the scroll box, the selection box and the menu's robot
// (PlayerAvatarMenu). The page prefabs themselves are built by MenuBuilder.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>The game's menu pages.</summary>
public enum MenuPageIndex
{
    Escape = 2,
    Settings = 3,
    PopUpTwoOptions = 4,
}

/// <summary>Opens and closes the menu pages: each page is a prefab, instantiated under the menu
/// canvas when it opens. The page in front is <see cref="currentMenuPage"/>.</summary>
public class MenuManager : MonoBehaviour
{
    [ThreadStatic] public static MenuManager instance;

    /// <summary>A page index and the prefab of its page.</summary>
    [Serializable]
    public class MenuPages
    {
        public MenuPageIndex menuPageIndex;
        public GameObject menuPage;
    }

    public List<MenuPages> menuPages = new List<MenuPages>();
    /// <summary>The page in front, null while no menu is open.</summary>
    public MenuPage currentMenuPage;
    /// <summary>The menu button last hovered (it shows highlighted).</summary>
    public string lastHoverMenuID = "";
    /// <summary>Where pages are placed (fills the menu canvas).</summary>
    public RectTransform menuHolder;
    /// <summary>Open pages, the one in front last.</summary>
    public List<MenuPage> openPages = new List<MenuPage>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Host: the world's menu: the menu canvas, the manager and its page prefabs
    /// (pause, settings, pop-up). No page is open.</summary>
    public static MenuManager CreateForWorld()
    {
        return MenuBuilder.Build();
    }

    // ---- pages ---------------------------------------------------------------------------------

    /// <summary>Opens the page; unless it goes on top, the pages open before are closed.</summary>
    public MenuPage PageOpen(MenuPageIndex menuPageIndex, bool addedPageOnTop = false)
    {
        var entry = menuPages.FirstOrDefault(p => p != null && p.menuPageIndex == menuPageIndex && p.menuPage != null);
        if (entry == null) return null;
        if (!addedPageOnTop) CloseAllPages();
        var go = UnityEngine.Object.Instantiate(entry.menuPage, menuHolder, false);
        go.name = entry.menuPage.name;
        go.SetActive(true);
        var page = go.GetComponent<MenuPage>() ?? go.AddComponent<MenuPage>();
        page.menuPageIndex = menuPageIndex;
        openPages.Add(page);
        MakeCurrent(page);
        return page;
    }

    /// <summary>Opens the page over the page in front, which stays open behind it.</summary>
    public MenuPage PageOpenOnTop(MenuPageIndex menuPageIndex)
    {
        return PageOpen(menuPageIndex, true);
    }

    /// <summary>Closes the page in front and opens this one in its place.</summary>
    public void PageSwap(MenuPageIndex menuPageIndex)
    {
        if (currentMenuPage != null) RemovePage(currentMenuPage);
        PageOpen(menuPageIndex, true);
    }

    /// <summary>Closes one page; the page behind it comes to the front.</summary>
    public void PageClose(MenuPage page)
    {
        if (page == null) return;
        RemovePage(page);
        openPages.RemoveAll(p => p == null);
        MakeCurrent(openPages.Count > 0 ? openPages[openPages.Count - 1] : null);
    }

    /// <summary>Closes every page: the menu is gone.</summary>
    public void PageCloseAll()
    {
        CloseAllPages();
        MakeCurrent(null);
    }

    /// <summary>A yes/no question over the page in front. Option 1 runs the pop-up's option1Event,
    /// option 2 its option2Event; either closes the question.</summary>
    public void PagePopUpTwoOptions(MenuButtonPopUp menuButtonPopUp, string popUpHeader, Color popUpHeaderColor, string popUpText, string option1Text, string option2Text, bool richText = false)
    {
        var page = PageOpenOnTop(MenuPageIndex.PopUpTwoOptions);
        if (page == null) return;
        var two = page.GetComponent<MenuPageTwoOptions>();
        if (two != null) two.Setup(menuButtonPopUp, popUpHeader, popUpHeaderColor, popUpText, option1Text, option2Text, richText);
    }

    private void CloseAllPages()
    {
        foreach (var p in openPages.ToArray()) RemovePage(p);
        openPages.Clear();
    }

    private void RemovePage(MenuPage page)
    {
        openPages.Remove(page);
        if (page != null)
        {
            page.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(page.gameObject);
        }
        if (currentMenuPage == page) currentMenuPage = null;
    }

    private void MakeCurrent(MenuPage page)
    {
        currentMenuPage = page;
        // A page that comes to the front takes input from the next frame on.
        if (page != null) page.currentSinceFrame = Time.frameCount;
    }

    // ---- the pause menu ----------------------------------------------------------------------

    /// <summary>Host (and the Menu key): opens the pause menu, unless a menu is open or the game
    /// blocks it right now. True if it opened.</summary>
    public bool OpenPauseMenu()
    {
        if (currentMenuPage != null) return false;
        var gd = GameDirector.instance;
        if (gd != null && !gd.EscMenuAllowed) return false;
        return PageOpen(MenuPageIndex.Escape) != null;
    }

    private void Update()
    {
        var im = InputManager.instance;
        if (im == null) return;
        bool menu = im.KeyDown(InputKey.Menu);
        bool back = im.KeyDown(InputKey.Back);
        if (!menu && !back) return;
        if (currentMenuPage == null)
        {
            if (menu) OpenPauseMenu();
            return;
        }
        // A page that came to the front this frame ignores the key that brought it there.
        if (!currentMenuPage.isInteractable) return;
        switch (currentMenuPage.menuPageIndex)
        {
            case MenuPageIndex.Escape:
                PageCloseAll();
                break;
            case MenuPageIndex.Settings:
                PageSwap(MenuPageIndex.Escape);
                break;
            case MenuPageIndex.PopUpTwoOptions:
                var two = currentMenuPage.GetComponent<MenuPageTwoOptions>();
                if (two != null) two.ButtonEventOption2();
                else PageClose(currentMenuPage);
                break;
            // Other pages handle their back key themselves.
        }
    }

    // ---- host helpers ---------------------------------------------------------------------------

    /// <summary>Host: the visible menu buttons of the page in front, top to bottom.</summary>
    public List<MenuButton> VisibleButtons()
    {
        if (currentMenuPage == null) return new List<MenuButton>();
        return currentMenuPage.GetComponentsInChildren<MenuButton>(false)
            .Where(b => b != null && b.gameObject.activeInHierarchy)
            .OrderByDescending(b => b.transform.position.y).ThenBy(b => b.transform.position.x)
            .ToList();
    }

    /// <summary>Host: presses the button of the page in front whose label is <paramref name="label"/>
    /// (case and spaces ignored), as a click on it does. False if there is none.</summary>
    public bool PressButton(string label)
    {
        string want = Norm(label);
        var button = VisibleButtons().FirstOrDefault(b => Norm(b.Label) == want);
        if (button == null) return false;
        button.OnPress();
        return true;
    }

    private static string Norm(string s) => (s ?? "").Replace(" ", "").Trim().ToUpperInvariant();
}

/// <summary>A menu page: its index, header and selection box.</summary>
public class MenuPage : MonoBehaviour
{
    public MenuPageIndex menuPageIndex;
    public TextMeshProUGUI menuHeader;
    public string menuHeaderName;
    public MenuSelectionBox selectionBox;
    public PlayerAvatarMenu playerAvatarMenu;
    /// <summary>The frame the page came to the front.</summary>
    public int currentSinceFrame = int.MaxValue;

    /// <summary>The page is in front and takes input (from the frame after it came to the front).</summary>
    public bool isInteractable
    {
        get
        {
            var mm = MenuManager.instance;
            return mm != null && mm.currentMenuPage == this && Time.frameCount > currentSinceFrame;
        }
    }

    private void Start()
    {
        if (menuHeader != null && !string.IsNullOrEmpty(menuHeaderName)) menuHeader.text = menuHeaderName;
    }
}

/// <summary>The pause menu page; its buttons' click events name these methods.</summary>
public class MenuPageEsc : MonoBehaviour
{
    [ThreadStatic] public static MenuPageEsc instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ButtonEventContinue()
    {
        MenuManager.instance?.PageCloseAll();
    }

    public void ButtonEventSettings()
    {
        MenuManager.instance?.PageSwap(MenuPageIndex.Settings);
    }

    public void ButtonEventSelfDestruct()
    {
        MenuManager.instance?.PageCloseAll();
        if (PlayerAvatar.instance != null) PlayerAvatar.instance.deadSet = true;
    }

    public void ButtonEventQuitToMenu()
    {
        var mm = MenuManager.instance;
        if (mm == null) return;
        mm.PageCloseAll();
    }

    public void ButtonEventQuit()
    {
        var mm = MenuManager.instance;
        if (mm == null) return;
        mm.PageCloseAll();
    }
}

/// <summary>The settings page: BACK returns to the pause page.</summary>
public class MenuPageSettings : MonoBehaviour
{
    public void ButtonEventBack()
    {
        MenuManager.instance?.PageSwap(MenuPageIndex.Escape);
    }
}

/// <summary>The two-option question page.</summary>
public class MenuPageTwoOptions : MonoBehaviour
{
    public TextMeshProUGUI headerText;
    public TextMeshProUGUI bodyText;
    public MenuButton option1Button;
    public MenuButton option2Button;
    public UnityEvent option1Event;
    public UnityEvent option2Event;

    public void Setup(MenuButtonPopUp popUp, string header, Color headerColor, string text, string option1, string option2, bool richText)
    {
        if (headerText != null) { headerText.text = header ?? ""; headerText.color = headerColor; }
        if (bodyText != null) { bodyText.richText = richText; bodyText.text = text ?? ""; }
        SetLabel(option1Button, option1);
        SetLabel(option2Button, option2);
        option1Event = popUp != null ? popUp.option1Event : null;
        option2Event = popUp != null ? popUp.option2Event : null;
    }

    private static void SetLabel(MenuButton b, string text)
    {
        if (b == null || string.IsNullOrEmpty(text)) return;
        b.buttonTextString = text;
        if (b.buttonText != null) b.buttonText.text = text;
        b.ResizeToText();
    }

    public void ButtonEventOption1()
    {
        var ev = option1Event;
        Close();
        ev?.Invoke();
    }

    public void ButtonEventOption2()
    {
        var ev = option2Event;
        Close();
        ev?.Invoke();
    }

    private void Close()
    {
        var mm = MenuManager.instance;
        var page = GetComponent<MenuPage>();
        if (mm != null && page != null) mm.PageClose(page);
    }
}

/// <summary>A menu button: highlights while hovered; a click on it (the menu click) presses it.
/// A button with a pop-up asks first.</summary>
public class MenuButton : MonoBehaviour
{
    [ThreadStatic] private static int _nextId;

    public TextMeshProUGUI buttonText;
    public string buttonTextString;
    public MenuButtonPopUp menuButtonPopUp;
    public Vector2 originalButtonPosition;
    public float originalFontSize = 30f;
    public Color colorNormal = new Color(0.85f, 0.85f, 0.85f);
    public Color colorHover = new Color(1f, 0.74f, 0.14f);
    private string menuID;

    /// <summary>This button's id (unique in the world).</summary>
    public string MenuID => menuID;

    /// <summary>The label as shown.</summary>
    public string Label => buttonText != null ? buttonText.text : buttonTextString;

    private void Awake()
    {
        menuID = "menubutton" + (++_nextId);
        if (buttonText == null) buttonText = GetComponentInChildren<TextMeshProUGUI>(true);
    }

    private void Start()
    {
        if (buttonText != null && !string.IsNullOrEmpty(buttonTextString)) buttonText.text = buttonTextString;
    }

    private void Update()
    {
        var mm = MenuManager.instance;
        var page = GetComponentInParent<MenuPage>();
        if (mm == null || page == null) return;
        var rt = transform as RectTransform;
        bool hovered = page.isInteractable && SemiFunc.UIMouseHover(page, rt, menuID);
        if (hovered)
        {
            if (mm.lastHoverMenuID != menuID) mm.lastHoverMenuID = menuID;
            if (page.selectionBox != null) page.selectionBox.Highlight(rt);
        }
        if (buttonText != null) buttonText.color = mm.lastHoverMenuID == menuID && page.isInteractable ? colorHover : colorNormal;
        var im = InputManager.instance;
        if (hovered && im != null && im.KeyDown(InputKey.MenuClick)) OnPress();
    }

    /// <summary>Presses the button: its pop-up question, else its click event.</summary>
    public void OnPress()
    {
        var mm = MenuManager.instance;
        if (menuButtonPopUp != null && mm != null)
        {
            var p = menuButtonPopUp;
            mm.PagePopUpTwoOptions(p, p.headerText, p.headerColor, p.bodyText, p.option1Text, p.option2Text, false);
            return;
        }
        var button = GetComponent<Button>();
        if (button != null) button.onClick.Invoke();
    }

    /// <summary>Fits the button's width to its label.</summary>
    public void ResizeToText()
    {
        var rt = transform as RectTransform;
        if (rt == null || buttonText == null) return;
        float width = buttonText.GetPreferredValues(buttonText.text).x + 10f;
        rt.sizeDelta = new Vector2(Mathf.Max(20f, width), rt.sizeDelta.y);
    }
}

/// <summary>The question a menu button asks before it acts.</summary>
public class MenuButtonPopUp : MonoBehaviour
{
    public string headerText = "ARE YOU SURE?";
    public Color headerColor = new Color(1f, 0.33f, 0.2f);
    public string bodyText = "";
    public string option1Text = "YES";
    public string option2Text = "NO";
    public UnityEvent option1Event = new UnityEvent();
    public UnityEvent option2Event = new UnityEvent();
}

/// <summary>A scroll list: the rows are children of <see cref="scroller"/>, shown through a mask;
/// the wheel over it scrolls and the handle follows.</summary>
public class MenuScrollBox : MonoBehaviour
{
    public RectTransform scroller;
    public RectTransform scrollHandle;
    public RectTransform scrollBarBackground;
    public GameObject scrollBar;
    public MenuSelectionBox menuSelectionBox;
    /// <summary>Extra room below the last row.</summary>
    public float heightPadding = 20f;
    /// <summary>The handle's y at the top of the list.</summary>
    public float scrollHandleTargetPosition;
    /// <summary>The scroller's y at the top of the list.</summary>
    public float scrollerTopPosition;
    /// <summary>How far the list can scroll (units of the scroller's parent).</summary>
    public float scrollHeight;
    /// <summary>0 at the top, 1 at the bottom.</summary>
    public float scrollAmount;
    /// <summary>Units one wheel step scrolls.</summary>
    public float scrollStep = 50f;

    private void Start()
    {
        if (scroller != null) scrollerTopPosition = scroller.localPosition.y;
        if (scrollHandle != null) scrollHandleTargetPosition = scrollHandle.localPosition.y;
        RecalculateScrollHeight();
    }

    /// <summary>Measures the rows against the visible height.</summary>
    public void RecalculateScrollHeight()
    {
        if (scroller == null) return;
        var view = scroller.parent as RectTransform;
        float viewHeight = view != null ? view.rect.height : 0f;
        float top = scroller.rect.yMax;
        float bottom = top;
        var corners = new Vector3[4];
        for (int i = 0; i < scroller.childCount; i++)
        {
            var child = scroller.GetChild(i) as RectTransform;
            if (child == null || !child.gameObject.activeSelf) continue;
            child.GetWorldCorners(corners);
            foreach (var c in corners) bottom = Mathf.Min(bottom, scroller.InverseTransformPoint(c).y);
        }
        float content = top - bottom + heightPadding;
        scrollHeight = Mathf.Max(0f, content - viewHeight);
        if (scrollBar != null) scrollBar.SetActive(scrollHeight > 0.5f);
        scrollAmount = scrollHeight > 0f ? Mathf.Clamp01(scrollAmount) : 0f;
        Apply();
    }

    private void Update()
    {
        if (scroller == null) return;
        var page = GetComponentInParent<MenuPage>();
        float wheel = SemiFunc.InputScrollY();
        if (scrollHeight > 0f && Mathf.Abs(wheel) > 0.01f && page != null && page.isInteractable
            && SemiFunc.UIMouseHover(page, transform as RectTransform, ""))
            scrollAmount = Mathf.Clamp01(scrollAmount - Mathf.Sign(wheel) * scrollStep / scrollHeight);
        Apply();
    }

    private void Apply()
    {
        if (scroller == null) return;
        var p = scroller.localPosition;
        p.y = scrollerTopPosition + scrollAmount * scrollHeight;
        scroller.localPosition = p;
        if (scrollHandle != null && scrollBarBackground != null)
        {
            float travel = Mathf.Max(0f, scrollBarBackground.rect.height - scrollHandle.rect.height);
            var h = scrollHandle.localPosition;
            h.y = scrollHandleTargetPosition - scrollAmount * travel;
            scrollHandle.localPosition = h;
        }
    }
}

/// <summary>The box that highlights the hovered menu button.</summary>
public class MenuSelectionBox : MonoBehaviour
{
    public RawImage rawImage;
    public Color colorIdleDefault = new Color(0.16f, 0.36f, 0.86f, 0.6f);
    private int _frame = -1;

    /// <summary>Sits behind the rect this frame.</summary>
    public void Highlight(RectTransform target)
    {
        var rt = transform as RectTransform;
        if (rt == null || target == null) return;
        _frame = Time.frameCount;
        var corners = new Vector3[4];
        target.GetWorldCorners(corners);
        rt.position = (corners[0] + corners[2]) * 0.5f;
        var parent = rt.parent;
        Vector3 a = parent != null ? parent.InverseTransformPoint(corners[0]) : corners[0];
        Vector3 b = parent != null ? parent.InverseTransformPoint(corners[2]) : corners[2];
        rt.sizeDelta = new Vector2(Mathf.Abs(b.x - a.x) + 16f, Mathf.Abs(b.y - a.y) + 6f);
        if (rawImage != null) { rawImage.enabled = true; rawImage.color = colorIdleDefault; }
    }

    private void LateUpdate()
    {
        // Hidden on frames where no button is hovered.
        if (rawImage != null && _frame != Time.frameCount) rawImage.enabled = false;
    }
}

/// <summary>The robot in the menu that wears the player's cosmetics.</summary>
public class PlayerAvatarMenu : MonoBehaviour
{
    public bool iconMakerAvatar;
    public bool expressionAvatar;
    /// <summary>Placed in the world rather than in front of the menu camera.</summary>
    public bool worldAvatar;
    /// <summary>The camera (and its light) that films the robot for the menu.</summary>
    public Transform cameraAndStuff;
}
