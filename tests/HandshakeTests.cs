/*
 * Checks what each plug-in publishes in its Photon player properties, the prompts shown while
 * aiming and grabbing, and how a mutual right-hand grab becomes a proposal and then an acceptance.
 * It also checks which side proposes. Facing seats the two standard players, each looking at the
 * other's right hand, before running extra commands. Phase reads a player's session phase from
 * their loaded plug-in by reflection. Role takes the word in parentheses at the end of the
 * player's handshake log line. One test skips the script and raises the plug-in's own event by
 * hand to see how a proposal is answered.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Xunit;

namespace SkinTrade.Tests
{
    /// <summary>Published properties, prompts, the handshake, accepting it; the rules they rest on.</summary>
    public class HandshakeTests
    {
        private const string Alice = "join alice skins=1,2,3 coins=2,0,1,0";
        /// <summary>
        /// Bob owns skin 0, which his published inventory leaves out.
        /// </summary>
        private const string Bob = "join bob skins=0,4,5,9 worn=9 coins=0,3,0,1";

        /// <summary>
        /// The Run is returned undisposed; callers own it and dispose it with using.
        /// </summary>
        private static Run Facing(params string[] more)
        {
            var run = new Run();
            run.Do(Alice, Bob, "look alice bob right", "look bob alice right");
            run.Do(more);
            return run;
        }

        /// <summary>The phase of the player's session, "none" without one.</summary>
        private static string Phase(Run run, string who)
        {
            var w = run.Host.World(who);
            return w.Run(() =>
            {
                var tm = w.Plugin.GetType("SkinTrade.TradeManager");
                // Reads Current from the TradeManager held by the static Instance, then the
                // session's public Phase field.
                var current = tm.GetProperty("Current").GetValue(tm.GetProperty("Instance").GetValue(null));
                return current == null ? "none" : current.GetType().GetField("Phase").GetValue(current).ToString();
            });
        }

        /// <summary>
        /// Gives null with no handshake line; SingleOrDefault throws if the player logged two.
        /// </summary>
        private static string Role(Run run, string who) =>
            run.Lines.Where(l => l.StartsWith(who + ": [Info] Handshake with ")).Select(l => Regex.Match(l, @"\((\w+)\)\.$").Groups[1].Value).SingleOrDefault();

        [Fact]
        public void Publish_TheOtherPlugInReadsEveryPublishedProperty()
        {
            using var run = new Run();
            // These files are written into bob's plug-in folder before he joins, and his published
            // wishlist, blocks and done list are read from them.
            string dir = Path.Combine(run.Host.RunFolder, "bob", "BepInEx", "SkinTrade");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "wishlist.txt"), "Cosmetic_Hat_Party\n");
            File.WriteAllText(Path.Combine(dir, "blocked.txt"), "uid:uid-carl|carl\n");
            File.WriteAllText(Path.Combine(dir, "done.txt"), "42\n");
            run.Do(Alice, Bob, "wait 0.5");

            Hashtable Props() => run.Host.World("alice").Run(() => PhotonNetwork.PlayerListOthers.Single(p => p.NickName == "bob").CustomProperties);
            var p = Props();
            Assert.Equal("1.0.4", p["skintrade.ver"]);
            Assert.Equal(new[] { 4, 5, 9 }, p["skintrade.inv"]);       // 0 is excluded from trading
            Assert.Equal(new[] { 0, 3, 0, 1 }, p["skintrade.tok"]);
            Assert.Equal(29, p["skintrade.ac"]);
            Assert.Equal(new[] { 9 }, p["skintrade.worn"]);
            Assert.Equal(new[] { 2 }, p["skintrade.wish"]);
            // Only the key before "|" is published, not the nickname.
            Assert.Equal(new[] { "uid:uid-carl" }, p["skintrade.blocks"]);
            Assert.Equal(new[] { 42 }, p["skintrade.done"]);
            // At rest bob is not busy, is in the zone, and has grab and with both 0.
            Assert.Equal((false, true, 0, 0), (p["skintrade.busy"], p["skintrade.zone"], p["skintrade.grab"], p["skintrade.with"]));

            // In a level outside the truck and knocked over, bob is busy and out of the zone, even
            // while holding Grab.
            run.Do("level on", "truck bob out", "knock bob on", "look bob alice right", "hold bob Grab", "wait 0.1");
            p = Props();
            Assert.Equal((true, false), (p["skintrade.busy"], p["skintrade.zone"]));
            run.Do("knock bob off", "wait 0.1");
            // Once he is up again, his held Grab is published as 1.
            Assert.Equal(1, Props()["skintrade.grab"]);
        }

        [Fact]
        public void Prompts_HandsHintsInviteNoPlugInTooFarAndSafety()
        {
            using var run = new Run();
            run.Do(Alice, Bob, "join carl mod=no", "move carl -1.5 0", "look alice bob right", "wait 0.3");
            Assert.Contains("HOLD [LEFT CLICK] TO SHAKE HANDS", run.Sees("alice"));
            run.Do("look alice bob left", "hold alice Grab", "wait 0.3");
            // Aiming at the left hand while grabbing gives the wrong-hand line; aiming at the body
            // gives the aim line.
            Assert.Contains("WRONG HAND - GRAB THE ONE WITHOUT THE FLASHLIGHT", run.Sees("alice"));
            run.Do("look alice bob body", "wait 0.3");
            Assert.Contains("AIM AT THEIR RIGHT HAND - THE ONE WITHOUT THE FLASHLIGHT", run.Sees("alice"));

            // Alone holding his right hand: the invite on his screen, after ~0.8 s the hint on hers.
            run.Do("look alice bob right", "wait 0.6");
            // Alice's hint is not there after 0.6 s of holding alone; it is there by 2 s, with
            // bob's invite.
            Assert.DoesNotContain(run.Sees("alice"), l => l.Contains("HAS TO GRAB"));
            run.Do("wait 1.4");
            Assert.Contains("BOB HAS TO GRAB YOUR RIGHT HAND TOO", run.Sees("alice"));
            Assert.Contains("ALICE WANTS TO TRADE / GRAB THEIR RIGHT HAND", run.Sees("bob"));

            // At 2.6 apart, both holding hands, both screens show the distance line.
            run.Do("move bob 2.6 0", "look bob alice right", "hold bob Grab", "wait 1.5");
            Assert.Contains("TOO FAR AWAY - STEP CLOSER TO SHAKE HANDS", run.Sees("alice"));
            Assert.Contains("TOO FAR AWAY - STEP CLOSER TO SHAKE HANDS", run.Sees("bob"));

            // In a level outside the truck: a safety line on both screens (bob sees alice's zone flag).
            run.Do("level on", "truck alice out", "wait 2");
            // The expected lines come from TradeManager's private SafetyLines. Each {0} becomes
            // ".+" in a whole-line pattern, so any name fills it.
            var lines = (string[])typeof(TradeManager).GetField("SafetyLines", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            bool Safety(string l) => lines.Any(s => Regex.IsMatch(l, "^" + Regex.Escape(s).Replace(@"\{0}", ".+") + "$"));
            Assert.Contains(run.Sees("alice"), Safety);
            Assert.Contains(run.Sees("bob"), Safety);

            run.Do("release alice Grab", "release bob Grab", "level off", "look alice carl right", "hold alice Grab", "wait 1.5");
            // Grabbing a player without the plug-in shows the no-plug-in line, and no handshake is
            // ever logged.
            Assert.Contains("CARL HAS NO SKINTRADE", run.Sees("alice"));
            Assert.DoesNotContain(run.Lines, l => l.Contains("Handshake with"));
        }

        [Fact]
        public void Handshake_WannaTradeWaitingForTheOtherPressEForTheOther()
        {
            // Alice grabs 0.1 s before bob, so she proposes and bob is the one offered E.
            using var run = Facing("hold alice Grab", "wait 0.1", "hold bob Grab", "wait 2");
            Assert.Equal(new[] { "WANNA TRADE?", "WAITING FOR BOB..." }, run.Sees("alice"));
            Assert.Equal(new[] { "WANNA TRADE?", "PRESS [E] TO TRADE" }, run.Sees("bob"));
            Assert.Equal(("initiator", "acceptor"), (Role(run, "alice"), Role(run, "bob")));
        }

        [Fact]
        public void Accept_LetsGoThenBothTerminalsOpenAndTrading()
        {
            // After bob's E, both see LET'S GO first; 2 s later both terminals are open.
            using var run = Facing("hold alice Grab", "wait 0.1", "hold bob Grab", "wait 1", "key bob E", "wait 2");
            Assert.Equal(new[] { "LET'S GO" }, run.Sees("alice"));
            Assert.Equal(new[] { "LET'S GO" }, run.Sees("bob"));
            run.Do("wait 2");
            var a = run.Sees("alice");
            var b = run.Sees("bob");
            // Each terminal shows the other player's name plainly and its own with (YOU).
            Assert.Subset(a.ToHashSet(), new[] { "SKINTRADE TERMINAL T-1", "BOB", "ALICE (YOU)", "DEAL", "CANCEL", "CLICK SKINS OR COINS TO OFFER" }.ToHashSet());
            Assert.Subset(b.ToHashSet(), new[] { "SKINTRADE TERMINAL T-1", "ALICE", "BOB (YOU)", "DEAL", "CANCEL", "CLICK SKINS OR COINS TO OFFER" }.ToHashSet());
            Assert.Equal(("Trading", "Trading"), (Phase(run, "alice"), Phase(run, "bob")));
        }

        [Fact]
        public void Proposer_IsTheEarlierGrabOnATieTheLowerActor()
        {
            // Bob grabs 0.1 s earlier, so bob proposes.
            using (var run = Facing("hold bob Grab", "wait 0.1", "hold alice Grab", "wait 0.6"))
                Assert.Equal(("acceptor", "initiator"), (Role(run, "alice"), Role(run, "bob")));

            using (var run = Facing("hold bob Grab", "hold alice Grab", "wait 0.6"))
            {
                // Both grabs happen in the same frame, so the published since values are equal and
                // the tie goes to alice.
                var since = run.Host.World("alice").Run(() => PhotonNetwork.PlayerList.Select(p => (int)p.CustomProperties["skintrade.since"]).ToArray());
                Assert.Equal(since[0], since[1]);
                Assert.Equal(("initiator", "acceptor"), (Role(run, "alice"), Role(run, "bob")));
            }
        }

        [Fact]
        public void ReleasingBeforeTheHandshakeTime_OpensNothing()
        {
            // Alice lets go after 0.15 s. Bob's E a second later opens nothing, and no acceptance
            // is logged.
            using var run = Facing("hold alice Grab", "hold bob Grab", "wait 0.15", "release alice Grab", "wait 1", "key bob E", "wait 3");
            Assert.Equal(("none", "none"), (Phase(run, "alice"), Phase(run, "bob")));
            Assert.DoesNotContain(run.Lines, l => l.Contains("accepted"));
            Assert.DoesNotContain(run.Sees("bob"), l => l.Contains("LET'S GO") || l.Contains("NO DEAL"));
        }

        /// <summary>
        /// Collects the payload of every plug-in event this client receives, so the answer to a
        /// hand-made proposal can be checked.
        /// </summary>
        private sealed class Listener : IOnEventCallback
        {
            public readonly List<object[]> Got = new List<object[]>();
            public void OnEvent(EventData ev) { if (ev.Code == TradeManager.EventCode) Got.Add((object[])ev.CustomData); }
        }

        [Fact]
        public void AProposalToAPlayerNotGrabbingBack_IsRefused()
        {
            using var run = Facing("wait 0.5");
            var alice = run.Host.World("alice");
            var heard = new Listener();
            void Propose(int id) => alice.Run(() =>
            {
                PhotonNetwork.AddCallbackTarget(heard);
                // Sent from alice's world to actor 2 only, with Listener registered there, so
                // bob's reply lands in heard.
                PhotonNetwork.RaiseEvent(TradeManager.EventCode, new object[] { "SKT2", 1, id }, new RaiseEventOptions { TargetActors = new[] { 2 } }, SendOptions.SendReliable);
            });

            Propose(7);
            run.Do("wait 0.1");
            Assert.Equal("none", Phase(run, "bob"));
            // Bob is not grabbing, so he answers once with the id twice and "released", and he
            // gets no session.
            Assert.Equal(new object[] { "SKT2", 7, 7, "released" }, Assert.Single(heard.Got));

            // Once bob holds Grab, the next proposal puts him into Proposed as acceptor.
            run.Do("hold bob Grab", "wait 0.1");
            Propose(8);
            run.Do("wait 0.05");
            Assert.Equal("Proposed", Phase(run, "bob"));
            Assert.Equal("acceptor", Role(run, "bob"));
        }
    }
}
