// The scenes of the build, in build-index order, as Unity's build settings list them, and what the
// build's Resources folder holds.
using UnityEngine;
using UnityEngine.Host;
using ValdeDor.Common.Assets.CAS;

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
            Player.AddResource("CasSettings", () => Program.ConnectCas(ScriptableObject.CreateInstance<CasSettings>()));
            Player.AddScene("Landing", LandingScene.Build);
            Player.AddScene("Login", LoginScene.Build);
            Player.AddScene("AssetServer", AssetServerScene.Build);
            Player.AddScene("Builder", BuilderScene.Build);
            Prefabs.Prefabs.Register();
        }
    }
}
