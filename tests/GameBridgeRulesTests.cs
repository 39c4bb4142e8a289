/*
 * Checks GameBridge against a game fixture with set skins and coins. It shows that coin counts are
 * indexed by rarity position. ApplyDeal takes away what this side gives, adds what it gets, and
 * saves once. A deal the giver cannot pay changes nothing and saves nothing.
 */
using Xunit;

namespace SkinTrade.Tests
{
    /// <summary>How the plug-in reads and changes the game's coins.</summary>
    public class GameBridgeRulesTests
    {
        [Fact]
        public void CoinsAreCountedAndChangedByRarityPosition()
        {
            Fixture.Game(skins: new[] { 1, 2 }, coins: new[] { 2, 0, 1, 3 });
            Assert.Equal(new[] { 0, 1, 2, 3 }, GameBridge.RarityValues);
            Assert.Equal(new[] { 2, 0, 1, 3 }, GameBridge.TokenCounts());

            // Gives skin 1 and coins 1,0,0,2, and gets skin 5 and 4 coins at position 1. So
            // 2,0,1,3 becomes 1,4,1,1 and skins 1,2 become 2,5.
            Assert.True(GameBridge.ApplyDeal(new[] { 1 }, new[] { 5 }, new[] { 1, 0, 0, 2 }, new[] { 0, 4, 0, 0 }, out _));
            Assert.Equal(new[] { 1, 4, 1, 1 }, GameBridge.TokenCounts());
            Assert.Equal(new[] { 2, 5 }, GameBridge.Unlocks.ToArray());
            Assert.Equal(1, MetaManager.instance.saveCount);
        }

        [Fact]
        public void ADealTheGiverCannotPayChangesNothing()
        {
            Fixture.Game(skins: new[] { 1 }, coins: new[] { 1, 0, 0, 0 });
            // Giving two coins at position 0 with only one fails with an error. Giving skin 3,
            // which is not owned, fails too.
            Assert.False(GameBridge.ApplyDeal(new int[0], new[] { 4 }, new[] { 2, 0, 0, 0 }, new int[4], out var error));
            Assert.False(string.IsNullOrEmpty(error));
            Assert.False(GameBridge.ApplyDeal(new[] { 3 }, new int[0], new int[4], new int[4], out _));
            Assert.Equal(new[] { 1, 0, 0, 0 }, GameBridge.TokenCounts());
            Assert.Equal(new[] { 1 }, GameBridge.Unlocks.ToArray());
            Assert.Equal(0, MetaManager.instance.saveCount);
        }
    }
}
