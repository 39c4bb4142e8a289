// Stands in for the game's input layer (Assembly-CSharp): the InputKey enum, the InputManager that
// the game reads its actions through (held/pressed/released per frame, controls disabled for a
// while), and the map tool the Map action toggles.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>The game's actions. The numbers matter: Map is 8, the menu click is 34.</summary>
public enum InputKey
{
    Grab = 4,
    Interact = 6,
    Map = 8,
    Menu = 13,
    Back = 14,
    MenuClick = 34,
}

/// <summary>The device the player last used.</summary>
public enum InputDeviceType
{
    KeyboardMouse = 0,
    Gamepad = 1,
}

/// <summary>
/// The game's actions per frame. A change made between frames (or during frame N) shows from frame
/// N+1 on: KeyDown is true on that one frame, KeyHold from it while held. The engine's input
/// events also reach it: mouse position, left button (MenuClick), wheel, and the keys Escape (Menu,
/// Back), E (Interact) and Tab (Map). The device in use is the keyboard and mouse until a pad
/// control is used, and again when the mouse moves.
/// </summary>
public class InputManager : MonoBehaviour
{
    [ThreadStatic] public static InputManager instance;

    /// <summary>Mouse position in screen pixels (origin bottom-left).</summary>
    public Vector2 mousePosition;

    private readonly Dictionary<InputKey, List<Change>> _changes = new Dictionary<InputKey, List<Change>>();
    private readonly Dictionary<InputKey, float> _disabledUntil = new Dictionary<InputKey, float>();
    private int _scrollFrame = -1;
    private float _scroll;
    private InputDeviceType _device = InputDeviceType.KeyboardMouse;

    private struct Change
    {
        public int Frame;
        public bool Held;
    }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Host: the world's input manager on a new GameObject.</summary>
    public static InputManager CreateForWorld()
    {
        var go = new GameObject("InputManager");
        UnityEngine.Object.DontDestroyOnLoad(go);
        var im = go.AddComponent<InputManager>();
        instance = im;
        return im;
    }

    /// <summary>The device the player last used.</summary>
    public InputDeviceType CurrentDeviceType => _device;

    // ---- read by the game ----------------------------------------------------------------

    public bool KeyDown(InputKey key)
    {
        return !Disabled(key) && Transition(key, true);
    }

    public bool KeyHold(InputKey key)
    {
        return !Disabled(key) && HeldAt(key, Time.frameCount);
    }

    /// <summary>The wheel this frame: positive is up (away from the player).</summary>
    public float ScrollY()
    {
        return _scrollFrame == Time.frameCount ? _scroll : 0f;
    }

    /// <summary>The listed actions read as not pressed for the given seconds.</summary>
    public void DisableControlsSpecific(float time, List<InputKey> keys)
    {
        if (keys == null) return;
        float until = Time.unscaledTime + time;
        foreach (var k in keys)
            if (!_disabledUntil.TryGetValue(k, out float old) || old < until) _disabledUntil[k] = until;
    }

    private bool Disabled(InputKey key)
    {
        return _disabledUntil.TryGetValue(key, out float until) && Time.unscaledTime < until;
    }

    // ---- set by the host -----------------------------------------------------------------

    /// <summary>Host: holds or releases an action, from the next frame on.</summary>
    public void SetHeld(InputKey key, bool held)
    {
        int frame = Time.frameCount + 1;
        var list = ChangesFor(key);
        // A second change for the same frame replaces nothing: a press and a release in one
        // frame give KeyDown on that frame, and no hold.
        if (HeldAt(key, int.MaxValue) == held) return;
        list.Add(new Change { Frame = frame, Held = held });
        Prune(list);
    }

    /// <summary>Host: presses and releases an action on the next frame.</summary>
    public void Press(InputKey key)
    {
        SetHeld(key, true);
        SetHeld(key, false);
    }

    /// <summary>Host: turns the wheel on the next frame (positive is up).</summary>
    public void Scroll(float amount)
    {
        int frame = Time.frameCount + 1;
        if (_scrollFrame != frame) _scroll = 0f;
        _scrollFrame = frame;
        _scroll += amount;
    }

    // ---- the engine's input events ----------------------------------------------------------

    /// <summary>A pad control in use (a button down, a stick off centre) makes the pad the device in use.</summary>
    private void Update()
    {
        var pad = Gamepad.current;
        if (pad == null) return;
        var d = pad.dpad;
        foreach (var b in new[] { pad.buttonSouth, pad.buttonEast, pad.buttonWest, pad.buttonNorth, pad.leftShoulder, pad.rightShoulder, d.up, d.down, d.left, d.right })
            if (b.isPressed) _device = InputDeviceType.Gamepad;
        if (pad.leftStick.ReadValue() != Vector2.zero || pad.rightStick.ReadValue() != Vector2.zero) _device = InputDeviceType.Gamepad;
    }

    private void OnGUI()
    {
        var e = Event.current;
        if (e == null) return;
        switch (e.type)
        {
            case EventType.MouseMove:
            case EventType.MouseDrag:
                Mouse(e);
                break;
            case EventType.MouseDown:
                Mouse(e);
                if (e.button == 0) SetHeld(InputKey.MenuClick, true);
                break;
            case EventType.MouseUp:
                Mouse(e);
                if (e.button == 0) SetHeld(InputKey.MenuClick, false);
                break;
            case EventType.ScrollWheel:
                Mouse(e);
                // IMGUI's wheel delta is positive downwards.
                Scroll(-e.delta.y);
                break;
            case EventType.KeyDown:
                if (e.keyCode == KeyCode.Escape) { Press(InputKey.Menu); Press(InputKey.Back); }
                else if (e.keyCode == KeyCode.E) Press(InputKey.Interact);
                else if (e.keyCode == KeyCode.Tab) Press(InputKey.Map);
                break;
        }
    }

    private void Mouse(Event e)
    {
        // Event.mousePosition is in GUI space (y down).
        mousePosition = new Vector2(e.mousePosition.x, Screen.height - e.mousePosition.y);
        _device = InputDeviceType.KeyboardMouse;
    }

    // ---- state ---------------------------------------------------------------------------

    private List<Change> ChangesFor(InputKey key)
    {
        if (!_changes.TryGetValue(key, out var list)) _changes[key] = list = new List<Change>();
        return list;
    }

    private bool HeldAt(InputKey key, int frame)
    {
        if (!_changes.TryGetValue(key, out var list)) return false;
        bool held = false;
        foreach (var c in list)
            if (c.Frame <= frame) held = c.Held;
        return held;
    }

    private bool Transition(InputKey key, bool toHeld)
    {
        if (!_changes.TryGetValue(key, out var list)) return false;
        int frame = Time.frameCount;
        foreach (var c in list)
            if (c.Frame == frame && c.Held == toHeld) return true;
        return false;
    }

    private static void Prune(List<Change> list)
    {
        // Changes older than the last one that is already in effect are no longer needed.
        int now = Time.frameCount;
        int lastPast = -1;
        for (int i = 0; i < list.Count; i++)
            if (list[i].Frame < now) lastPast = i;
        if (lastPast > 0) list.RemoveRange(0, lastPast);
    }
}

/// <summary>The map tool: the Map action toggles it.</summary>
public class MapToolController : MonoBehaviour
{
    [ThreadStatic] public static MapToolController instance;

    public bool mapToggled;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        var im = InputManager.instance;
        if (im != null && im.KeyDown(InputKey.Map)) mapToggled = !mapToggled;
    }
}
