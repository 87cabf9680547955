using System;

namespace PeltaTro.Utilities
{
    /// <summary>
    /// A one-shot timer advanced by the caller: Go starts it at Duration, Update counts it down,
    /// and TimeOut is raised once when it reaches zero. Abort stops it without raising TimeOut.
    /// </summary>
    public class Countdown
    {
        public Countdown(TimeSpan duration)
        {
            Duration = duration;
        }

        public TimeSpan Duration { get; set; }
        public TimeSpan Remaining { get; private set; }
        public bool IsRunning { get; private set; }

        public event EventHandler TimeOut;

        public void Go()
        {
            Remaining = Duration;
            IsRunning = true;
        }

        public void Abort()
        {
            IsRunning = false;
        }

        public void Update(TimeSpan elapsed)
        {
            if (!IsRunning)
                return;
            Remaining -= elapsed;
            if (Remaining <= TimeSpan.Zero)
            {
                Remaining = TimeSpan.Zero;
                IsRunning = false;
                if (TimeOut != null)
                    TimeOut(this, EventArgs.Empty);
            }
        }
    }
}
