/*
 * Reads the current gamepad through the Input System, by reflection, into static fields that
 * callers read after calling Poll. Poll runs at most once per frame. Each time, it clears every
 * field and finds Gamepad.current. It then fills the sticks through Stick and the buttons through
 * Button, and both fetch controls by name through Get. Reflection lookups are cached and shared by
 * these helpers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SkinTrade
{
    /// <summary>
    /// The mod's own read of a gamepad, through the game's Input System, found by reflection.
    /// Polled at most once per frame.
    /// </summary>
    internal static class Pad
    {
        public static Vector2 LeftStick, RightStick;
        public static bool ADown, AUp, AHeld;
        public static bool BDown, XDown, YDown, LBDown, RBDown;
        public static bool UpDown, DownDown, LeftDown, RightDown;
        public static bool Connected { get; private set; }
        public static bool Active { get; private set; }

        private const float DeadZone = 0.18f;
        /// <summary>
        /// Starts at -1, which Time.frameCount never equals, so the first Poll always reads.
        /// </summary>
        private static int _frame = -1;

        public static void Poll()
        {
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            // Cleared before reading, so a missing pad or a read that throws leaves every button
            // false and both sticks zero.
            ADown = AUp = AHeld = BDown = XDown = YDown = LBDown = RBDown =
                UpDown = DownDown = LeftDown = RightDown = false;
            LeftStick = RightStick = Vector2.zero;
            Active = false;
            try
            {
                // Looked up only once; if the Gamepad type is absent, _current stays null and
                // every later Poll reports Connected false without searching again.
                if (!_resolved) { _resolved = true; _current = GameBridge.FindType("UnityEngine.InputSystem.Gamepad")?.GetProperty("current", BindingFlags.Public | BindingFlags.Static); }
                var pad = _current?.GetValue(null);
                Connected = pad != null;
                if (pad == null) return;

                LeftStick = Stick(pad, "leftStick");
                RightStick = Stick(pad, "rightStick");
                Button(pad, "buttonSouth", out ADown, out AUp, out AHeld);
                // Only A keeps its release and held state.
                Button(pad, "buttonEast", out BDown, out _, out _);
                Button(pad, "buttonWest", out XDown, out _, out _);
                Button(pad, "buttonNorth", out YDown, out _, out _);
                Button(pad, "leftShoulder", out LBDown, out _, out _);
                Button(pad, "rightShoulder", out RBDown, out _, out _);
                var dpad = Get(pad, "dpad");
                if (dpad != null)
                {
                    Button(dpad, "up", out UpDown, out _, out _);
                    Button(dpad, "down", out DownDown, out _, out _);
                    Button(dpad, "left", out LeftDown, out _, out _);
                    Button(dpad, "right", out RightDown, out _, out _);
                }
                // A held A counts as activity, but a release on its own does not.
                Active = LeftStick.sqrMagnitude > 0 || RightStick.sqrMagnitude > 0 || ADown || AHeld
                    || BDown || XDown || YDown || LBDown || RBDown || UpDown || DownDown || LeftDown || RightDown;
            }
            catch { Connected = false; }
        }

        // ---- through the input system ---------------------------------------------------

        private static readonly Dictionary<string, PropertyInfo> _props = new Dictionary<string, PropertyInfo>();
        /// <summary>
        /// ReadValue is cached per control type, so both sticks share one lookup when their types
        /// match.
        /// </summary>
        private static readonly Dictionary<Type, MethodInfo> _readValue = new Dictionary<Type, MethodInfo>();

        private static object Get(object owner, string name)
        {
            // The key joins the owner's full type name and the property name; a lookup that finds
            // nothing is cached as null too, so it is not repeated.
            string key = owner.GetType().FullName + "." + name;
            if (!_props.TryGetValue(key, out var p)) _props[key] = p = owner.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            return p?.GetValue(owner);
        }

        private static Vector2 Stick(object pad, string name)
        {
            var stick = Get(pad, name);
            if (stick == null) return Vector2.zero;
            var t = stick.GetType();
            if (!_readValue.TryGetValue(t, out var m)) _readValue[t] = m = t.GetMethod("ReadValue", Type.EmptyTypes);
            Vector2 v = m != null ? (Vector2)m.Invoke(stick, null) : Vector2.zero;
            float mag = v.magnitude;
            // Inside the dead zone the stick reads as zero.
            if (mag < DeadZone) return Vector2.zero;
            // The rest of the range is stretched back to 0-1 with the direction kept: a magnitude
            // of 0.59 gives (0.59 - 0.18) / 0.82 = 0.5.
            return v / mag * Mathf.Clamp01((mag - DeadZone) / (1f - DeadZone));
        }

        private static void Button(object owner, string name, out bool down, out bool up, out bool held)
        {
            down = up = held = false;
            var b = Get(owner, name);
            if (b == null) return;
            // The three properties come from the type of the first button read and are reused for
            // every later button, d-pad ones included.
            if (_isPressed == null) { var t = b.GetType(); _isPressed = t.GetProperty("isPressed"); _wasPressed = t.GetProperty("wasPressedThisFrame"); _wasReleased = t.GetProperty("wasReleasedThisFrame"); }
            held = _isPressed != null && (bool)_isPressed.GetValue(b);
            down = _wasPressed != null && (bool)_wasPressed.GetValue(b);
            up = _wasReleased != null && (bool)_wasReleased.GetValue(b);
        }

        private static PropertyInfo _current, _isPressed, _wasPressed, _wasReleased;
        private static bool _resolved;
    }
}
