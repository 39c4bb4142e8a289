/*
 * Connects the mod to the running game purely through reflection. Types are found by name across
 * the loaded assemblies, singletons are read from their static instance member, and fields and
 * methods are read or invoked by name. Cosmetic data is resolved once from the meta manager. Skins
 * and coins are read, checked by CanGive and changed by ApplyChanges, which then saves and
 * refreshes the avatar. Other helpers answer where the player is (shop, level, truck), work out
 * which player and body part the camera points at, and reach the game's input, chat, fonts, sounds
 * and menus, mostly caching reflection handles and returning a neutral value instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SkinTrade
{
    /// <summary>
    /// All reads/writes of the game's cosmetics go through reflection; every lookup is isolated
    /// here and wrapped individually.
    /// </summary>
    internal static class GameBridge
    {
        /// <summary>
        /// Cache of type lookups by full name. A miss is stored as null, so a missing type is
        /// searched for only once per session.
        /// </summary>
        private static readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();

        /// <summary>
        /// Public and non-public, static and instance members together, so every reflective lookup
        /// here works whatever access modifier the game uses.
        /// </summary>
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        /// <summary>
        /// _resolved marks that Resolve has run; _ok holds its outcome, which every later call
        /// returns without trying again.
        /// </summary>
        private static bool _resolved, _ok;
        private static Type _metaType;
        private static FieldInfo _saveReady;
        /// <summary>
        /// Field handles on the meta manager type, set by Resolve. _equipped and _tokens may stay
        /// null; the loadout and coins then read as unavailable.
        /// </summary>
        private static FieldInfo _unlocks, _equipped, _assets, _tokens;
        private static MethodInfo _save, _updateLocal;
        /// <summary>
        /// Built on the first IsTradeable call and never rebuilt, so a later change to the
        /// exclusion setting is not picked up during the session.
        /// </summary>
        private static HashSet<int> _excluded;

        /// <summary>
        /// Walks the loaded assemblies in their current order and stops at the first one that
        /// defines the full name. The result is cached, including null.
        /// </summary>
        internal static Type FindType(string name)
        {
            if (_types.TryGetValue(name, out var cached)) return cached;
            Type found = null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The empty catch keeps one assembly that throws from ending the search for the
                // rest.
                try { found = asm.GetType(name, false); }
                catch { }
                if (found != null) break;
            }
            _types[name] = found;
            return found;
        }

        /// <summary>Soft singleton: the instance, or null while it is not set.</summary>
        private static object StaticInstance(Type t)
        {
            if (t == null) return null;
            object instance = null;
            // The lower-case name is tried before the capitalized one, and a field before a
            // property; GetValue(null) reads them as static members.
            var f = t.GetField("instance", All) ?? t.GetField("Instance", All);
            if (f != null) instance = f.GetValue(null);
            else
            {
                var p = t.GetProperty("instance", All) ?? t.GetProperty("Instance", All);
                if (p != null) instance = p.GetValue(null);
            }
            // A destroyed Unity object still held in the static member is reported as null, so
            // callers never receive a dead singleton.
            return Alive(instance) ? instance : null;
        }

        /// <summary>Is the object a live instance (not null, not a destroyed Unity object).</summary>
        private static bool Alive(object o)
        {
            if (o == null) return false;
            // Unity overloads == so that a destroyed object equals null while the reference is
            // non-null. The cast is needed to reach that overload rather than plain reference
            // equality.
            return !(o is UnityEngine.Object && (UnityEngine.Object)o == null);
        }

        /// <summary>Public or non-public field, then public or non-public property.</summary>
        private static object Get(object inst, string member)
        {
            if (inst == null) return null;
            var t = inst.GetType();
            // A field wins over a property of the same name. A missing member and a null value
            // both give null, so callers cannot tell them apart.
            var f = t.GetField(member, All);
            if (f != null) return f.GetValue(inst);
            return t.GetProperty(member, All)?.GetValue(inst);
        }

        /// <summary>Why trading is not available, for the feedback toast.</summary>
        public static string Problem { get; private set; }

        /// <summary>
        /// Looks up the cosmetic members once per session. A failure sets Problem and is not
        /// retried, so trading stays unavailable until restart. Required members are
        /// cosmeticUnlocks typed exactly List&lt;int&gt;, cosmeticAssets and a parameterless Save.
        /// The loadout, saveReady, coins and avatar refresh are optional.
        /// </summary>
        private static bool Resolve()
        {
            if (_resolved) return _ok;
            // Set before any lookup, so every early return still leaves the flag set and later
            // calls reuse _ok.
            _resolved = true;

            _metaType = FindType("MetaManager");
            if (_metaType == null) return Fail("Type MetaManager not found (game version not supported).");

            _saveReady = _metaType.GetField("saveReady", All);
            _unlocks = _metaType.GetField("cosmeticUnlocks", All);
            _equipped = _metaType.GetField("cosmeticEquipped", All);
            _assets = _metaType.GetField("cosmeticAssets", All);
            _tokens = _metaType.GetField("cosmeticTokens", All);
            // Only the overload without parameters is accepted; Save overloads that take arguments
            // are ignored.
            _save = _metaType.GetMethod("Save", All, null, Type.EmptyTypes, null);
            _updateLocal = _metaType.GetMethod("CosmeticPlayerUpdateLocal", All);

            // The exact type is required because Unlocks reads the value with "as List<int>"; any
            // other list type would read as null.
            if (_unlocks == null || _unlocks.FieldType != typeof(List<int>)) return Fail("MetaManager.cosmeticUnlocks not found.");
            if (_assets == null) return Fail("MetaManager.cosmeticAssets not found.");
            if (_save == null) return Fail("MetaManager.Save() not found.");

            // A missing or non-IList coin field only logs a warning. Tokens then returns null and
            // TokensAvailable is false, while skins still trade.
            if (_tokens == null || !typeof(IList).IsAssignableFrom(_tokens.FieldType))
                Plugin.Log.LogWarning("MetaManager.cosmeticTokens not found - coins can't be traded.");

            // Rarity detection inspects the token and asset field types, so it must run after
            // those fields are set.
            ResolveRarities();
            _ok = true;
            Plugin.Log.LogInfo("Cosmetic data found - trading available.");
            return true;
        }

        /// <summary>
        /// Returns false so that callers can write "return Fail(...)"; the message also becomes
        /// Problem for the toast.
        /// </summary>
        private static bool Fail(string msg)
        {
            Problem = msg;
            Plugin.Log.LogError(msg);
            _ok = false;
            return false;
        }

        /// <summary>
        /// Re-reads the singleton on each access. It is null until Resolve succeeds and whenever
        /// the game's instance is unset or destroyed.
        /// </summary>
        private static object Meta => Resolve() ? StaticInstance(_metaType) : null;

        /// <summary>
        /// Needs a live meta instance, readable unlocks and assets, and saveReady true. A saveReady
        /// field that is missing or not a bool does not block.
        /// </summary>
        public static bool Ready
        {
            get
            {
                var m = Meta;
                if (m == null) return false;
                if (_saveReady != null && _saveReady.FieldType == typeof(bool) && !(bool)_saveReady.GetValue(m)) return false;
                return Unlocks != null && Assets != null;
            }
        }

        /// <summary>
        /// These read the game's own list objects, not copies, so any change made through them
        /// changes the game's data directly. Each access also re-reads Meta.
        /// </summary>
        public static List<int> Unlocks => Meta != null ? _unlocks.GetValue(Meta) as List<int> : null;
        private static List<int> Equipped => Meta != null && _equipped != null ? _equipped.GetValue(Meta) as List<int> : null;
        private static IList Assets => Meta != null ? _assets.GetValue(Meta) as IList : null;
        private static IList Tokens => Meta != null && _tokens != null ? _tokens.GetValue(Meta) as IList : null;
        public static bool TokensAvailable => Tokens != null;

        /// <summary>
        /// Zero when the assets cannot be read, which makes every id fail the range checks below.
        /// </summary>
        public static int AssetCount => Assets?.Count ?? 0;
        public static bool Owns(int id) => Unlocks != null && Unlocks.Contains(id);

        /// <summary>Cosmetics listed in the exclusion setting cannot be traded.</summary>
        public static bool IsTradeable(int id)
        {
            // The range check comes first, so ids outside the asset list are refused whatever the
            // exclusion list says.
            if (id < 0 || id >= AssetCount) return false;
            if (_excluded == null)
            {
                _excluded = new HashSet<int>();
                // A null setting counts as empty. Each comma piece is trimmed and parsed; for
                // example "3, x ,7" gives {3, 7}, and the "x" entry is skipped.
                foreach (var s in (Plugin.ExcludedCosmeticIds ?? "").Split(','))
                    if (int.TryParse(s.Trim(), out int v)) _excluded.Add(v);
            }
            return !_excluded.Contains(id);
        }

        private static object Asset(int id)
        {
            var a = Assets;
            // Negative or out-of-range ids give null instead of throwing.
            return a != null && id >= 0 && id < a.Count ? a[id] : null;
        }

        public static object AssetObject(int id) => Asset(id);

        /// <summary>Stable key for a cosmetic (the asset's object name): list indices may differ,
        /// the key stays the same.</summary>
        public static string AssetKey(int id)
        {
            // The implicit bool of a Unity object is false once destroyed, so a missing, non-Unity
            // or destroyed asset gives "" rather than a name.
            return Asset(id) is UnityEngine.Object o && o ? o.name : "";
        }

        public static string DisplayName(int id)
        {
            var a = Asset(id);
            // An unreadable asset shows as "#" plus the id, e.g. "#12" for id 12.
            if (a == null) return "#" + id;
            // The asset's own display name, the asset key as fallback.
            if (Get(a, "assetName") is string n && n.Length > 0) return n;
            return AssetKey(id);
        }

        /// <summary>Rarity field of the cosmetic asset (0 if absent).</summary>
        public static int AssetRarity(int id)
        {
            // Get on a null asset returns null, so a missing asset or field gives 0. Enum values
            // convert through Convert.ToInt32, and anything unconvertible also gives 0.
            var r = Get(Asset(id), "rarity");
            try { return r == null ? 0 : Convert.ToInt32(r); } catch { return 0; }
        }

        /// <summary>Preset slots (1-based) that contain the cosmetic, rebuilt from
        /// MetaManager.cosmeticPresets at most once a second.</summary>
        public static List<int> PresetSlots(int id)
        {
            // The map from cosmetic id to 1-based preset slots is rebuilt when more than a second
            // has passed. For example presets [[4,7],[7]] give 7 -> [1,2] and 4 -> [1]. An
            // exception part-way keeps the entries collected before it.
            if (Time.unscaledTime - _presetMapAt > 1f)
            {
                _presetMapAt = Time.unscaledTime;
                var map = new Dictionary<int, List<int>>();
                try
                {
                    var presets = Get(Meta, "cosmeticPresets") as System.Collections.IList;
                    if (presets != null)
                        for (int slot = 0; slot < presets.Count; slot++)
                            if (presets[slot] is IList ids)
                                foreach (var o in ids)
                                {
                                    // Entries that do not convert to int are skipped without
                                    // ending the scan.
                                    int c; try { c = Convert.ToInt32(o); } catch { continue; }
                                    if (!map.TryGetValue(c, out var sl)) map[c] = sl = new List<int>();
                                    // An id listed twice in the same preset adds that slot only
                                    // once.
                                    if (!sl.Contains(slot + 1)) sl.Add(slot + 1);
                                }
                }
                catch { }
                // Assigned after the catch, so even a failed rebuild replaces the old map and
                // resets the one-second timer.
                _presetMap = map;
            }
            // The cached list itself is returned, and ids in no preset all share the one NoPresets
            // instance.
            return _presetMap.TryGetValue(id, out var l) ? l : NoPresets;
        }

        /// <summary>"PRESET 1 + 2" for a cosmetic that is part of a preset - null otherwise.</summary>
        public static string PresetText(int id)
        {
            var slots = PresetSlots(id);
            // Slots [1,2] give "PRESETS 1 + 2", slot [3] gives "PRESET 3", and no slots give null.
            return slots.Count > 0 ? (slots.Count == 1 ? "PRESET " : "PRESETS ") + string.Join(" + ", slots) : null;
        }
        private static Dictionary<int, List<int>> _presetMap = new Dictionary<int, List<int>>();
        /// <summary>
        /// -9 puts the first call more than a second past the last rebuild, since unscaled time
        /// starts near zero.
        /// </summary>
        private static float _presetMapAt = -9f;
        private static readonly List<int> NoPresets = new List<int>();

        /// <summary>
        /// A copy, so callers can edit the result without touching the game's loadout; an
        /// unreadable loadout gives an empty list.
        /// </summary>
        public static List<int> EquippedList() => Equipped != null ? new List<int>(Equipped) : new List<int>();

        /// <summary>
        /// The colorsEquipped field is looked up on every call and must be an int[]; anything else
        /// gives null.
        /// </summary>
        public static int[] EquippedColors()
        {
            try { return Meta?.GetType().GetField("colorsEquipped", All)?.GetValue(Meta) as int[]; }
            catch { return null; }
        }

        /// <summary>What colors our avatar would have with these skins: each received skin that is in
        /// the loadout sets its type's color to the skin's default color.</summary>
        public static int[] TryOnColors(IEnumerable<int> loadout, IEnumerable<int> received)
        {
            // Works on a clone, so the game's array is not changed. For example a received skin of
            // type 2 whose defaultColor sits at index 5 of the meta colors list sets result[2] =
            // 5. A missing default color or colors list, or a color not in the list, sets 0.
            var cur = EquippedColors();
            if (cur == null) return null;
            var result = (int[])cur.Clone();
            try
            {
                var colors = Meta?.GetType().GetField("colors", All)?.GetValue(Meta) as IList;
                var previewed = new HashSet<int>(loadout);
                foreach (var id in received)
                {
                    // Only received skins that stay in the previewed loadout change a color.
                    if (!previewed.Contains(id)) continue;
                    int t = AssetTypeIndex(id);
                    // The type index doubles as the color slot; types outside the color array are
                    // skipped.
                    if (t < 0 || t >= result.Length) continue;
                    var c = Get(Asset(id), "defaultColor") as UnityEngine.Object;
                    int idx = c != null && colors != null ? colors.IndexOf(c) : 0;
                    result[t] = idx < 0 ? 0 : idx;
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// -1 when the asset, its type member or a convertible value is missing.
        /// </summary>
        public static int AssetTypeIndex(int id)
        {
            var t = Get(Asset(id), "type");
            try { return t == null ? -1 : Convert.ToInt32(t); }
            catch { return -1; }
        }

        /// <summary>canEquipMultiple of the cosmetic's type (from MetaManager.cosmeticTypeAssets).</summary>
        public static bool TypeAllowsMultiple(int typeIndex)
        {
            try
            {
                var types = Meta?.GetType().GetField("cosmeticTypeAssets", All)?.GetValue(Meta) as IList;
                // Out-of-range indices and null entries count as single-wear types.
                if (types == null || typeIndex < 0 || typeIndex >= types.Count || types[typeIndex] == null) return false;
                // A missing or non-bool canEquipMultiple also counts as false.
                return Get(types[typeIndex], "canEquipMultiple") is bool b && b;
            }
            catch { return false; }
        }

        /// <summary>Loadout after giving and receiving, for the try-on preview: a received skin removes
        /// what the game's own conflict check names, otherwise the items of the same type when that
        /// type cannot be worn several times.</summary>
        public static List<int> TryOnLoadout(IEnumerable<int> give, IEnumerable<int> get)
        {
            // Given skins are removed first; received skins are then applied in order, so a later
            // received skin can knock out an earlier one. For example equipped [1,2], give [2],
            // get [5], where 5 shares a single-wear type with 1 and no game conflict check exists,
            // gives [5].
            var list = EquippedList();
            var remove = new HashSet<int>(give);
            list.RemoveAll(remove.Contains);
            foreach (var id in get)
            {
                // Checked against the current list, which already holds earlier received skins. An
                // empty set from the game means no conflict, and the type fallback is then
                // skipped.
                var conflict = GameConflicts(list, id);
                if (conflict != null)
                    list.RemoveAll(conflict.Contains);
                else
                {
                    int type = AssetTypeIndex(id);
                    if (type >= 0 && !TypeAllowsMultiple(type))
                        list.RemoveAll(x => AssetTypeIndex(x) == type);
                }
                // Keeps the loadout free of duplicates when a received skin was already equipped.
                if (!list.Contains(id)) list.Add(id);
            }
            return list;
        }

        /// <summary>Asset indices that <paramref name="id"/> would knock off, per
        /// MetaManager.GetCosmeticsToUnequip - null if that is unavailable.</summary>
        private static HashSet<int> GameConflicts(List<int> equipped, int id)
        {
            // The game's conflict method is looked up once: the first method named
            // GetCosmeticsToUnequip with two parameters whose first is List<int>. It gets a copy
            // of the list, so the caller's list stays unchanged. Results may be int ids or asset
            // objects; objects map back to their asset index and unknown ones are dropped. Null
            // means unavailable, so TryOnLoadout falls back to the type check.
            try
            {
                var m = Meta;
                var asset = Asset(id);
                if (m == null || asset == null) return null;
                if (!_toUnequipResolved)
                {
                    // Set before the search, so a missing method is warned about only once.
                    _toUnequipResolved = true;
                    _toUnequip = m.GetType().GetMethods(All).FirstOrDefault(mi =>
                        mi.Name == "GetCosmeticsToUnequip" && mi.GetParameters().Length == 2
                        && mi.GetParameters()[0].ParameterType == typeof(List<int>));
                    if (_toUnequip == null) Plugin.Log.LogWarning("MetaManager.GetCosmeticsToUnequip not found - try-on uses a simple slot check.");
                }
                if (_toUnequip == null) return null;
                // The game method returns an enumerable; any other result type reads as null and
                // counts as unavailable.
                var result = _toUnequip.Invoke(m, new object[] { new List<int>(equipped), asset }) as IEnumerable;
                if (result == null) return null;
                var all = Assets;
                var set = new HashSet<int>();
                foreach (var c in result)
                {
                    if (c is int i) { set.Add(i); continue; }
                    int idx = all != null ? all.IndexOf(c) : -1;
                    if (idx >= 0) set.Add(idx);
                }
                return set;
            }
            catch { return null; }
        }

        /// <summary>Rarity values as the game stores them, lowest first.</summary>
        public static List<int> RarityValues { get; private set; } = new List<int> { 0, 1, 2, 3 };
        /// <summary>
        /// Names indexed by rarity position, not by value.
        /// </summary>
        private static readonly string[] DefaultRarityNames = { "COMMON", "UNCOMMON", "RARE", "ULTRA RARE" };
        /// <summary>
        /// One color per rarity position, lowest first; RarityColor clamps positions outside this
        /// range.
        /// </summary>
        private static readonly Color[] RarityColors =
        {
            new Color(0.35f, 0.95f, 0.35f), new Color(0.3f, 0.65f, 1f), new Color(1f, 0.4f, 0.85f), new Color(1f, 0.8f, 0.15f)
        };
        private static Type _rarityEnum;
        /// <summary>
        /// Element type of the coin list; stays int when the coin field is missing or not a generic
        /// type.
        /// </summary>
        private static Type _tokenElementType = typeof(int);
        private static MethodInfo _toUnequip;
        private static bool _toUnequipResolved;

        /// <summary>
        /// Takes the rarity enum from the coin element type when it is an enum, else from the asset
        /// element's rarity field. Enum values named None are dropped, and the rest are converted
        /// to int, deduplicated and sorted. For example {None=0, Common=1, Rare=2} gives [1, 2].
        /// Without an enum the defaults stay.
        /// </summary>
        private static void ResolveRarities()
        {
            if (_tokens != null && _tokens.FieldType.IsGenericType) _tokenElementType = _tokens.FieldType.GetGenericArguments()[0];
            var assetsType = _assets?.FieldType;
            // The asset element type comes from an array element or the first generic argument;
            // any other collection type gives null.
            Type element = assetsType == null ? null : assetsType.IsArray ? assetsType.GetElementType()
                : assetsType.IsGenericType ? assetsType.GetGenericArguments()[0] : null;
            var rarityField = element?.GetField("rarity", All);
            if (_tokenElementType.IsEnum) _rarityEnum = _tokenElementType;
            else if (rarityField != null && rarityField.FieldType.IsEnum) _rarityEnum = rarityField.FieldType;
            if (_rarityEnum != null)
                RarityValues = Enum.GetValues(_rarityEnum).Cast<object>()
                    .Where(v => !string.Equals(Enum.GetName(_rarityEnum, v), "None", StringComparison.OrdinalIgnoreCase))
                    .Select(v => Convert.ToInt32(v)).Distinct().OrderBy(v => v).ToList();
        }

        /// <summary>
        /// Position of a rarity value in RarityValues, -1 when unknown.
        /// </summary>
        public static int RarityIndex(int value) => RarityValues.IndexOf(value);

        public static string RarityName(int value)
        {
            // The game's own name first, spaces instead of the CamelCase ("UltraRare" -> "ULTRA RARE").
            if (_rarityEnum != null)
            {
                // Enum.ToObject accepts values without a name; GetName then returns null, and the
                // fallback below is used.
                string n = Enum.GetName(_rarityEnum, Enum.ToObject(_rarityEnum, value));
                if (!string.IsNullOrEmpty(n))
                    return Regex.Replace(n, "([a-z])([A-Z])", "$1 $2").ToUpperInvariant();
            }
            int i = RarityIndex(value);
            // Falls back to the default names by position. With the default values, 2 gives
            // "RARE", while an unknown value such as 7 gives "RARITY 7".
            return i < 0 || i >= DefaultRarityNames.Length ? "RARITY " + value : DefaultRarityNames[i];
        }

        public static Color RarityColor(int value)
        {
            // An unknown value gives index -1, clamped to the first color; positions past the last
            // color use the last one.
            int i = Mathf.Clamp(RarityIndex(value), 0, RarityColors.Length - 1);
            return RarityColors[i];
        }

        /// <summary>Token counts as the game's local player owns them (index = rarity position).</summary>
        public static int[] TokenCounts()
        {
            // One count per rarity position. For example values [1,2,3,4] and coins [2,2,4] give
            // [0,2,0,1]. Coins with an unknown rarity are ignored, and unreadable coins give all
            // zeros.
            var c = new int[RarityValues.Count];
            var tokens = Tokens;
            if (tokens == null) return c;
            foreach (var t in tokens)
            {
                int i;
                try { i = RarityIndex(Convert.ToInt32(t)); } catch { continue; }
                if (i >= 0) c[i]++;
            }
            return c;
        }

        private static object MakeToken(int rarityValue)
        {
            // Enum coin types are built with Enum.ToObject; other types go through ChangeType,
            // which gives an int for the default.
            return _tokenElementType.IsEnum ? Enum.ToObject(_tokenElementType, rarityValue) : Convert.ChangeType(rarityValue, _tokenElementType);
        }

        /// <summary>The whole deal in one step: the local player gives + receives skins and coins,
        /// then Save() + the game's own avatar refresh. <paramref name="giveTokens"/> and
        /// <paramref name="getTokens"/> are counts per rarity position (RarityValues order).</summary>
        public static bool ApplyDeal(ICollection<int> giveSkins, ICollection<int> getSkins, int[] giveTokens, int[] getTokens, out string error)
            => ApplyChanges(giveSkins, getSkins, giveTokens, getTokens, out error);

        /// <summary>Hand the named skins/coins over now - nothing comes back.</summary>
        public static bool Escrow(ICollection<int> giveSkins, int[] giveTokens, out string error)
            => ApplyChanges(giveSkins, Array.Empty<int>(), giveTokens, null, out error);

        /// <summary>Add the named skins/coins now, nothing taken.</summary>
        public static bool AddItems(ICollection<int> skins, int[] tokens, out string error)
            => ApplyChanges(Array.Empty<int>(), skins, null, tokens, out error);

        /// <summary>
        /// All three public deal methods route here. CanGive checks only the removals. The steps
        /// run in order: skins are removed from the unlocks and loadout, new skins are added if in
        /// range and not owned, received ids are cleared from the history, coins are changed per
        /// rarity, then the game saves and the avatar refreshes. An exception midway skips Save,
        /// and changes already made stay in the game's lists.
        /// </summary>
        private static bool ApplyChanges(ICollection<int> removeSkins, ICollection<int> addSkins, int[] removeTokens, int[] addTokens, out string error)
        {
            // CanGive also requires Ready, so Unlocks was readable when the mutation starts.
            if (!CanGive(removeSkins, removeTokens, out error)) return false;
            var unlocks = Unlocks;
            var tokens = Tokens;
            try
            {
                // A given skin leaves the unlocks and the loadout.
                foreach (var id in removeSkins)
                {
                    // RemoveAll drops every copy of the id, not just the first.
                    unlocks.RemoveAll(x => x == id);
                    // The loadout is optional; a null list is skipped.
                    Equipped?.RemoveAll(x => x == id);
                }
                foreach (var id in addSkins)
                    if (id >= 0 && id < AssetCount && !unlocks.Contains(id)) unlocks.Add(id);
                // A received skin is also dropped from the game's cosmetic history.
                try
                {
                    // Runs in its own try so a history problem does not fail the deal; every copy
                    // of each received id is removed.
                    if (addSkins.Count > 0 && Meta.GetType().GetField("cosmeticHistory", All)?.GetValue(Meta) is IList history)
                        foreach (var id in addSkins)
                            while (history.Contains(id)) history.Remove(id);
                }
                catch { }

                // Without a coin list, coin changes are skipped. CanGive has already refused
                // giving coins in that case, and received coins are not added.
                if (tokens != null)
                {
                    for (int i = 0; i < RarityValues.Count; i++)
                    {
                        int rarity = RarityValues[i];
                        // Each pass removes the last coin of that rarity, searching from the end.
                        // For example values [1,2] with removeTokens [0,2] remove the two last
                        // coins equal to 2.
                        for (int k = 0; k < At(removeTokens, i); k++)
                            for (int idx = tokens.Count - 1; idx >= 0; idx--)
                                if (Convert.ToInt32(tokens[idx]) == rarity) { tokens.RemoveAt(idx); break; }
                        for (int k = 0; k < At(addTokens, i); k++)
                            tokens.Add(MakeToken(rarity));
                    }
                }

                // Save runs only once every change above has gone through.
                _save.Invoke(Meta, null);
                // RefreshAvatar catches its own errors, so a failed refresh does not turn a
                // completed deal into a failure.
                RefreshAvatar();
                return true;
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps the reflection TargetInvocationException, so the
                // message is the game's own exception text.
                error = ex.GetBaseException().Message;
                Plugin.Log.LogError("Changing cosmetics failed: " + ex);
                return false;
            }
        }

        /// <summary>The cosmetic's list position for a stable key, -1 if absent.</summary>
        public static int IdOfKey(string key)
        {
            // Linear scan over the current asset list; the first asset whose key matches wins.
            for (int i = 0; i < AssetCount; i++) if (AssetKey(i) == key) return i;
            return -1;
        }

        /// <summary>
        /// Checks run in order: save ready, each given skin owned and tradeable, coins supported,
        /// enough coins per rarity. The first failure sets the error; for example giveTokens [0,3]
        /// against counts [0,2] gives "not enough coins". Null giveTokens passes, because At
        /// returns 0.
        /// </summary>
        public static bool CanGive(ICollection<int> giveSkins, int[] giveTokens, out string error)
        {
            error = null;
            if (!Ready) { error = "save data not ready"; return false; }
            foreach (var id in giveSkins)
                if (!Owns(id) || !IsTradeable(id)) { error = "you no longer own " + DisplayName(id); return false; }
            // Only a positive coin count needs a coin list; all-zero counts pass without one.
            if (giveTokens != null && giveTokens.Any(c => c > 0) && Tokens == null) { error = "coins not supported"; return false; }
            var counts = TokenCounts();
            for (int i = 0; i < counts.Length; i++)
                if (At(giveTokens, i) > counts[i]) { error = "not enough coins"; return false; }
            return true;
        }

        /// <summary>
        /// Missing arrays, short arrays and negative entries read as 0; for example At([2,-1],1) is
        /// 0 and At(null,0) is 0.
        /// </summary>
        private static int At(int[] a, int i) => a != null && i < a.Length ? Math.Max(0, a[i]) : 0;

        /// <summary>The game's own avatar refresh: bool parameters are passed as true, every other
        /// parameter gets its default.</summary>
        private static void RefreshAvatar()
        {
            // Without the game's refresh method nothing is refreshed. Arguments are built per
            // parameter, so (bool, int, string) becomes (true, 0, null).
            if (_updateLocal == null) return;
            try
            {
                var ps = _updateLocal.GetParameters();
                var args = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                    args[i] = ps[i].ParameterType == typeof(bool)
                        ? true
                        : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null);
                _updateLocal.Invoke(Meta, args);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Avatar refresh failed (cosmetics update after the next level load): " + ex.GetBaseException().Message);
            }
        }

        private static MethodInfo _runIsShop;
        private static bool _shopResolved;

        /// <summary>The game's own shop test (`SemiFunc.RunIsShop()`), with a RunManager fallback:
        /// membership when levelShop is a list, equality otherwise.</summary>
        public static bool InShop()
        {
            // The shop test is looked up once; when it is missing, the run manager's levelCurrent
            // and levelShop are compared on every call.
            if (!_shopResolved)
            {
                _shopResolved = true;
                _runIsShop = FindType("SemiFunc")?.GetMethod("RunIsShop", All, null, Type.EmptyTypes, null);
                if (_runIsShop == null) Plugin.Log.LogWarning("SemiFunc.RunIsShop not found - using RunManager fallback.");
            }
            try
            {
                if (_runIsShop != null)
                    return (bool)_runIsShop.Invoke(null, null);
                var rm = StaticInstance(FindType("RunManager"));
                var current = Get(rm, "levelCurrent");
                var shop = Get(rm, "levelShop");
                // With either level unknown the player is not in the shop, and any exception also
                // answers false.
                if (current == null || shop == null) return false;
                // A list of shop levels is tested by Contains; a single level by reference
                // equality, then Equals.
                if (shop is IList l) return l.Contains(current);
                return shop == current || shop.Equals(current);
            }
            catch { return false; }
        }

        private static MethodInfo _runIsLevel;
        private static bool _levelResolved;

        /// <summary>The game's own level test (`SemiFunc.RunIsLevel()`). A missing or failing test
        /// pauses trading.</summary>
        public static bool RunIsLevel()
        {
            // The level test is looked up once. A missing or throwing test pauses trading and
            // answers true, so CanTradeHere treats the run as a level and demands the truck; on
            // later calls the pause itself turns trading off.
            if (!_levelResolved)
            {
                _levelResolved = true;
                _runIsLevel = FindType("SemiFunc")?.GetMethod("RunIsLevel", All, null, Type.EmptyTypes, null);
                if (_runIsLevel == null) Pause("SemiFunc.RunIsLevel not found");
            }
            if (_runIsLevel == null) return true;
            try { return (bool)_runIsLevel.Invoke(null, null); }
            catch (Exception ex) { Pause("SemiFunc.RunIsLevel failed: " + ex.GetBaseException().Message); return true; }
        }

        private static bool _truckWarned;

        /// <summary>Is the local player in the truck (`RoomVolumeCheck.inTruck` of the local avatar).
        /// No avatar counts as in the truck; a failed lookup pauses trading.</summary>
        public static bool LocalInTruck()
        {
            // The avatar's RoomVolumeCheck member is tried in both cases, then a child component
            // of that type. A non-bool or missing inTruck falls through to the failure path, which
            // pauses trading once and answers false.
            try
            {
                var avatar = LocalAvatar();
                if (avatar == null) return true;
                var volume = Get(avatar, "RoomVolumeCheck") ?? Get(avatar, "roomVolumeCheck");
                if (volume == null)
                {
                    var t = FindType("RoomVolumeCheck");
                    if (t != null) volume = avatar.GetComponentInChildren(t);
                }
                var v = Get(volume, "inTruck");
                if (v is bool b) return b;
            }
            catch { }
            if (!_truckWarned)
            {
                _truckWarned = true;
                Pause("truck detection (RoomVolumeCheck.inTruck) not found");
            }
            return false;
        }

        /// <summary>Trading is allowed outside levels, or in a level while in the truck - unless
        /// trading is paused or the truck is departing.</summary>
        public static bool CanTradeHere()
        {
            // Checks in order: pause, then being in a level but outside the truck, then departure.
            // Outside a level only the pause and departure checks can block.
            if (PauseReason != null) return false;
            if (RunIsLevel() && !LocalInTruck()) return false;
            return !TruckDeparting();
        }

        /// <summary>Why trading was switched off for this session, null while it is on.</summary>
        public static string PauseReason { get; private set; }

        /// <summary>
        /// The first reason wins and later calls are ignored, so the error is logged once per
        /// session. No unpause is shown here.
        /// </summary>
        public static void Pause(string why)
        {
            if (PauseReason != null) return;
            PauseReason = why;
            Plugin.Log.LogError("SkinTrade paused: " + why + ". This is most likely caused by a game update - trading stays off until SkinTrade is updated. Everything else in the game keeps working.");
        }

        /// <summary>The truck screen's chat box state is 2 or higher: the truck is departing.</summary>
        public static bool TruckDeparting()
        {
            // False when the type, the instance or playerChatBoxState is missing or cannot be
            // converted; only values of 2 and above count as departing.
            try
            {
                var t = FindType("TruckScreenText");
                var instance = StaticInstance(t);
                var state = instance != null ? Get(instance, "playerChatBoxState") : null;
                return state != null && Convert.ToInt32(state) >= 2;
            }
            catch { return false; }
        }

        /// <summary>Sends a chat message through the local avatar's ChatMessageSend.</summary>
        public static bool SendGameChat(string message)
        {
            try
            {
                var avatar = LocalAvatar();
                // Unity's == also catches a destroyed avatar. A missing isDisabled value
                // counts as enabled.
                if (avatar == null || (bool?)Get(avatar, "isDisabled") == true) return false;
                // Takes the first ChatMessageSend whose first parameter is a string. Later
                // parameters get their declared defaults, else zero for value types and null
                // otherwise.
                var send = avatar.GetType().GetMethods(All)
                    .FirstOrDefault(m => m.Name == "ChatMessageSend" && m.GetParameters().Length >= 1
                                         && m.GetParameters()[0].ParameterType == typeof(string));
                if (send == null) return false;
                var ps = send.GetParameters();
                var args = new object[ps.Length];
                args[0] = message;
                for (int i = 1; i < ps.Length; i++)
                    args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue
                        : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null);
                send.Invoke(avatar, args);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Chat hint failed: " + ex.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>The current level object (RunManager.levelCurrent), null if unknown.</summary>
        public static object LevelToken()
        {
            // Null when the run manager or its levelCurrent is unavailable.
            try { return Get(StaticInstance(FindType("RunManager")), "levelCurrent"); }
            catch { return null; }
        }

        /// <summary>The game director's current state as text, "" if unknown.</summary>
        public static string GameStateToken()
        {
            // The state value is turned into text with ToString.
            try { return Get(StaticInstance(FindType("GameDirector")), "currentState")?.ToString() ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Cached local avatar and the time it was found, kept by LocalAvatar for two seconds.
        /// </summary>
        private static Component _localAvatar;
        private static float _localAvatarAt = -9f;

        /// <summary>The local player's avatar: the PlayerAvatar instance, else the avatar whose
        /// PhotonView is ours. Cached for two seconds.</summary>
        private static Component LocalAvatar()
        {
            // The cache holds only while the avatar is alive, since Unity == treats a destroyed
            // one as null. A null result is not cached, so every call rescans until an avatar is
            // found.
            if (_localAvatar != null && Time.unscaledTime - _localAvatarAt < 2f) return _localAvatar;
            _localAvatarAt = Time.unscaledTime;
            _localAvatar = null;
            var type = FindType("PlayerAvatar");
            if (type == null) return null;
            // The singleton is preferred; otherwise every PlayerAvatar is scanned for the one
            // whose PhotonView IsMine.
            if (StaticInstance(type) is Component instance && instance != null) return _localAvatar = instance;
            foreach (var obj in UnityEngine.Object.FindObjectsByType(type, FindObjectsSortMode.None))
            {
                var c = obj as Component;
                if (c != null && (c.GetComponent<PhotonView>()?.IsMine ?? false)) return _localAvatar = c;
            }
            return null;
        }

        /// <summary>The actor whose right hand the local player is grabbing for a handshake, 0 if none.</summary>
        public static int LocalGrabTargetActor()
        {
            // Needs the game's Grab input held, the camera on another player's right hand and both
            // poses fine; any failure gives 0.
            try
            {
                if (!GameKeyHeld("Grab")) return 0;
                int actor = LookTargetActor();
                // _lookPart was set by the LookTargetActor call just above for this frame.
                if (_lookPart != LookPart.RightHand || !HandshakePoseOk(actor)) return 0;
                return actor;
            }
            catch { return 0; }
        }

        public static bool LocalPhysGrabbing()
        {
            try
            {
                var grabber = StaticInstance(FindType("PhysGrabber"));
                // True only when the grabber singleton exists and its grabbed member is true.
                return grabber != null && Get(grabber, "grabbed") is bool b && b;
            }
            catch { return false; }
        }

        public static bool IsTumbling(int actor)
        {
            try
            {
                // AvatarOf also refreshes _avatarType, which the component lookup below needs.
                var t = AvatarOf(actor);
                if (t == null || _avatarType == null) return false;
                var avatar = t.GetComponent(_avatarType);
                return avatar != null && Get(avatar, "isTumbling") is bool b && b;
            }
            catch { return false; }
        }

        /// <summary>The local player is neither grabbing something nor tumbling.</summary>
        public static bool LocalPoseOk()
        {
            if (LocalPhysGrabbing()) return false;
            // ActorNumber 0 means there is no local player; that case is not treated as tumbling.
            int me = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
            return me == 0 || !IsTumbling(me);
        }

        /// <summary>The local pose is fine and the other player is not marked busy.</summary>
        public static bool HandshakePoseOk(int other)
        {
            // The other player is busy when their room custom property "skintrade.busy" is true. A
            // missing room or player, or an exception, lets the handshake go ahead.
            if (!LocalPoseOk()) return false;
            if (other == 0) return true;
            try
            {
                var player = PhotonNetwork.CurrentRoom?.GetPlayer(other, false);
                if (player != null && player.CustomProperties["skintrade.busy"] is bool busy && busy) return false;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Per-frame result of LookTargetActor: actor, frame number and body part.
        /// </summary>
        private static int _lookActor;
        private static int _lookFrame = -1;
        private static LookPart _lookPart;
        private static bool _handsWarned;
        /// <summary>
        /// Hand and arm gaps are divided by these tolerances, so a score of 1 means the gap equals
        /// the tolerance; a hand 0.16 m off the view ray scores 0.5.
        /// </summary>
        private const float HandTolerance = 0.32f;
        private const float ArmTolerance = 0.24f;
        /// <summary>
        /// Cached left-arm component type, found on first use in Arms.
        /// </summary>
        private static Type _leftArmType;

        public static LookPart LookPartNow
        {
            get
            {
                // Runs the per-frame lookup first, so the part matches the current frame.
                LookTargetActor();
                return _lookPart;
            }
        }

        /// <summary>The other player the local camera points at (once per frame) and which part of
        /// them: a hand when the view ray passes an arm closely enough, else the body.</summary>
        public static int LookTargetActor()
        {
            // Computed at most once per frame. The result is reset to 0 and None before the work,
            // so an exception leaves no target for the rest of that frame. Every other live avatar
            // is modeled as a vertical segment 0.25 m to 1.7 m above its position. A body needs
            // the view ray within 0.5 m; arm and hand scores can override it.
            if (_lookFrame == Time.frameCount) return _lookActor;
            _lookFrame = Time.frameCount;
            _lookActor = 0;
            _lookPart = LookPart.None;
            try
            {
                var me = LocalAvatar();
                // A knocked-out or disabled local player targets no one.
                if (me == null || IsOut(me)) return 0;
                var cam = Get(me, "localCamera") as Camera;
                if (cam == null) cam = Camera.main;
                if (cam == null) return 0;
                // Called only to refresh _avatars and _avatarType, which the loop below reads.
                AvatarOf(0);
                int myActor = PhotonNetwork.LocalPlayer.ActorNumber;
                Vector3 origin = cam.transform.position;
                Vector3 dir = cam.transform.forward;
                // For example a MaxDistance of 2 gives a reach of 2 * 1.3 + 0.6 = 3.2 m.
                float reach = Plugin.MaxDistance * 1.3f + 0.6f;
                int best = 0;
                LookPart bestPart = LookPart.None;
                float bestScore = float.MaxValue;
                foreach (var kv in _avatars)
                {
                    if (kv.Key == myActor || kv.Value == null) continue;
                    var avatar = kv.Value.GetComponent(_avatarType);
                    if (avatar == null || IsOut(avatar)) continue;
                    Vector3 low = kv.Value.position + Vector3.up * 0.25f;
                    Vector3 high = kv.Value.position + Vector3.up * 1.7f;
                    ClosestRaySegment(origin, dir, low, high, out float along, out float gap);
                    // Points at or behind the camera (0.05 m or less along the ray), beyond reach,
                    // or more than 0.6 m off the ray are skipped.
                    if (along <= 0.05f || along > reach || gap > 0.6f) continue;
                    // A gap between 0.5 and 0.6 m is no body hit; only an arm can still select
                    // this avatar.
                    LookPart part = gap <= 0.5f ? LookPart.Body : LookPart.None;
                    // The small distance term favors the nearer player; a gap of 0.2 m at 2 m
                    // scores 0.2 + 0.1 = 0.3.
                    float score = gap + along * 0.05f;
                    if (Arms(avatar, out Arm right, out Arm left))
                    {
                        float rightScore = ArmScore(origin, dir, right, reach);
                        float leftScore = ArmScore(origin, dir, left, reach);
                        float armScore = Mathf.Min(rightScore, leftScore);
                        // An arm score up to 1 is within tolerance. The 0.15 factor lets a hand
                        // hit beat a body hit: arm score 0.8 at 2 m gives 0.12 + 0.1 = 0.22,
                        // against 0.3 for the body above.
                        if (armScore <= 1f)
                        {
                            // On equal scores the right hand is chosen.
                            part = rightScore <= leftScore ? LookPart.RightHand : LookPart.LeftHand;
                            score = armScore * 0.15f + along * 0.05f;
                        }
                    }
                    else
                    {
                        if (!_handsWarned)
                        {
                            _handsWarned = true;
                            Plugin.Log.LogWarning("Player hands not found - the whole body counts as the right hand.");
                        }
                        // Without arm data a body hit counts as the right hand, so handshakes
                        // remain possible.
                        if (part == LookPart.Body) part = LookPart.RightHand;
                    }
                    // Strict less-than keeps the earlier avatar in dictionary order when scores
                    // are equal.
                    if (part != LookPart.None && score < bestScore)
                    {
                        bestScore = score;
                        best = kv.Key;
                        bestPart = part;
                    }
                }
                _lookPart = bestPart;
                return _lookActor = best;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Distance from point p to its projection on the ray, assuming d has unit length as a
        /// camera forward does. For example a point 2 m ahead and 0.1 m to the side gives 0.1.
        /// Points at or behind the camera or beyond reach give float.MaxValue.
        /// </summary>
        private static float RayPointGap(Vector3 o, Vector3 d, Vector3 p, float reach)
        {
            float along = Vector3.Dot(p - o, d);
            if (along <= 0.05f || along > reach) return float.MaxValue;
            return Vector3.Distance(o + d * along, p);
        }

        /// <summary>Shoulder and hand positions of both arms; the left side is mirrored from the right
        /// when its parts are missing.</summary>
        private static bool Arms(Component avatar, out Arm right, out Arm left)
        {
            // Returns false only when the right arm has neither a grabber nor a shoulder
            // transform. A shoulder that is missing or within 0.15 m of the hand is replaced by a
            // point 0.45 m above the hand.
            right = default(Arm);
            left = default(Arm);
            var visuals = Get(avatar, "playerAvatarVisuals") as Component;
            var rightArm = Get(visuals, "playerAvatarRightArm");
            var grabber = Get(rightArm, "grabberTransform") as Transform;
            var rightShoulder = Get(rightArm, "rightArmTransform") as Transform;
            // The Get chains above return null for any missing link, so this is the single point
            // of failure.
            if (grabber == null && rightShoulder == null) return false;
            Vector3 up = avatar.transform.up;
            right.Hand = (grabber ?? rightShoulder).position;
            right.Shoulder = rightShoulder != null && Vector3.Distance(rightShoulder.position, right.Hand) > 0.15f
                ? rightShoulder.position : right.Hand + up * 0.45f;
            if (_leftArmType == null) _leftArmType = FindType("PlayerAvatarLeftArm");
            var leftArm = visuals != null && _leftArmType != null ? visuals.GetComponentInChildren(_leftArmType) : null;
            var flashlight = Get(leftArm, "flashlightController") as Component;
            var leftShoulder = Get(leftArm, "leftArmTransform") as Transform;
            Vector3 center = avatar.transform.position;
            Vector3 side = avatar.transform.right;
            if (flashlight != null) left.Hand = flashlight.transform.position;
            else left.Hand = right.Hand - side * (2f * Vector3.Dot(right.Hand - center, side));
            left.Shoulder = leftShoulder != null && Vector3.Distance(leftShoulder.position, left.Hand) > 0.15f
                ? leftShoulder.position : right.Shoulder - side * (2f * Vector3.Dot(right.Shoulder - center, side));
            return true;
        }

        /// <summary>
        /// The smaller of the shoulder-to-hand segment gap over ArmTolerance and the hand gap over
        /// HandTolerance. For example a segment gap of 0.12 scores 0.5 and a hand gap of 0.2 scores
        /// 0.625, so the result is 0.5.
        /// </summary>
        private static float ArmScore(Vector3 o, Vector3 d, Arm a, float reach)
        {
            ClosestRaySegment(o, d, a.Shoulder, a.Hand, out float along, out float gap);
            float armScore = along <= 0.05f || along > reach ? float.MaxValue : gap / ArmTolerance;
            float handScore = RayPointGap(o, d, a.Hand, reach) / HandTolerance;
            return Mathf.Min(armScore, handScore);
        }

        /// <summary>Closest point of segment a-b to the ray o+t*d: its distance along the ray and its gap.</summary>
        private static void ClosestRaySegment(Vector3 o, Vector3 d, Vector3 a, Vector3 b, out float along, out float gap)
        {
            // Closest points between the line of d and segment a-b, with the segment parameter t
            // clamped to [0,1]; d is assumed unit length.
            Vector3 seg = b - a;
            Vector3 w = o - a;
            float segSq = Vector3.Dot(seg, seg);
            float segDir = Vector3.Dot(seg, d);
            float segW = Vector3.Dot(seg, w);
            float dirW = Vector3.Dot(d, w);
            float denom = segSq - segDir * segDir;
            // A near-zero denominator (segment parallel to the ray, or of zero length) uses
            // endpoint a. For example a camera at height 1 looking along +z at an avatar 2 m away
            // gives t of about 0.52, the point at height 1, along 2 and gap 0.
            float t = denom > 1e-05f ? Mathf.Clamp01((segW - segDir * dirW) / denom) : 0f;
            Vector3 onSegment = a + seg * t;
            along = Vector3.Dot(onSegment - o, d);
            // along is signed and can be negative behind the camera; the gap is then measured from
            // the ray origin.
            Vector3 onRay = o + d * Mathf.Max(0f, along);
            gap = Vector3.Distance(onRay, onSegment);
        }

        /// <summary>
        /// Tumbling, disabled or dead counts as knocked out; no local player or avatar counts as
        /// not.
        /// </summary>
        public static bool LocalKnockedOut()
        {
            try
            {
                int me = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
                if (me == 0) return false;
                if (IsTumbling(me)) return true;
                var t = AvatarOf(me);
                if (t == null || _avatarType == null) return false;
                var avatar = t.GetComponent(_avatarType);
                return avatar != null && IsOut(avatar);
            }
            catch { return false; }
        }

        /// <summary>
        /// Missing or non-bool members count as not out.
        /// </summary>
        private static bool IsOut(Component avatar)
        {
            if (Get(avatar, "isDisabled") is bool disabled && disabled) return true;
            return Get(avatar, "deadSet") is bool dead && dead;
        }

        /// <summary>
        /// Cached from the first right-arm object seen and reused for every actor's arm.
        /// </summary>
        private static MethodInfo _poseOverride;

        /// <summary>Holds the actor's right arm in the game's grabber pose for a moment.</summary>
        public static void ReachPose(int actor)
        {
            // Does nothing for unknown, disabled or dead avatars, or when the arm or
            // GrabberPoseOverride(float) is missing; exceptions are swallowed.
            try
            {
                var t = AvatarOf(actor);
                if (t == null || _avatarType == null) return;
                var avatar = t.GetComponent(_avatarType);
                if (avatar == null || IsOut(avatar)) return;
                var arm = Get(Get(avatar, "playerAvatarVisuals"), "playerAvatarRightArm");
                if (arm == null) return;
                if (_poseOverride == null)
                    _poseOverride = arm.GetType().GetMethod("GrabberPoseOverride", All, null, new[] { typeof(float) }, null);
                _poseOverride?.Invoke(arm, new object[] { 0.2f });
            }
            catch { }
        }

        /// <summary>
        /// Order matters: Classify tests each word against these names in this order.
        /// </summary>
        public static readonly string[] Categories = { "HEAD", "BODY", "ARMS", "LEGS" };
        private static readonly Dictionary<int, string> _category = new Dictionary<int, string>();

        /// <summary>Body category of a cosmetic ("" if unknown), from the names of its type asset and
        /// of the cosmetic itself. Cached per id.</summary>
        public static string Category(int id)
        {
            // The result is cached per id, including "" and failures, and never recomputed. Words
            // are gathered in this order: names of fields on the type asset whose object type
            // contains "Category" (with their assetName ahead of them), then the type asset's
            // name, then string fields whose name contains "name", and the cosmetic's own name
            // last.
            if (_category.TryGetValue(id, out var cached)) return cached;
            string result = "";
            try
            {
                var asset = Asset(id);
                var words = new List<string>();
                var typeValue = Get(asset, "type");
                var types = Get(Meta, "cosmeticTypeAssets") as IList;
                int typeIndex = -1;
                try { if (typeValue != null) typeIndex = Convert.ToInt32(typeValue); } catch { }
                if (types != null && typeIndex >= 0 && typeIndex < types.Count
                    && types[typeIndex] is UnityEngine.Object typeAsset && typeAsset != null)
                {
                    words.Add(typeAsset.name);
                    foreach (var f in typeAsset.GetType().GetFields(All))
                    {
                        // Static fields are skipped; only instance values are inspected.
                        var value = f.IsStatic ? null : f.GetValue(typeAsset);
                        if (value is UnityEngine.Object o && o != null && o.GetType().Name.IndexOf("Category", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Both inserts go to the front, so the category's assetName ends up
                            // ahead of its object name, and both ahead of the type asset name.
                            words.Insert(0, o.name);
                            if (Get(o, "assetName") is string n) words.Insert(0, n);
                        }
                        else if (value is string s && f.Name.IndexOf("name", StringComparison.OrdinalIgnoreCase) >= 0)
                            words.Add(s);
                    }
                }
                if (asset is UnityEngine.Object assetObject && assetObject != null) words.Add(assetObject.name);
                result = Classify(words);
            }
            catch { }
            return _category[id] = result;
        }

        /// <summary>
        /// The first word that matches anything decides. Within a word the category names are
        /// tested first, then the keyword lists in the order HEAD, ARMS, LEGS, BODY. Matching is by
        /// substring, so "earmuff" contains both "ear" and "arm" and gives HEAD.
        /// </summary>
        private static string Classify(IEnumerable<string> words)
        {
            foreach (var word in words)
            {
                if (string.IsNullOrEmpty(word)) continue;
                string w = word.ToLowerInvariant();
                foreach (var category in Categories)
                    if (w.Contains(category.ToLowerInvariant())) return category;
                if (new[] { "hat", "eye", "face", "mouth", "ear", "hair", "glass", "mask" }.Any(k => w.Contains(k))) return "HEAD";
                if (new[] { "arm", "hand", "glove", "wrist" }.Any(k => w.Contains(k))) return "ARMS";
                if (new[] { "leg", "foot", "feet", "shoe", "pant", "boot" }.Any(k => w.Contains(k))) return "LEGS";
                if (new[] { "body", "top", "chest", "jacket", "shirt", "back", "neck" }.Any(k => w.Contains(k))) return "BODY";
            }
            return "";
        }

        /// <summary>
        /// Avatar component type and actor-to-transform map, rescanned by AvatarOf.
        /// </summary>
        private static Type _avatarType;
        private static float _avatarScanAt = -9f;
        private static readonly Dictionary<int, Transform> _avatars = new Dictionary<int, Transform>();

        /// <summary>The avatar of a network actor; the actor map is rescanned at most every two seconds.</summary>
        public static Transform AvatarOf(int actor)
        {
            // Rescans at most every two seconds, clearing the map and re-finding the avatar type
            // first. Each avatar is keyed by its PhotonView owner's actor number, and a later
            // avatar with the same owner overwrites an earlier one. Between scans a destroyed
            // transform reads as null through Unity ==.
            if (Time.unscaledTime - _avatarScanAt > 2f)
            {
                _avatarScanAt = Time.unscaledTime;
                _avatars.Clear();
                var type = _avatarType = FindType("PlayerAvatar");
                if (type != null)
                {
                    foreach (var obj in UnityEngine.Object.FindObjectsByType(type, FindObjectsSortMode.None))
                    {
                        var c = obj as Component;
                        if (c == null) continue;
                        // The PhotonView component is preferred, then a photonView member; avatars
                        // without an owner are skipped.
                        var view = c.GetComponent<PhotonView>() ?? Get(c, "photonView") as PhotonView;
                        if (view?.Owner != null) _avatars[view.Owner.ActorNumber] = c.transform;
                    }
                }
            }
            return _avatars.TryGetValue(actor, out var t) && t != null ? t : null;
        }

        /// <summary>Horizontal distance from the local avatar to the actor's avatar, -1 if unknown.</summary>
        public static float DistanceTo(int actor)
        {
            // Horizontal only: a delta of (3, 5, 4) gives 5, ignoring the 5 m height difference.
            var me = PhotonNetwork.LocalPlayer != null ? AvatarOf(PhotonNetwork.LocalPlayer.ActorNumber) : null;
            var other = AvatarOf(actor);
            if (me == null || other == null) return -1f;
            Vector3 delta = other.position - me.position;
            delta.y = 0f;
            return delta.magnitude;
        }

        private static MethodInfo _bigMessage;
        private static bool _bigResolved;

        /// <summary>The game's own big banner message, with our colors and size.</summary>
        public static bool BigMessage(string text, Color main, Color flash, float size)
        {
            var t = FindType("BigMessageUI");
            if (!_bigResolved)
            {
                _bigResolved = true;
                // The second string argument is always passed empty; the game's instance is
                // re-read on each call and may be null.
                _bigMessage = t?.GetMethod("BigMessage", All, null, new[] { typeof(string), typeof(string), typeof(float), typeof(Color), typeof(Color) }, null);
                if (_bigMessage == null) Plugin.Log.LogWarning("BigMessageUI.BigMessage not found - using own text overlay.");
            }
            if (_bigMessage == null) return false;
            var inst = StaticInstance(t);
            if (inst == null) return false;
            try
            {
                _bigMessage.Invoke(inst, new object[] { text, "", size, main, flash });
                return true;
            }
            catch { _bigMessage = null; return false; }   // fall back to the own overlay from now on
        }

        /// <summary>
        /// Body font cache; the Unity bool test re-runs the lookup once the cached font is
        /// destroyed.
        /// </summary>
        private static TMP_FontAsset _font;

        // Sprite assets used in TMP sprite tags are registered with the material manager once,
        // otherwise TMP cannot resolve the tags.
        private static readonly HashSet<TMP_SpriteAsset> _glyphAssets = new HashSet<TMP_SpriteAsset>();

        /// <summary>Title font: the first font whose name contains the configured title font name,
        /// else one named like a logo/title/header, else the body font.</summary>
        public static TMP_FontAsset TitleFont()
        {
            // Not cached: every call scans all loaded font assets, configured name first, then the
            // logo, title or header names.
            var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            string wanted = (Plugin.TitleFontName ?? "").Trim();
            TMP_FontAsset chosen = null;
            if (wanted.Length > 0)
                chosen = fonts.FirstOrDefault(f => f.name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0);
            if (chosen == null)
                chosen = fonts.FirstOrDefault(f => new[] { "logo", "title", "header" }.Any(k => f.name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0));
            return chosen ?? GameFont();
        }

        public static TMP_FontAsset GameFont()
        {
            if (_font) return _font;
            // The font of the game's big message text first, then any live UI label, then any font.
            try
            {
                var ui = FindType("BigMessageUI");
                var text = Get(StaticInstance(ui), "Text") as TMP_Text;
                if (text != null && text.font != null) return _font = text.font;
            }
            catch { }
            var label = UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None)
                .FirstOrDefault(x => x.font != null);
            if (label != null) return _font = label.font;
            // With no fonts loaded this stores null, and the next call searches again.
            return _font = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault();
        }

        private static bool _diagDone;

        /// <summary>One-shot discovery log: TMP font assets, the cosmetic field layout and the
        /// rarity/token system. Gated by Diagnostics.</summary>
        public static void LogDiagnosticsOnce()
        {
            // Waits until Ready. The flag is set before logging, so a failing run is not retried.
            if (_diagDone || !Plugin.Diagnostics || !Ready) return;
            _diagDone = true;
            try
            {
                var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().Select(f => f.name).Distinct().OrderBy(n => n);
                Plugin.Log.LogInfo("[Diagnostics] TMP fonts: " + string.Join(", ", fonts)
                    + "  (body font: " + GameFont()?.name + ", title font: " + TitleFont()?.name + ")");

                // Asset 0 is sampled, else asset 1.
                var sample = Asset(0) ?? Asset(1);
                if (sample != null)
                {
                    var fields = new List<string>();
                    // Walks the base chain down to ScriptableObject or object and lists each
                    // level's declared instance fields, most derived first.
                    for (var t = sample.GetType(); t != null && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (!f.IsStatic) fields.Add(f.Name + ":" + f.FieldType.Name);
                    Plugin.Log.LogInfo("[Diagnostics] " + sample.GetType().Name + " fields: " + string.Join(", ", fields));
                }

                Plugin.Log.LogInfo($"[Diagnostics] cosmetics: {AssetCount}, rarities: {string.Join("/", RarityValues.Select(RarityName))}, tokens: {(TokensAvailable ? "ok" : "missing")}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Diagnostics] failed: " + ex.Message);
            }
        }

        /// <summary>
        /// True while a block set here is active, so unblocking never clears an input block the
        /// game set itself.
        /// </summary>
        private static bool _disabledByUs;

        /// <summary>Blocks the game's input and escape menu for a short time (re-issued while needed);
        /// false lifts a block we set.</summary>
        public static void SetGameInputBlocked(bool blocked)
        {
            // Timed setters are preferred (0.25 s of input, 0.3 s of escape menu), so a block
            // lapses unless re-issued; otherwise the fields are set directly. Unblocking resets
            // the input timer and flag only if this code blocked them. The player controller call
            // sits in a separate try, so a director failure does not skip it.
            try
            {
                var gd = StaticInstance(FindType("GameDirector"));
                if (gd != null)
                {
                    var t = gd.GetType();
                    if (blocked)
                    {
                        var setInput = t.GetMethod("SetDisableInput", All, null, new[] { typeof(float) }, null);
                        if (setInput != null) setInput.Invoke(gd, new object[] { 0.25f });
                        else t.GetField("DisableInput", All)?.SetValue(gd, true);
                        var setEsc = t.GetMethod("SetDisableEscMenu", All, null, new[] { typeof(float) }, null);
                        if (setEsc != null) setEsc.Invoke(gd, new object[] { 0.3f });
                        else t.GetField("disableEscMenuTimer", All)?.SetValue(gd, 0.3f);
                        _disabledByUs = true;
                    }
                    else if (_disabledByUs)
                    {
                        t.GetField("DisableInputTimer", All)?.SetValue(gd, 0f);
                        t.GetField("DisableInput", All)?.SetValue(gd, false);
                        _disabledByUs = false;
                    }
                }
            }
            catch { }
            // Unblocking leaves the player controller alone; only the director side is reset.
            if (!blocked) return;
            try
            {
                var pc = StaticInstance(FindType("PlayerController"));
                var disable = pc?.GetType().GetMethod("InputDisable", All, null, new[] { typeof(float) }, null);
                disable?.Invoke(pc, new object[] { 0.25f });
            }
            catch { }
        }

        private static AudioMixerGroup _sfxGroup;
        private static float _nextMixerLookup;

        // Sounds play on one of the game's mixer groups: the configured one, else a "soundmaster" /
        // "Sound" group, a "persistent" group or another sound group; null means master.
        internal static AudioMixerGroup SfxMixerGroup()
        {
            // A found group is cached. Misses retry at most every 3 s, while a scan that finds
            // groups but picks none, or that throws, stops all retries for the session. Null tells
            // the caller to use the master output.
            if (_sfxGroup) return _sfxGroup;
            if (Time.unscaledTime < _nextMixerLookup) return null;   // not found: no scan storm
            _nextMixerLookup = Time.unscaledTime + 3f;
            try
            {
                var am = FindType("AudioManager");
                var inst = am != null ? StaticInstance(am) : null;
                if (inst == null) return null;
                var groups = new List<KeyValuePair<string, AudioMixerGroup>>();
                foreach (var f in am.GetFields(All))
                {
                    // Only AudioMixerGroup fields holding a live group count.
                    if (typeof(AudioMixerGroup).IsAssignableFrom(f.FieldType) && f.GetValue(inst) is AudioMixerGroup g && g)
                        groups.Add(new KeyValuePair<string, AudioMixerGroup>(f.Name, g));
                }
                if (groups.Count == 0) return null;
                string wanted = (Plugin.SoundMixerGroup ?? "").Trim();
                AudioMixerGroup pick = null;
                // An empty setting or "auto" skips the configured match, which compares the field
                // name or group name without regard to case.
                if (wanted.Length > 0 && !wanted.Equals("auto", StringComparison.OrdinalIgnoreCase))
                    pick = groups.FirstOrDefault(kv => kv.Key.Equals(wanted, StringComparison.OrdinalIgnoreCase)
                        || kv.Value.name.Equals(wanted, StringComparison.OrdinalIgnoreCase)).Value;
                if (pick == null)
                    pick = groups.FirstOrDefault(kv => L(kv.Key).Contains("soundmaster") || L(kv.Value.name) == "sound").Value
                        ?? groups.FirstOrDefault(kv => L(kv.Key).Contains("persistent")).Value
                        ?? groups.FirstOrDefault(kv => L(kv.Key).Contains("sound") && !IsNonSfxChannel(L(kv.Key))).Value;
                if (Plugin.Diagnostics)
                    Plugin.Log.LogInfo("[Diagnostics] audio channels: "
                        + string.Join(", ", groups.Select(kv => kv.Key + " (" + kv.Value.name + ")"))
                        + " -> SkinTrade uses " + (pick != null ? pick.name : "master"));
                _sfxGroup = pick;
                if (pick == null) _nextMixerLookup = float.MaxValue;
                return pick;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Audio channel lookup failed: " + ex.Message);
                _nextMixerLookup = float.MaxValue;
                return null;
            }
        }
        /// <summary>
        /// Null-safe lower-casing for the name tests.
        /// </summary>
        private static string L(string n) => (n ?? "").ToLowerInvariant();
        private static bool IsNonSfxChannel(string n) => n.Contains("micro") || n.Contains("tts") || n.Contains("music")
            || n.Contains("spectate") || n.Contains("voice");

        // Game inputs through the InputManager, addressed by InputKey names.
        private static Type _inputKeyType, _rumbleType;
        /// <summary>
        /// Filled by InputMgr on its first scan of the input manager type.
        /// </summary>
        private static MethodInfo _keyDown, _keyHold, _keyString, _rumble, _deviceType;

        private static Type _glyphsType;
        private static MethodInfo _glyphTag, _glyphSet, _displayGet;

        /// <summary>The game's own TMP sprite tag for the input, null if there is none.</summary>
        internal static string KeyGlyph(string inputKey)
        {
            // InputMgr must run first, since it sets _inputKeyType and _deviceType. The glyph
            // methods are looked up once the glyph type is found; until then every call retries.
            // An unknown input name throws in Enum.Parse and gives null. A tag without "<sprite"
            // is rejected.
            try
            {
                var im = InputMgr();
                if (im == null || _inputKeyType == null) return null;
                if (_glyphsType == null)
                {
                    _glyphsType = FindType("InputGlyphs");
                    if (_glyphsType == null) return null;
                    foreach (var m in _glyphsType.GetMethods(All))
                    {
                        var ps = m.GetParameters();
                        if (m.Name == "GetSpriteTag" && ps.Length == 1 && ps[0].ParameterType == _inputKeyType && m.ReturnType == typeof(string)) _glyphTag = m;
                        else if (m.Name == "GetSet" && ps.Length == 1) _glyphSet = m;
                    }
                }
                string tag = _glyphTag?.Invoke(null, new object[] { Enum.Parse(_inputKeyType, inputKey) }) as string;
                if (string.IsNullOrEmpty(tag) || tag.IndexOf("<sprite", StringComparison.OrdinalIgnoreCase) < 0) return null;
                // The resolved set's sprite asset is registered with the material manager once (see _glyphAssets).
                var device = _deviceType?.Invoke(im, null);
                var set = device != null ? _glyphSet?.Invoke(null, new object[] { device }) : null;
                // HashSet.Add returns false for an asset already seen, so each sprite asset is
                // registered only once.
                if (Get(set, "spriteAsset") is TMP_SpriteAsset sa && sa && _glyphAssets.Add(sa))
                {
                    MaterialReferenceManager.AddSpriteAsset(sa);
                    // Also under the set's resolved asset name when it differs from the asset's own name.
                    if (Get(set, "ResolvedSpriteAssetName") is string asName && asName.Length > 0 && asName != sa.name)
                        MaterialReferenceManager.AddSpriteAsset(TMP_TextUtilities.GetSimpleHashCode(asName), sa);
                }
                return tag;
            }
            catch { return null; }
        }

        /// <summary>The game's display name of the input's binding, null if unusable.</summary>
        internal static string KeyDisplayName(string inputKey)
        {
            try
            {
                var im = InputMgr();
                if (im == null || _inputKeyType == null) return null;
                // The first InputDisplayGet with an InputKey first parameter and string return is
                // cached.
                if (_displayGet == null)
                {
                    foreach (var m in im.GetType().GetMethods(All))
                    {
                        var ps = m.GetParameters();
                        if (m.Name == "InputDisplayGet" && ps.Length >= 1 && ps[0].ParameterType == _inputKeyType && m.ReturnType == typeof(string))
                        { _displayGet = m; break; }
                    }
                }
                if (_displayGet == null) return null;
                string s = _displayGet.Invoke(im, Args(_displayGet, Enum.Parse(_inputKeyType, inputKey))) as string;
                // Rejects empty text, markup, names over 20 characters and "Unassigned"; a binding
                // shown as "space" becomes "SPACE".
                if (string.IsNullOrWhiteSpace(s) || s.Contains("<") || s.Length > 20 || s == "Unassigned") return null;
                return s.Trim().ToUpperInvariant();
            }
            catch { return null; }
        }

        /// <summary>
        /// On a gamepad the glyph wins; failing that, the display name or the gamepad fallback in
        /// brackets. On keyboard the display name, then the game's key string, then the keyboard
        /// fallback, always in brackets.
        /// </summary>
        internal static string KeyText(string inputKey, string keyboardFallback, string gamepadFallback)
        {
            // Gamepad: the game's glyph, else the bracketed name; keyboard: always the bracketed name.
            if (GameUsesGamepad()) return KeyGlyph(inputKey) ?? ("[" + (KeyDisplayName(inputKey) ?? gamepadFallback) + "]");
            return "[" + (KeyDisplayName(inputKey) ?? GameKeyName(inputKey) ?? keyboardFallback) + "]";
        }
        internal static string GameKeyName(string inputKey)
        {
            try
            {
                var im = InputMgr();
                if (im == null || _keyString == null) return null;
                // Same filters as the display name except the "Unassigned" check.
                string s = _keyString.Invoke(im, Args(_keyString, Enum.Parse(_inputKeyType, inputKey))) as string;
                return string.IsNullOrWhiteSpace(s) || s.Contains("<") || s.Length > 20 ? null : s.Trim().ToUpperInvariant();
            }
            catch { return null; }
        }

        internal static bool GameUsesGamepad()
        {
            try
            {
                var im = InputMgr();
                var device = im != null && _deviceType != null ? _deviceType.Invoke(im, null) : null;
                // Any device type whose text is not KeyboardMouse counts as a gamepad; no input
                // manager counts as keyboard.
                return device != null && device.ToString() != "KeyboardMouse";
            }
            catch { return false; }
        }

        /// <summary>The game's own gamepad rumble, by RumbleThockType name.</summary>
        internal static void Rumble(string type)
        {
            try
            {
                var im = InputMgr();
                if (im == null || _rumble == null) return;
                // An unknown rumble name throws in Enum.Parse and is swallowed, so nothing
                // rumbles.
                _rumble.Invoke(im, Args(_rumble, Enum.Parse(_rumbleType, type)));
            }
            catch { }
        }

        /// <summary>
        /// The method scan runs while _inputKeyType is null; if the InputKey type is missing it
        /// stays null and the scan repeats on every call. Methods match by name, first parameter
        /// type and return type, and a later overload overwrites an earlier one. Returns the live
        /// singleton or null.
        /// </summary>
        private static object InputMgr()
        {
            var t = FindType("InputManager");
            if (t == null) return null;
            if (_inputKeyType == null)
            {
                _inputKeyType = FindType("InputKey");
                _rumbleType = t.GetNestedType("RumbleThockType", All);
                foreach (var m in t.GetMethods(All))
                {
                    var ps = m.GetParameters();
                    if (m.Name == "KeyDown" && ps.Length >= 1 && ps[0].ParameterType == _inputKeyType && m.ReturnType == typeof(bool)) _keyDown = m;
                    else if (m.Name == "KeyHold" && ps.Length >= 1 && ps[0].ParameterType == _inputKeyType && m.ReturnType == typeof(bool)) _keyHold = m;
                    else if (m.Name == "GetKeyString" && ps.Length >= 1 && ps[0].ParameterType == _inputKeyType && m.ReturnType == typeof(string)) _keyString = m;
                    else if (m.Name == "GamepadRumbleThock" && ps.Length >= 1 && ps[0].ParameterType == _rumbleType) _rumble = m;
                    else if (m.Name == "get_CurrentDeviceType" && ps.Length == 0) _deviceType = m;
                }
            }
            return StaticInstance(t);
        }

        /// <summary>
        /// The first parameter gets the given value; the rest get declared defaults, else zero or
        /// null. Callers only pass methods that have at least one parameter.
        /// </summary>
        private static object[] Args(MethodInfo m, object first)
        {
            var ps = m.GetParameters();
            var a = new object[ps.Length];
            a[0] = first;
            for (int i = 1; i < ps.Length; i++)
                a[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null);
            return a;
        }

        // Enemy names from the EnemyDirector's difficulty lists (EnemyParent.enemyName of each spawn
        // object), upper-case without a leading "THE ". null while fewer than three are known.
        private static List<string> _monsterNames;
        /// <summary>
        /// -99 ensures the first call is outside the ten-second wait.
        /// </summary>
        private static float _monsterScanAt = -99f;

        /// <summary>
        /// Once at least three names are stored, they are returned on every call. Until then a scan
        /// runs at most every ten seconds, with null in between. Names are trimmed, upper-cased and
        /// lose a leading "THE ", so " the Robot " becomes "ROBOT"; names that are empty, longer
        /// than 20 characters or duplicate are skipped.
        /// </summary>
        internal static List<string> MonsterNames()
        {
            if (_monsterNames != null && _monsterNames.Count > 0) return _monsterNames;
            if (Time.unscaledTime - _monsterScanAt < 10f) return null;
            _monsterScanAt = Time.unscaledTime;
            try
            {
                var dirType = FindType("EnemyDirector");
                var parentType = FindType("EnemyParent");
                var dir = StaticInstance(dirType);
                if (dir == null || parentType == null) return null;
                var names = new List<string>();
                foreach (var fieldName in new[] { "enemiesDifficulty1", "enemiesDifficulty2", "enemiesDifficulty3" })
                {
                    var list = dirType.GetField(fieldName, All)?.GetValue(dir) as System.Collections.IEnumerable;
                    if (list == null) continue;
                    foreach (var entry in list)
                    {
                        var spawnList = Get(entry, "spawnObjects") as System.Collections.IEnumerable;
                        if (spawnList == null) continue;
                        foreach (var spawn in spawnList)
                        {
                            if (spawn == null) continue;
                            // A spawn entry is either a GameObject or an object whose Prefab
                            // property holds one.
                            var go = spawn as GameObject ?? spawn.GetType().GetProperty("Prefab", All)?.GetValue(spawn) as GameObject;
                            if (go == null) continue;
                            // Including inactive children finds the enemy component on disabled
                            // prefab parts.
                            var parent = go.GetComponentInChildren(parentType, true);
                            string n = Get(parent, "enemyName") as string;
                            if (string.IsNullOrWhiteSpace(n)) continue;
                            n = n.Trim().ToUpperInvariant();
                            if (n.StartsWith("THE ")) n = n.Substring(4).Trim();
                            if (n.Length == 0 || n.Length > 20 || names.Contains(n)) continue;
                            names.Add(n);
                        }
                    }
                }
                // Fewer than three names leaves _monsterNames null, so the next call rescans after
                // ten seconds.
                if (names.Count >= 3)
                {
                    _monsterNames = names;
                    Plugin.Log.LogInfo("Monster names from the game: " + string.Join(", ", names));
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Reading monster names failed: " + ex.GetBaseException().Message); }
            return _monsterNames;
        }

        /// <summary>The game's own menu-open test: MenuManager.currentMenuPage is set.</summary>
        private static FieldInfo _currentPage;

        /// <summary>
        /// The field handle is cached after the first live instance; the page must be a live Unity
        /// object to count as open.
        /// </summary>
        internal static bool MenuOpen()
        {
            try
            {
                var mm = FindType("MenuManager");
                var inst = StaticInstance(mm);
                if (inst == null) return false;
                if (_currentPage == null) _currentPage = mm.GetField("currentMenuPage", All);
                return _currentPage?.GetValue(inst) is UnityEngine.Object page && page != null;
            }
            catch { return false; }
        }

        private static MethodInfo _disableSpecific;
        private static object _mapKeyList;
        private static bool _mapBlockFailed;

        /// <summary>Keeps the in-game map key from working while a trade window is open
        /// (InputManager.DisableControlsSpecific) and closes an open map tool. Re-issued each frame.</summary>
        public static void BlockMap()
        {
            // A single failure disables map blocking for the session. DisableControlsSpecific must
            // take exactly two parameters, the second a list type; the one-key list is built once
            // and reused. Each call blocks for 0.2 s, which is why it is re-issued every frame.
            if (_mapBlockFailed) return;
            try
            {
                var im = FindType("InputManager");
                var inst = StaticInstance(im);
                if (inst == null) return;
                if (_disableSpecific == null)
                {
                    _disableSpecific = im.GetMethod("DisableControlsSpecific", All);
                    var ps = _disableSpecific?.GetParameters();
                    if (ps == null || ps.Length != 2) { _mapBlockFailed = true; Plugin.Log.LogWarning("InputManager.DisableControlsSpecific not found - the map can't be blocked while trading."); return; }
                    var listType = ps[1].ParameterType;
                    // The key type comes from the list's generic argument, else from the InputKey
                    // type by name.
                    var keyType = listType.IsGenericType ? listType.GetGenericArguments()[0] : FindType("InputKey");
                    _mapKeyList = Activator.CreateInstance(listType);
                    listType.GetMethod("Add")?.Invoke(_mapKeyList, new[] { Enum.ToObject(keyType, 8) });   // InputKey.Map
                }
                _disableSpecific.Invoke(inst, new object[] { 0.2f, _mapKeyList });
                var mtc = FindType("MapToolController");
                // Read straight from the static instance field, so only a null check applies here,
                // not the destroyed-object test of StaticInstance.
                var mtInst = mtc?.GetField("instance", All)?.GetValue(null);
                if (mtInst != null && Get(mtInst, "mapToggled") is bool tog && tog)
                    mtc.GetField("mapToggled", All)?.SetValue(mtInst, false);
            }
            catch (Exception ex)
            {
                _mapBlockFailed = true;
                Plugin.Log.LogWarning("Blocking the map while trading failed: " + ex.Message);
            }
        }

        internal static bool GameKeyDown(string inputKey)
        {
            try
            {
                var im = InputMgr();
                // False when the input manager, KeyDown or the input name is missing, or when the
                // call throws.
                return im != null && _keyDown != null && (bool)_keyDown.Invoke(im, Args(_keyDown, Enum.Parse(_inputKeyType, inputKey)));
            }
            catch { return false; }
        }

        // The game's own menu effects, by MenuManager method name; an optional enum argument by name.
        internal static void MenuEffect(string effect, string enumArg = null)
        {
            // Invokes the first method with the effect name in reflection order, whatever its
            // overload. Arguments are filled in this order: the enum argument parsed into a first
            // enum parameter, a declared default, -1 for floats, else zero or null. An enumArg
            // given for a method whose first parameter is not an enum is ignored.
            try
            {
                var mm = FindType("MenuManager");
                var inst = StaticInstance(mm);
                if (mm == null || inst == null) return;
                foreach (var m in mm.GetMethods(All))
                {
                    if (m.Name != effect) continue;
                    var ps = m.GetParameters();
                    var args = new object[ps.Length];
                    for (int i = 0; i < ps.Length; i++)
                    {
                        var pt = ps[i].ParameterType;
                        if (i == 0 && enumArg != null && pt.IsEnum) args[i] = Enum.Parse(pt, enumArg);
                        else if (ps[i].HasDefaultValue) args[i] = ps[i].DefaultValue;
                        else if (pt == typeof(float)) args[i] = -1f;
                        else args[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null;
                    }
                    m.Invoke(inst, args);
                    return;
                }
            }
            catch { }
        }

        // The game's menu selection box texture and its idle color (a default blue otherwise).
        internal static Texture MenuSelectionTexture(out Color color)
        {
            // The default blue is kept unless a box provides an idle color with alpha above 0.05.
            color = new Color(0.16f, 0.36f, 0.86f);
            try
            {
                var t = FindType("MenuSelectionBox");
                if (t == null) return null;
                // FindObjectsOfTypeAll also returns inactive boxes; the first box with a readable
                // texture wins.
                foreach (var obj in Resources.FindObjectsOfTypeAll(t))
                {
                    var box = obj as Component;
                    if (box == null) continue;
                    var img = Get(box, "rawImage") as RawImage ?? box.GetComponentInChildren<RawImage>(true);
                    if (img == null || img.texture == null) continue;
                    if (Get(box, "colorIdleDefault") is Color c && c.a > 0.05f) color = c;
                    return img.texture;
                }
            }
            catch { }
            return null;
        }

        // A parameterless MenuManager method by name.
        internal static void MenuSound(string effect)
        {
            try
            {
                var mm = FindType("MenuManager");
                var inst = StaticInstance(mm);
                if (mm == null || inst == null) return;
                // Only a parameterless overload is invoked; an unknown name does nothing.
                mm.GetMethod(effect, All, null, Type.EmptyTypes, null)?.Invoke(inst, null);
            }
            catch { }
        }

        internal static bool GameKeyHeld(string inputKey)
        {
            try
            {
                var im = InputMgr();
                // Same path as GameKeyDown but through KeyHold.
                return im != null && _keyHold != null && (bool)_keyHold.Invoke(im, Args(_keyHold, Enum.Parse(_inputKeyType, inputKey)));
            }
            catch { return false; }
        }

        /// <summary>
        /// World positions of one arm, filled by Arms and scored by ArmScore.
        /// </summary>
        private struct Arm
        {
            public Vector3 Shoulder;
            public Vector3 Hand;
        }

        /// <summary>
        /// Result of LookTargetActor: None means no qualifying target this frame.
        /// </summary>
        public enum LookPart
        {
            None = 0,
            RightHand = 1,
            LeftHand = 2,
            Body = 3,
        }
    }
}
