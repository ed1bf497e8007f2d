using System;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Timer for running a repeated task at a fixed rate from a per-frame update.
    /// </summary>
    [Serializable]
    public struct TickTimer
    {
        public float tickDuration;
        public float currentTickTimer;
        public float allowedMissedTicks;

        public TickTimer(float ticksPerSecond, float allowedMissedTicks = 0.0f)
        {
            // Clamped to avoid dividing by zero or a negative rate, as in DirtyTickTimer.
            ticksPerSecond = Math.Max(ticksPerSecond, 0.0001f);
            // Rate is per second; a rate of 10 gives a duration of 0.1.
            tickDuration = 1.0f / ticksPerSecond;
            this.allowedMissedTicks = Math.Max(allowedMissedTicks, 0.0f);
            // The first call ticks; setting this higher delays the first tick.
            currentTickTimer = 0.0f;
        }

        /// <summary>
        /// Returns true when a tick is due. After a long frame at most allowedMissedTicks ticks are
        /// made up on the following calls; with 0 the missed time is dropped.
        /// </summary>
        public bool TryTick(float deltaTime)
        {
            currentTickTimer -= deltaTime;
            if (currentTickTimer > 0)
            {
                return false;
            }

            // Example: duration 0.1, one allowed miss, a 0.35 s frame: the timer is at -0.35, gets
            // one duration back (-0.25) and is held at 0, so the next call ticks once more.
            currentTickTimer = Math.Max(currentTickTimer + tickDuration, tickDuration * (1.0f - allowedMissedTicks));
            return true;
        }
    }
}
