using System;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Timer for managing delays in repeated task
    /// Can be set to dirty for delayed execution
    /// </summary>
    [Serializable]
    public struct DirtyTickTimer
    {
        public float tickDuration;
        public float currentTickTimer;
        public bool isDirty;

        public DirtyTickTimer(float tickRate, float firstTickDelay = 0.0f)
        {
            // Clamped to avoid dividing by zero or a negative rate; at the floor one tick lasts
            // 10,000 seconds.
            tickRate = Math.Max(tickRate, 0.0001f);                                         // Provides a minimum tick rate
            // Rate is per second; a rate of 4 gives a duration of 0.25.
            tickDuration = 1.0f / tickRate;
            // The first tick can fire after this delay; 0 lets it fire on the first dirty TryTick.
            currentTickTimer = firstTickDelay;
            isDirty = false;
        }

        public void Reset()
        {
            currentTickTimer = 0;
            isDirty = false;
        }

        public void SetDirty()
        {
            isDirty = true;
        }

        /// <summary>
        /// The timer keeps counting down even while clean, so a SetDirty after a long idle fires on
        /// the next call. It fires at most once per tickDuration and only when dirty.
        /// </summary>
        public bool TryTick(float deltaTime)
        {
            currentTickTimer -= deltaTime;
            if (currentTickTimer <= 0 && isDirty)
            {
                // Set to a full duration instead of adding the overshoot, so leftover time is
                // dropped.
                currentTickTimer = tickDuration;
                isDirty = false;
                return true;
            }
            return false;
        }
    }
}
