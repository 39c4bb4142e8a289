using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using StandIn.BepInEx;
using StandIn.Unity;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SkinTrade.Tests
{
    /// <summary>
    /// A bare game on the test's thread for the plug-in's rules: an engine state, a BepInEx folder
    /// with an empty SkinTrade folder, the plug-in's log, and the game's save.
    /// </summary>
    internal static class Fixture
    {
        public static string Root;

        public static void Game(int[] skins = null, int[] worn = null, int[] coins = null)
        {
            Root = Path.Combine(Path.GetTempPath(), "skintrade-tests", Guid.NewGuid().ToString("N"));
            new EngineWorld(Path.Combine(Root, "save"));
            PluginLoader.SetRoot(Path.Combine(Root, "BepInEx"));
            Plugin.Log = new ManualLogSource("SkinTrade");
            Restart();
            MetaManager.CreateForWorld(skins ?? new int[0], worn ?? new int[0], coins ?? new int[0]);
        }

        /// <summary>The plug-in reads its files once and keeps them: a restart reads them again.</summary>
        public static void Restart()
        {
            foreach (var name in new[] { "_blocked", "_pending", "_receipts", "_done", "_wish" })
                typeof(Storage).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        public static string PluginFile(string name) => Path.Combine(Storage.Root, name);
    }
}
