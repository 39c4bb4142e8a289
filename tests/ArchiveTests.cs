using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SkinTrade.Tests
{
    /// <summary>Receipts in the terminal, the try-on mirror, pending deals.</summary>
    public class ArchiveTests
    {
        private const string Alice = "join alice skins=1,2,3 coins=2,0,1,0";
        private const string Bob = "join bob skins=4,5,9 worn=9 coins=0,3,0,1";

        // The handshake that opens both terminals; after a deal (its receipt prints), both let go before the next one.
        private static readonly string[] Open =
            { "look alice bob right", "look bob alice right", "hold alice Grab", "hold bob Grab", "wait 1.5", "key bob E", "wait 4" };
        private static readonly string[] LetGo = { "wait 5", "release alice Grab", "release bob Grab", "wait 5" };

        /// <summary>Alice offers one of her tiles, Bob one of his, both press DEAL.</summary>
        private static string[] Put(string hers, string his) =>
            new[] { "click alice " + hers, "wait 0.3", "click bob " + his, "wait 0.3", "click alice DEAL", "click bob DEAL" };

        private static string PluginFile(Run run, string who, string name) =>
            Path.Combine(run.Host.RunFolder, who, "BepInEx", "SkinTrade", name);

        private static string[] Save(Run run, string who) => run.Host.World(who).Run(() => MetaManager.instance.Describe()).Split('\n');

        [Fact]
        public void ReceiptsKeyShowsTheNewestReceiptFirstFlipsAndGoesBack()
        {
            using var run = new Run();
            run.Do(Alice, Bob);
            run.Do(Open); run.Do(Put("CH", "S")); run.Do(LetGo);
            run.Do(Open); run.Do(Put("PH", "RG")); run.Do(LetGo);
            run.Do(Open);

            run.Do("click alice RECEIPTS", "wait 0.1");
            Assert.DoesNotContain("RECEIPT ARCHIVE", run.Sees("alice"));     // still behind the TV noise
            run.Do("wait 0.5");
            var newest = run.Sees("alice");
            Assert.Contains("RECEIPT ARCHIVE", newest);
            Assert.Contains("1 / 2", newest);
            Assert.Contains("PARTY HAT (UNCOMMON)", newest);
            Assert.Contains("ROUND GLASSES (COMMON)", newest);
            Assert.DoesNotContain("SKINS (3)", newest);                         // the trade view is covered

            run.Do("click alice Archive/Next", "wait 0.3");
            var older = run.Sees("alice");
            Assert.Contains("2 / 2", older);
            Assert.Contains("COWBOY HAT (COMMON)", older);
            Assert.Contains("SHADES (RARE)", older);

            run.Do("click alice BACK", "wait 0.6");
            var trade = run.Sees("alice");
            Assert.DoesNotContain("RECEIPT ARCHIVE", trade);
            Assert.Contains("SKINS (3)", trade);
            Assert.Contains("CANCEL", trade);
        }

        [Fact]
        public void TryOnShowsTheLoadoutAfterTheDealOnTheMenuRobotAndTellsThePartner()
        {
            using var run = new Run();
            // Alice wears the Crown and Stripes; Bob gives a shirt and two pairs of shoes.
            run.Do("join alice skins=1,2,3,15 worn=3,15 coins=2,0,1,0", "join bob skins=9,14,24,26 worn=9 coins=0,3,0,1");
            run.Do(Open);
            run.Do("click alice CH", "wait 0.3", "click alice TT", "wait 0.3", "click alice RB", "wait 0.3", "click alice F", "wait 0.3");
            run.Do("click alice TRY ON", "wait 2");

            var mirror = run.Sees("alice");
            Assert.Contains("+ TANK TOP   BODY", mirror);
            Assert.Contains("+ FLIPPERS   LEGS", mirror);
            Assert.Contains("+ RUBBER BOOTS  (COVERED)   LEGS", mirror);           // same slot as the Flippers
            Assert.Contains("YOU GIVE AWAY / - COWBOY HAT   HEAD", mirror);
            Assert.Contains(run.Lines, l => l == "alice: [Info] Try-on preview ready (source: Player Avatar Menu)");
            // The preview is a copy of the menu robot, dressed in the loadout after the deal: the Tank
            // Top replaces the Stripes, the Crown stays. The renderer draws nothing, so its picture is blank.
            var dressed = run.Host.World("alice").Run(() => UnityEngine.Object.FindObjectsByType<PlayerCosmetics>(FindObjectsSortMode.None)
                .Single(c => c.transform.root.name == "SkinTradeTryOn").cosmeticsShown.OrderBy(i => i).ToArray());
            Assert.Equal(new[] { 3, 14, 26 }, dressed);
            Assert.Contains("ALICE IS TRYING ON", run.Sees("bob"));

            run.Do("click alice BACK", "wait 1");
            Assert.Contains("ALICE IS BACK FROM TRY ON", run.Sees("bob"));
            Assert.DoesNotContain("YOU WOULD WEAR", run.Sees("alice"));
        }

        [Fact]
        public void DealCutOffAfterEscrowIsReturnedWhenBothAreBack()
        {
            using var run = new Run();
            run.Do(Alice, Bob);
            run.Do(Open); run.Do(Put("CH", "S"));
            run.Do("leave bob escrow", "leave alice");                        // nobody sees the outcome
            var line = File.ReadAllLines(PluginFile(run, "bob", "pending.txt")).Single();
            Assert.Contains("Cosmetic_Glasses_Shades", line);
            Age(PluginFile(run, "bob", "pending.txt"));

            run.Do("join bob", "wait 3");
            Assert.Contains("UNFINISHED DEAL WITH ALICE - MEET THEM AGAIN TO SETTLE IT", run.Sees("bob"));
            Assert.Contains("skins: 4 Round Glasses, 9 Plaid Shirt", Save(run, "bob"));   // the Shades are in escrow
            Assert.Single(File.ReadAllLines(PluginFile(run, "bob", "pending.txt")));

            run.Do("join alice", "wait 3");
            Assert.Contains("UNFINISHED DEAL WITH ALICE UNDONE - ITEMS RETURNED", run.Sees("bob"));
            Assert.Contains("skins: 4 Round Glasses, 5 Shades, 9 Plaid Shirt", Save(run, "bob"));
            Assert.Empty(File.ReadAllLines(PluginFile(run, "bob", "pending.txt")));
        }

        [Fact]
        public void PendingDealWaitsWhileThePartnerTradesWithThePlayerThenCompletes()
        {
            using var run = new Run();
            run.Do(Alice, Bob);
            run.Do(Open); run.Do(Put("CH", "S"));
            run.Do("leave bob escrow", "wait 7");                             // Alice commits, marks it done, prints her receipt
            Assert.Contains("skins: 2 Party Hat, 3 Crown, 5 Shades", Save(run, "alice"));

            run.Do("join bob", "release alice Grab", "wait 2.5");
            run.Do(Open);                                                      // Bob is back and trades with Alice
            AgeInMemory(run, "bob");
            run.Do("wait 3");
            Assert.DoesNotContain("UNFINISHED DEAL WITH ALICE COMPLETED", run.Sees("bob"));
            Assert.Single(File.ReadAllLines(PluginFile(run, "bob", "pending.txt")));

            run.Do("click alice CANCEL", "wait 3");
            Assert.Contains("UNFINISHED DEAL WITH ALICE COMPLETED", run.Sees("bob"));
            Assert.Contains("skins: 1 Cowboy Hat, 4 Round Glasses, 9 Plaid Shirt", Save(run, "bob"));
            Assert.Empty(File.ReadAllLines(PluginFile(run, "bob", "pending.txt")));
        }

        [Fact]
        public void DoneFileKeepsTheNewest500Ids()
        {
            Fixture.Game();
            for (int id = 1; id <= 501; id++) Storage.MarkDone(id);
            Storage.MarkDone(501);
            Fixture.Restart();
            Assert.Equal(500, Storage.DoneDeals.Count);
            Assert.Equal(2, Storage.DoneDeals[0]);
            Assert.Equal(501, Storage.DoneDeals[^1]);
        }

        /// <summary>The plug-in settles a pending deal once it is 20 s old by the clock: the line is made a minute older.</summary>
        private static void Age(string pendingFile)
        {
            var p = Storage.Pending.Parse(File.ReadAllLines(pendingFile).Single());
            p.Created = p.Created.AddMinutes(-1);
            File.WriteAllLines(pendingFile, new[] { p.Serialize() });
        }

        /// <summary>The same, for the deals the player's running plug-in holds (it reads its file once).</summary>
        private static void AgeInMemory(Run run, string who)
        {
            var w = run.Host.World(who);
            w.Run(() =>
            {
                foreach (var p in (IEnumerable)w.Plugin.GetType("SkinTrade.Storage").GetProperty("PendingDeals").GetValue(null))
                    p.GetType().GetField("Created").SetValue(p, DateTime.Now.AddMinutes(-1));
            });
        }
    }
}
