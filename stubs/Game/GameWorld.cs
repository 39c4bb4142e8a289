// Stands in for the game's own start-up (Assembly-CSharp): what the game sets up in a player's
// world before any mod runs - input, director, run, truck screen, audio, the meta save and the menu.
using System;

public static class GameWorld
{
    /// <summary>
    /// Host: the game's singletons in the current world (call it on the world's thread, after the
    /// engine world and Application.persistentDataPath are set, and before the plug-in is loaded,
    /// so that the game's input sees the engine's input events first). Avatars are made with
    /// PlayerAvatar.Create. <paramref name="coins"/> are counts per rarity (Common, Uncommon, Rare,
    /// UltraRare); an existing meta save in the save folder wins over the arguments.
    /// </summary>
    public static MetaManager Create(int[] skins, int[] worn, int[] coins, int[][] presets = null)
    {
        InputManager.CreateForWorld();
        GameDirector.CreateForWorld();
        RunManager.CreateForWorld();
        TruckScreenText.CreateForWorld();
        AudioManager.CreateForWorld();
        var meta = MetaManager.CreateForWorld(skins, worn, coins, presets);
        MenuManager.CreateForWorld();
        return meta;
    }
}
