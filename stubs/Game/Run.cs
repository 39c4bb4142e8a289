// Stands in for the game's run and level state (Assembly-CSharp): SemiFunc's helper tests, the
// RunManager with the current level, the GameDirector with its state and input blocks, the truck
// screen (departure) and the truck volume check.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A level of the run (the lobby and the shop are levels too).</summary>
public class Level : ScriptableObject
{
}

/// <summary>The run: which level is loaded.</summary>
public class RunManager : MonoBehaviour
{
    [ThreadStatic] public static RunManager instance;

    public Level levelCurrent;
    public Level levelLobby;
    public Level levelShop;
    public Level levelMainMenu;
    public List<Level> levels = new List<Level>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Host: the world's run, starting in the lobby (truck).</summary>
    public static RunManager CreateForWorld()
    {
        var go = new GameObject("RunManager");
        UnityEngine.Object.DontDestroyOnLoad(go);
        var rm = go.AddComponent<RunManager>();
        instance = rm;
        rm.levelMainMenu = MakeLevel("Level - Main Menu");
        rm.levelLobby = MakeLevel("Level - Lobby");
        rm.levelShop = MakeLevel("Level - Shop");
        rm.levels.Add(MakeLevel("Level - Wizard"));
        rm.levels.Add(MakeLevel("Level - Manor"));
        rm.levelCurrent = rm.levelLobby;
        return rm;
    }

    private static Level MakeLevel(string name)
    {
        var l = ScriptableObject.CreateInstance<Level>();
        l.name = name;
        return l;
    }

    /// <summary>Host: in a level (the first of the run), or back in the lobby.</summary>
    public void SetInLevel(bool inLevel)
    {
        levelCurrent = inLevel ? levels[0] : levelLobby;
    }
}

/// <summary>The game's static helper tests.</summary>
public static class SemiFunc
{
    /// <summary>Host: the level test throws this, standing for a game update that broke it (null: works).</summary>
    [ThreadStatic] public static string RunIsLevelFault;

    /// <summary>A real level of the run: not the lobby, the shop or the main menu.</summary>
    public static bool RunIsLevel()
    {
        if (RunIsLevelFault != null) throw new InvalidOperationException(RunIsLevelFault);
        var rm = RunManager.instance;
        if (rm == null || rm.levelCurrent == null) return false;
        var l = rm.levelCurrent;
        return l != rm.levelLobby && l != rm.levelShop && l != rm.levelMainMenu;
    }

    public static bool RunIsShop()
    {
        var rm = RunManager.instance;
        return rm != null && rm.levelCurrent != null && rm.levelCurrent == rm.levelShop;
    }

    /// <summary>The mouse is over the rect (grown by the paddings), and the rect's page, if given,
    /// is the menu page in front.</summary>
    public static bool UIMouseHover(MenuPage parentPage, RectTransform rectTransform, string menuID, float xPadding = 0f, float yPadding = 0f)
    {
        var im = InputManager.instance;
        if (im == null || rectTransform == null || !rectTransform.gameObject.activeInHierarchy) return false;
        if (parentPage != null)
        {
            var mm = MenuManager.instance;
            if (mm == null || mm.currentMenuPage != parentPage) return false;
        }
        var canvas = rectTransform.GetComponentInParent<Canvas>();
        Camera cam = canvas != null && canvas.rootCanvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.rootCanvas.worldCamera : null;
        var corners = new Vector3[4];
        rectTransform.GetWorldCorners(corners);
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        foreach (var c in corners)
        {
            Vector3 s = cam != null ? cam.WorldToScreenPoint(c) : c;
            minX = Mathf.Min(minX, s.x); maxX = Mathf.Max(maxX, s.x);
            minY = Mathf.Min(minY, s.y); maxY = Mathf.Max(maxY, s.y);
        }
        Vector2 m = im.mousePosition;
        return m.x >= minX - xPadding && m.x <= maxX + xPadding && m.y >= minY - yPadding && m.y <= maxY + yPadding;
    }

    /// <summary>The mouse wheel this frame, positive up.</summary>
    public static float InputScrollY()
    {
        var im = InputManager.instance;
        return im != null ? im.ScrollY() : 0f;
    }
}

/// <summary>The game's overall state and its short input blocks.</summary>
public class GameDirector : MonoBehaviour
{
    public enum gameState
    {
        Start = 1,
        Main = 2,
    }

    [ThreadStatic] public static GameDirector instance;

    public gameState currentState = gameState.Main;
    public bool DisableInput;
    public float DisableInputTimer;
    public float disableEscMenuTimer;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Host: the world's game director, in the Main state.</summary>
    public static GameDirector CreateForWorld()
    {
        var go = new GameObject("GameDirector");
        UnityEngine.Object.DontDestroyOnLoad(go);
        var gd = go.AddComponent<GameDirector>();
        instance = gd;
        return gd;
    }

    /// <summary>Player input is off for the given seconds.</summary>
    public void SetDisableInput(float time)
    {
        DisableInput = true;
        DisableInputTimer = Mathf.Max(DisableInputTimer, time);
    }

    /// <summary>The pause menu cannot be opened for the given seconds.</summary>
    public void SetDisableEscMenu(float time)
    {
        disableEscMenuTimer = Mathf.Max(disableEscMenuTimer, time);
    }

    /// <summary>May the pause menu open now.</summary>
    public bool EscMenuAllowed => disableEscMenuTimer <= 0f && currentState == gameState.Main;

    private void Update()
    {
        float dt = Time.unscaledDeltaTime;
        if (DisableInputTimer > 0f)
        {
            DisableInputTimer -= dt;
            if (DisableInputTimer <= 0f) { DisableInputTimer = 0f; DisableInput = false; }
        }
        if (disableEscMenuTimer > 0f) disableEscMenuTimer = Mathf.Max(0f, disableEscMenuTimer - dt);
    }
}

/// <summary>The truck's screen: its chat box state tells when the truck is leaving.</summary>
public class TruckScreenText : MonoBehaviour
{
    public enum PlayerChatBoxState
    {
        Idle = 0,
        Typing = 1,
        LockedDestroySlackers = 2,
        LockedStartingTruck = 3,
    }

    [ThreadStatic] public static TruckScreenText instance;

    public PlayerChatBoxState playerChatBoxState = PlayerChatBoxState.Idle;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Host: the world's truck screen, idle.</summary>
    public static TruckScreenText CreateForWorld()
    {
        var go = new GameObject("Truck Screen");
        var ts = go.AddComponent<TruckScreenText>();
        instance = ts;
        return ts;
    }

    /// <summary>Host: the truck is leaving (the screen locks), or not.</summary>
    public void SetDeparting(bool departing)
    {
        playerChatBoxState = departing ? PlayerChatBoxState.LockedStartingTruck : PlayerChatBoxState.Idle;
    }
}

/// <summary>Which room volume an object is in; the avatar's tells whether the player is in the truck.</summary>
public class RoomVolumeCheck : MonoBehaviour
{
    public bool inTruck = true;
}
