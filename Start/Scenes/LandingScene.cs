// Scene 0, Landing: what the scene file holds. LandingManager routes to the next scene (or signs in
// from -u/-p/-d); Common restores the default assets and caps the frame rate; Initializer creates the
// IInitialize singletons; AnalyticsManager starts the services; FullscreenManager (kept across scenes)
// restores the stored screen mode and toggles it on F11.
using Analytics;
using UnityEngine;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Start.Scenes
{
    public static class LandingScene
    {
        public static void Build()
        {
            new GameObject("Initializer").AddComponent<Initializer>();
            new GameObject("Common").AddComponent<ValdeDor.Common.Manager.Main.Common>();
            new GameObject("AnalyticsManager").AddComponent<AnalyticsManager>();
            new GameObject("LandingManager").AddComponent<LandingManager>();
            new GameObject("FullscreenManager").AddComponent<FullscreenManager>();
        }
    }
}
