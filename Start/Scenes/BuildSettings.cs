// The scenes of the build, in build-index order, as Unity's build settings list them.
using UnityEngine.Host;

namespace ValdeDor.Start.Scenes
{
    public static class BuildSettings
    {
        static bool s_Registered;

        public static void Register()
        {
            if (s_Registered)
                return;
            s_Registered = true;
            Player.AddScene("Landing", LandingScene.Build);
        }
    }
}
