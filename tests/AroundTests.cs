/*
 * Drives scripted rooms through Run and checks what the plug-in does around a deal rather than in
 * it. It covers the TRADING and DEAL! signs an onlooker sees above the traders, the chat hint for
 * players without the plug-in, the update notice for a newer version in the room, and the pause a
 * failing level check causes. Each test builds its own Run in a using block and feeds it script
 * commands through Do. It then checks either the log through Lines and Count, or the texts a
 * player's screen shows through Sees. Lines and notices are compared as whole strings, so any
 * change to the plug-in's wording breaks these tests.
 */
using System.Linq;
using StandIn.Unity;
using UnityEngine;
using Xunit;

namespace SkinTrade.Tests
{
    /// <summary>Signs above traders, the chat hint, the update notice, the self-pause.</summary>
    public class AroundTests
    {
        /// <summary>
        /// The exact line the chat hint produces, spoken by alice; the tests compare whole " says:
        /// " lines against it.
        /// </summary>
        private const string ChatLine = "alice says: Get the SkinTrade mod to trade skins with me!";
        private const string UpdateNotice = "SKINTRADE UPDATE AVAILABLE - UPDATE IT IN YOUR MOD MANAGER";
        private const string PauseNotice = "SKINTRADE IS PAUSED - WAITING FOR AN UPDATE";

        /// <summary>
        /// Two modded players look at each other's right hand and hold Grab for 1.5 s, which is
        /// enough for a proposal. The script stops before anyone releases or presses E, so each
        /// test decides whether the deal is accepted.
        /// </summary>
        private static readonly string[] Handshake =
        {
            "join alice skins=1,2,3 coins=2,0,1,0", "join bob skins=4,5,9 worn=9 coins=0,3,0,1",
            "look alice bob right", "look bob alice right", "hold alice Grab", "hold bob Grab", "wait 1.5",
        };

        /// <summary>
        /// Counts log lines that contain part anywhere, so a fragment such as "ended: success"
        /// counts once for each side that logs it.
        /// </summary>
        private static int Count(Run run, string part) => run.Lines.Count(l => l.Contains(part));

        /// <summary>The names of the avatars the viewer's world shows a sign right above (null for a sign above nobody).</summary>
        private static string[] SignsOver(Run run, string viewer) => run.Host.World(viewer).Run(() =>
            EngineWorld.Current.Objects.OfType<TMPro.TextMeshPro>()
                .Where(t => t != null && t.name == "SkinTradeSign" && t.gameObject.activeInHierarchy)
                .Select(t => Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None)
                    .FirstOrDefault(a => Mathf.Abs(a.transform.position.x - t.transform.position.x) < 1e-3f
                                         && Mathf.Abs(a.transform.position.z - t.transform.position.z) < 1e-3f
                                         && Mathf.Abs(t.transform.position.y - a.transform.position.y - 2.1f) < 0.06f)?.playerName)
                .OrderBy(n => n).ToArray());

        /// <summary>
        /// Carol joins after the proposal. She sees no sign until bob accepts, then one TRADING
        /// sign over each trader that follows them, then DEAL! signs when the deal succeeds, which
        /// later vanish.
        /// </summary>
        [Fact]
        public void OnlookerSeesTradingSignsFollowingTheTradersThenConfettiWhenTheDealCompletes()
        {
            using var run = new Run();
            run.Do(Handshake);
            run.Do("join carol skins=6,7", "look carol alice body", "wait 0.3");
            Assert.DoesNotContain(run.Sees("carol"), t => t.StartsWith("TRADING"));   // only proposed yet

            // Both players let go and bob accepts with E; the 4 s give both sessions time to reach
            // trading, when the signs appear.
            run.Do("release alice Grab", "release bob Grab", "key bob E", "wait 4");
            // Exactly two TRADING signs means one per trader and none above carol herself.
            Assert.Equal(2, run.Sees("carol").Count(t => t == "TRADING ..."));
            // SignsOver ties a sign to an avatar only when x and z agree within 0.001 and the sign
            // sits 2.04 to 2.16 units higher. These checks therefore also pin the sign height, and
            // after the moves below they show that the signs follow their traders.
            Assert.Equal(new[] { "alice", "bob" }, SignsOver(run, "carol"));
            run.Do("move alice 0 0.8", "move bob 1.2 0.8", "wait 0.1");
            Assert.Equal(new[] { "alice", "bob" }, SignsOver(run, "carol"));

            // Each side clicks an offer, then both press DEAL; after 4 s each side has logged its
            // own success line.
            run.Do("click alice x2", "click bob x3", "wait 0.3", "click alice DEAL", "click bob DEAL", "wait 4");
            Assert.Equal(2, Count(run, "ended: success"));
            var seen = run.Sees("carol");
            Assert.Equal(2, seen.Count(t => t == "DEAL!"));
            Assert.DoesNotContain(seen, t => t.StartsWith("TRADING"));
            // The DEAL! signs are present 4 s after the DEAL clicks and gone by 8.5 s, leaving
            // carol's screen empty.
            run.Do("wait 4.5");
            Assert.Empty(run.Sees("carol"));
        }

