// Scene 1, Login: what the scene file holds. LoginManager and its sections join when they build
// (README, "Left out of the build"); until then the scene holds only its root.
using UnityEngine;

namespace ValdeDor.Start.Scenes
{
    public static class LoginScene
    {
        public static void Build()
        {
            new GameObject("Login");
        }
    }
}
