// The host example's mouse: it moves, clicks and turns the wheel over a control as shown on the
// player's screen, through the engine's input events.
using System;
using UnityEngine;

namespace SkinTrade.Example
{
    public sealed partial class Host
    {
        partial void RegisterMouse()
        {
            _commands["point"] = a => { Need(a, 3); Mouse(World(a[1]), Rest(a, 2), null, 0f); };
            _commands["click"] = a =>
            {
                Need(a, 3);
                bool right = a.Length > 3 && a[a.Length - 1].Equals("right", StringComparison.OrdinalIgnoreCase);
                Mouse(World(a[1]), Rest(a, 2, right ? 1 : 0), right ? 1 : 0, 0f);
            };
            _commands["scroll"] = a => { Need(a, 4); Mouse(World(a[1]), Rest(a, 2, 1), null, Number(a[a.Length - 1])); };
        }

        /// <summary>The words from index <paramref name="from"/>, less <paramref name="drop"/> at the end: a target may have spaces.</summary>
        private static string Rest(string[] a, int from, int drop = 0) =>
            string.Join(" ", a, from, Math.Max(1, a.Length - from - drop));

        /// <summary>Moves the mouse over the target; then a click with the button, or a turn of the wheel.</summary>
        private static void Mouse(World who, string target, int? button, float wheel)
        {
            who.Run(() =>
            {
                var gui = who.Engine.ScreenToGui(PlayerView.Locate(target));
                who.Engine.QueueEvent(new Event { type = EventType.MouseMove, mousePosition = gui });
                if (button != null)
                {
                    who.Engine.QueueEvent(new Event { type = EventType.MouseDown, mousePosition = gui, button = button.Value });
                    who.Engine.QueueEvent(new Event { type = EventType.MouseUp, mousePosition = gui, button = button.Value });
                }
                if (wheel != 0f) who.Engine.QueueEvent(new Event { type = EventType.ScrollWheel, mousePosition = gui, delta = new Vector2(0f, wheel) });
            });
        }
    }
}
