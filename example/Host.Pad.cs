// The host example's gamepad (the Input System's pad of the player's world: sticks, d-pad, buttons) and what the player
// hears (the clips played since the last `show`, with their mixer groups).
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn.Unity;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SkinTrade.Example
{
    public sealed partial class Host
    {
        partial void RegisterPad()
        {
            _commands["pad"] = a => { Need(a, 3); PadInput(World(a[1]), a[2], a.Skip(3).ToArray()); };
        }

        /// <summary>
        /// pad NAME CONTROL [VALUE]: a button (buttonSouth, buttonEast, ...) is tapped, or held with 1 and let go with 0;
        /// a stick (leftStick, rightStick) is set to X Y until set again; dpad DIRECTION [1|0] taps, holds or lets go.
        /// The game takes the pad as the device in use when it sees a control of it used.
        /// </summary>
        private static void PadInput(World who, string control, string[] value)
        {
            who.Run(() =>
            {
                var pad = Gamepad.Connect();
                if (control.Equals("dpad", StringComparison.OrdinalIgnoreCase))
                {
                    if (value.Length == 0) throw new CommandException("pad: dpad up|down|left|right");
                    var b = Member(pad.dpad, value[0]) as UnityEngine.InputSystem.Controls.ButtonControl
                        ?? throw new CommandException("pad: no d-pad direction " + value[0]);
                    Press(b, value.Skip(1).ToArray());
                    return;
                }
                switch (Member(pad, control))
                {
                    case UnityEngine.InputSystem.Controls.StickControl stick:
                        if (value.Length < 2) throw new CommandException("pad: " + control + " X Y");
                        stick.Set(new Vector2(Number(value[0]), Number(value[1])));
                        break;
                    case UnityEngine.InputSystem.Controls.ButtonControl button:
                        Press(button, value);
                        break;
                    default: throw new CommandException("pad: no control " + control);
                }
            });
        }

        private static void Press(UnityEngine.InputSystem.Controls.ButtonControl b, string[] value)
        {
            if (value.Length == 0) b.Tap();
            else b.Set(Number(value[0]) > 0.5f);
        }

        private static object Member(object owner, string name) =>
            owner.GetType().GetProperties().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.GetValue(owner);

        /// <summary>Prints the clips heard since the last time (runs of one clip counted), then the mixer groups, and forgets them.</summary>
        private void Hears(World w)
        {
            var line = w.Run(() =>
            {
                var engine = EngineWorld.Current;
                if (engine.ClipsHeard.Count == 0) return null;
                var runs = new List<(string name, int n)>();
                foreach (var c in engine.ClipsHeard)
                {
                    string name = c.name.StartsWith("SkinTrade_") ? c.name.Substring("SkinTrade_".Length) : c.name;
                    if (runs.Count > 0 && runs[^1].name == name) runs[^1] = (name, runs[^1].n + 1);
                    else runs.Add((name, 1));
                }
                var groups = engine.GroupsHeard.Select(g => g != null ? g.name : "master").Distinct().ToList();
                engine.ClipsHeard.Clear();
                engine.GroupsHeard.Clear();
                return string.Join(", ", runs.Select(r => r.n > 1 ? r.name + " x" + r.n : r.name)) + " (on " + string.Join(", ", groups) + ")";
            });
            if (line != null) Print(w.Name + " hears: " + line);
        }
    }
}
