using System.Reflection;
using UnityEngine;

namespace SkinTrade
{
    /// <summary>
    /// Reads key presses from two sources: key events seen by IMGUI, and the game's own
    /// Input System, found by reflection. A key counts as pressed if either reports it.
    /// </summary>
    internal sealed class KeyInput : MonoBehaviour
    {
        // Keyboard.current and the key's wasPressedThisFrame, resolved by reflection so the
        // mod needs no direct reference to the Input System.
        private static PropertyInfo _current, _keyProp, _wasPressed;
        /// <summary>
        /// The key property name the cached lookups were made for. A different key redoes the
        /// lookups.
        /// </summary>
        private static string _resolvedFor;

        // Keyboard.current is a static property, so it is read with a null target.
        public static bool PressedThisFrame(KeyCode key)
        {
            // A key seen by OnGUI this frame or the last one counts once, and not at all when the
            // Input System already reported it in the frame OnGUI saw it.
            if (_guiPressedFrame >= Time.frameCount - 1 && _guiKey == key)
            {
                bool reported = _guiPressedFrame == _systemPressedFrame;
                _guiPressedFrame = -10;
                if (!reported) return true;
            }

            // A press taken from OnGUI resets _guiPressedFrame, so it is reported only once.
            try
            {
                // For example, KeyCode.E becomes "eKey", the Input System property name for that
                // key.
                string name = key.ToString().ToLowerInvariant() + "Key";
                if (_resolvedFor != name)
                {
                    _resolvedFor = name;
                    var kbType = GameBridge.FindType("UnityEngine.InputSystem.Keyboard");
                    _current = kbType?.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
                    _keyProp = kbType?.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                    _wasPressed = _keyProp?.PropertyType.GetProperty("wasPressedThisFrame", BindingFlags.Public | BindingFlags.Instance);
                }
                // No keyboard device means the key is not pressed.
                object kb = _current == null ? null : _current.GetValue(null);
                if (kb == null) return false;
                object btn = _keyProp?.GetValue(kb);
                bool pressed = btn != null && _wasPressed != null && (bool)_wasPressed.GetValue(btn);
                if (pressed) _systemPressedFrame = Time.frameCount;
                return pressed;
            }
            catch { return false; }
        }

        /// <summary>
        /// OnGUI can run several times a frame. Only the last KeyDown key is kept, along with its
        /// frame.
        /// </summary>
        private void OnGUI()
        {
            var e = Event.current;
            if (e.type == EventType.KeyDown && e.keyCode != KeyCode.None)
            {
                _guiKey = e.keyCode;
                _guiPressedFrame = Time.frameCount;
            }
        }

        /// <summary>
        /// -10 is far enough back that no frame reads it as recent.
        /// </summary>
        private static int _guiPressedFrame = -10, _systemPressedFrame = -10;
        private static KeyCode _guiKey;

        /// <summary>The accept key, or the game's Interact binding while a gamepad is in use.</summary>
        public static bool AcceptPressed() => PressedThisFrame(Plugin.AcceptKey)
            || (GameBridge.GameUsesGamepad() && GameBridge.GameKeyDown("Interact"));

        /// <summary>The name or picture of that button, for on-screen instructions.</summary>
        public static string AcceptKey()
        {
            if (GameBridge.GameUsesGamepad())
            {
                string glyph = GameBridge.KeyGlyph("Interact");
                return glyph ?? "[" + (GameBridge.KeyDisplayName("Interact") ?? "INTERACT") + "]";
            }
            // For example, KeyCode.E shows as "[E]".
            return "[" + Plugin.AcceptKey.ToString().ToUpperInvariant() + "]";
        }
    }
}
