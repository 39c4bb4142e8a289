/*
 * Checks start-up in alice's world. A leftover config file named after the plug-in's Guid is
 * deleted. The load line is logged, and every component sits on one GameObject named ModName,
 * hidden with HideAndDontSave.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SkinTrade.Tests
{
    /// <summary>BepInEx loads the plug-in.</summary>
    public class LoadTests
    {
        [Fact]
        public void PluginLoadsOnOneHiddenObjectAndDeletesItsLeftoverConfig()
        {
            using var run = new Run();
            var cfg = Path.Combine(run.Host.RunFolder, "alice", "BepInEx", "config", Plugin.Guid + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            // The file is written before alice joins, so it is there when the plug-in loads.
            File.WriteAllText(cfg, "[General]\nleft = over\n");

            run.Do("join alice skins=1,2,3 coins=2,0,1,0", "wait 1");

            Assert.Contains(run.Lines, l => l.StartsWith("alice: [Info] SkinTrade 1.0.4 (build ") && l.Contains("loaded"));
            Assert.False(File.Exists(cfg));
            var components = run.Host.World("alice").Run(() =>
            {
                var go = StandIn.Unity.EngineWorld.Current.Objects.OfType<UnityEngine.GameObject>().Single(g => g.name == Plugin.ModName);
                Assert.Equal(UnityEngine.HideFlags.HideAndDontSave, go.hideFlags);
                return go.GetComponents<UnityEngine.Component>().Select(c => c.GetType().Name).ToArray();
            });
            // Subset means these components must be present; others may be too.
            Assert.Subset(components.ToHashSet(), new[] { "KeyInput", "TradeManager", "TradeWindow", "TradingSigns", "SkinTradeMenu", "Warmup" }.ToHashSet());
        }
    }
}
