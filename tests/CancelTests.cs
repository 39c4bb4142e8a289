/*
 * Checks how a deal ends early: the CANCEL button and Escape, each automatic cancel, blocking and
 * unblocking a player, the keys stored for blocks, and a cancel that arrives during a commit.
 * Saves snapshots what both players' save commands log. Comparing two snapshots proves a cancelled
 * deal stored nothing new. CallPlugin reaches into one player's loaded plug-in by reflection, so a
 * test can call members in an exact order that the script cannot produce. Opening is the shared
 * start, with bob accepting by E after a one-second grab; Take(4) leaves only the joins and looks.
 */
using System.Linq;
using System.Reflection;
using StandIn.Photon;
using Xunit;

namespace SkinTrade.Tests
{
    /// <summary>Cancels and blocking, and the rules they rest on.</summary>
    public class CancelTests
    {
        private static readonly string[] Opening =
        {
            "join alice skins=1,2,3 coins=2,0,1,0", "join bob skins=4,5,9 worn=9 coins=0,3,0,1",
            "look alice bob right", "look bob alice right", "hold alice Grab", "hold bob Grab", "wait 1", "key bob E",
        };

        private static string[] Saves(Run run)
        {
            // Remembers the current line count, so only the lines logged by the two save commands
            // are returned.
            int from = run.Lines.Count;
            run.Do("save alice", "save bob");
            return run.Lines.Skip(from).ToArray();
        }

        /// <summary>Calls a member of the plug-in as that player's world loaded it (TradeManager's on its instance).</summary>
        private static object CallPlugin(Run run, string who, string type, string member, params object[] args)
        {
            var w = run.Host.World(who);
            return w.Run(() =>
            {
                // Resolves the type in that world's loaded plug-in assembly, so the call acts on
                // that player's state.
                var t = w.Plugin.GetType("SkinTrade." + type);
                const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
                // Takes the first method with this name and parameter count, public or not, static
                // or instance; overloads with the same count are not told apart.
                var m = t.GetMethods(all).First(x => x.Name == member && x.GetParameters().Length == args.Length);
                // An instance method runs on the value of the type's static Instance property.
                return m.Invoke(m.IsStatic ? null : t.GetProperty("Instance").GetValue(null), args);
            });
        }

        [Fact]
        public void CancelKeyAndEscapeEndTheDealOnBothSidesAndChangeNothing()
        {
            using var run = new Run();
            run.Do(Opening);
            run.Do("wait 4");
            var before = Saves(run);

            // A CANCEL click ends the deal on both sides: alice gets NO DEAL and her own line, and
            // bob is told who cancelled.
            run.Do("click alice CANCEL", "wait 1");
            Assert.Contains("NO DEAL", run.Sees("alice"));
            Assert.Contains("DEAL CANCELLED.", run.Sees("alice"));
            Assert.Contains("ALICE CANCELLED.", run.Sees("bob"));

            // Hands released, the cooldown after a session waited out: a second deal, ended by Bob's Escape.
            run.Do("release alice Grab", "release bob Grab", "wait 4.1", "hold alice Grab", "hold bob Grab", "wait 0.6", "key bob E");
            // Escape during the second open deal cancels it exactly as a CANCEL click would.
            run.Do("wait 4", "key bob Escape", "wait 1");
            Assert.Contains("NO DEAL", run.Sees("alice"));
            Assert.Contains("BOB CANCELLED.", run.Sees("alice"));
            // The saves match the snapshot taken before both deals, so neither cancel moved
            // anything.
            Assert.Equal(before, Saves(run));
        }

