// Stand-in for the Input System's gamepad (UnityEngine.InputSystem): Gamepad.current with the controls the plug-in reads
// by reflection (sticks with ReadValue, the d-pad and the buttons with isPressed/wasPressedThisFrame/wasReleasedThisFrame).
// Per world: each EngineWorld has its own pad, none until the host connects one (Gamepad.Connect on the world's thread).
// The host's changes show from the next frame on; a button's press and release land on frames of their own.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using StandIn.Unity;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public sealed class Gamepad
    {
        static readonly ConditionalWeakTable<EngineWorld, Gamepad> _pads = new ConditionalWeakTable<EngineWorld, Gamepad>();

        /// <summary>The calling world's pad, null while none is connected.</summary>
        public static Gamepad current => EngineWorld.Current != null && _pads.TryGetValue(EngineWorld.Current, out var p) ? p : null;

        /// <summary>Host: connects a pad to the calling thread's world (once) and returns it.</summary>
        public static Gamepad Connect() => _pads.GetValue(EngineWorld.W, _ => new Gamepad());

        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();
        public DpadControl dpad { get; } = new DpadControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl buttonWest { get; } = new ButtonControl();
        public ButtonControl buttonNorth { get; } = new ButtonControl();
        public ButtonControl leftShoulder { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class ButtonControl
    {
        // Each change: the frame it shows from, and the state from then on; alternating states.
        readonly List<(int frame, bool pressed)> _changes = new List<(int, bool)>();

        public bool isPressed => State(Time.frameCount);
        public bool wasPressedThisFrame => Edge(true);
        public bool wasReleasedThisFrame => Edge(false);

        /// <summary>Host: pressed (or let go) from the next frame on, or the frame after the last change still to come.</summary>
        public void Set(bool pressed)
        {
            int now = Time.frameCount;
            _changes.RemoveAll(c => c.frame < now && _changes.Exists(d => d.frame > c.frame && d.frame <= now));
            int last = _changes.Count > 0 ? _changes[_changes.Count - 1].frame : int.MinValue;
            if (State(int.MaxValue) == pressed) return;
            _changes.Add((Math.Max(now + 1, last + 1), pressed));
        }

        /// <summary>Host: a press on one frame and the release on the next.</summary>
        public void Tap()
        {
            Set(true);
            Set(false);
        }

        bool State(int frame)
        {
            bool pressed = false;
            foreach (var c in _changes) if (c.frame <= frame) pressed = c.pressed;
            return pressed;
        }

        bool Edge(bool pressed) => _changes.Exists(c => c.frame == Time.frameCount && c.pressed == pressed);
    }

    public sealed class StickControl
    {
        Vector2 _value;

        public Vector2 ReadValue() => _value;

        /// <summary>Host: the stick's position (each axis -1..1), held until set again.</summary>
        public void Set(Vector2 value) => _value = value;
    }

    public sealed class DpadControl
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
    }
}
