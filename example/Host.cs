// The host example: what BepInEx, the engine and the game do for the plug-in, for several players in
// one process, driven by typed commands (see README).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using StandIn.Photon;

namespace SkinTrade.Example
{
    public sealed partial class Host : IDisposable
    {
        /// <summary>
        /// One frame lasts 1/60 s, so "wait 1.5" runs Math.Round(90) = 90 frames.
        /// </summary>
        public const int Fps = 60;
        public readonly string RunFolder;
        private readonly TextWriter _out;
        private readonly bool _paced;
        /// <summary>
        /// One room shared by every world. RunFrames advances it once per frame.
        /// </summary>
        private readonly RoomServer _room = new RoomServer("skintrade-run");
        /// <summary>
        /// Kept in join order, and still holds stopped worlds, so every lookup filters on Alive.
        /// </summary>
        private readonly List<World> _worlds = new List<World>();
        /// <summary>
        /// Print is also handed to each world through World.Start. The lock keeps lines from
        /// different callers from mixing.
        /// </summary>
        private readonly object _printLock = new object();

        /// <param name="paced">Keep pace with the wall clock (the example); tests run the same frames unpaced.</param>
        public Host(TextWriter output, bool paced, string runFolder = null)
        {
            _out = output;
            _paced = paced;
            // Without a folder, the default is run/yyyyMMdd-HHmmss under the working directory,
            // made absolute. Each player's world gets a subfolder here (see Join).
            RunFolder = Path.GetFullPath(runFolder ?? Path.Combine("run", DateTime.Now.ToString("yyyyMMdd-HHmmss")));
            Directory.CreateDirectory(RunFolder);
            // ChatSent is static, so Dispose must unsubscribe or this Host would keep printing.
            PlayerAvatar.ChatSent += OnChat;
            _commands["join"] = Join;
            _commands["leave"] = a =>
            {
                Need(a, 2);
                // Only "escrow" as the third word picks LeaveAtEscrow; any other extra word is
                // ignored.
                if (a.Length > 2 && a[2].Equals("escrow", StringComparison.OrdinalIgnoreCase)) LeaveAtEscrow(World(a[1]));
                else Leave(World(a[1]));
            };
            _commands["wait"] = a => { Need(a, 2); RunFrames((int)Math.Round(Number(a[1]) * Fps)); };
            _commands["show"] = a => { Need(a, 2); Show(World(a[1])); };
            _commands["save"] = a => { Need(a, 2); Save(World(a[1])); };
            RegisterPlayers();
            RegisterMouse();
            RegisterMenu();
            RegisterDrag();
            RegisterAround();
            RegisterPad();
        }

        /// <summary>
        /// Field initializers run before the constructor body, so this dictionary exists when the
        /// constructor fills it. Command names ignore case.
        /// </summary>
        private readonly Dictionary<string, Action<string[]>> _commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);

        // Each part of the example adds its commands.
        partial void RegisterPlayers();
        /// <summary>
        /// Partial methods that no part implements are removed together with their calls.
        /// </summary>
        partial void RegisterMouse();
        partial void RegisterMenu();
        partial void RegisterDrag();
        partial void RegisterAround();
        partial void RegisterPad();

        private void OnChat(PlayerAvatar avatar, string message)
        {
            // Every world has an avatar for the speaker, but only the speaker's own world created
            // it local (see Join), so each message is printed once.
            if (avatar.isLocal) Print(avatar.playerName + " says: " + message);
        }


        /// <summary>
        /// Only live worlds match, and names ignore case.
        /// </summary>
        public World World(string name) =>
            _worlds.FirstOrDefault(w => w.Alive && string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new CommandException("no player " + name);

        public void Print(string line)
        {
            lock (_printLock) _out.WriteLine(line);
        }

        /// <summary>Runs one command line; '#' starts a comment.</summary>
        public void Execute(string line)
        {
            // Everything after the first '#' is dropped, even when it falls inside an argument.
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            // A null separator splits on any whitespace, so blank or comment-only lines do
            // nothing.
            var a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return;
            if (!_commands.TryGetValue(a[0], out var command)) throw new CommandException("unknown command " + a[0]);
            command(a);
        }

        private static void Need(string[] a, int n)
        {
            if (a.Length < n) throw new CommandException(a[0] + ": missing arguments");
        }

        internal static float Number(string s)
        {
            // The invariant culture makes "1.5" read the same in every locale. NumberStyles.Float
            // also accepts exponents such as "2e1".
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) throw new CommandException("not a number: " + s);
            return v;
        }

