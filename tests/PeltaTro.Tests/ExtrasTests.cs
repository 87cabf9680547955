using System;
using System.Reflection;
using Microsoft.Xna.Framework.GamerServices;
using OpacsData;
using PeltaTro.Components;
using PeltaTro.Elements;
using PeltaTro.Screens;
using Xunit;

namespace PeltaTro.Tests
{
    /// <summary>
    /// The secret door lies behind the trial check: these tests set the Guide stand-in to paid.
    /// </summary>
    [Collection("Game")]
    public class ExtrasTests : IDisposable
    {
        /// <summary>
        /// Reaches a private static field by name. If that field is renamed, GetField returns null
        /// and the SetValue calls throw.
        /// </summary>
        static readonly FieldInfo TrialField = typeof(Guide).GetField("isTrialMode", BindingFlags.NonPublic | BindingFlags.Static);

        public ExtrasTests()
        {
            TrialField.SetValue(null, false);
        }

        public void Dispose()
        {
            TrialField.SetValue(null, true);
        }

        static object Get(object o, string name) => GameDriver.Get(o, name);

        static void EnterSecretDoor(GameDriver d)
        {
            d.Teleport(2144, 1056);
            var doors = (DoorsComponent)Get(d.Game, "doors");
            Assert.Equal(DoorType.ExtrasDoor, doors.IntersectedDoor.Type);
            d.Press("x");
        }

        [Fact]
        public void SecretDoorRefusesBeforeTheGameIsBeaten()
        {
            using var d = new GameDriver();
            EnterSecretDoor(d);
            var box = (MessageBoxScreen)Get(d.Game, "unworthyMessageScreen");
            Assert.Equal("You have not proven yourself yet", box.Text);
            d.Frames(30);
            d.Press("c");
            d.Frames(40);
            // Both fields being null means that the refusal box has closed and no extras screen
            // was opened in its place.
            Assert.Null(Get(d.Game, "unworthyMessageScreen"));
            Assert.Null(Get(d.Game, "auxilliaryScreen"));
        }

        [Fact]
        public void SecretDoorOpensTheExtrasWhenBeaten()
        {
            using var d = new GameDriver();
            d.Game.GameSettings.HasBeaten = true;
            EnterSecretDoor(d);
            var extras = Get(d.Game, "auxilliaryScreen");
            Assert.IsType<ExtrasScreen>(extras);
            Assert.Equal(0, Get(extras, "currentSelection"));
            var model = (Microsoft.Xna.Framework.Graphics.Model)Get(extras, "opacSentir");
            Assert.Contains("Take 001", ((SkinningData)model.Tag).AnimationClips.Keys);
            d.Frames(30);
            var player = (AnimationPlayer)Get(extras, "animationPlayer");
            // After 30 frames the clip time must have moved off zero, which shows that the screen
            // advances its animation player each frame.
            Assert.NotEqual(TimeSpan.Zero, (TimeSpan)Get(player, "currentTime"));

            d.Press("Down");
            d.Press("Right");
            Assert.Equal(2, Get(extras, "currentSelection"));
            d.Press("Up");
            d.Press("Left");
            d.Press("Left");
            // From selection 2, the moves Up, Left and Left end on 6. The next assert shows that
            // Right from 6 wraps around to 0.
            Assert.Equal(6, Get(extras, "currentSelection"));
            d.Press("Right");
            Assert.Equal(0, Get(extras, "currentSelection"));
            d.Press("c");
            d.Frames(40);
            Assert.Null(Get(d.Game, "auxilliaryScreen"));
        }
    }
}
