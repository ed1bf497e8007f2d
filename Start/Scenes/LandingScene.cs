// Scene 0, Landing: what the scene file would hold.
using UnityEngine;

namespace ValdeDor.Start.Scenes
{
    public static class LandingScene
    {
        public static void Build()
        {
            new GameObject("Landing");
        }
    }
}
