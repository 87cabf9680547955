/*
 * Drives the whole game through GameDriver to check the hub and what it opens: the splash prompt,
 * the Start Game, Options, Credits, Quit and Purchase doors, and the hub's core lore. Each test
 * starts its own game, types keys on its window with xdotool, lets a set number of frames run,
 * then reads private fields by reflection to check which screen, level or song is current.
 * Teleport spots are chosen so that the player stands in a door, and the asserts that follow
 * confirm which door it was.
 */
using System;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Media;
using PeltaTro.Components;
using PeltaTro.Elements;
using PeltaTro.Screens;
using Xunit;

namespace PeltaTro.Tests
{
    /// <summary>
    /// Tests in the same xunit collection never run at the same time, which matters here because
    /// every test types into whichever window has focus.
    /// </summary>
    [Collection("Game")]
    public class HubTests
    {
        static object Get(object o, string name) => GameDriver.Get(o, name);

        [Fact]
        public void SplashFadesInPromptsAndStartsTheHub()
        {
            // With skipSplash off, the driver never presses Z, so the splash is still the
            // auxiliary screen when the test starts.
            using var d = new GameDriver(skipSplash: false);
            var splash = Get(d.Game, "auxilliaryScreen");
            Assert.IsType<SplashScreen>(splash);
            // The prompt icon is still hidden after 100 frames and is shown by frame 300, which
            // sets the window in which it must appear.
            d.Frames(100);
            Assert.False((bool)Get(splash, "showIcon"));
            d.Frames(200);
            Assert.True((bool)Get(splash, "showIcon"));
            // No level is loaded until the prompt is answered.
            Assert.Null(Get(d.Game, "currentLevel"));
            d.Press("z");
            d.Frames(90);
            Assert.Null(Get(d.Game, "auxilliaryScreen"));
            Assert.Equal("Zone0Level0", Get(d.Game, "currentLevel"));
            Assert.Equal(OpacsGame.OpacMusic1, Get(d.Game, "currentSongId"));
            // After the 90 frames of fade, the title song plays and the game is fully opaque.
            Assert.Equal(1f, d.Game.Alpha);
        }

        /// <summary>
        /// Walks with an arrow key until a door shows, which must be Start Game, and enters it.
        /// </summary>
        static void WalkIntoStartGame(GameDriver d, string key)
        {
            var doors = (DoorsComponent)Get(d.Game, "doors");
            d.Down(key);
            // The loop gives up after 200 frames; if no door has shown by then, reading Type on
            // the null door throws and the test fails.
            for (int i = 0; i < 200 && doors.IntersectedDoor == null; i++)
                d.Frames(1);
            d.Up(key);
            Assert.Equal(DoorType.StartGameDoor, doors.IntersectedDoor.Type);
            d.Press("x");
            d.Frames(90);
            Assert.Equal("Zone1Corridor", Get(d.Game, "currentLevel"));
        }

        [Fact]
        public void WalkingToStartGameShowsItsDoorAndXLoadsZone1Corridor()
        {
            using var d = new GameDriver();
            var doors = (DoorsComponent)Get(d.Game, "doors");
            Assert.Null(doors.IntersectedDoor);
            WalkIntoStartGame(d, "Right");
            var level = (LevelComponent)Get(d.Game, "level");
            Assert.Equal("Zone1Corridor", level.Level.Name);
            // The player lands on Zone1Corridor's spawn point 0, at that point's X plus 32.
            Assert.Equal(level.SpawnPoints[0].Location.X + 32, d.Game.World.Player.Position.X);
            Assert.False(doors.Visible);
        }

        [Fact]
        public void OptionsKeepWithAAndDropWithBThenLedgesLeadBackUpToStartGame()
        {
            using var d = new GameDriver();
            d.Teleport(1888, 1056);
            d.Press("x");
            Assert.IsType<OptionsScreen>(Get(d.Game, "auxilliaryScreen"));
            d.Frames(40);
            d.Press("Left");
            d.Press("Left");
            d.Press("Down");
            d.Press("Left");
            // These presses change two settings, and Z keeps them. The asserts then expect music
            // at 0.8, sound effects at 0.9, and the media player's volume following the music
            // setting.
            d.Press("z");
            d.Frames(40);
            Assert.Null(Get(d.Game, "auxilliaryScreen"));
            Assert.Equal(0.8f, d.Game.GameSettings.MusicVolume, 3);
            Assert.Equal(0.9f, d.Game.GameSettings.SoundEffectVolume, 3);
            Assert.Equal(0.8f, MediaPlayer.Volume, 3);

            d.Press("x");
            d.Frames(40);
            d.Press("Right");
            // This time C leaves the screen after Right was pressed, and music stays at 0.8, so
            // the change is dropped.
            d.Press("c");
            d.Frames(40);
            Assert.Null(Get(d.Game, "auxilliaryScreen"));
            Assert.Equal(0.8f, d.Game.GameSettings.MusicVolume, 3);

            // Walk right past the lowest ledge, then jump left from ledge to ledge up to the
            // upper platform and walk on to Start Game.
            var p = d.Game.World.Player;
            d.Down("Right");
            for (int i = 0; i < 300 && p.Position.X < 2976; i++)
                d.Frames(1);
            d.Up("Right");
            d.Frames(20);
            // For each ledge, jump with Z and hold Left until X falls below the ledge's mark.
            // After 40 frames to land, Y must be more than 100 smaller, meaning the player has
            // climbed.
            foreach (float x in new[] { 2816f, 2560f, 2304f, 2048f })
            {
                float y = p.Position.Y;
                d.Press("z");
                d.Down("Left");
                for (int i = 0; i < 100 && p.Position.X > x; i++)
                    d.Frames(1);
                d.Up("Left");
                d.Frames(40);
                Assert.True(p.Position.Y < y - 100);
            }
            WalkIntoStartGame(d, "Left");
        }

