// Stands in for the game's MetaManager (Assembly-CSharp): the player's cosmetic save - unlocked and
// worn cosmetics, cosmetic coins (tokens), presets, history - and the meta save file it writes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public class MetaManager : MonoBehaviour
{
    /// <summary>The world's meta manager (one per player, so per thread).</summary>
    [ThreadStatic] public static MetaManager instance;

    /// <summary>File name of the meta save in Application.persistentDataPath.</summary>
    public const string SaveFileName = "meta.es3";

    public bool saveReady;
    /// <summary>Cosmetic ids (indices into cosmeticAssets) the player owns.</summary>
    public List<int> cosmeticUnlocks = new List<int>();
    /// <summary>Cosmetic ids the player wears.</summary>
    public List<int> cosmeticEquipped = new List<int>();
    /// <summary>The catalogue: id = position.</summary>
    public List<CosmeticAsset> cosmeticAssets = new List<CosmeticAsset>();
    /// <summary>Cosmetic coins: one entry per coin, holding its rarity.</summary>
    public List<CosmeticAsset.Rarity> cosmeticTokens = new List<CosmeticAsset.Rarity>();
    /// <summary>Recently unlocked cosmetics (shown as new in the game's wardrobe).</summary>
    public List<int> cosmeticHistory = new List<int>();
    /// <summary>Saved loadouts: slot i (shown as preset i+1) holds cosmetic ids.</summary>
    public List<List<int>> cosmeticPresets = new List<List<int>>();

    /// <summary>How often Save() ran in this world.</summary>
    public int saveCount;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static string SavePath => Path.Combine(Application.persistentDataPath, SaveFileName);

    /// <summary>
    /// Host: the world's meta manager on a new GameObject, with the catalogue. If the world's
    /// save folder already holds a meta save (a player who comes back), that save is loaded and
    /// the arguments are not used; otherwise the arguments make a new profile, which is saved.
    /// <paramref name="coins"/> are counts per rarity (Common, Uncommon, Rare, UltraRare);
    /// <paramref name="presets"/> are the cosmetic ids of preset 1, 2, ...
    /// </summary>
    public static MetaManager CreateForWorld(int[] skins, int[] worn, int[] coins, int[][] presets = null)
    {
        var go = new GameObject("MetaManager");
        UnityEngine.Object.DontDestroyOnLoad(go);
        var meta = go.AddComponent<MetaManager>();
        instance = meta;
        meta.cosmeticAssets = CosmeticCatalogue.Build();
        if (!meta.Load())
        {
            meta.cosmeticUnlocks = Valid(meta, skins).Distinct().ToList();
            // Worn cosmetics are owned cosmetics.
            meta.cosmeticEquipped = Valid(meta, worn).Distinct().ToList();
            foreach (int id in meta.cosmeticEquipped)
                if (!meta.cosmeticUnlocks.Contains(id)) meta.cosmeticUnlocks.Add(id);
            meta.cosmeticTokens = new List<CosmeticAsset.Rarity>();
            if (coins != null)
                for (int r = 0; r < coins.Length && r <= (int)CosmeticAsset.Rarity.UltraRare; r++)
                    for (int k = 0; k < coins[r]; k++) meta.cosmeticTokens.Add((CosmeticAsset.Rarity)r);
            meta.cosmeticHistory = new List<int>();
            meta.cosmeticPresets = new List<List<int>>();
            if (presets != null)
                foreach (var p in presets) meta.cosmeticPresets.Add(Valid(meta, p).ToList());
            meta.WriteFile();
        }
        meta.saveReady = true;
        return meta;
    }

    private static IEnumerable<int> Valid(MetaManager meta, int[] ids)
    {
        return (ids ?? new int[0]).Where(id => id >= 0 && id < meta.cosmeticAssets.Count);
    }

    /// <summary>Writes the meta save file.</summary>
    public void Save()
    {
        saveCount++;
        WriteFile();
    }

    /// <summary>Refreshes the local avatar's worn cosmetics from cosmeticEquipped.</summary>
    public void CosmeticPlayerUpdateLocal()
    {
        var avatar = PlayerAvatar.instance;
        if (avatar != null && avatar.playerAvatarVisuals != null && avatar.playerAvatarVisuals.playerCosmetics != null)
            avatar.playerAvatarVisuals.playerCosmetics.SetupCosmetics(false, true, new List<int>(cosmeticEquipped));
    }

    /// <summary>Coin counts per rarity (Common, Uncommon, Rare, UltraRare).</summary>
    public int[] TokenCounts()
    {
        var counts = new int[4];
        foreach (var t in cosmeticTokens)
            if ((int)t >= 0 && (int)t < counts.Length) counts[(int)t]++;
        return counts;
    }

    /// <summary>Host: the save as the game holds it, as text lines.</summary>
    public string Describe()
    {
        var sb = new StringBuilder();
        sb.AppendLine("skins: " + Names(cosmeticUnlocks));
        sb.AppendLine("worn: " + Names(cosmeticEquipped));
        int[] c = TokenCounts();
        sb.AppendLine("coins: COMMON " + c[0] + ", UNCOMMON " + c[1] + ", RARE " + c[2] + ", ULTRA RARE " + c[3]);
        for (int i = 0; i < cosmeticPresets.Count; i++)
            sb.AppendLine("preset " + (i + 1) + ": " + Names(cosmeticPresets[i]));
        if (cosmeticHistory.Count > 0) sb.AppendLine("new: " + Names(cosmeticHistory));
        sb.Append("saved " + saveCount + " time(s) to " + SavePath);
        return sb.ToString();
    }

    private string Names(IEnumerable<int> ids)
    {
        var parts = ids.OrderBy(i => i).Select(i => i >= 0 && i < cosmeticAssets.Count && cosmeticAssets[i] != null
            ? i + " " + cosmeticAssets[i].assetName : i + " ?").ToList();
        return parts.Count == 0 ? "(none)" : string.Join(", ", parts);
    }

    // ---- the file -----------------------------------------------------------------------

    private void WriteFile()
    {
        var sb = new StringBuilder();
        sb.Append("{\n");
        sb.Append("  \"cosmeticUnlocks\": ").Append(Ints(cosmeticUnlocks)).Append(",\n");
        sb.Append("  \"cosmeticEquipped\": ").Append(Ints(cosmeticEquipped)).Append(",\n");
        sb.Append("  \"cosmeticTokens\": ").Append(Ints(cosmeticTokens.Select(t => (int)t))).Append(",\n");
        sb.Append("  \"cosmeticHistory\": ").Append(Ints(cosmeticHistory)).Append(",\n");
        sb.Append("  \"cosmeticPresets\": [").Append(string.Join(", ", cosmeticPresets.Select(p => Ints(p)))).Append("]\n");
        sb.Append("}\n");
        string path = SavePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, sb.ToString());
    }

    private static string Ints(IEnumerable<int> ids) => "[" + string.Join(", ", ids) + "]";

    /// <summary>Reads the meta save file if there is one; false if there is none.</summary>
    private bool Load()
    {
        string path = SavePath;
        if (!File.Exists(path)) return false;
        string text = File.ReadAllText(path);
        cosmeticUnlocks = Flat(Value(text, "cosmeticUnlocks"));
        cosmeticEquipped = Flat(Value(text, "cosmeticEquipped"));
        cosmeticTokens = Flat(Value(text, "cosmeticTokens")).Select(t => (CosmeticAsset.Rarity)t).ToList();
        cosmeticHistory = Flat(Value(text, "cosmeticHistory"));
        cosmeticPresets = new List<List<int>>();
        if (Value(text, "cosmeticPresets") is List<object> presets)
            foreach (var p in presets) cosmeticPresets.Add(Flat(p));
        return true;
    }

    private static List<int> Flat(object v)
    {
        var list = new List<int>();
        if (v is List<object> items)
            foreach (var o in items)
                if (o is int i) list.Add(i);
        return list;
    }

    /// <summary>The JSON value (an int or a nested list of them) after "key":, null if absent.</summary>
    private static object Value(string text, string key)
    {
        int at = text.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
        if (at < 0) return null;
        int pos = text.IndexOf(':', at) + 1;
        if (pos <= 0) return null;
        return Parse(text, ref pos);
    }

    private static object Parse(string s, ref int pos)
    {
        while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++;
        if (pos >= s.Length) return null;
        if (s[pos] == '[')
        {
            pos++;
            var list = new List<object>();
            while (pos < s.Length)
            {
                while (pos < s.Length && (char.IsWhiteSpace(s[pos]) || s[pos] == ',')) pos++;
                if (pos < s.Length && s[pos] == ']') { pos++; break; }
                list.Add(Parse(s, ref pos));
            }
            return list;
        }
        int start = pos;
        while (pos < s.Length && (char.IsDigit(s[pos]) || s[pos] == '-')) pos++;
        if (pos == start) { pos++; return null; }
        return int.Parse(s.Substring(start, pos - start));
    }
}