        [Fact]
        public void EachAutomaticCancelEndsTheDealWithItsOwnLineOnBothSides()
        {
            using var run = new Run();
            run.Do(Opening.Take(4).ToArray());
            // Each case opens a deal and triggers its cause 0.2 s after bob's E. It checks the
            // line each side sees, then undoes the cause and lets go, so the next case starts from
            // the same two players.
            var cases = new (string setup, string cause, string undo, string alice, string bob)[]
            {
                ("", "move alice 5 0", "move alice 0 0", "TOO FAR APART", "TOO FAR APART"),
                ("", "knock alice on", "knock alice off", "YOU GOT KNOCKED OVER", "ALICE GOT KNOCKED OVER"),
                ("", "departing on", "departing off", "THE TRUCK IS LEAVING", "THE TRUCK IS LEAVING"),
                ("level on", "truck alice out", "truck alice in", "DEAL CANCELLED: LEFT THE TRUCK", "ALICE CANCELLED: LEFT THE TRUCK"),
                ("", "leave alice", "", null, "ALICE LEFT - DEAL CANCELLED."),
            };
            foreach (var c in cases)
            {
                // Setup is never undone: "level on" from the truck case is still on in the leave
                // case.
                if (c.setup != "") run.Do(c.setup);
                run.Do("hold alice Grab", "hold bob Grab", "wait 1", "key bob E", "wait 0.2", c.cause, "wait 1");
                // Alice's line is null when she leaves, because she is no longer in the room to
                // see it.
                if (c.alice != null) Assert.Contains(c.alice, run.Sees("alice"));
                Assert.Contains(c.bob, run.Sees("bob"));
                // The leave case has no undo; it is last, so the loop ends without alice.
                if (c.undo != "") run.Do(c.undo, "release alice Grab", "release bob Grab", "wait 3");
            }
        }

        [Fact]
        public void BlockAsksFirstThenRefusesTheBlockedPlayerUntilUnblockedWithE()
        {
            using var run = new Run();
            run.Do(Opening);
            // BLOCK only asks for confirmation; the deal goes on until YES.
            run.Do("wait 4", "click alice BLOCK", "wait 0.3");
            Assert.Contains("BLOCK BOB?", run.Sees("alice"));
            run.Do("click alice YES", "wait 1");
            Assert.Contains("NO DEAL", run.Sees("bob"));
            // Contains compares whole lines, so alice's blocked file holds exactly bob's key and
            // nickname, separated by "|".
            Assert.Contains("alice save: SkinTrade/blocked.txt: uid:uid-bob|bob", Saves(run));

            // Bob reaches for Alice's right hand again: no handshake, and he is told why.
            run.Do("release alice Grab", "release bob Grab", "wait 4.1", "hold bob Grab", "hold alice Grab", "wait 1.5");
            Assert.Contains("ALICE HAS BLOCKED YOU - NO TRADING", run.Sees("bob"));
            Assert.Contains("BOB IS BLOCKED - PRESS [E] TO UNBLOCK", run.Sees("alice"));
            // Single means the only handshake alice ever logged is the first one, so the blocked
            // grab never became a handshake.
            Assert.Single(run.Lines, l => l.StartsWith("alice: [Info] Handshake with bob"));

            // While the blocked prompt shows, E unblocks instead of trading; the save line then
            // ends at the colon, so the file is empty.
            run.Do("key alice E", "wait 0.5");
            Assert.Contains("BOB UNBLOCKED", run.Sees("alice"));
            Assert.Contains("alice save: SkinTrade/blocked.txt:", Saves(run));
        }

        [Fact]
        public void BlockedKeyIsTheUserIdElseTheNickname()
        {
            // No Run here: a bare room server with eve bound as the local client, so TradeManager
            // and Storage statics can be called directly.
            Fixture.Game();
            var room = new RoomServer("keys");
            var me = room.Join("eve", "uid-eve");
            int bob = room.Join("bob", "uid-bob").ActorNumber, anon = room.Join("anon").ActorNumber;
            // Anon joins without a user id, and otherBob shares bob's nickname under another id.
            int otherBob = room.Join("bob", "uid-bob2").ActorNumber;
            me.Bind();
            try
            {
                me.DispatchIncoming();
                Photon.Realtime.Player P(int a) => Photon.Pun.PhotonNetwork.CurrentRoom.GetPlayer(a);
                // A key is "uid:" plus the user id when there is one, else "nick:" plus the
                // nickname.
                Assert.Equal("uid:uid-bob", TradeManager.IdentityOf(P(bob)));
                Assert.Equal("nick:anon", TradeManager.IdentityOf(P(anon)));
                Storage.Block(TradeManager.IdentityOf(P(bob)), "bob");
                Assert.False(Storage.IsBlocked(TradeManager.IdentityOf(P(otherBob))));   // same nickname, other user

                // Whether a player has blocked me: their published keys name my user id or my nickname.
                var hasBlockedMe = typeof(TradeManager).GetMethod("HasBlockedMe", BindingFlags.NonPublic | BindingFlags.Static);
                bool BlockedBy(params string[] keys)
                {
                    // Replaces bob's published blocks list, which is where HasBlockedMe reads them
                    // from.
                    P(bob).CustomProperties["skintrade.blocks"] = keys;
                    return (bool)hasBlockedMe.Invoke(null, new object[] { P(bob) });
                }
                Assert.True(BlockedBy("uid:uid-eve"));
                Assert.True(BlockedBy("nick:eve"));
                // Near misses on either part do not match: only a whole key counts.
                Assert.False(BlockedBy("uid:uid-eve2", "nick:evelyn"));
            }
            finally { RoomClient.Unbind(); }
        }