        [Fact]
        public void CreditsCloseOnBAndTheTitleMusicReturns()
        {
            using var d = new GameDriver();
            d.Teleport(1632, 1056);
            d.Press("x");
            Assert.IsType<CreditsScreen>(Get(d.Game, "auxilliaryScreen"));
            // While the credits show, the song switches to OpacMusic7; closing them with C brings
            // back OpacMusic1.
            Assert.Equal(OpacsGame.OpacMusic7, Get(d.Game, "currentSongId"));
            d.Frames(40);
            d.Press("c");
            d.Frames(40);
            Assert.Null(Get(d.Game, "auxilliaryScreen"));
            Assert.Equal(OpacsGame.OpacMusic1, Get(d.Game, "currentSongId"));
        }

        [Fact]
        public void QuitAsksFirstThenLeavesAfterTheEndOfTrialPrompt()
        {
            using var d = new GameDriver();
            d.Teleport(3040, 1056);
            d.Press("x");
            Assert.NotNull(Get(d.Game, "quitGameMessageScreen"));
            d.Frames(30);
            d.Press("c");
            d.Frames(40);
            Assert.Null(Get(d.Game, "quitGameMessageScreen"));
            // Cancelling must also detach the message box from the input service's B event, not
            // just clear the field.
            AssertUnbound<MessageBoxScreen>(d, "BPressed");
            Assert.False(d.IsExiting);
            d.Press("x");
            d.Frames(30);
            d.Press("z");
            d.Frames(40);
            Assert.IsType<EndOfTrialScreen>(Get(d.Game, "auxilliaryScreen"));
            // Confirming with Z only brings up the end-of-trial screen; the game starts exiting
            // only after C on that screen.
            Assert.False(d.IsExiting);
            d.Frames(30);
            d.Press("c");
            d.Frames(40);
            Assert.True(d.IsExiting);
        }

        [Fact]
        public void PurchaseSignsInButStaysInTrial()
        {
            using var d = new GameDriver();
            d.Teleport(2144, 1056);
            var doors = (DoorsComponent)Get(d.Game, "doors");
            Assert.Equal(DoorType.PurchaseDoor, doors.IntersectedDoor.Type);
            d.Press("x");
            d.Frames(10);
            // Entering the door signs a gamer in on PlayerIndex.One, yet no purchase is left
            // running and trial mode stays on.
            Assert.NotNull(Gamer.SignedInGamers[Microsoft.Xna.Framework.PlayerIndex.One]);
            var purchaser = Get(d.Game, "purchaser");
            Assert.False((bool)Get(purchaser, "isPurchasing"));
            Assert.True(Guide.IsTrialMode);
            Assert.Equal(DoorType.PurchaseDoor, doors.IntersectedDoor.Type);
        }

        [Fact]
        public void HubCoreOpensItsLoreAndAClosesIt()
        {
            using var d = new GameDriver();
            var level = (LevelComponent)Get(d.Game, "level");
            d.Teleport(1312, 352);
            // The hub core is lit on arrival, and X opens it with the level's own LoreData.
            Assert.True(level.CoreLit);
            d.Press("x");
            Assert.True(d.Game.LoreActive);
            var lore = (LoreScreen)Get(d.Game, "loreScreen");
            Assert.Equal(level.Level.LoreData, lore.LoreText);
            d.Frames(40);
            d.Press("x");
            // A second X while the lore is open keeps the same screen object instead of opening a
            // new one.
            Assert.Same(lore, Get(d.Game, "loreScreen"));
            d.Press("z");
            d.Frames(40);
            Assert.False(d.Game.LoreActive);
            AssertUnbound<LoreScreen>(d, "APressed");
        }

        /// <summary>
        /// A screen that has closed no longer handles the input service's presses.
        /// </summary>
        static void AssertUnbound<T>(GameDriver d, string inputEvent)
        {
            // The event's backing delegate is read by name; a null delegate means no handlers and
            // is treated as an empty invocation list.
            var handlers = (Delegate)Get(Get(d.Game, "input"), inputEvent);
            Assert.DoesNotContain(handlers?.GetInvocationList() ?? Array.Empty<Delegate>(), h => h.Target is T);
        }
    }
}
