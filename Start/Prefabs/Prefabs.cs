// The prefabs and assets of the build's Resources folder, built in code as the prefab files would
// hold them, registered under the paths the code loads them by.
namespace ValdeDor.Start.Prefabs
{
    public static class Prefabs
    {
        public static void Register()
        {
            CorePrefabs.Register();
            PanelPrefabs.Register();
        }
    }
}
