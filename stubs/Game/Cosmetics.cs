// Stands in for the game's cosmetic assets (Assembly-CSharp): the cosmetic ScriptableObject with
// its display name, rarity and type, and the catalogue the game ships (the same for every player).
using System.Collections.Generic;
using UnityEngine;

/// <summary>The body slot a cosmetic is made for.</summary>
public enum CosmeticType
{
    Face = 0,
    Hat = 1,
    Glasses = 2,
    Mask = 3,
    Hair = 4,
    Shirt = 5,
    Jacket = 6,
    Backpack = 7,
    Neck = 8,
    Gloves = 9,
    Wrist = 10,
    Arm = 11,
    Pants = 12,
    Shoes = 13,
    Legs = 14,
    Aura = 15,
}

/// <summary>One cosmetic: the object name is its stable key, assetName its display name.</summary>
public class CosmeticAsset : ScriptableObject
{
    public enum Rarity
    {
        Common = 0,
        Uncommon = 1,
        Rare = 2,
        UltraRare = 3,
    }

    public string assetName;
    public Rarity rarity;
    public CosmeticType type;
}

/// <summary>The game's cosmetic catalogue, built the same way in every world.</summary>
public static class CosmeticCatalogue
{
    private struct Entry
    {
        public string Key, Name;
        public CosmeticAsset.Rarity Rarity;
        public CosmeticType Type;
        public Entry(string key, string name, CosmeticAsset.Rarity rarity, CosmeticType type)
        { Key = key; Name = name; Rarity = rarity; Type = type; }
    }

    private const CosmeticAsset.Rarity C = CosmeticAsset.Rarity.Common;
    private const CosmeticAsset.Rarity U = CosmeticAsset.Rarity.Uncommon;
    private const CosmeticAsset.Rarity R = CosmeticAsset.Rarity.Rare;
    private const CosmeticAsset.Rarity X = CosmeticAsset.Rarity.UltraRare;

    // Index = cosmetic id. Object names are chosen so that the body part can be read off them
    // (hat/glasses/mask/hair/face: head; shirt/jacket/backpack/chest/neck/top/body: body;
    // gloves/wrist/arm/hand: arms; pants/shoes/boots/legs/feet: legs; the aura: none).
    private static readonly Entry[] Entries =
    {
        new Entry("Cosmetic_Face_Smile", "Smile", C, CosmeticType.Face),
        new Entry("Cosmetic_Hat_Cowboy", "Cowboy Hat", C, CosmeticType.Hat),
        new Entry("Cosmetic_Hat_Party", "Party Hat", U, CosmeticType.Hat),
        new Entry("Cosmetic_Hat_Crown", "Crown", X, CosmeticType.Hat),
        new Entry("Cosmetic_Glasses_Round", "Round Glasses", C, CosmeticType.Glasses),
        new Entry("Cosmetic_Glasses_Shades", "Shades", R, CosmeticType.Glasses),
        new Entry("Cosmetic_Mask_Welder", "Welder Mask", R, CosmeticType.Mask),
        new Entry("Cosmetic_Hair_Mohawk", "Mohawk", U, CosmeticType.Hair),
        new Entry("Cosmetic_Face_Moustache", "Moustache", C, CosmeticType.Face),
        new Entry("Cosmetic_Shirt_Plaid", "Plaid Shirt", C, CosmeticType.Shirt),
        new Entry("Cosmetic_Jacket_Leather", "Leather Jacket", R, CosmeticType.Jacket),
        new Entry("Cosmetic_Backpack_Small", "Small Backpack", U, CosmeticType.Backpack),
        new Entry("Cosmetic_Chest_Plate", "Chest Plate", X, CosmeticType.Shirt),
        new Entry("Cosmetic_Neck_Scarf", "Scarf", U, CosmeticType.Neck),
        new Entry("Cosmetic_Top_Tank", "Tank Top", R, CosmeticType.Shirt),
        new Entry("Cosmetic_Body_Stripes", "Stripes", C, CosmeticType.Shirt),
        new Entry("Cosmetic_Gloves_Work", "Work Gloves", C, CosmeticType.Gloves),
        new Entry("Cosmetic_Gloves_Boxing", "Boxing Gloves", R, CosmeticType.Gloves),
        new Entry("Cosmetic_Wrist_Watch", "Wrist Watch", X, CosmeticType.Wrist),
        new Entry("Cosmetic_Arm_Band", "Arm Band", U, CosmeticType.Arm),
        new Entry("Cosmetic_Hand_Claw", "Claw Hand", R, CosmeticType.Arm),
        new Entry("Cosmetic_Arms_Tattoo", "Tattoo", C, CosmeticType.Arm),
        new Entry("Cosmetic_Pants_Cargo", "Cargo Pants", C, CosmeticType.Pants),
        new Entry("Cosmetic_Shoes_Sneakers", "Sneakers", U, CosmeticType.Shoes),
        new Entry("Cosmetic_Boots_Rubber", "Rubber Boots", R, CosmeticType.Shoes),
        new Entry("Cosmetic_Legs_Stilts", "Stilts", X, CosmeticType.Legs),
        new Entry("Cosmetic_Feet_Flippers", "Flippers", U, CosmeticType.Shoes),
        new Entry("Cosmetic_Pants_Shorts", "Shorts", R, CosmeticType.Pants),
        new Entry("Cosmetic_Aura_Sparkle", "Sparkle Aura", X, CosmeticType.Aura),
    };

    /// <summary>New asset objects for the catalogue, in id order (one set per world).</summary>
    public static List<CosmeticAsset> Build()
    {
        var list = new List<CosmeticAsset>(Entries.Length);
        foreach (var e in Entries)
        {
            var a = ScriptableObject.CreateInstance<CosmeticAsset>();
            a.name = e.Key;
            a.assetName = e.Name;
            a.rarity = e.Rarity;
            a.type = e.Type;
            list.Add(a);
        }
        return list;
    }
}
