// The host example's cut-off deals: `leave NAME escrow` lets a player leave right at the moment their escrow is
// taken, before they see how the deal ends (the plug-in keeps such a deal in pending.txt).
using System.IO;
using System.Linq;

namespace SkinTrade.Example
{
    public sealed partial class Host
    {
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
