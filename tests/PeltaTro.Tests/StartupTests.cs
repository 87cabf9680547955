/*
 * Integration tests that run the whole game through GameDriver. They check that options saved in
 * one run load in the next from the same data folder. They also check the error screen's message
 * box, clicked by a background task, and how settings storage behaves when no device is picked.
 * Private fields are read by reflection through Get. The shared "Game" collection keeps these
 * tests from running in parallel with each other.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;
using PeltaTro.Storage;
using PeltaTro.Screens;
using Xunit;

namespace PeltaTro.Tests
{
    [Collection("Game")]
    public class StartupTests
    {
        static object Get(object o, string name) => GameDriver.Get(o, name);

        [Fact]
        public void OptionsAreKeptAcrossStarts()
        {
            string home;
            using (var d = new GameDriver())
            {
                home = d.DataHome;
                // Pressing x at this spot opens the options screen, as the second run confirms.
                d.Teleport(1888, 1056);
                d.Press("x");
                d.Frames(40);
                // Starting from the default of 1, one Left takes music to 0.9, Down moves to sound
                // effects, and two Lefts take them to 0.8.
                d.Press("Left");
                d.Press("Down");
                d.Press("Left");
                d.Press("Left");
                d.Press("z");
                d.Frames(40);
            }
            // The settings file must exist once the first game is disposed, so that the second
            // game can read it back.
            Assert.True(File.Exists(Path.Combine(home, "PeltaTro", "Settings.xml")));
            using (var d = new GameDriver(dataHome: home))
            {
                Assert.Equal(0.9f, d.Game.GameSettings.MusicVolume, 3);
                Assert.Equal(0.8f, d.Game.GameSettings.SoundEffectVolume, 3);
                d.Teleport(1888, 1056);
                d.Press("x");
                var options = Get(d.Game, "auxilliaryScreen");
                Assert.IsType<OptionsScreen>(options);
                Assert.Equal(0.9f, (float)Get(options, "MusicVolume"), 3);
            }
        }

        /// <summary>
        /// The Guide box blocks the game until a button is clicked; a helper clicks it.
        /// </summary>
        [Theory]
        [InlineData(715, false)]
        [InlineData(563, true)]
        public void ErrorScreenOffersExitAndDetails(int buttonX, bool exits)
        {
            using var game = new ExceptionGame(new InvalidOperationException("content missing"));
            bool answered = false;
            // RunFrame blocks while the box is open, so a background task clicks at (buttonX, 279)
            // every 1.5 s until the frame returns.
            var click = Task.Run(() =>
            {
                while (!answered)
                {
                    System.Threading.Thread.Sleep(1500);
                    if (!answered)
                        GameDriver.Xdotool($"mousemove {buttonX} 279 click 1");
                }
            });
            GameDriver.RunFrame(game);
            answered = true;
            click.Wait();
            // The extra frames let the chosen button take effect before the exit state is checked.
            for (int i = 0; i < 3; i++)
                GameDriver.RunFrame(game);
            Assert.Equal(exits, GameDriver.HasExited(game));
            Assert.Equal(!exits, (bool)Get(game, "displayException"));
            // Exactly one gamer services component must be registered.
            Assert.Single(game.Components, c => c is GamerServicesComponent);
        }

        [Fact]
        public void StorageWithoutADeviceWaitsForNothingAndKeepsTheDefaults()
        {
            var guideVisible = typeof(Guide).GetProperty("IsVisible");
            // The visible flag is set through reflection so that Initialize runs while the Guide
            // reports itself open, then cleared for the code that follows.
            guideVisible.SetValue(null, true);
            SettingsStorage.Initialize();
            guideVisible.SetValue(null, false);
            Assert.False(SettingsStorage.IsGettingDevice);

            // A cancelled selector hands back no device.
            SettingsStorage.SelectorCallback(Task.FromResult<StorageDevice>(null));
            // With no device, loading falls back to the defaults, whose music volume is 1.
            Assert.Equal(1f, SettingsStorage.LoadSettings("Settings.xml").MusicVolume);
            SettingsStorage.Initialize();
        }
    }
}