        /// <summary>
        /// Bob joins with mod=no. At 20 s nobody has spoken; by 26 s there is exactly one hint
        /// line, and alice logs a count of one player.
        /// </summary>
        [Fact]
        public void PlayerWithoutThePluginGetsTheChatHintFromTheMasterAfterAWhile()
        {
            using var run = new Run();
            run.Do("join alice skins=1,2,3", "join bob mod=no", "wait 20");
            Assert.Equal(0, Count(run, " says: "));
            run.Do("wait 6");
            Assert.Equal(new[] { ChatLine }, run.Lines.Where(l => l.Contains(" says: ")).ToArray());
            Assert.Contains("alice: [Info] Chat hint sent for 1 player(s) without SkinTrade.", run.Lines);
        }

        [Fact]
        public void ChatHintComesOnlyFromTheMasterAndOncePerPlayer()
        {
            using var run = new Run();
            // Two modded players are in the room, yet only one hint line appears, so bob never
            // sends his own.
            run.Do("join alice skins=1,2,3", "join bob skins=4", "join carol mod=no", "wait 26");
            Assert.Equal(new[] { ChatLine }, run.Lines.Where(l => l.Contains(" says: ")).ToArray());   // not bob's
            // A later player gets the next line (two minutes on); carol is not counted again.
            run.Do("leave bob", "join dave mod=no", "wait 124");
            // 26 + 124 = 150 s. Dave's hint arrives as a second identical line, and both log lines
            // count one player, so carol was not counted again.
            Assert.Equal(new[] { ChatLine, ChatLine }, run.Lines.Where(l => l.Contains(" says: ")).ToArray());
            Assert.Equal(2, Count(run, "Chat hint sent for 1 player(s)"));
        }

        [Fact]
        public void NewerVersionInTheRoomShowsTheUpdateNoticeOnce()
        {
            using var run = new Run();
            // The notice comes from a mod-less player who publishes version 9.9.9; it is on
            // alice's screen within 6 s.
            run.Do("join alice skins=1,2,3", "join carol mod=no version=9.9.9", "wait 6");
            Assert.Contains(UpdateNotice, run.Sees("alice"));
            // By 26 s the notice is gone, and the info line was logged only once.
            run.Do("wait 20");
            Assert.DoesNotContain(UpdateNotice, run.Sees("alice"));
            Assert.Equal(1, Count(run, "alice: [Info] Someone in this lobby has a newer SkinTrade version"));
        }

        [Fact]
        public void UpdateNoticeOnlyForAStrictlyNewerVersionAndNotInALevel()
        {
            using var run = new Run();
            // Bob's 1.0.4 is equal to the version the plug-in publishes, 1.0.3 is older, and
            // "beta" is not a number, so none of them counts as newer.
            run.Do("join alice skins=1,2,3", "join bob mod=no version=1.0.4", "join carol mod=no version=1.0.3",
                "join dave mod=no version=beta", "wait 6");
            Assert.Equal(0, Count(run, "newer SkinTrade version"));
            run.Do("level on", "join erin mod=no version=1.0.10", "wait 6");   // 1.0.10 > 1.0.4, by number
            // The notice is held back while a level runs, even though a newer version is present.
            Assert.Equal(0, Count(run, "newer SkinTrade version"));
            // Within 5 s of leaving the level, the held-back notice is logged once and shown.
            run.Do("level off", "wait 5");
            Assert.Equal(1, Count(run, "newer SkinTrade version"));
            Assert.Contains(run.Sees("alice"), t => t.StartsWith("SKINTRADE UPDATE"));
        }

        [Fact]
        public void BrokenLevelTestPausesTradingAndNoHandshakeStarts()
        {
            using var run = new Run();
            // Breaking alice's level check logs an error and puts the pause notice on her screen.
            run.Do("join alice skins=1,2,3", "join bob skins=4,5", "wait 0.5", "break alice level", "wait 3");
            Assert.Contains(run.Lines, l => l.StartsWith("alice: [Error] SkinTrade paused: SemiFunc.RunIsLevel failed"));
            Assert.Contains(PauseNotice, run.Sees("alice"));
            // Skip(2) drops the two join commands, because both players are already in the room.
            run.Do(Handshake.Skip(2).ToArray());
            run.Do("key bob E", "key alice E", "wait 1");
            // Even with both keys pressed, no handshake line is logged and alice sees neither the
            // handshake nor the trade prompt.
            Assert.Equal(0, Count(run, "Handshake with"));
            Assert.DoesNotContain(run.Sees("alice"), t => t.Contains("SHAKE HANDS") || t.Contains("TRADE"));
        }

        [Fact]
        public void PauseDuringATradeEndsItOnBothSidesWithOneNotice()
        {
            using var run = new Run();
            run.Do(Handshake);
            // Bob's level check breaks while the deal is open. Both sessions end cancelled, bob
            // logs the pause once, and his terminal closes.
            run.Do("release alice Grab", "release bob Grab", "key bob E", "wait 4", "break bob level", "wait 4");
            Assert.Equal(2, Count(run, "ended: cancelled"));
            Assert.Equal(1, Count(run, "bob: [Error] SkinTrade paused"));
            Assert.DoesNotContain("DEAL", run.Sees("bob"));   // the terminal is shut
            run.Do("wait 10");
            Assert.DoesNotContain(PauseNotice, run.Sees("bob"));
            // The count of 2 still includes the two lines from the first handshake. The re-grab
            // therefore started no new one: the pause outlasts its notice.
            run.Do("hold alice Grab", "hold bob Grab", "wait 1.5", "key bob E", "wait 1");
            Assert.Equal(2, Count(run, "Handshake with"));
        }
    }
}
