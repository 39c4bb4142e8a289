/*
 * Keeps the mod's local state as plain text files in a SkinTrade folder under the BepInEx root:
 * backups taken before a deal, an append-only history log, recent deal receipts, a blocklist,
 * pending deals, the ids of applied deals and a wishlist. Each collection is read from its file
 * the first time its property is used, cached in a static field, and written out in full after
 * each change through that same property. Read and write errors are caught and logged, so callers
 * get an empty or partly loaded collection instead of an exception. The version counters for the
 * blocklist, done deals and wishlist let callers notice changes without comparing contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace SkinTrade
{
    // Everything kept on disk next to the game (BepInEx/SkinTrade/):
    //   backups/<time>_deal<id>/snapshot.txt + copies of every *.es3 meta file found under the
    //     game's save folder (Application.persistentDataPath, searched recursively)  - taken before
    //     a deal is applied, so an unexpected result can be undone.
    //   history.log     - one receipt per entry.
    //   wishlist.txt    - one asset key per line.
    //   blocked.txt     - one client key|name per line - this player's private blocklist.
    //   pending.txt     - pending deals; survives a game restart.
    internal static class Storage
    {
        /// <summary>
        /// Recomputed on each access; every file path below is built from it, and each save creates
        /// the folder first because it may not exist yet.
        /// </summary>
        public static string Root => Path.Combine(BepInEx.Paths.BepInExRootPath, "SkinTrade");
        private static string BackupDir => Path.Combine(Root, "backups");
        private static string HistoryFile => Path.Combine(Root, "history.log");
        private static string WishlistFile => Path.Combine(Root, "wishlist.txt");

        // ---------------------------------- backups

        public static void BackupBeforeDeal(int dealId)
        {
            // With backups turned off, no folder, snapshot or pruning happens at all.
            if (!Plugin.BackupEnabled) return;
            try
            {
                // This format sorts by text in the same order as by time, which lets the pruning
                // step below order backups by folder name alone.
                var stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                // Example: deal 1234567 at 14:05:09 on the first of March gives a folder ending in
                // "14-05-09_deal34567", because the id is cut to its last five digits.
                var folder = Path.Combine(BackupDir, stamp + "_deal" + (dealId % 100000));
                Directory.CreateDirectory(folder);

                int metaCopied = 0;
                var root = Application.persistentDataPath;
                if (Directory.Exists(root))
                {
                    // The search is recursive, but copies are flattened into one folder by file
                    // name, so when two meta files share a name the later copy replaces the
                    // earlier one.
                    foreach (var file in Directory.GetFiles(root, "*.es3", SearchOption.AllDirectories))
                    {
                        // Only the meta save files.
                        if (Path.GetFileName(file).IndexOf("meta", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // Overwrite is on, so a second backup in the same second for the same deal
                        // does not throw.
                        File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
                        metaCopied++;
                    }
                }

                var sb = new StringBuilder();
                sb.AppendLine("SkinTrade snapshot - cosmetics owned before deal " + dealId);
                sb.AppendLine("Game save folder: " + root);
                // Each rarity is paired with the token count at the same index, so both lists must
                // share one order; TokenCounts() is called once per rarity.
                sb.AppendLine("Coins: " + string.Join(", ",
                    GameBridge.RarityValues.Select((r, i) => GameBridge.RarityName(r) + " x" + GameBridge.TokenCounts()[i])));
                sb.AppendLine("Unlocked cosmetics (id = asset name):");
                // A null Unlocks list is treated as empty, and ids are listed in ascending order.
                foreach (var id in (GameBridge.Unlocks ?? new List<int>()).OrderBy(x => x))
                    sb.AppendLine("  " + id + " = " + GameBridge.AssetKey(id) + "  (" + GameBridge.DisplayName(id) + ")");
                File.WriteAllText(Path.Combine(folder, "snapshot.txt"), sb.ToString());

                // The snapshot is still written even when no save file was copied, so a backup
                // always records what was owned.
                if (metaCopied == 0)
                    Plugin.Log.LogWarning("Backup: no meta save file found in " + root + " - only the snapshot was written.");

                // Keep the newest N backups.
                var backups = new DirectoryInfo(BackupDir).GetDirectories().OrderByDescending(d => d.Name).ToList();
                // Newest folders come first, and everything after the first max(1, BackupKeep) is
                // deleted. The folder just created counts toward that number. Example: BackupKeep
                // 0 still keeps one folder.
                foreach (var d in backups.Skip(Math.Max(1, Plugin.BackupKeep))) d.Delete(true);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Backup before deal failed: " + e.Message); }
        }

        public static void AppendHistory(string receipt)
        {
            // Each receipt is followed by a blank line so entries stay apart; this file is never
            // trimmed.
            try { Directory.CreateDirectory(Root); File.AppendAllText(HistoryFile, receipt + Environment.NewLine + Environment.NewLine); }
            catch (Exception e) { Plugin.Log.LogWarning("Writing history failed: " + e.Message); }
        }

        // ---------------------------------- deal receipts (survive restarts)

        private const int ReceiptsToKeep = 30;
        /// <summary>
        /// Stays null until Receipts is first read; after that the file is not read again.
        /// </summary>
        private static List<TradeManager.DealRecord> _receipts;
        private static string ReceiptsFile => Path.Combine(Root, "receipts.txt");

        // Newest first.
        public static List<TradeManager.DealRecord> Receipts
        {
            get
            {
                if (_receipts != null) return _receipts;
                _receipts = new List<TradeManager.DealRecord>();
                try
                {
                    if (File.Exists(ReceiptsFile))
                        foreach (var line in File.ReadAllLines(ReceiptsFile))
                        {
                            // Lines that Parse rejects with null are skipped.
                            var r = TradeManager.DealRecord.Parse(line);
                            if (r != null) _receipts.Add(r);
                        }
                    // The file holds entries oldest first; reversing here makes the cached list
                    // newest first.
                    _receipts.Reverse();
                }
                catch (Exception e) { Plugin.Log.LogWarning("Reading receipts failed: " + e.Message); }
                return _receipts;
            }
        }

        public static void AddReceipt(TradeManager.DealRecord r)
        {
            // New receipts go to the front. Example: a 31st entry pushes the count to 31, and
            // RemoveRange drops index 30, the oldest.
            Receipts.Insert(0, r);
            if (Receipts.Count > ReceiptsToKeep) Receipts.RemoveRange(ReceiptsToKeep, Receipts.Count - ReceiptsToKeep);
            try
            {
                Directory.CreateDirectory(Root);
                // AsEnumerable selects LINQ's Reverse, which returns a reversed sequence and
                // leaves the cached list as it is, so the file is written oldest first again to
                // match the loader.
                File.WriteAllLines(ReceiptsFile, Receipts.AsEnumerable().Reverse().Select(x => x.Serialize()));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Saving receipts failed: " + e.Message); }
        }

        // ---------------------------------- local blocklist

        private static Dictionary<string, string> _blocked;   // clientKey -> name (informational)
        private static string BlockedFile => Path.Combine(Root, "blocked.txt");
        /// <summary>
        /// Starts at 1 and rises on every Block call, even one that only renames a key, and on
        /// every Unblock that removes a key.
        /// </summary>
        public static int BlockedVersion { get; private set; } = 1;   // bumps on every change (GUI invalidation)

        public static Dictionary<string, string> Blocked
        {
            get
            {
                if (_blocked != null) return _blocked;
                // Ordinal comparison makes keys case-sensitive.
                _blocked = new Dictionary<string, string>(StringComparer.Ordinal);
                try
                {
                    if (File.Exists(BlockedFile))
                        foreach (var line in File.ReadAllLines(BlockedFile))
                        {
                            if (string.IsNullOrWhiteSpace(line)) continue;
                            var bar = line.IndexOf('|');
                            // Only the first bar splits the line. Example: "abc|Bob" gives key
                            // "abc" and name "Bob", "abc" gives name "", and in "abc|B|c" the name
                            // is "B|c". When a key appears twice, the later line wins.
                            var key = (bar < 0 ? line : line.Substring(0, bar)).Trim();
                            if (key.Length > 0) _blocked[key] = bar < 0 ? "" : line.Substring(bar + 1).Trim();
                        }
                }
                catch (Exception e) { Plugin.Log.LogWarning("Reading block list failed: " + e.Message); }
                return _blocked;
            }
        }

        /// <summary>
        /// A null or empty key is never treated as blocked.
        /// </summary>
        public static bool IsBlocked(string key) => !string.IsNullOrEmpty(key) && Blocked.ContainsKey(key);

        public static void Block(string key, string name)
        {
            if (string.IsNullOrEmpty(key)) return;
            // Blocking a key that is already there replaces its name and still saves.
            Blocked[key] = name ?? "";
            BlockedVersion++;
            SaveBlocked();
        }

        public static void Unblock(string key)
        {
            // A null key becomes "", and the loader and Block never store an empty key, so
            // Unblock(null) does nothing.
            if (Blocked.Remove(key ?? "")) { BlockedVersion++; SaveBlocked(); }
        }

        private static void SaveBlocked()
        {
            try
            {
                Directory.CreateDirectory(Root);
                File.WriteAllLines(BlockedFile, Blocked.Select(kv => kv.Key + "|" + kv.Value));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Saving block list failed: " + e.Message); }
        }

        // ---------------------------------- pending deals (restart-safe auto-apply)

        public sealed class Pending
        {
            /// <summary>
            /// Deal id, used by RemovePending to match entries.
            /// </summary>
            public int Id;
            public string PartnerKey, PartnerName;
            public List<string> GiveKeys = new List<string>(), GetKeys = new List<string>();
            public int[] GiveTokens = new int[0], GetTokens = new int[0];
            public DateTime Created;

            /// <summary>
            /// Eight bar-separated fields; strings are percent-escaped, so a '|' or ',' in a key or
            /// name cannot break the field layout. Example: the name "A|B" is stored as "A%7CB".
            /// </summary>
            public string Serialize() => string.Join("|", new[]
            {
                Id.ToString(), Esc(PartnerKey), Esc(PartnerName),
                string.Join(",", GiveKeys.Select(Esc)), string.Join(",", GetKeys.Select(Esc)),
                string.Join(",", GiveTokens), string.Join(",", GetTokens), Created.Ticks.ToString(),
            });

            /// <summary>
            /// Fewer than eight fields returns null, and any extra fields are ignored. A malformed
            /// number makes the parse throw, which the loader catches for that line.
            /// </summary>
            public static Pending Parse(string line)
            {
                var f = line.Split('|');
                if (f.Length < 8) return null;
                return new Pending
                {
                    Id = int.Parse(f[0]), PartnerKey = Unesc(f[1]), PartnerName = Unesc(f[2]),
                    GiveKeys = Split(f[3]).Select(Unesc).ToList(), GetKeys = Split(f[4]).Select(Unesc).ToList(),
                    GiveTokens = Split(f[5]).Select(int.Parse).ToArray(), GetTokens = Split(f[6]).Select(int.Parse).ToArray(),
                    Created = new DateTime(long.Parse(f[7])),
                };
            }
            /// <summary>
            /// Empty entries are dropped, so an empty list or array stored as "" reads back as
            /// empty.
            /// </summary>
            private static IEnumerable<string> Split(string s) => s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            /// <summary>
            /// A null string is stored as "" and reads back as "", not null.
            /// </summary>
            private static string Esc(string s) => Uri.EscapeDataString(s ?? "");
            private static string Unesc(string s) => Uri.UnescapeDataString(s ?? "");
        }

        private static List<Pending> _pending;
        private static string PendingFile => Path.Combine(Root, "pending.txt");

        public static List<Pending> PendingDeals
        {
            get
            {
                if (_pending != null) return _pending;
                _pending = new List<Pending>();
                try
                {
                    if (File.Exists(PendingFile))
                        foreach (var line in File.ReadAllLines(PendingFile))
                        {
                            if (string.IsNullOrWhiteSpace(line)) continue;
                            // Each line has its own catch, so one bad line is dropped and the rest
                            // still load.
                            try { var p = Pending.Parse(line); if (p != null) _pending.Add(p); } catch { }
                        }
                }
                catch (Exception e) { Plugin.Log.LogWarning("Reading pending deals failed: " + e.Message); }
                return _pending;
            }
        }

        /// <summary>
        /// Ids are not checked for duplicates here; RemovePending removes every entry with the
        /// given id and saves only if something was removed.
        /// </summary>
        public static void AddPending(Pending p) { PendingDeals.Add(p); SavePending(); }
        public static void RemovePending(int id) { if (PendingDeals.RemoveAll(p => p.Id == id) > 0) SavePending(); }

        private static void SavePending()
        {
            try
            {
                Directory.CreateDirectory(Root);
                File.WriteAllLines(PendingFile, PendingDeals.Select(p => p.Serialize()));
            }
            catch (Exception e) { Plugin.Log.LogError("Saving pending deals failed: " + e.Message); }
        }

        // ------------------------------- done-deal cache (restart-safe "already applied?" lookup)

        private static List<int> _done;
        private static string DoneFile => Path.Combine(Root, "done.txt");
        public static int DoneVersion { get; private set; } = 1;

        public static List<int> DoneDeals
        {
            get
            {
                if (_done != null) return _done;
                _done = new List<int>();
                try
                {
                    if (File.Exists(DoneFile))
                        foreach (var line in File.ReadAllLines(DoneFile)) if (int.TryParse(line.Trim(), out var id)) _done.Add(id);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Reading done deals failed: " + e.Message); }
                return _done;
            }
        }

        public static void MarkDone(int id)
        {
            // Ids are not added twice, and the list is capped at 500 by removing from the front,
            // where the oldest ids sit. The file is saved even when the id was already present.
            if (!DoneDeals.Contains(id)) DoneDeals.Add(id);
            while (DoneDeals.Count > 500) DoneDeals.RemoveAt(0);
            SaveDone();
        }

        /// <summary>Undo a completion record.</summary>
        public static void UnmarkDone(int id)
        {
            // Saves, and so bumps the version, only when the id was actually in the list.
            if (DoneDeals.Remove(id)) SaveDone();
        }

        private static void SaveDone()
        {
            // The version rises before the write, so it changes even if saving fails.
            DoneVersion++;
            try { Directory.CreateDirectory(Root); File.WriteAllLines(DoneFile, DoneDeals.Select(i => i.ToString())); }
            catch (Exception e) { Plugin.Log.LogError("Saving done deals failed: " + e.Message); }
        }

        // ---------------------------------- wishlist

        private static HashSet<string> _wish;

        public static HashSet<string> Wishlist
        {
            get
            {
                if (_wish != null) return _wish;
                _wish = new HashSet<string>(StringComparer.Ordinal);
                try
                {
                    if (File.Exists(WishlistFile))
                        foreach (var line in File.ReadAllLines(WishlistFile))
                            if (!string.IsNullOrWhiteSpace(line)) _wish.Add(line.Trim());
                }
                catch (Exception e) { Plugin.Log.LogWarning("Reading wishlist failed: " + e.Message); }
                return _wish;
            }
        }

        /// <summary>
        /// The wishlist stores asset keys, not numeric ids, and each lookup converts the id to its
        /// key.
        /// </summary>
        public static bool IsWished(int id) => Wishlist.Contains(GameBridge.AssetKey(id));

        public static void ToggleWish(int id)
        {
            var key = GameBridge.AssetKey(id);
            // Ids with no asset key cannot be added to the wishlist.
            if (string.IsNullOrEmpty(key)) return;
            // Remove returns false when the key is absent, and in that case it is added, which
            // turns a single call into a toggle.
            if (!Wishlist.Remove(key)) Wishlist.Add(key);
            WishlistVersion++;
            // Keys are sorted before writing, so the file stays in a stable order.
            try { Directory.CreateDirectory(Root); File.WriteAllLines(WishlistFile, Wishlist.OrderBy(k => k)); }
            catch (Exception e) { Plugin.Log.LogWarning("Saving wishlist failed: " + e.Message); }
        }

        /// <summary>Bumps on every change so the GUI knows to re-sort.</summary>
        public static int WishlistVersion { get; private set; } = 1;

        public static int[] WishIds()
        {
            var ids = new List<int>();
            // Scans every id from 0 to AssetCount-1 and returns matches in ascending order;
            // wishlist keys that match no current asset are left out.
            for (int id = 0; id < GameBridge.AssetCount; id++) if (Wishlist.Contains(GameBridge.AssetKey(id))) ids.Add(id);
            return ids.ToArray();
        }
    }
}
