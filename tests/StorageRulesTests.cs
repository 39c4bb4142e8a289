/*
 * Checks the line formats the plug-in keeps on disk. Receipts and pending deals must survive a
 * serialize-and-parse round trip even when names or keys contain bars and commas, and must reject
 * malformed lines. The pending file must skip lines it cannot read when loading, and the block
 * list must survive restarts, including odd names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SkinTrade.Tests
{
    /// <summary>The lines the plug-in keeps on disk: receipts, pending deals, the block list.</summary>
    public class StorageRulesTests
    {
        [Fact]
        public void ReceiptLineRoundTripsAndRejectsMalformedLines()
        {
            // Names and item texts contain bars and commas on purpose, so the round trip passes
            // only if the serializer escapes its own separators.
            var r = new TradeManager.DealRecord
            {
                Id = 4242, Time = new DateTime(2026, 12, 1, 12, 20, 5), LeftName = "AL|ICE", RightName = "BOB, JR",
                MeLeft = true, LeftGave = new List<string> { "Cowboy Hat", "2 COINS|RARE" }, RightGave = new List<string>(),
            };
            var back = TradeManager.DealRecord.Parse(r.Serialize());
            Assert.Equal(4242, back.Id);
            Assert.Equal(r.Time, back.Time);
            Assert.Equal("AL|ICE", back.LeftName);
            Assert.Equal("BOB, JR", back.RightName);
            Assert.True(back.MeLeft);
            Assert.Equal(r.LeftGave, back.LeftGave);
            Assert.Empty(back.RightGave);
            // The right side gave nothing, and the record is expected to read back as a gift.
            Assert.True(back.Gift);

            Assert.Null(TradeManager.DealRecord.Parse("1|2|a|b|c|d"));          // a field short
            Assert.Null(TradeManager.DealRecord.Parse("x|2|a|b|c|d|1"));        // not a number
            // Null input gives null rather than throwing.
            Assert.Null(TradeManager.DealRecord.Parse(null));
        }

        [Fact]
        public void PendingLineRoundTripsAndRejectsMalformedLines()
        {
            var p = new Storage.Pending
            {
                Id = 77, PartnerKey = "uid-bob", PartnerName = "B|O,B", GiveKeys = new List<string> { "hat_cowboy", "a,b" },
                GetKeys = new List<string>(), GiveTokens = new[] { 1, 0, 2, 0 }, GetTokens = new[] { 0, 0, 0, 1 },
                Created = new DateTime(2026, 12, 15, 3, 0, 0),
            };
            var back = Storage.Pending.Parse(p.Serialize());
            Assert.Equal(77, back.Id);
            Assert.Equal("uid-bob", back.PartnerKey);
            Assert.Equal("B|O,B", back.PartnerName);
            Assert.Equal(p.GiveKeys, back.GiveKeys);
            Assert.Empty(back.GetKeys);
            Assert.Equal(p.GiveTokens, back.GiveTokens);
            Assert.Equal(p.GetTokens, back.GetTokens);
            Assert.Equal(p.Created, back.Created);

            // Seven fields is one too few and yields null.
            Assert.Null(Storage.Pending.Parse("1|a|b|c|d|1|2"));
            // With the field count right, a non-numeric token field throws FormatException instead
            // of returning null, so the two kinds of failure differ.
            Assert.ThrowsAny<FormatException>(() => Storage.Pending.Parse("1|a|b|c|d|x|2|3"));
        }

        [Fact]
        public void PendingFileDropsLinesThatDoNotParse()
        {
            Fixture.Game();
            var good = new Storage.Pending { Id = 5, PartnerKey = "uid-bob", PartnerName = "bob", Created = DateTime.Now };
            Directory.CreateDirectory(Storage.Root);
            File.WriteAllLines(Fixture.PluginFile("pending.txt"), new[] { "garbage", good.Serialize(), "9|a|b|c|d|x|y|z" });
            // Both the one-field line and the eight-field line that would throw are dropped,
            // leaving only the good deal, so loading must not fail on either.
            Assert.Equal(new[] { 5 }, Storage.PendingDeals.ConvertAll(d => d.Id));
        }

        [Fact]
        public void BlockListKeepsNamesWithBars()
        {
            Fixture.Game();
            Storage.Block("uid-bob", "bob|the|builder");
            // An empty name still blocks the key.
            Storage.Block("uid-eve", "");
            Fixture.Restart();
            Assert.Equal("bob|the|builder", Storage.Blocked["uid-bob"]);
            Assert.True(Storage.IsBlocked("uid-eve"));
            Assert.False(Storage.IsBlocked(""));
            Storage.Unblock("uid-bob");
            // Restarting again shows that the unblock was written back to disk, not only removed
            // in memory.
            Fixture.Restart();
            Assert.False(Storage.IsBlocked("uid-bob"));
        }
    }
}
