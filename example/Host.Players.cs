// The host example's commands for the players' bodies and the game around them: where they stand and
// look, what they hold, the run, the truck, and keyboard keys.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SkinTrade.Example
{
    public sealed partial class Host
    {
        /// <summary>
        /// For each player's world, the player name and body part (lowercase) that its camera
        /// follows. Aim reads it, "look none" removes it, and an entry stays after its target
        /// leaves.
        /// </summary>
        private readonly Dictionary<World, (string target, string part)> _looks = new Dictionary<World, (string, string)>();

        /// <summary>
        /// Need counts the command word too, so Need(a, 3) asks for two arguments. For example,
        /// "truck Ann in" sets inTruck true on Ann's avatar in every world, and any word other than
        /// "in" (in any case) sets it false.
        /// </summary>
        partial void RegisterPlayers()
        {
            // Run state is kept per world, so "level" and "departing" change it in every live
            // world.
            _commands["level"] = a => { Need(a, 2); Everywhere(() => RunManager.instance.SetInLevel(On(a[1]))); };
            _commands["departing"] = a => { Need(a, 2); Everywhere(() => TruckScreenText.instance.SetDeparting(On(a[1]))); };
            _commands["truck"] = a => { Need(a, 3); OnAvatar(World(a[1]), av => av.RoomVolumeCheck.inTruck = a[2].Equals("in", StringComparison.OrdinalIgnoreCase)); };
            _commands["knock"] = a => { Need(a, 3); OnAvatar(World(a[1]), av => av.isTumbling = On(a[2])); };
            _commands["move"] = a => { Need(a, 4); Move(World(a[1]), Number(a[2]), Number(a[3])); };
            // The body part is optional and defaults to "body".
            _commands["look"] = a => { Need(a, 3); Look(World(a[1]), a[2], a.Length > 3 ? a[3] : "body"); };
            _commands["hold"] = a => { Need(a, 3); Input(World(a[1]), a[2], true); };
            _commands["release"] = a => { Need(a, 3); Input(World(a[1]), a[2], false); };
            _commands["key"] = a => { Need(a, 3); Key(World(a[1]), a[2]); };
        }

        /// <summary>
        /// Only "on", in any case, counts as true; "yes" or "1" count as false.
        /// </summary>
        private static bool On(string v) => v.Equals("on", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Stopped worlds are skipped.
        /// </summary>
        private void Everywhere(Action a)
        {
            foreach (var w in _worlds.Where(w => w.Alive)) w.Run(a);
        }

        /// <summary>Changes the player's avatar as every world sees it.</summary>
        private void OnAvatar(World who, Action<PlayerAvatar> change)
        {
            // The actor number is read once so that each world can find its own copy of the
            // avatar. A world with no avatar for that actor is left alone.
            int actor = who.Client.ActorNumber;
            Everywhere(() => { var av = PlayerAvatar.Find(actor); if (av != null) change(av); });
        }

        /// <summary>Where the n-th player stands on joining: in a row, 1.2 m apart.</summary>
        private static Vector3 Spot(int n) => new Vector3(n * 1.2f, 0f, 0f);

        private Vector3 Position(World w)
        {
            int actor = w.Client.ActorNumber;
            // Reads the avatar's position from that player's own world.
            return w.Run(() => PlayerAvatar.Find(actor).transform.position);
        }

        private void Move(World who, float x, float z)
        {
            // The height is always set to 0. Arrange then turns every avatar toward its new
            // nearest neighbour.
            OnAvatar(who, av => av.SetPosition(new Vector3(x, 0f, z)));
            Arrange();
        }

        /// <summary>Every avatar faces the nearest other player, in every world.</summary>
        private void Arrange()
        {
            Everywhere(() =>
            {
                var all = UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None);
                foreach (var av in all)
                {
                    // OrderBy is stable, so a tie goes to whichever avatar FindObjectsByType
                    // listed first. With a single avatar there is no other one, and nothing turns.
                    var other = all.Where(o => o != av).OrderBy(o => Vector3.Distance(o.transform.position, av.transform.position)).FirstOrDefault();
                    if (other != null) av.FaceTowards(other.transform.position);
                }
            });
        }

        private void Look(World who, string target, string part)
        {
            // "none" is checked first, so it is never looked up as a player name.
            if (target.Equals("none", StringComparison.OrdinalIgnoreCase)) _looks.Remove(who);
            else
            {
                // Called only so that an unknown or departed player name throws a
                // CommandException.
                World(target);
                // The part is checked and stored in lowercase so that Aim can compare it exactly.
                if (!new[] { "right", "left", "body" }.Contains(part.ToLowerInvariant())) throw new CommandException("look: right, left or body");
                _looks[who] = (target, part.ToLowerInvariant());
            }
            // Aims at once, instead of waiting for the next frame's BeforeFrame hook.
            who.Run(() => Aim(who));
        }

        /// <summary>Keeps the player's camera on what they look at (hands move as they reach).</summary>
        private void Aim(World w)
        {
            var me = PlayerAvatar.instance;
            if (me == null) return;
            if (!_looks.TryGetValue(w, out var look)) { me.AimAway(); return; }
            // The target is found by name on every call, so if the target has left, the camera
            // aims away while the entry stays.
            var target = _worlds.FirstOrDefault(o => o.Alive && o.Name.Equals(look.target, StringComparison.OrdinalIgnoreCase));
            var av = target == null ? null : PlayerAvatar.Find(target.Client.ActorNumber);
            if (av == null) { me.AimAway(); return; }
            // Any part other than "right" or "left" means the body.
            me.AimCamera(look.part == "right" ? av.RightHandPosition : look.part == "left" ? av.LeftHandPosition : av.BodyPosition);
        }

        private static void Input(World who, string input, bool held)
        {
            // Matching ignores case. Enum.TryParse also accepts numeric strings, so "3" parses as
            // well.
            if (!Enum.TryParse<InputKey>(input, true, out var key)) throw new CommandException("no game input " + input);
            who.Run(() => InputManager.instance.SetHeld(key, held));
        }

        /// <summary>A key press and release, as the engine's input events.</summary>
        private static void Key(World who, string name)
        {
            if (!Enum.TryParse<KeyCode>(name, true, out var code)) throw new CommandException("no key " + name);
            who.Run(() =>
            {
                // Both events are queued in the same Run call, down first and then up.
                who.Engine.QueueEvent(new Event { type = EventType.KeyDown, keyCode = code });
                who.Engine.QueueEvent(new Event { type = EventType.KeyUp, keyCode = code });
            });
        }
    }
}
