// The host example around the trade: a player without the plug-in who publishes a plug-in version
// (standing for someone with a newer build), and a game part that breaks (standing for a game update).
using ExitGames.Client.Photon;
using Photon.Pun;

namespace SkinTrade.Example
{
    public sealed partial class Host
    {
        partial void RegisterAround()
        {
            _commands["break"] = a =>
            {
                Need(a, 3);
                if (!a[2].Equals("level", System.StringComparison.OrdinalIgnoreCase)) throw new CommandException("break: level");
                World(a[1]).Run(() => SemiFunc.RunIsLevelFault = "the level test changed in a game update");
            };
        }

        /// <summary>`join NAME mod=no version=V`: the player publishes the plug-in's version property, as a build of that version would.</summary>
        private static void PublishVersion(World w, string version) =>
            w.Run(() => PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { ["skintrade.ver"] = version }));
    }
}