        /// <summary>
        /// Empty items are skipped, and the cast truncates: "1,,2.7,-1.5" gives [1, 2, -1].
        /// </summary>
        private static int[] Ints(string s) =>
            s.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => (int)Number(x)).ToArray();

        private void Join(string[] a)
        {
            Need(a, 2);
            string name = a[1];
            // Only live worlds are checked, so a name can join again after leaving.
            if (_worlds.Any(w => w.Alive && string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new CommandException(name + " is already in the room");
            int[] skins = { }, worn = { }, coins = { };
            int[][] presets = null;
            bool modded = true;
            string version = null;
            foreach (var opt in a.Skip(2))
            {
                // Split with a count of 2 keeps later '=' signs in the value. An option with no
                // '=' gets "", so "skins" gives an empty list and a bare "mod" keeps modded true.
                var kv = opt.Split('=', 2);
                string v = kv.Length > 1 ? kv[1] : "";
                switch (kv[0].ToLowerInvariant())
                {
                    case "skins": skins = Ints(v); break;
                    case "worn": worn = Ints(v); break;
                    case "coins": coins = Ints(v); break;
                    // '/' separates presets and '+' separates ids within one: "1+2/3" gives [[1,
                    // 2], [3]].
                    case "presets": presets = v.Split('/').Select(p => Ints(p.Replace('+', ','))).ToArray(); break;
                    case "mod": modded = !v.Equals("no", StringComparison.OrdinalIgnoreCase); break;
                    case "version": version = v; break;
                    default: throw new CommandException("join: unknown option " + opt);
                }
            }
            if (version != null && modded) throw new CommandException("join: version= is for a player without the plug-in (mod=no)");
            // This snapshot is taken before the new world is added, so others.Count is the
            // newcomer's index for Spot: the third player gets 2.
            var others = _worlds.Where(w => w.Alive).ToList();
            // The setup runs in the new world. It creates its game state, its local avatar at its
            // spot, and non-local avatars for the existing players at their current positions,
            // which Position reads from their own worlds.
            var world = SkinTrade.Example.World.Start(name, Path.Combine(RunFolder, name), modded, _room, Print, w =>
            {
                GameWorld.Create(skins, worn, coins, presets);
                PlayerAvatar.Create(w.Client.ActorNumber, name, true, Spot(others.Count));
                foreach (var o in others) PlayerAvatar.Create(o.Client.ActorNumber, o.Name, false, Position(o));
            });
            // Each existing world gets a non-local avatar for the newcomer at the same spot.
            foreach (var o in others) o.Run(() => PlayerAvatar.Create(world.Client.ActorNumber, name, false, Spot(others.Count)));
            _worlds.Add(world);
            if (version != null) PublishVersion(world, version);
            // Re-aims the camera before every frame, so the camera follows a target who moves.
            world.BeforeFrame = () => Aim(world);
            Arrange();
        }

        /// <summary>The player's world stops; as the network does, the others' worlds drop their avatar.</summary>
        private void Leave(World w)
        {
            // The actor number is read before Stop. The stopped world stays in _worlds but is no
            // longer Alive.
            int actor = w.Client.ActorNumber;
            w.Stop();
            foreach (var o in _worlds.Where(o => o.Alive))
                o.Run(() => { var av = PlayerAvatar.Find(actor); if (av != null) UnityEngine.Object.Destroy(av.gameObject); });
        }

        /// <summary>Runs every world for n frames in lockstep, in join order within a frame.</summary>
        public void RunFrames(int n)
        {
            // The step is a fixed 1/60 s whether or not the run is paced, so paced and unpaced
            // runs compute the same frames.
            const float dt = 1f / Fps;
            var clock = Stopwatch.StartNew();
            for (int i = 0; i < n; i++)
            {
                // The list is copied, so _worlds may change while a frame runs.
                foreach (var w in _worlds.Where(w => w.Alive).ToList()) w.Frame(dt);
                // The room advances 1000/60 ≈ 16.67 ms once every world has run the frame.
                _room.Advance(1000.0 / Fps);
                if (_paced)
                {
                    // The target time is counted from the start: frame i=59 is due at 1 s. A late
                    // frame does not sleep, so pacing catches up instead of drifting.
                    var due = TimeSpan.FromSeconds((i + 1) / (double)Fps) - clock.Elapsed;
                    if (due > TimeSpan.Zero) System.Threading.Thread.Sleep(due);
                }
            }
        }

        private void Show(World w)
        {
            foreach (var line in w.Run(() => PlayerView.VisibleTexts())) Print(w.Name + " sees: " + line);
            Hears(w);
        }

        private void Save(World w)
        {
            var sb = new StringBuilder();
            // Prints "(no save)" when the world has no MetaManager.
            sb.AppendLine(w.Run(() => MetaManager.instance != null ? MetaManager.instance.Describe() : "(no save)"));
            string dir = Path.Combine(w.BepInExRoot, "SkinTrade");
            // Files are sorted ordinally so output is stable. .txt files outside any path
            // containing "backups" are printed inline, with their lines joined by " / ", and other
            // files are shown by size.
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    string rel = Path.GetRelativePath(w.BepInExRoot, f);
                    if (f.EndsWith(".txt") && !rel.Contains("backups"))
                        sb.AppendLine(rel + ": " + string.Join(" / ", File.ReadAllLines(f)));
                    else sb.AppendLine(rel + " (" + new FileInfo(f).Length + " bytes)");
                }
            // AppendLine may end lines with "\r\n", so the output is split on '\n' and each '\r'
            // is trimmed.
            foreach (var line in sb.ToString().TrimEnd().Split('\n')) Print(w.Name + " save: " + line.TrimEnd('\r'));
        }

        public void Dispose()
        {
            PlayerAvatar.ChatSent -= OnChat;
            // Disposes stopped worlds too.
            foreach (var w in _worlds) w.Dispose();
        }
    }

    public sealed class CommandException : Exception
    {
        public CommandException(string message) : base(message) { }
    }
}
