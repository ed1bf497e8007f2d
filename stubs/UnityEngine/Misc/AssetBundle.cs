// Stand-in for UnityEngine.AssetBundle (Unity is not available here): there is no bundle format
// here, so no file loads as a bundle.
namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        AssetBundle()
        {
        }

        /// <summary>Null, as for a file that is not a bundle.</summary>
        public static AssetBundle LoadFromFile(string path) => null;

        public T[] LoadAllAssets<T>() where T : Object => new T[0];

        public void Unload(bool unloadAllLoadedObjects) => DestroyImmediate(this);
    }
}
