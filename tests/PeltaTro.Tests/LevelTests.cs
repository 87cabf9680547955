/*
 * Plays the real game through GameDriver, level by level, to check player movement and the camera,
 * exits and spawn points, cores and respawning, roots, ability statues, quests, geysers, Topine,
 * overfloat, timed levels, the pause shop and the ending. Tests reach a level with Travel through
 * exit boxes and stand on the object under test with Teleport. Some tests write player fields or
 * private game state directly to skip long routes or waits. QuestLogic flags are static and are
 * read straight from that class, and the ending test checks that returning to the hub clears the
 * big mushroom flag.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using OpacsData;
using PeltaTro.Components;
using PeltaTro.Screens;
using PeltaTro.Utilities;
using Xunit;

namespace PeltaTro.Tests
{
    [Collection("Game")]
    public class LevelTests
    {
        static object Get(object o, string name) => GameDriver.Get(o, name);

        /// <summary>
        /// The order matters: Travel looks up each name among the exit boxes of the level loaded
        /// just before it. Only a step taken from the hub may lack a box; in that case Travel uses
        /// the Start Game door.
        /// </summary>
        static readonly string[] ToZone4Level1 = { "Zone1Corridor", "Zone2Level3", "Zone3Level6", "Zone3Level9", "Zone4Level1" };

        [Fact]
        public void PlayerWalksJumpsLandsStopsAtWallsAndTheCameraFollows()
        {
            using var d = new GameDriver();
            d.Travel("Zone1Corridor");
            var p = d.Game.World.Player;
            d.Teleport(1000, 736);
            float x0 = p.Position.X, camera0 = d.Game.CameraOffset.X, y0 = p.Position.Y;
            d.Down("Right");
            d.Frames(30);
            d.Up("Right");
            d.Frames(10);
            Assert.True(p.Position.X > x0 + 100);
            // The camera moves opposite to the player by the same distance, to one decimal place.
            // For example, if the player moved 150 to the right from a camera offset of 0, the
            // offset must be -150.
            Assert.Equal(camera0 - (p.Position.X - x0), d.Game.CameraOffset.X, 1);
            d.Press("z");
            // Press holds Z for 4 frames and then runs 4 more, so 8 frames after the jump starts
            // the player must be more than 50 higher.
            Assert.True(p.Position.Y < y0 - 50);
            d.Frames(80);
            Assert.Equal(y0, p.Position.Y);
            d.Teleport(300, 736);
            d.Down("Left");
            d.Frames(60);
            d.Up("Left");
            // Holding Left from X 300 for 60 frames ends at exactly X 62, where the player is
            // stopped.
            Assert.Equal(62f, p.Position.X);
        }

        [Fact]
        public void ExitsLoadTheirSpawnPointOrSpawnZeroAndTheHubBringsBackTheDoors()
        {
            using var d = new GameDriver();
            d.Travel("Zone1Corridor", "Zone2Level3");
            Assert.Equal(d.Level.SpawnPoints[0].Location.X + 32, d.Game.World.Player.Position.X);
            d.Travel("Zone1Corridor");
            // Going back from Zone2Level3 uses spawn point 1 of Zone1Corridor, not spawn point 0.
            Assert.Equal(d.Level.SpawnPoints[1].Location.X + 32, d.Game.World.Player.Position.X);
            d.Travel("Zone2Level3", "Zone3Level6", "Zone3Level9");
            // Zone3Level9 sends the player to spawn 1 of Zone3Level6, which has only spawn 0.
            var box = d.Level.ExitBoxes.Find(b => b.DestinationLevel == "Zone3Level6");
            d.Teleport(box.Bounds.Center.X, box.Bounds.Y + 96);
            d.Press("x");
            // Alpha below 1 right after X shows that the fade out has started before the new level
            // loads.
            Assert.True(d.Game.Alpha < 1f);
            d.Frames(80);
            Assert.Equal("Zone3Level6", d.Level.Level.Name);
            Assert.Equal(1, box.DestinationSpawnPointId);
            // The box asks for spawn id 1, yet the player stands on spawn 0, so an id the level
            // lacks falls back to spawn 0.
            Assert.Equal(d.Level.SpawnPoints[0].Location.X + 32, d.Game.World.Player.Position.X);

            var doors = (DoorsComponent)Get(d.Game, "doors");
            Assert.False(doors.Visible);
            d.Travel("Zone2Level3", "Zone1Corridor", "Zone0Level0");
            // Doors are hidden in every other level; only coming back to Zone0Level0 shows and
            // enables them again.
            Assert.True(doors.Visible && doors.Enabled);
        }

        [Fact]
        public void CoreShowsTheLevelsLoreAndBecomesTheRespawnLevel()
        {
            using var d = new GameDriver();
            d.Travel("Zone1Corridor", "Zone2Level3");
            d.Teleport(2592, 2144);
            d.Press("x");
            var lore = (LoreScreen)Get(d.Game, "loreScreen");
            Assert.Equal(d.Level.Level.LoreData, lore.LoreText);
            // Activating a core that is not the hub's shows the level's lore with symbol "Y",
            // counts as lore rather than death, and makes this level the respawn level.
            Assert.Equal("Y", lore.LoreSymbol.Symbol);
            Assert.False(lore.IsDeathLore);
            Assert.Equal("Zone2Level3", d.Player.RespawnLevel);
            d.Frames(40);
            d.Press("c");
            d.Frames(40);
            Assert.False(d.Game.LoreActive);
        }

        static void FallIntoThePit(GameDriver d)
        {
            // Drops the player at this spot and runs 90 frames, enough to fall, die and respawn
            // before the caller checks.
            d.Teleport(1600, 500);
            d.Frames(90);
        }

        [Fact]
        public void FallingOutRespawnsOnTheCoreWithHarsherHints()
        {
            using var d = new GameDriver();
            d.Travel("Zone1Corridor");
            // A minute of silence as the death sound: each fall's sound is still playing at the end.
            var death = new SoundEffect(new byte[8000 * 2 * 60], 8000, AudioChannels.Mono);
            // Replaces the game's private death sound so the test can tell its instances apart
            // from other sounds.
            typeof(OpacsGame).GetField("playerDeath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(d.Game, death);
            // MonoGame's internal instance pool is reached by its type; Get is given a Type here
            // and so reads the static _playingInstances.
            var pool = typeof(SoundEffect).Assembly.GetType("Microsoft.Xna.Framework.Audio.SoundEffectInstancePool");
            int falls = 0;
            // Each tuple holds the death count set before the fall and the range that textIndex
            // must fall in afterwards. For example, with 9 deaths set, the fall makes it 10, and
            // the hint index must be between 3 and 5.
            foreach (var (deaths, low, high) in new[] { (0, 0, 2), (9, 3, 5), (19, 6, 9) })
            {
                d.Player.Deaths = deaths;
                FallIntoThePit(d);
                var playing = (System.Collections.IEnumerable)Get(pool, "_playingInstances");
                // Each fall adds one more playing instance of the minute-long sound, so after the
                // third fall three are playing.
                Assert.Equal(++falls, playing.Cast<object>().Count(i => Get(i, "_effect") == death));
                Assert.Equal("Zone1Corridor", d.Level.Level.Name);
                Assert.Equal(deaths + 1, d.Player.Deaths);
                // The player respawns on the core: X equals the core rectangle's X plus 32.
                Assert.Equal(d.Level.CoreRectangle.Value.X + 32, d.Game.World.Player.Position.X);
                var lore = (LoreScreen)Get(d.Game, "loreScreen");
                Assert.True(lore.IsDeathLore);
                Assert.InRange((int)Get(d.Game, "textIndex"), low, high);
                d.Frames(40);
                // Z closes the death lore so the next fall starts from play.
                d.Press("z");
                d.Frames(40);
            }
        }

        [Fact]
        public void RespawnSkipsTheHubCore()
        {
            using var d = new GameDriver();
            d.Travel("Zone1Corridor", "Zone2Level3");
            d.Teleport(2592, 2144);
            d.Press("x");
            d.Frames(40);
            d.Press("z");
            d.Travel("Zone1Corridor", "Zone0Level0");
            d.Teleport(1312, 352);
            d.Press("x");
            // The hub core was used after Zone2Level3's core, yet the respawn level stays
            // Zone2Level3.
            Assert.Equal("Zone2Level3", d.Player.RespawnLevel);
        }

        [Fact]
        public void RootIsCountedFadesAndStaysCollectedAfterAReload()
        {
            using var d = new GameDriver();
            d.Travel("Zone1Corridor");
            var display = (TransitionManager)Get(d.Level, "rootDisplay");
            // The root counter display stays off until a root is picked up.
            Assert.Equal(TransitionManager.TransitionMode.Off, display.Mode);
            d.Teleport(1152, 736);
            Assert.Equal(1, d.Player.RootCount);
            // Root 1 is counted, its flag is set as bit 1 of RootFlags, and its position is
            // removed from the level.
            Assert.Equal(1UL, d.Player.RootFlags);
            Assert.DoesNotContain(d.Level.RootPositions, r => r.IdFlag == 1);
            d.Frames(40);
            Assert.Equal(TransitionManager.TransitionMode.Normal, display.Mode);
            d.Frames(160);
            // The display runs for a while after the pickup: it is in Normal mode at frame 40 and
            // back to Off by frame 200.
            Assert.Equal(TransitionManager.TransitionMode.Off, display.Mode);
            d.Travel("Zone0Level0", "Zone1Corridor");
            Assert.DoesNotContain(d.Level.RootPositions, r => r.IdFlag == 1);
            // After a reload through the hub, root 1 stays gone while root 2 is still there, and
            // the total stays 1.
            Assert.Contains(d.Level.RootPositions, r => r.IdFlag == 2);
            Assert.Equal(1, d.Player.TotalRoots);
        }

        [Fact]
        public void GlideStatueGrantsGlideAndTheTriggerGlides()
        {
            using var d = new GameDriver();
            d.Travel("Zone1Corridor");
            d.Teleport(640, 736);
            Assert.True((d.Player.Abilities & Ability.Glide) != 0);
            var p = d.Game.World.Player;
            d.Game.World.SpawnPlayer(new Vector2(1000, -1500));
            d.Frames(50);
            Assert.Equal(OpacsPhysics.PlayerEntity.MotionState.Falling, p.State);
            d.Down("a");
            d.Frames(40);
            Assert.Equal(OpacsPhysics.PlayerEntity.MotionState.Gliding, p.State);
            // Holding A while falling switches to gliding at a vertical speed between 3.9 and 5.1.
            Assert.InRange(p.Velocity.Y, 3.9f, 5.1f);
            d.Up("a");
        }

        static void FindTheBigMushroom(GameDriver d)
        {
            d.Travel("Zone1Corridor", "Zone2Level3");
            // Order matters: StormPod is granted at 2176 only after the mushroom at 2826 has been
            // found, so the first visit there must give nothing.
            Assert.False(QuestLogic.IsBigMushroomFound);
            d.Teleport(2176, 2144);
            Assert.Equal(Ability.None, d.Player.Abilities & Ability.StormPod);
            d.Teleport(2826, 2144);
            Assert.True(QuestLogic.IsBigMushroomFound);
            d.Teleport(2176, 2144);
            Assert.True((d.Player.Abilities & Ability.StormPod) != 0);
        }

        [Fact]
        public void StatueIconAndItsFadeStayInTheirLevel()
        {
            using var d = new GameDriver();
            d.Travel("Zone1Corridor");
            d.Teleport(640, 736);
            // Glide's icon is still fading when Zone2Level3 loads; StormPod is taken after it ends.
            d.Travel("Zone2Level3");
            d.Teleport(2826, 2144);
            d.Frames(60);
            d.Teleport(2176, 2144);
            d.Frames(80);
            Assert.True((d.Player.Abilities & Ability.StormPod) != 0);
            d.Travel("Zone3Level6", "Zone2Level3");
            // After leaving and coming back, no ability icon is left in Zone2Level3.
            Assert.Null(Get(d.Level, "abilityRectangle"));
        }

        [Fact]
        public void StormpodBreaksTheWallAfterItFadesAndWaits()
        {
            using var d = new GameDriver();
            FindTheBigMushroom(d);
            var breakTiles = Get(d.Game.World, "breakTiles") as System.Collections.IList;
            // World holds the wall's two breakable tiles in a private list, the same list object
            // the asserts below read.
            Assert.Equal(2, breakTiles.Count);
            d.Teleport(1990, 2144);
            d.Press("v", 1);
            Assert.True(((Countdown)Get(d.Game, "rumbleTimer")).IsRunning);
            // One frame of V starts the rumble and removes both tiles from the level and the world
            // at once; the level then fades them out over fewer than 20 frames.
            Assert.Empty(d.Level.BreakTilePositions);
            Assert.Empty(breakTiles);
            Assert.Equal(2, ((System.Collections.IList)Get(d.Level, "fadingTiles")).Count);
            d.Frames(20);
            Assert.Empty((System.Collections.IList)Get(d.Level, "fadingTiles"));
            Assert.True((bool)Get(d.Player, "inhibitStormpod"));
            d.Frames(90);
            // Another stormpod is blocked while the rumble wait runs, and it is allowed again
            // within 90 more frames.
            Assert.False((bool)Get(d.Player, "inhibitStormpod"));
            d.Down("Left");
            d.Frames(40);
            d.Up("Left");
            // Walking left now gets past X 1850, where the wall stood.
            Assert.True(d.Game.World.Player.Position.X < 1850);
        }

        [Fact]
        public void QuestsSpellYaltaAndMassageVos()
        {
            using var d = new GameDriver();
            d.Travel("Zone1Corridor", "Zone2Level3", "Zone3Level6");
            d.Teleport(384, 2016);
            foreach (var key in new[] { "v", "z", "a", "z" })
            {
                d.Press(key);
                // Pressing V, Z, A, Z with 70 frames after each spells Yalta at this spot;
                // standing there again then grants Topine.
                d.Frames(70);
            }
            Assert.True(QuestLogic.HasSpelledYalta);
            d.Teleport(384, 2016);
            Assert.True((d.Player.Abilities & Ability.Topine) != 0);
            d.Travel("Zone3Level9");
            d.Teleport(2752, 608);
            d.Press("v");
            // Pressing V at this spot in Zone3Level9 sets the Vos quest, and the spot at 2816 then
            // grants DoubleJump.
            Assert.True(QuestLogic.HasMassagedVos);
            d.Teleport(2816, 608);
            Assert.True((d.Player.Abilities & Ability.DoubleJump) != 0);
        }

        [Fact]
        public void GeyserJumpsHighAndItsSpoutRisesAndFalls()
        {
            using var d = new GameDriver();
            d.Travel("Zone1Corridor");
            d.Teleport(896, 736);
            float y0 = d.Game.World.Player.Position.Y;
            d.Press("z", 1);
            Assert.True((bool)Get(d.Level, "geyserIsActive"));
            d.Frames(30);
            // One frame of Z on the geyser activates it, and within 30 frames the player has risen
            // more than 400.
            Assert.True(d.Game.World.Player.Position.Y < y0 - 400);
            d.Frames(60);
            Assert.False((bool)Get(d.Level, "geyserIsActive"));
        }

        [Fact]
        public void TopineShrubChargesForTwoSecondsAndOverfloaterPans()
        {
            using var d = new GameDriver();
            d.Travel(ToZone4Level1);
            d.Teleport(448, 480);
            Assert.True((d.Player.Abilities & Ability.Overfloat) != 0);
            d.Down("l");
            d.Frames(40);
            // Holding L for 40 frames pans the view 320 to the left; with OverfloatScale added,
            // the pan reaches 640.
            Assert.Equal(new Vector2(-320, 0), Get(d.Game, "overfloatOffset"));
            d.Player.Abilities |= Ability.OverfloatScale;
            d.Frames(40);
            d.Up("l");
            Assert.Equal(new Vector2(-640, 0), Get(d.Game, "overfloatOffset"));

            d.Player.Abilities |= Ability.Topine;
            d.Travel("Zone4Level3");
            d.Travel("Zone4Level5");
            // Topine is granted and the shrub list is set directly, putting a shrub in the
            // player's way along the walk to the right.
            d.Player.Topines = new System.Collections.Generic.List<Vector2> { new Vector2(700, 448) };
            d.Teleport(600, 480);
            d.Down("Right");
            d.Frames(30);
            d.Up("Right");
            var p = d.Game.World.Player;
            Assert.True(p.IsTopineCharged);
            Assert.True((bool)Get(d.Player, "topineBlur"));
            // The charge ends within the next 130 frames.
            d.Frames(130);
            Assert.False(p.IsTopineCharged);
        }

        [Fact]
        public void TimedLevelsCountDownKillOnTimeoutAndStopWhenLeft()
        {
            using var d = new GameDriver();
            d.Travel(ToZone4Level1);
            var timer = (Countdown)Get(d.Game, "levelTimePressure");
            Assert.True(timer.IsRunning);
            // Each timed level starts its own countdown: 40 to 45 seconds here, and 30 to 35 in
            // Zone4Level3.
            Assert.InRange(timer.Remaining.TotalSeconds, 40, 45);
            d.Travel("Zone4Level3");
            Assert.False(timer.IsRunning);
            // Leaving stops the old countdown, and a new object replaces it, so the field must be
            // read again.
            timer = (Countdown)Get(d.Game, "levelTimePressure");
            Assert.InRange(timer.Remaining.TotalSeconds, 30, 35);
            d.Teleport(288, 480);
            d.Press("x");
            d.Frames(40);
            d.Press("z");
            d.Frames(40);
            // Moving the countdown 35 seconds at once passes the 30 to 35 seconds left. The player
            // then dies by timeout and stays in Zone4Level3.
            timer.Update(TimeSpan.FromSeconds(35));
            d.Frames(80);
            Assert.False(timer.IsRunning);
            Assert.Equal("Zone4Level3", d.Level.Level.Name);
            var lore = (LoreScreen)Get(d.Game, "loreScreen");
            Assert.True(lore.IsDeathLore && lore.IsTimeout);
        }

        [Fact]
        public void PauseSellsUpgradesFlipsPagesResumesAndQuitsToTheHub()
        {
            using var d = new GameDriver();
            d.Travel("Zone1Corridor");
            d.Player.Abilities = Ability.Glide;
            d.Player.RootCount = 11;
            d.Press("Return");
            var pause = (PauseScreen)Get(d.Game, "pauseScreen");
            Assert.True(d.Game.IsPaused);
            d.Press("Down");
            Assert.Equal(1, Get(pause, "selectedItem"));
            d.Press("x");
            // With 11 roots, X on item 1 buys nothing. With 12 roots, X spends all 12 and adds
            // GlideLonger.
            Assert.Equal(11, d.Player.RootCount);
            d.Player.RootCount = 12;
            d.Press("x");
            Assert.Equal(0, d.Player.RootCount);
            Assert.Equal(Ability.Glide | Ability.GlideLonger, d.Player.Abilities);
            d.Player.RootCount = 20;
            d.Press("x");
            d.Press("Up");
            d.Press("Up");
            // Two Ups from item 1 land on item 5, so the selection wraps from the top to the last
            // item.
            Assert.Equal(5, Get(pause, "selectedItem"));
            d.Press("x");
            // Item 5 takes no roots.
            Assert.Equal(20, d.Player.RootCount);
            d.Press("w");
            // W turns the pause screen to its menu page.
            Assert.True((bool)Get(pause, "isMenu"));
            d.Press("c");
            d.Frames(40);
            Assert.False(d.Game.IsPaused);

            d.Press("Return");
            d.Press("BackSpace");
            d.Frames(40);
            Assert.NotNull(Get(d.Game, "exitGameMessageScreen"));
            d.Frames(30);
            d.Press("z");
            d.Frames(100);
            Assert.Equal("Zone0Level0", d.Level.Level.Name);
            Assert.Equal(Ability.None, d.Player.Abilities);
            // Confirming the exit message from pause returns to the hub with no abilities and no
            // roots.
            Assert.Equal(0, d.Player.RootCount);
        }

        [Fact]
        public void EndingShowsStatsThenTheCreditsWalkReturnsToTheHub()
        {
            using var d = new GameDriver();
            d.Travel(ToZone4Level1);
            d.Travel("Zone4Level3", "Zone4Level5");
            var box = d.Level.ExitBoxes.Find(b => b.DestinationLevel == "CreditScreen");
            d.Teleport(box.Bounds.Center.X, box.Bounds.Y + 96);
            d.Press("x");
            var ending = Get(d.Game, "auxilliaryScreen");
            Assert.IsType<EndGameSequence>(ending);
            Assert.Contains("Total Number of Fails: 0", (string)Get(ending, "textFinal"));
            Assert.True(d.Game.GameSettings.HasBeaten);
            // Entering the credits exit shows the end stats with no fails, marks the game as
            // beaten, and stops the level countdown.
            Assert.False(((Countdown)Get(d.Game, "levelTimePressure")).IsRunning);
            d.Frames(40);
            d.Press("z");
            d.Frames(120);
            Assert.Null(Get(d.Game, "auxilliaryScreen"));
            Assert.Equal("CreditScreen", d.Level.Level.Name);
            d.Teleport(4300, 608);
            d.Down("Right");
            d.Frames(60);
            d.Up("Right");
            d.Frames(60);
            Assert.Equal("Zone0Level0", d.Level.Level.Name);
            Assert.Equal(Ability.None, d.Player.Abilities);
            // Walking right out of the credits level returns to the hub, clears abilities and
            // resets the big mushroom flag.
            Assert.False(QuestLogic.IsBigMushroomFound);
        }
    }
}
