// The host example's commands for cut-off deals: a player leaves right at the moment their escrow is
// taken, before they see how the deal ends (the plug-in keeps such a deal in pending.txt).
using System.IO;
using System.Linq;

namespace SkinTrade.Example
{
    public sealed partial class Host
    {
        partial void RegisterArchive()
        {
            var plain = _commands["leave"];
            _commands["leave"] = a =>
            {
                if (a.Length > 2 && a[2].Equals("escrow", System.StringComparison.OrdinalIgnoreCase)) LeaveAtEscrow(World(a[1]));
                else plain(a);
            };
        }

        /// <summary>Runs the worlds frame by frame until a new line shows in the player's pending.txt
        /// (their escrow is taken), then the player leaves at once (at most 60 s).</summary>
        private void LeaveAtEscrow(World w)
        {
            string file = Path.Combine(w.BepInExRoot, "SkinTrade", "pending.txt");
            var before = PendingLines(file);
            for (int frame = 0; frame < 60 * Fps; frame++)
            {
                RunFrames(1);
                if (PendingLines(file).Except(before).Any()) { Leave(w); return; }
            }
            throw new CommandException("leave: " + w.Name + " took no escrow");
        }

        private static string[] PendingLines(string file) =>
            File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Trim().Length > 0).ToArray() : new string[0];
    }
}
