using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using StandIn.Unity;
using Xunit;

namespace SkinTrade.Tests
{
    /// <summary>Trading in the terminal, and the rules the deal rests on.</summary>
    public class DealTests
    {
        private const string Alice = "join alice skins=1,2,3 coins=2,0,1,0", Bob = "join bob skins=4,5,9 worn=9 coins=0,3,0,1";

        /// <summary>Both players shake hands and their terminals are up.</summary>
        private static Run Open(string alice = Alice, string bob = Bob, Action<Run> before = null)
        {
            var run = new Run();
            before?.Invoke(run);
            run.Do(alice, bob, "look alice bob right", "look bob alice right", "hold alice Grab", "hold bob Grab",
                "wait 1.5", "key bob E", "wait 4", "release alice Grab", "release bob Grab");
            return run;
        }

        /// <summary>Runs the commands with a short wait after each, as a hand would click.</summary>
        private static void Clicks(Run run, params string[] commands)
        {
            foreach (var c in commands) run.Do(c, "wait 0.1");
        }

        /// <summary>The tooltip lines while the mouse rests on the control.</summary>
        private static List<string> Tip(Run run, string who, string target)
        {
            run.Do("point " + who + " " + target, "wait 0.1");
            return run.Sees(who);
        }

        private static string Save(Run run, string who, string part)
        {
            int from = run.Lines.Count;
            run.Do("save " + who);
            return run.Lines.Skip(from).Single(l => l.StartsWith(who + " save: " + part)).Substring(who.Length + 7);
        }

        /// <summary>The terminal's two lamps, left to right: lit or not.</summary>
        private static bool[] Lamps(Run run, string who) => run.Host.World(who).Run(() => EngineWorld.Current.Objects.OfType<UnityEngine.UI.Image>()
            .Where(i => i.name == "LampHot").OrderBy(i => i.rectTransform.anchoredPosition.x).Select(i => i.color.a > 0f).ToArray());

        private static int DealId(Run run) =>
            int.Parse(run.Lines.First(l => l.Contains(" proposed (initiator)")).Split("deal ")[1].Split(' ')[0]);

        [Fact]
        public void BuildTheDeal()
        {
            using var run = Open(alice: "join alice skins=1,2,3,5,6,7,8,10,11,12,13,14,15,16,17,18,19,20,21,22,23 coins=2,0,1,0",
                bob: "join bob skins=4,5,9,25 worn=9 coins=0,3,0,1");
            // One of hers offered, one of his asked for, two coins added and one taken back.
            Clicks(run, "click alice Skin1", "click alice Skin4", "click alice Coin0", "click alice Coin0", "click alice Coin0 right");
            Assert.Contains("YOU HAVE 2  -  1 IN DEAL", Tip(run, "alice", "Coin0"));
            Assert.Subset(run.Sees("alice").ToHashSet(), new[] { "YOU GIVE: 1 SKIN + 1 COIN", "YOU GET: 1 SKIN" }.ToHashSet());
            Assert.Subset(run.Sees("bob").ToHashSet(), new[] { "YOU GIVE: 1 SKIN", "YOU GET: 1 SKIN + 1 COIN" }.ToHashSet());

            // His worn skin and the skin both own are refused.
            Clicks(run, "click alice Skin9", "click alice Skin5", "click alice Skin5[2]");
            Assert.Contains("THEY HAVE TO TAKE IT OFF FIRST  /  RIGHT CLICK = WISHLIST", Tip(run, "alice", "Skin9"));
            Assert.Contains("THEY ALREADY HAVE THIS", Tip(run, "alice", "Skin5"));
            Assert.Contains("YOU GIVE: 1 SKIN + 1 COIN", run.Sees("alice"));

            // What bob put in stays in when alice clicks it; CLEAR ALL takes out only what she put on her side.
            Clicks(run, "click bob Skin25", "click alice Skin25");
            Assert.Contains("ADDED BY BOB - ONLY THEY CAN REMOVE IT", Tip(run, "alice", "Skin25"));
            Clicks(run, "click alice ClearMine");
            Assert.Subset(run.Sees("alice").ToHashSet(), new[] { "YOU GIVE: NOTHING", "YOU GET: 2 SKINS" }.ToHashSet());

            // Her shelf holds five rows and shows four: the wheel brings the last row up.
            Assert.Throws<InvalidOperationException>(() => run.Do("point alice Skin16"));
            run.Do("scroll alice Skin1 3", "wait 0.5");
            Assert.Contains("WORK GLOVES", Tip(run, "alice", "Skin16"));

            // The knobs: the wheel turns the type knob, a drag the rarity knob; the shelves follow.
            run.Do("scroll alice KnobTYPE FILTER 1", "wait 0.2", "drag alice KnobRARITY FILTER 200", "wait 0.2");
            Assert.Subset(run.Sees("alice").ToHashSet(), new[] { "TYPE FILTER / HEAD", "RARITY FILTER / ULTRA RARE",
                "SKINS (0)  [HEAD / ULTRA RARE]", "SKINS (1)  [HEAD / ULTRA RARE]" }.ToHashSet());
        }

