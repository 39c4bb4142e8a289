/*
 * Drives two-player runs through text commands and checks the trade terminal's sounds, its gamepad
 * control and its icon warmup by what alice's screen shows and plays, reading private fields by
 * reflection where nothing on screen shows the state. Open brings both players to an open
 * terminal, Show returns only the lines that one `show alice` adds, and Ring and ShownAt read
 * screen positions from inside alice's world. The last two tests skip Run: they set up with
 * Fixture.Game, call Pad.Poll and Sfx directly and step frames by hand.
 */
using System;
using System.Linq;
using System.Reflection;
using SkinTrade.Example;
using StandIn.Unity;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SkinTrade.Tests
{
    /// <summary>Sounds, the gamepad and the warmup, and the rules they rest on.</summary>
    public class AroundPadTests
    {
        /// <summary>The terminal is open on both screens (alice has enough skins to scroll).</summary>
        private static Run Open(string aliceSkins = "1,2,3,4,5,6,7,8,10,11,12,13,14,15,16,17,18,19,20,21,22,23,24,25,26")
        {
            var run = new Run();
            // The commands run in this order and the waits advance game time, so a test starts
            // only after both screens have settled; bob's three skins (4, 5 and 9, with 9 worn)
            // are the ones the warmup test's icon count later adds.
            run.Do("join alice skins=" + aliceSkins + " coins=2,0,1,0", "join bob skins=4,5,9 worn=9 coins=0,3,0,1",
                "look alice bob right", "look bob alice right", "hold alice Grab", "hold bob Grab", "wait 1.5", "key bob E", "wait 4");
            return run;
        }

        /// <summary>Runs the commands, then `show alice`; returns what alice sees and hears then.</summary>
        private static string[] Show(Run run, params string[] commands)
        {
            run.Do(commands);
            // Counting the lines before `show alice` keeps only what that one show adds; each line
            // is cut after its first ': ', which drops the speaker's name in front.
            int from = run.Lines.Count;
            run.Do("show alice");
            return run.Lines.Skip(from).Select(l => l.Substring(l.IndexOf(": ") + 2)).ToArray();
        }

        /// <summary>Where alice's ring cursor is drawn (screen pixels), null while it is hidden.</summary>
        private static Vector2? Ring(Run run) => run.Host.World("alice").Run(() =>
        {
            // Single throws unless the world holds exactly one PadCursor, so a missing or doubled
            // ring fails the test here; anchoredPosition is read only while the ring is active in
            // the hierarchy.
            var ring = EngineWorld.Current.Objects.OfType<RectTransform>().Single(r => r.name == "PadCursor");
            return ring.gameObject.activeInHierarchy ? ring.anchoredPosition : (Vector2?)null;
        });

        private static Vector2 ShownAt(Run run, string target) => run.Host.World("alice").Run(() => PlayerView.Locate(target));

        [Fact]
        public void TheTerminalsSoundsPlayOnTheGamesSoundGroupAndShowPrintsThemOnce()
        {
            using var run = Open();
            // The opening sound is reported with the group it plays on; the click pair must come
            // as one line, and the last Show, with nothing played since, must have no '(on ' line
            // at all.
            Assert.EndsWith("crton (on Sound)", Show(run).Last());
            Assert.Equal("tick, click (on Sound)", Show(run, "click alice x2", "wait 0.05").Last());
            Assert.DoesNotContain(Show(run), l => l.Contains("(on "));
        }

        [Fact]
        public void ThePadMovesTheRingClicksRightClicksAndScrolls()
        {
            using var run = Open();
            // The d-pad moves the focus onto the coin; buttonSouth then adds one coin to the deal
            // and buttonWest takes it back, like a left and a right click.
            Assert.Contains("COMMON COIN", Show(run, "pad alice dpad down", "wait 0.05"));
            Assert.Contains("YOU HAVE 2  -  1 IN DEAL", Show(run, "pad alice buttonSouth", "wait 0.05"));
            Assert.Contains("YOU HAVE 2  -  0 IN DEAL", Show(run, "pad alice buttonWest", "wait 0.05"));

            // The right stick scrolls the shelf under the ring: another skin comes under it.
            Assert.Contains("CHEST PLATE", Show(run, "pad alice dpad down", "wait 0.05"));
            // The ring's position is kept so that the stick can be shown to scroll the shelf under
            // the ring without moving the ring itself.
            var at = Ring(run).Value;
            Assert.Contains("CLAW HAND", Show(run, "pad alice rightStick 0 -1", "wait 0.5", "pad alice rightStick 0 0", "wait 0.3"));
            Assert.Equal(at, Ring(run).Value);

            // Holding the left stick diagonally for 0.2 s must move the ring more than 100 px
            // right and 100 px down, by amounts equal to within 1 px, so moved.x + moved.y stays
            // near 0.
            run.Do("pad alice leftStick 1 -1", "wait 0.2", "pad alice leftStick 0 0");
            var moved = Ring(run).Value - at;
            Assert.True(moved.x > 100f && moved.y < -100f && Math.Abs(moved.x + moved.y) < 1f, "ring moved by " + moved);
        }

        [Fact]
        public void WarmupMakesTheOwnIconsBeforeTheFirstTerminalWhichFindsThemCached()
        {
            using var run = Open("1,2,3");
            var lines = run.Lines;
            // Each 'Icons so far' line carries the running icon count; the first must come before
            // the handshake with bob, which shows that the warmup ran before any terminal opened.
            var icons = lines.Select((l, i) => (l, i)).Where(x => x.l.StartsWith("alice: [Info] Icons so far")).ToList();
            Assert.EndsWith(" 3 placeholder.", icons[0].l);
            Assert.True(icons[0].i < lines.FindIndex(l => l.StartsWith("alice: [Info] Handshake with bob")));
            // Opening the terminal makes only bob's three: alice's were cached.
            Assert.EndsWith(" 6 placeholder.", icons.Last().l);
        }

        [Fact]
        public void WarmupMakesTwoIconsAFrameThenSwitchesOff()
        {
            using var run = new Run();
            run.Do("join alice skins=1,2,3,4,5,6,7");
            var alice = run.Host.World("alice");
            var cache = alice.Plugin.GetType("SkinTrade.IconFactory").GetField("_cache", BindingFlags.NonPublic | BindingFlags.Static);
            // Reads IconFactory's private static cache after each of 12 frames; zeros before the
            // warmup starts are dropped and Distinct keeps first-seen order, so seven skins give
            // 2, 4, 6 and then the last skin alone, 7.
            var made = Enumerable.Range(0, 12).Select(_ =>
            {
                run.Host.RunFrames(1);
                return alice.Run(() => ((System.Collections.ICollection)cache.GetValue(null)).Count);
            }).Where(n => n > 0).Distinct();
            Assert.Equal(new[] { 2, 4, 6, 7 }, made);
            Assert.False(alice.Run(() => EngineWorld.Current.Objects.OfType<MonoBehaviour>().Single(b => b.GetType().Name == "Warmup").enabled));
        }

        [Fact]
        public void DpadFocusPicksTheNearestControlThatWayAndAHeldKnobTakesTheDpad()
        {
            using var run = Open();
            // From '+1 COIN?' the nearest control to the right is 'MORE!'; Near accepts the ring
            // if it is within 6 px of where that label is shown.
            run.Do("point alice +1 COIN?", "wait 0.05", "pad alice dpad right", "wait 0.05");
            Assert.Equal(ShownAt(run, "MORE!"), Ring(run).Value, new Near());
            var at = Ring(run);
            // With no control below, the d-pad plays the deny sound and the ring stays where it
            // was.
            Assert.EndsWith(", deny (on Sound)", Show(run, "pad alice dpad down", "wait 0.05").Last());
            Assert.Equal(at, Ring(run));

            // A takes hold of a knob: the d-pad turns it; B lets go and the d-pad moves on.
            run.Do("point alice DEAL", "wait 0.05", "pad alice dpad right", "wait 0.05", "pad alice buttonSouth", "wait 0.05");
            Assert.Contains("TYPE FILTER / HEAD", Show(run, "pad alice dpad right", "wait 0.05"));
            // After B the same d-pad press leaves the filter at HEAD, because it now moves the
            // ring, which lands on CANCEL.
            Assert.Contains("TYPE FILTER / HEAD", Show(run, "pad alice buttonEast", "wait 0.05", "pad alice dpad right", "wait 0.05"));
            Assert.Equal(ShownAt(run, "CANCEL"), Ring(run).Value, new Near());
        }

        [Fact]
        public void PadReadsSticksPastTheDeadZoneAndEachButtonEdgeOnOneFrame()
        {
            // With no gamepad connected, Poll reports Connected false.
            Fixture.Game();
            Pad.Poll();
            Assert.False(Pad.Connected);
            var pad = Gamepad.Connect();
            pad.leftStick.Set(new Vector2(0.59f, 0f));
            pad.rightStick.Set(new Vector2(0f, 0.1f));
            pad.buttonSouth.Tap();
            EngineWorld.Current.Frame(1f / Host.Fps);
            Pad.Poll();
            Assert.True(Pad.Connected && Pad.Active && Pad.ADown && Pad.AHeld && !Pad.AUp);
            // 0.59 comes back as 0.5, and 0.1 on the right stick comes back as zero: values inside
            // the dead zone are cut and the rest is rescaled, not just clipped.
            Assert.Equal(0.5f, Pad.LeftStick.x, 3);
            Assert.Equal(Vector2.zero, Pad.RightStick);
            // A second Poll in the same frame keeps ADown, so an edge lasts for a frame rather
            // than for one call; by the next frame the tap has been released, which gives AUp.
            Pad.Poll();
            Assert.True(Pad.ADown);
            EngineWorld.Current.Frame(1f / Host.Fps);
            Pad.Poll();
            Assert.True(Pad.AUp && !Pad.ADown && !Pad.AHeld);
        }

        [Fact]
        public void SoundsGoToTheSoundGroupElsePersistentElseTheMaster()
        {
            Fixture.Game();
            var am = AudioManager.CreateForWorld();
            am.SoundMasterGroup = null;
            Sfx.Init(new GameObject("host"));
            ResetMixer();
            Sfx.Click();
            // With no Sound group set, the click falls back to the Persistent group.
            Assert.Equal("Persistent", EngineWorld.Current.GroupsHeard.Last().name);

            // Only microphone, TTS and music groups left: the master, and no second look.
            am.PersistentSoundGroup = null;
            ResetMixer();
            Sfx.Click();
            Assert.Null(EngineWorld.Current.GroupsHeard.Last());
            am.SoundMasterGroup = new UnityEngine.Audio.AudioMixerGroup("Sound");
            // Without a ResetMixer call the failed lookup is not redone yet, so the Sound group
            // added afterwards is still not used.
            Sfx.Click();
            Assert.Null(EngineWorld.Current.GroupsHeard.Last());
        }

        private static void ResetMixer()
        {
            // Clears GameBridge's cached group and sets its next lookup time to zero, so that the
            // next sound looks the groups up again; the output of Sfx's source is cleared too, so
            // that the next click must set it afresh.
            typeof(GameBridge).GetField("_sfxGroup", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(GameBridge).GetField("_nextMixerLookup", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
            var src = (AudioSource)typeof(Sfx).GetField("_src", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            src.outputAudioMixerGroup = null;
        }

        private sealed class Near : System.Collections.Generic.IEqualityComparer<Vector2>
        {
            /// <summary>
            /// Equal within 6 px; GetHashCode is the same for every vector because nearness is not
            /// transitive, so no hash could keep all near vectors together.
            /// </summary>
            public bool Equals(Vector2 a, Vector2 b) => (a - b).magnitude < 6f;
            public int GetHashCode(Vector2 v) => 0;
        }
    }
}
