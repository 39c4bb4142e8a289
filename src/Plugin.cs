using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace SkinTrade
{
    [BepInPlugin(Guid, ModName, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "skintrade.repo";
        public const string ModName = "SkinTrade";
        public const string Version = "1.0.4";
        public const string Build = "2026-12-01 12:20";

        internal static ManualLogSource Log;

        // ---- things you are expected to tweak, as named constants --------------------

        /// <summary>Volume of the trade sounds, 0-1.</summary>
        internal static readonly float SoundVolume = 0.60f;

        /// <summary>Mixer group the trade sounds are played on.</summary>
        internal static readonly string SoundMixerGroup = "auto";

        /// <summary>Name of the game clip used for the trade sounds.</summary>
        internal static readonly string SoundClipName = "";

        /// <summary>Log the clips the game plays.</summary>
        internal static readonly bool LogAudioClips = false;

        internal static readonly int HousingResolution = 0;

        /// <summary>Cosmetic ids that cannot be traded.</summary>
        internal static readonly string ExcludedCosmeticIds = "0";

        /// <summary>Seconds the two hands stay together.</summary>
        internal static readonly float HandshakeSeconds = 0.30f;

        /// <summary>Maximum gap (metres) allowed while shaking.</summary>
        internal static readonly float MaxDistance = 2.0f;

        /// <summary>Font for the mod's own labels; leave empty for the game's own font.</summary>
        internal static readonly string TitleFontName = "";

        internal static readonly float ScreenCurvature = 0.06f;

        internal static readonly float SignHeight = 2.1f;

        /// <summary>Number of backup folders to keep.</summary>
        internal static readonly int BackupKeep = 10;

        /// <summary>Back up the mod's data at the start of a session.</summary>
        internal static readonly bool BackupEnabled = true;

        /// <summary>Show a floating sign above people while they shake.</summary>
        internal static readonly bool ShowTradingSigns = true;

        /// <summary>Open and accept a trade offer with this key (in addition to the on-screen buttons).</summary>
        internal static readonly KeyCode AcceptKey = KeyCode.E;

        /// <summary>Write extra diagnostics to BepInEx's log.</summary>
        internal static readonly bool Diagnostics = true;

        void Awake()
        {
            // Set first, because the components added below may log.
            Log = Logger;
            // Settings are the constants above, not a BepInEx config file, so any such
            // file left behind is deleted.
            try { var p = Config.ConfigFilePath; if (!string.IsNullOrEmpty(p) && File.Exists(p)) File.Delete(p); }
            catch { }

            // A single object carries all the components. DontDestroyOnLoad keeps it across scene
            // loads.
            var go = new GameObject(ModName);
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;   // never savable as a live object
            Sfx.Init(go);
            go.AddComponent<KeyInput>();
            go.AddComponent<TradeManager>();
            go.AddComponent<TradeWindow>();
            go.AddComponent<TradingSigns>();
            go.AddComponent<SkinTradeMenu>();
            go.AddComponent<Warmup>();
            Log.LogInfo(ModName + " " + Version + " (build " + Build + ") loaded. Look at each other and hold the grab button to shake hands.");
        }
    }
}