        [Fact]
        public void RefusedHandshakeKeepsTheBlockedPlayerOffForTwentySeconds()
        {
            using var run = new Run();
            run.Do(Opening.Take(4).ToArray());
            run.Do("hold bob Grab", "wait 0.2", "hold alice Grab");
            // Bob proposes; Alice blocks him before his proposal reaches her, so she refuses it.
            for (int i = 0; i < 120 && !run.Lines.Any(l => l.StartsWith("bob: [Info] Handshake with alice")); i++) run.Host.RunFrames(1);
            CallPlugin(run, "alice", "Storage", "Block", "uid:uid-bob", "bob");
            run.Do("wait 0.5");
            // The trailing space is part of the expected line; nothing follows "cancelled" but
            // that space.
            Assert.Contains(run.Lines, l => l.StartsWith("bob: [Info] Deal session") && l.EndsWith("ended: cancelled "));
            Assert.DoesNotContain(run.Lines, l => l.StartsWith("alice: [Info] Handshake"));

            // Unblocked at once, Alice no longer lists him, but the refusal holds for its 20 s.
            CallPlugin(run, "alice", "Storage", "Unblock", "uid:uid-bob");
            // 0.5 + 18.5 = 19 s after the refusal, bob is still refused and has one handshake. By
            // 21 s his grab proposes again, so a second handshake is logged.
            run.Do("wait 18.5");
            Assert.Contains("ALICE HAS BLOCKED YOU - NO TRADING", run.Sees("bob"));
            Assert.Single(run.Lines, l => l.StartsWith("bob: [Info] Handshake with alice"));
            run.Do("wait 2");
            Assert.Equal(2, run.Lines.Count(l => l.StartsWith("bob: [Info] Handshake with alice")));
        }

        [Fact]
        public void CancelDuringCommitAsksForAbortInstead()
        {
            using var run = new Run();
            run.Do(Opening);
            run.Do("wait 4");
            var before = Saves(run);
            CallPlugin(run, "alice", "TradeManager", "ChangeTokens", true, 0, 1);   // Alice offers a common coin
            run.Do("wait 0.1");
            CallPlugin(run, "alice", "TradeManager", "PressDeal");
            // Both sides have pressed DEAL, so a commit is due.
            CallPlugin(run, "bob", "TradeManager", "PressDeal");
            run.Do("wait 0.2");

            // The countdown ends on Alice's side (the coordinator opens the deal) just as Bob cancels.
            CallPlugin(run, "alice", "TradeManager", "Commit");
            CallPlugin(run, "alice", "TradeManager", "Cancel", "cancelled");            // committing: not a cancel
            // No session end is logged, so alice's own cancel had no effect.
            Assert.DoesNotContain(run.Lines, l => l.StartsWith("alice: [Info] Deal session"));
            CallPlugin(run, "bob", "TradeManager", "Cancel", "cancelled");
            run.Do("wait 0.5");
            // Only bob's cancel ends her session; her log line then carries the reason "Deal
            // cancelled.".
            Assert.Contains(run.Lines, l => l.StartsWith("alice: [Info] Deal session") && l.EndsWith("ended: cancelled Deal cancelled."));
            // The deal id is the eighth space-separated word of alice's handshake line.
            string id = run.Lines.First(l => l.StartsWith("alice: [Info] Handshake")).Split(' ')[7];
            // The room property for this deal reads "abort" after the cancel, and the saves show
            // nothing changed.
            Assert.Equal("abort", run.Host.World("alice").Run(() => Photon.Pun.PhotonNetwork.CurrentRoom.CustomProperties["skintrade.deal." + id]));
            Assert.Equal(before, Saves(run));
        }
    }
}
