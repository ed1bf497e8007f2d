// Stand-in for UnityEngine.Time (Unity is not available here): frame time advanced by the player,
// a fixed 1/60 s a frame (scaled by timeScale); real time from a clock.
namespace UnityEngine
{
    public static class Time
    {
        const float Step = 1f / 60f;

        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static double timeAsDouble { get; private set; }
        public static double unscaledTimeAsDouble { get; private set; }
        public static float time => (float)timeAsDouble;
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float smoothDeltaTime => deltaTime;
        public static float realtimeSinceStartup => Host.Player.Realtime;
        public static double realtimeSinceStartupAsDouble => Host.Player.Realtime;

        internal static void BeginFrame()
        {
            frameCount++;
            unscaledDeltaTime = Step;
            deltaTime = Step * timeScale;
            unscaledTimeAsDouble += unscaledDeltaTime;
            timeAsDouble += deltaTime;
        }
    }
}
