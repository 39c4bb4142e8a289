/*
 * Checks the plug-in's page in the pause menu. This covers where its button sits in the column,
 * the receipt archive and its paging, the players list with block and unblock, and leaving the
 * page by BACK or by Escape. Receipt builds one serialized DealRecord line for receipts.txt.
 * PluginButtonHovered tells whether the pause page is open with the plug-in's button hovered. The
 * other tests check that reopening the menu adds no second button and no second registered page.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SkinTrade.Tests
{
    /// <summary>The plug-in's page in the game's pause menu.</summary>
    public class MenuTests
    {

        /// <summary>
        /// The id also sets the day of the record's time, so each receipt gets its own time. MeLeft
        /// makes the viewer the left side.
        /// </summary>
        private static string Receipt(int id, string left, string right, string[] leftGave, string[] rightGave) =>
            new TradeManager.DealRecord
            {
                Id = id, Time = new System.DateTime(2026, 1, id), LeftName = left, RightName = right, MeLeft = true,
                LeftGave = leftGave.ToList(), RightGave = rightGave.ToList(),
            }.Serialize();

        /// <summary>The SkinTrade button's menu id, when it is the hovered one of the pause page.</summary>
        private static bool PluginButtonHovered(Run run) => run.Host.World("alice").Run(() =>
        {
            var mm = MenuManager.instance;
            var page = mm.currentMenuPage;
            var button = mm.VisibleButtons().SingleOrDefault(b => b.Label == "SKINTRADE MENU");
            return page != null && page.menuPageIndex == MenuPageIndex.Escape && button != null && mm.lastHoverMenuID == button.MenuID;
        });

        [Fact]
        public void PauseMenuPageShowsReceiptsBlocksPlayersAndGoesBack()
        {
            using var run = new Run();
            string dir = Path.Combine(run.Host.RunFolder, "alice", "BepInEx", "SkinTrade");
            Directory.CreateDirectory(dir);
            File.WriteAllLines(Path.Combine(dir, "receipts.txt"), new[]   // oldest first
            {
                Receipt(1, "ALICE", "BOB", new[] { "Red Hat" }, new string[0]),
                Receipt(2, "ALICE", "BOB", new[] { "Top Hat" }, new[] { "Monocle" }),
            });
            // Alice has two receipts and bob has none, so one run covers both the archive and the
            // empty text.
            run.Do("join alice", "join bob", "wait 0.2", "pause alice", "pause bob", "wait 0.2");

            // One line below MAIN MENU (the column's step), QUIT GAME moved down by as much.
            var column = run.Host.World("alice").Run(() =>
                MenuManager.instance.VisibleButtons().ToDictionary(b => b.Label, b => b.transform.localPosition.y));
            // The step is the spacing between the two neighbouring buttons; checks allow 0.01 of
            // error.
            float step = column["SELF DESTRUCT"] - column["MAIN MENU"];
            Assert.Equal(column["MAIN MENU"] - step, column["SKINTRADE MENU"], 0.01f);
            Assert.Equal(column["SKINTRADE MENU"] - step, column["QUIT GAME"], 0.01f);
            var seen = run.Sees("alice");
            // The button comes right after MAIN MENU on screen, with QUIT GAME next.
            Assert.Equal(new[] { "MAIN MENU", "SKINTRADE MENU", "QUIT GAME" }, seen.SkipWhile(s => s != "MAIN MENU").Take(3));

            // The page: header, RECEIPTS / PLAYERS / BACK, the newest receipt; flips with > and <.
            run.Do("click alice SKINTRADE MENU", "press bob SKINTRADE MENU", "wait 0.2");
            seen = run.Sees("alice");
            // Monocle on page 1 / 2 means the newest receipt, the last line written, shows first.
            // There is no < on the first page.
            Assert.Subset(seen.ToHashSet(), new[] { "SKINTRADE", "RECEIPTS", "PLAYERS", "BACK", "RECEIPT ARCHIVE", "Monocle", "1 / 2", ">" }.ToHashSet());
            Assert.DoesNotContain("<", seen);
            Assert.Contains("NO RECEIPTS YET - MAKE YOUR FIRST DEAL!", run.Sees("bob"));
            run.Do("click alice >", "wait 0.3");
            seen = run.Sees("alice");
            Assert.Contains("Red Hat", seen);
            Assert.Contains("2 / 2", seen);
            run.Do("press alice <", "wait 0.3");
            Assert.Contains("1 / 2", run.Sees("alice"));

            // PLAYERS: the room with BLOCK and (YOU), the blocked list; BLOCK asks, YES blocks, UNBLOCK unblocks.
            run.Do("press alice PLAYERS", "wait 0.2");
            seen = run.Sees("alice");
            Assert.Subset(seen.ToHashSet(), new[] { "CURRENT SESSION PLAYERS  (2)", "ALICE (YOU)", "BOB", "BLOCK", "BLOCKED PLAYERS", "NOBODY IS BLOCKED" }.ToHashSet());
            var (header, row) = run.Host.World("alice").Run(() =>
            {
                var texts = StandIn.Unity.EngineWorld.Current.Objects.OfType<TMPro.TMP_Text>().Where(t => t != null && t.gameObject.activeInHierarchy).ToList();
                // Left is the x of the text's bottom-left world corner.
                float Left(string text)
                {
                    var corners = new UnityEngine.Vector3[4];
                    texts.Single(t => t.text == text).rectTransform.GetWorldCorners(corners);
                    return corners[0].x;
                }
                return (Left("CURRENT SESSION PLAYERS  (2)"), Left("BOB"));
            });
            Assert.InRange(row, header - 10f, header + 100f);   // the rows sit under their header
            run.Do("click alice BLOCK", "wait 0.2");
            seen = run.Sees("alice");
            Assert.Contains("BLOCK PLAYER?", seen);
            Assert.Contains("BOB won't be able to trade with you anymore.", seen);
            run.Do("press alice YES", "wait 0.2");
            seen = run.Sees("alice");
            Assert.Subset(seen.ToHashSet(), new[] { "BOB (BLOCKED)", "BLOCKED PLAYERS  (1)", "BOB", "UNBLOCK" }.ToHashSet());
            Assert.DoesNotContain("NOBODY IS BLOCKED", seen);
            Assert.Contains("|bob", File.ReadAllText(Path.Combine(dir, "blocked.txt")));
            // The row's button is clicked by its object path.
            run.Do("click alice ST_Row0/KeyUNBLOCK", "wait 0.2");
            Assert.Contains("NOBODY IS BLOCKED", run.Sees("alice"));
            // Unblocking rewrites the file, and it holds only whitespace.
            Assert.Equal("", File.ReadAllText(Path.Combine(dir, "blocked.txt")).Trim());

            // BACK, and the game's Back input, return to the pause menu with the plug-in's button hovered.
            run.Do("press alice BACK", "wait 0.2");
            Assert.Contains("PAUSED", run.Sees("alice"));
            Assert.True(PluginButtonHovered(run));
            // Escape on the plug-in's page acts like BACK.
            run.Do("press alice SKINTRADE MENU", "wait 0.2", "key alice Escape", "wait 0.2");
            Assert.Contains("PAUSED", run.Sees("alice"));
            Assert.True(PluginButtonHovered(run));
        }

        [Fact]
        public void ButtonIsAddedOncePerPauseMenuPage()
        {
            using var run = new Run();
            run.Do("join alice", "pause alice", "wait 1");
            int Buttons() => run.Host.World("alice").Run(() =>
                MenuManager.instance.currentMenuPage.GetComponentsInChildren<UnityEngine.Transform>(true).Count(t => t.name == "SkinTradeMenuButton"));
            Assert.Equal(1, Buttons());
            // Pausing again builds a new page; each page gets the button once, so two log lines in
            // all.
            run.Do("key alice Escape", "wait 0.1", "pause alice", "wait 1");   // a new page instance
            Assert.Equal(1, Buttons());
            Assert.Equal(2, run.Lines.Count(l => l.Contains("SkinTrade menu button added to the pause menu")));
        }

        [Fact]
        public void PageIsRegisteredOnceInThePageList()
        {
            using var run = new Run();
            run.Do("join alice", "pause alice", "wait 0.2");
            // Three open-and-back rounds followed by one more open: the page index is still
            // registered once and is the current page.
            for (int i = 0; i < 3; i++) run.Do("press alice SKINTRADE MENU", "wait 0.2", "press alice BACK", "wait 0.2");
            run.Do("press alice SKINTRADE MENU", "wait 0.2");
            var (registered, open) = run.Host.World("alice").Run(() =>
                (MenuManager.instance.menuPages.Count(p => (int)p.menuPageIndex == SkinTradeMenu.PageIndexValue),
                 (int)MenuManager.instance.currentMenuPage.menuPageIndex));
            Assert.Equal(1, registered);
            Assert.Equal(SkinTradeMenu.PageIndexValue, open);
        }
    }
}