        [Fact]
        public void EachQuickMessageShowsItsBubbleOnBothTerminals()
        {
            using var run = Open();
            foreach (var message in TradeManager.QuickMessages)
            {
                run.Do("click alice Key" + message, "wait 0.9");
                // The key's own label, and the bubble.
                Assert.Equal(2, run.Sees("alice").Count(t => t == message));
                Assert.Equal(2, run.Sees("bob").Count(t => t == message));
            }
        }

        [Fact]
        public void BothPressDealAndTheDealIsSettled()
        {
            using var run = Open(alice: Alice + " presets=1+2");
            Clicks(run, "click alice Skin1", "click alice Skin4", "click alice Coin2", "click bob Coin1");
            // Skin 1 is in her preset 1: DEAL asks first.
            Clicks(run, "click alice DEAL");
            Assert.Contains("THIS DEAL GIVES AWAY SKINS FROM YOUR PRESETS. / DEAL ANYWAY?", run.Sees("alice"));
            Clicks(run, "click alice YES");
            Assert.Contains("YOU PRESSED DEAL - PRESS IT AGAIN TO TAKE IT BACK", Tip(run, "alice", "Skin1"));
            // Her lamp is the one beside her DEAL key: the left on her terminal, the right on his.
            Assert.Equal(new[] { true, false }, Lamps(run, "alice"));
            Assert.Equal(new[] { false, true }, Lamps(run, "bob"));
            // A second press before bob's takes the ready back: bob's press alone starts nothing.
            Clicks(run, "click alice DEAL", "click bob DEAL");
            Assert.Contains("IN THE DEAL - CLICK TO REMOVE", Tip(run, "alice", "Skin1"));
            run.Do("wait 1");
            Assert.DoesNotContain("CLOSING THE DEAL...", run.Sees("alice"));

            Clicks(run, "click alice DEAL", "click alice YES");
            run.Do("wait 1");
            Assert.Contains("CLOSING THE DEAL...", run.Sees("bob"));
            run.Do("wait 7.7");
            foreach (var who in new[] { "alice", "bob" })
            {
                Assert.Contains(run.Lines, l => l.StartsWith(who + ": [Info] Deal session ") && l.EndsWith("ended: success DEAL!"));
                Assert.Subset(run.Sees(who).ToHashSet(), new[] { "SKINTRADE  RECEIPT", "ALICE GAVE:", "COWBOY HAT (COMMON)", "1x RARE COIN",
                    "BOB GAVE:", "ROUND GLASSES (COMMON)", "1x UNCOMMON COIN", "*** APPROVED ***" }.ToHashSet());
            }
            run.Do("wait 2.5");
            Assert.Contains("DEAL DONE - CHECK YOUR COSMETICS.", run.Sees("alice"));

            Assert.Equal("skins: 2 Party Hat, 3 Crown, 4 Round Glasses", Save(run, "alice", "skins"));
            Assert.Equal("coins: COMMON 2, UNCOMMON 1, RARE 0, ULTRA RARE 0", Save(run, "alice", "coins"));
            Assert.Equal("skins: 1 Cowboy Hat, 5 Shades, 9 Plaid Shirt", Save(run, "bob", "skins"));
            Assert.Equal("coins: COMMON 0, UNCOMMON 2, RARE 1, ULTRA RARE 1", Save(run, "bob", "coins"));
            Assert.StartsWith("saved 2 time(s)", Save(run, "bob", "saved"));   // the escrow, then what came in
            string id = DealId(run).ToString();
            Assert.Equal("SkinTrade/done.txt: " + id, Save(run, "alice", "SkinTrade/done.txt"));
            Assert.StartsWith("SkinTrade/receipts.txt: " + id + "|", Save(run, "bob", "SkinTrade/receipts.txt"));
            var history = File.ReadAllText(Path.Combine(run.Host.RunFolder, "bob", "BepInEx", "SkinTrade", "history.log"));
            Assert.Contains("BOB GAVE:\n  - ROUND GLASSES (COMMON)\n  - 1x UNCOMMON COIN\nALICE GAVE:", history.Replace("\r", ""));
        }

