/*
 * Position moves linearly in Update by elapsed time over the mode's duration. Enter and Exit only
 * change Mode, so a fade reversed halfway resumes from the current Position and does not restart
 * at 0 or 1. Every finished fade goes through Finish, which snaps Position to the end value, sets
 * the resting mode and raises TransitionComplete. The Immediate methods reach that same end at
 * once, without animating.
 */
using System;
using Microsoft.Xna.Framework;

namespace PeltaTro.Utilities
{
    /// <summary>
    /// Fades a Position between 0 (hidden) and 1 (fully shown). A new manager starts Entering at
    /// 0; TransitionComplete reports the mode just reached, Normal after an enter and Off after an
    /// exit.
    /// </summary>
    public class TransitionManager
    {
        public enum TransitionMode
        {
            Off,
            Entering,
            Normal,
            Exiting,
            /// <summary>
            /// These names share Off's value, so a check against any of them also matches Off.
            /// </summary>
            Exit = Off,
            Out = Off,
            NotVisible = Off
        }

        public TimeSpan EnterDuration { get; set; } = TimeSpan.FromSeconds(0.5);
        public TimeSpan ExitDuration { get; set; } = TimeSpan.FromSeconds(0.5);
        public TransitionMode Mode { get; private set; } = TransitionMode.Entering;
        public float Position { get; private set; }

        public float Alpha
        {
            get { return Position; }
        }

        public event EventHandler<TransitionEventArgs> TransitionComplete;

        public void Enter()
        {
            Mode = TransitionMode.Entering;
        }

        public void Exit()
        {
            Mode = TransitionMode.Exiting;
        }

        /// <summary>
        /// Jumps straight to fully shown; raises TransitionComplete only when notify is set.
        /// </summary>
        public void EnterImmediate(bool notify)
        {
            Finish(1f, TransitionMode.Normal, notify);
        }

        public void ExitImmediate(bool notify)
        {
            Finish(0f, TransitionMode.Off, notify);
        }

        public void Update(GameTime gameTime)
        {
            if (Mode == TransitionMode.Entering)
            {
                // For example, at EnterDuration 0.5 s and 1/60 s frames each step adds about
                // 0.033, so the fade ends after about 30 updates.
                Position += Step(gameTime.ElapsedGameTime, EnterDuration);
                // Overshoot is clamped to exactly 1 by Finish. Calling Enter while already Normal
                // leaves Position at 1, so the next Update finishes at once and raises
                // TransitionComplete with Normal again.
                if (Position >= 1f)
                    Finish(1f, TransitionMode.Normal, true);
            }
            else if (Mode == TransitionMode.Exiting)
            {
                Position -= Step(gameTime.ElapsedGameTime, ExitDuration);
                if (Position <= 0f)
                    Finish(0f, TransitionMode.Off, true);
            }
        }

        private static float Step(TimeSpan elapsed, TimeSpan duration)
        {
            // A zero or negative duration yields a full step of 1, so the fade completes in a
            // single Update and the division by zero never happens.
            return duration > TimeSpan.Zero ? (float)(elapsed.TotalSeconds / duration.TotalSeconds) : 1f;
        }

        private void Finish(float position, TransitionMode mode, bool notify)
        {
            Position = position;
            Mode = mode;
            if (notify && TransitionComplete != null)
                TransitionComplete(this, new TransitionEventArgs(mode));
        }
    }

    public class TransitionEventArgs : EventArgs
    {
        public TransitionEventArgs(TransitionManager.TransitionMode mode)
        {
            Mode = mode;
        }

        public TransitionManager.TransitionMode Mode { get; private set; }
    }
}
