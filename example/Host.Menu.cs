// The host example's commands for the game's menu: open the pause menu, press a menu button by its
// label (as a click on it does).
using System.Linq;

namespace SkinTrade.Example
{
    public sealed partial class Host
    {
        partial void RegisterMenu()
        {
            _commands["pause"] = a =>
            {
                Need(a, 2);
                var w = World(a[1]);
                if (!w.Run(() => MenuManager.instance != null && MenuManager.instance.OpenPauseMenu()))
                    throw new CommandException(w.Name + ": the pause menu does not open now");
            };
            _commands["press"] = a =>
            {
                Need(a, 3);
                var w = World(a[1]);
                string label = Rest(a, 2);
                w.Run(() =>
                {
                    var mm = MenuManager.instance;
                    if (mm == null || !mm.PressButton(label))
                        throw new CommandException("no menu button " + label + " (shown: " +
                            string.Join(", ", mm?.VisibleButtons().Select(b => b.Label) ?? Enumerable.Empty<string>()) + ")");
                });
            };
        }
    }
}