        [Fact]
        public void RightClickTogglesTheWishAndThePartnerSeesIt()
        {
            using var run = Open();
            Clicks(run, "click alice Skin4 right");
            Assert.Equal("SkinTrade/wishlist.txt: Cosmetic_Glasses_Round", Save(run, "alice", "SkinTrade/wishlist.txt"));
            // Bob's terminal marks it at its next refresh (here: alice offers a skin).
            Clicks(run, "click alice Skin1");
            Assert.Contains("THEY WANT THIS!  -  CLICK TO OFFER", Tip(run, "bob", "Skin4"));
            Clicks(run, "click alice Skin4 right");
            Assert.Equal("SkinTrade/wishlist.txt:", Save(run, "alice", "SkinTrade/wishlist.txt").TrimEnd());
        }

        [Fact]
        public void ABackupIsTakenBeforeTheDealAndOnlyTheNewestAreKept()
        {
            string backups = null;
            using var run = Open(before: r =>
            {
                backups = Path.Combine(r.Host.RunFolder, "alice", "BepInEx", "SkinTrade", "backups");
                for (int i = 10; i < 22; i++) Directory.CreateDirectory(Path.Combine(backups, "2000-01-01_00-00-" + i + "_deal1"));
            });
            Clicks(run, "click alice Coin0", "click alice DEAL", "click bob DEAL");
            run.Do("wait 5");

            var kept = Directory.GetDirectories(backups).Select(Path.GetFileName).OrderBy(n => n).ToArray();
            Assert.Equal(Plugin.BackupKeep, kept.Length);
            Assert.Equal("2000-01-01_00-00-13_deal1", kept[0]);
            string latest = Path.Combine(backups, kept.Last());
            Assert.EndsWith("_deal" + DealId(run) % 100000, latest);
            Assert.Contains("COMMON x2", File.ReadAllText(Path.Combine(latest, "snapshot.txt")));
            Assert.Contains("\"cosmeticTokens\": [0, 0, 2]", File.ReadAllText(Path.Combine(latest, MetaManager.SaveFileName)));
            Assert.Equal("coins: COMMON 1, UNCOMMON 0, RARE 1, ULTRA RARE 0", Save(run, "alice", "coins"));
        }

        [Fact]
        public void CoinsNeverGoBelowZeroOrAboveWhatIsOwned()
        {
            using var run = Open();
            // alice has one rare coin, bob one ultra rare, alice two common: more clicks add no more.
            Clicks(run, "click alice Coin2", "click alice Coin2", "click alice Coin3[2]", "click alice Coin3[2]",
                "click bob Coin0[2]", "click bob Coin0[2]", "click bob Coin0[2]");
            Assert.Contains("YOU HAVE 1  -  1 IN DEAL", Tip(run, "alice", "Coin2"));
            Assert.Contains("THEY HAVE 1  -  1 IN DEAL", Tip(run, "alice", "Coin3[2]"));
            Assert.Contains("THEY HAVE 2  -  2 IN DEAL", Tip(run, "bob", "Coin0[2]"));
            // Taking back more than was put in stops at none.
            Clicks(run, "click alice Coin2 right", "click alice Coin2 right");
            Assert.Contains("YOU HAVE 1  -  0 IN DEAL", Tip(run, "alice", "Coin2"));
        }

        /// <summary>A message of the deal protocol from one player's plug-in to the other's, as it would arrive late.</summary>
        private static void Send(Run run, string from, string to, params object[] message)
        {
            int target = run.Host.World(to).Client.ActorNumber;
            run.Host.World(from).Run(() => PhotonNetwork.RaiseEvent(TradeManager.EventCode, new object[] { "SKT2" }.Concat(message).ToArray(),
                new RaiseEventOptions { TargetActors = new[] { target } }, SendOptions.SendReliable));
        }

