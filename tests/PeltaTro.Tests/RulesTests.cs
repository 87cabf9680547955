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
            var queue = new ButtonQueue();
            queue.AddButton(Buttons.B);
            queue.AddButton(Buttons.X);
            foreach (var b in new[] { Buttons.Y, Buttons.A, Buttons.LeftTrigger, Buttons.A })
                queue.AddButton(b);
            Assert.Equal(5, queue.Count);
            Assert.Equal("YALTA", queue.CurrentCode);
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
            var half = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(0.5));

            Assert.Equal(TransitionManager.TransitionMode.Entering, t.Mode);
            t.Update(half);
            Assert.Equal(0.5f, t.Position);
            Assert.Empty(reported);
            t.Update(half);
            Assert.Equal(new[] { TransitionManager.TransitionMode.Normal }, reported);
            t.Update(half);
            Assert.Single(reported);

            t.Exit();
            t.Update(half);
            Assert.Equal(0f, t.Alpha);
            Assert.Equal(TransitionManager.TransitionMode.Off, reported[1]);
            Assert.Equal(TransitionManager.TransitionMode.Exit, reported[1]);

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
            c.Update(TimeSpan.FromSeconds(2));
            Assert.Equal(0, timeouts);
            c.Go();
            c.Update(TimeSpan.FromSeconds(0.6));
            Assert.True(c.IsRunning);
            c.Update(TimeSpan.FromSeconds(0.6));
            c.Update(TimeSpan.FromSeconds(0.6));
            Assert.Equal(1, timeouts);
            c.Go();
            c.Abort();
            c.Update(TimeSpan.FromSeconds(2));
            Assert.Equal(1, timeouts);
        }
    }
}
