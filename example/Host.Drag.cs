// The host example's commands for dealing in the terminal: a mouse drag (the filter knobs, the
// shelves' scroll bars), through the engine's input events, one step per frame.
using System;
using UnityEngine;

namespace SkinTrade.Example
{
    public sealed partial class Host
    {
        private const int DragSteps = 6;

        partial void RegisterDrag()
        {
            // drag NAME TARGET DX [DY]: the target may have spaces, so the numbers are read from the end.
            _commands["drag"] = a =>
            {
                Need(a, 4);
                bool hasDy = a.Length > 4 && float.TryParse(a[a.Length - 2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out _);
                float dx = Number(a[a.Length - (hasDy ? 2 : 1)]), dy = hasDy ? Number(a[a.Length - 1]) : 0f;
                Drag(World(a[1]), Rest(a, 2, hasDy ? 2 : 1), new Vector2(dx, dy));
            };
        }

        /// <summary>
        /// Presses the left button over the target, moves the mouse by <paramref name="by"/> screen
        /// pixels (x right, y up) in a few frames, and lets go: every step is a frame of its own, as a
        /// hand would move it.
        /// </summary>
        private void Drag(World who, string target, Vector2 by)
        {
            Vector2 from = who.Run(() => PlayerView.Locate(target));
            Send(who, EventType.MouseMove, from);
            Send(who, EventType.MouseDown, from);
            RunFrames(1);
            for (int i = 1; i <= DragSteps; i++)
            {
                Send(who, EventType.MouseDrag, from + by * (i / (float)DragSteps));
                RunFrames(1);
            }
            RunFrames(1);
            Send(who, EventType.MouseUp, from + by);
            RunFrames(1);
        }

        private static void Send(World who, EventType type, Vector2 screen) =>
            who.Run(() => who.Engine.QueueEvent(new Event { type = type, mousePosition = who.Engine.ScreenToGui(screen), button = 0 }));
    }
}