        [Fact]
        public void AStaleReadyIsIgnoredAndAStaleCommitIsRefused()
        {
            using var run = Open();
            Clicks(run, "click alice Coin0", "click alice Coin0");
            int id = DealId(run);
            // Bob's ready for revision 1 arrives after alice made revision 2: it does not count.
            Send(run, "bob", "alice", 4, id, 1, true);
            Clicks(run, "click alice DEAL");
            run.Do("wait 1");
            Assert.DoesNotContain("CLOSING THE DEAL...", run.Sees("alice"));

            // Both ready on revision 2, the countdown runs; a commit for revision 1 reaches bob.
            Clicks(run, "click bob DEAL");
            Assert.Contains("CLOSING THE DEAL...", run.Sees("bob"));
            Send(run, "alice", "bob", 5, id, 1);
            run.Do("wait 5");
            Assert.Contains(run.Lines, l => l.StartsWith("bob: [Info] Deal session") && l.EndsWith("ended: cancelled Deal cancelled: deal changed"));
            Assert.Contains(run.Lines, l => l.StartsWith("alice: [Info] Deal session") && l.EndsWith("ended: cancelled bob cancelled: deal changed"));
            Assert.StartsWith("saved 0 time(s)", Save(run, "alice", "saved"));
            Assert.StartsWith("saved 0 time(s)", Save(run, "bob", "saved"));
        }

        [Fact]
        public void ADealThatNoLongerHoldsIsCancelledWithItsReason()
        {
            using var run = Open();
            Clicks(run, "click alice Skin1", "click alice DEAL", "click bob DEAL");
            // During the countdown alice's game takes the skin away.
            run.Host.World("alice").Run(() => MetaManager.instance.cosmeticUnlocks.Remove(1));
            run.Do("wait 4");
            Assert.Contains(run.Lines, l => l.StartsWith("alice: [Info] Deal session") && l.EndsWith("ended: cancelled Deal cancelled: you no longer own Cowboy Hat"));
            Assert.Contains(run.Lines, l => l.StartsWith("bob: [Info] Deal session") && l.EndsWith("ended: cancelled alice cancelled: you no longer own Cowboy Hat"));
            run.Do("wait 0.5");
            Assert.Contains("NO DEAL", run.Sees("bob"));
            Assert.StartsWith("saved 0 time(s)", Save(run, "bob", "saved"));
        }

        [Fact]
        public void CommitAndAbortRacingKeepOneOutcome()
        {
            using var run = Open();
            Clicks(run, "click alice Coin0", "click alice Skin4", "click alice DEAL", "click bob DEAL");
            // Step until bob has put his side in escrow and told alice; alice has not seen it yet.
            var alice = run.Host.World("alice");
            var bob = run.Host.World("bob");
            for (int i = 0; i < 600 && bob.Run(() => MetaManager.instance.saveCount) == 0; i++) run.Host.RunFrames(1);
            Assert.Equal(1, bob.Run(() => MetaManager.instance.saveCount));
            // Alice's game stalls; bob gives up waiting and aborts; then alice goes on and commits.
            for (int i = 0; i < 8 * Example.Host.Fps; i++) bob.Frame(1f / Example.Host.Fps);
            run.Do("wait 2");

            string state = alice.Run(() => PhotonNetwork.CurrentRoom.CustomProperties["skintrade.deal." + DealId(run)] as string);
            Assert.Equal("abort", state);
            Assert.Equal(2, alice.Run(() => MetaManager.instance.saveCount));   // her escrow, then her items back
            Assert.Equal("coins: COMMON 2, UNCOMMON 0, RARE 1, ULTRA RARE 0", Save(run, "alice", "coins"));
            Assert.Equal("skins: 1 Cowboy Hat, 2 Party Hat, 3 Crown", Save(run, "alice", "skins"));
            Assert.Equal("skins: 4 Round Glasses, 5 Shades, 9 Plaid Shirt", Save(run, "bob", "skins"));
            Assert.Equal("SkinTrade/pending.txt:", Save(run, "alice", "SkinTrade/pending.txt").TrimEnd());
            Assert.Equal("SkinTrade/pending.txt:", Save(run, "bob", "SkinTrade/pending.txt").TrimEnd());
            Assert.DoesNotContain(run.Lines, l => l.Contains("done.txt"));
        }
    }
}
