/*
 * Unit tests for the input, transition, countdown and skeletal animation components. Each test
 * builds its component directly, drives it with fixed time steps or button presses, and checks
 * state or raised events after every step.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using PeltaTro.Components;
using PeltaTro.Utilities;
using Xunit;

namespace PeltaTro.Tests
{
    public class RulesTests
    {
        [Fact]
        public void ButtonQueueSpellsYaltaFromTheLastFivePresses()
        {
            // Six presses go in, but the code keeps only the last five letters of the spelled
            // sequence: B X Y A LT A spells BXYALTA, giving YALTA, because LeftTrigger adds two
            // letters.
            var queue = new ButtonQueue();
            queue.AddButton(Buttons.B);
            queue.AddButton(Buttons.X);
            foreach (var b in new[] { Buttons.Y, Buttons.A, Buttons.LeftTrigger, Buttons.A })
                queue.AddButton(b);
            Assert.Equal(5, queue.Count);
            Assert.Equal("YALTA", queue.CurrentCode);
            // A further X pushes the front letter out: BXYALTAX ends in ALTAX.
            queue.AddButton(Buttons.X);
            Assert.Equal("ALTAX", queue.CurrentCode);
        }

        [Fact]
        public void TransitionReportsNormalAfterEnterAndOffAfterExit()
        {
            var t = new TransitionManager();
            t.EnterDuration = TimeSpan.FromSeconds(1);
            t.ExitDuration = TimeSpan.FromSeconds(0.5);
            var reported = new System.Collections.Generic.List<TransitionManager.TransitionMode>();
            t.TransitionComplete += (s, e) => reported.Add(e.Mode);
            // Each update advances 0.5 s, so the 1 s enter takes two steps and the 0.5 s exit
            // takes one.
            var half = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(0.5));

            Assert.Equal(TransitionManager.TransitionMode.Entering, t.Mode);
            t.Update(half);
            Assert.Equal(0.5f, t.Position);
            Assert.Empty(reported);
            // The second half step finishes the enter, which raises exactly one Normal event.
            t.Update(half);
            Assert.Equal(new[] { TransitionManager.TransitionMode.Normal }, reported);
            // A further update once Normal has been reached must not raise the event again.
            t.Update(half);
            Assert.Single(reported);

            t.Exit();
            // A single half step covers the whole 0.5 s exit, leaving the screen fully
            // transparent.
            t.Update(half);
            Assert.Equal(0f, t.Alpha);
            Assert.Equal(TransitionManager.TransitionMode.Off, reported[1]);
            Assert.Equal(TransitionManager.TransitionMode.Exit, reported[1]);

            // The immediate enter jumps straight to the full position and raises no completion
            // event, so the count stays at two.
            t.EnterImmediate(false);
            Assert.Equal(1f, t.Position);
            Assert.Equal(2, reported.Count);
        }

        [Fact]
        public void CountdownTimesOutOnceAndAbortStopsIt()
        {
            var c = new Countdown(TimeSpan.FromSeconds(1));
            int timeouts = 0;
            c.TimeOut += (s, e) => timeouts++;
            // Time passed before Go is ignored, so no timeout fires.
            c.Update(TimeSpan.FromSeconds(2));
            Assert.Equal(0, timeouts);
            c.Go();
            c.Update(TimeSpan.FromSeconds(0.6));
            Assert.True(c.IsRunning);
            // The total reaches 1.2 s against a 1 s limit here, so it fires once; the next 0.6 s
            // must not fire it again.
            c.Update(TimeSpan.FromSeconds(0.6));
            c.Update(TimeSpan.FromSeconds(0.6));
            Assert.Equal(1, timeouts);
            // Aborting right after a restart stops the timer, so even 2 s later the count is
            // unchanged.
            c.Go();
            c.Abort();
            c.Update(TimeSpan.FromSeconds(2));
            Assert.Equal(1, timeouts);
        }
    

        [Fact]
        public void AnimationPlayerPosesChildBonesAndLoops()
        {
            // Root, Spine 5 up, Head 3 up; the clip lifts the spine to 6 at one second.
            var data = new OpacsData.SkinningData();
            data.SkeletonHierarchy.AddRange(new[] { -1, 0, 1 });
            foreach (var y in new[] { 0f, 5f, 3f })
                data.BindPose.Add(Matrix.CreateTranslation(0, y, 0));
            foreach (var y in new[] { 0f, 5f, 8f })
                data.InverseBindPose.Add(Matrix.CreateTranslation(0, -y, 0));
            var clip = new OpacsData.AnimationClip { Duration = TimeSpan.FromSeconds(2) };
            clip.Keyframes.Add(new OpacsData.Keyframe { Bone = 1, Time = TimeSpan.Zero, Transform = Matrix.CreateTranslation(0, 5, 0) });
            clip.Keyframes.Add(new OpacsData.Keyframe { Bone = 1, Time = TimeSpan.FromSeconds(1), Transform = Matrix.CreateTranslation(0, 6, 0) });
            var player = new OpacsData.AnimationPlayer(data);
            player.StartClip(clip);

            // At 0.5 s the 0 s keyframe still holds the spine at 5, so the head sits at 0+5+3=8
            // and its inverse bind of -8 cancels it to identity.
            player.Update(TimeSpan.FromSeconds(0.5), true, Matrix.Identity);
            Assert.Equal(Matrix.Identity, player.GetSkinTransforms()[2]);
            // At 1.1 s the 1 s keyframe lifts the spine to 6, so the head reaches 9, one above
            // bind, and the root shift of 10 on x gives (10, 1, 0).
            player.Update(TimeSpan.FromSeconds(0.6), true, Matrix.CreateTranslation(10, 0, 0));
            Assert.Equal(new Vector3(10, 1, 0), player.GetSkinTransforms()[2].Translation);
            // At 2.1 s the 2 s clip wraps back to its start, so the spine returns to 5 and the
            // head skin transform to identity.
            player.Update(TimeSpan.FromSeconds(1), true, Matrix.Identity);
            Assert.Equal(Matrix.Identity, player.GetSkinTransforms()[2]);
        }
    }
}
