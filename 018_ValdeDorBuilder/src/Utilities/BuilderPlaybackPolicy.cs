using ValdeDor.Common.Utilities;

namespace ValdeDor.Builder.Utilities
{
    public static class BuilderPlaybackPolicy
    {
        // Edit Mode may switch chapters, but Play Mode owns the active graph.
        // Entry and exit stay locked until their coordinated transition completes.
        public static bool CanManuallyChangeChapter
        {
            get
            {
                // Reads the shared state each time, so the answer follows the current play state.
                var state = Singleton<StateData>.Instance;
                return !state.PlayModeActive
                    && !state.PlayModeTransitioning
                    && !state.PlayModeRestorationPending;
            }
        }
    }
}
