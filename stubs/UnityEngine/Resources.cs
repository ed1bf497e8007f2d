// Stand-in for UnityEngine.Resources and TextAsset (Unity is not available here): assets the start
// registers (prefabs built in code) and data files shipped in the program's Resources folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;

        public TextAsset() : this("")
        {
        }

        public TextAsset(string text)
        {
            m_Bytes = Encoding.UTF8.GetBytes(text ?? "");
        }

        internal TextAsset(byte[] bytes)
        {
            m_Bytes = bytes;
        }

        public string text => Encoding.UTF8.GetString(m_Bytes);

        public byte[] bytes => m_Bytes;

        public long dataSize => m_Bytes.Length;

        public override string ToString() => text;
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Func<Object>> s_Factories = new Dictionary<string, Func<Object>>();
        static readonly Dictionary<string, Object> s_Loaded = new Dictionary<string, Object>();

        /// <summary>The start registers what its Resources folder would hold; the asset is built on first load.</summary>
        internal static void Register(string path, Func<Object> factory) => s_Factories[path] = factory;

        static string FolderPath => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type type)
        {
            Object asset = Get(path);
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(type))
                return go.GetComponent(type);
            return type.IsInstanceOfType(asset) ? asset : null;
        }

        static Object Get(string path)
        {
            if (s_Loaded.TryGetValue(path, out Object cached) && cached != null)
                return cached;
            Object asset = null;
            if (s_Factories.TryGetValue(path, out Func<Object> factory))
                asset = SceneManagement.SceneManager.BuildAsset(factory);
            else if (Directory.Exists(Path.GetDirectoryName(Path.Combine(FolderPath, path))))
            {
                string file = Directory.GetFiles(Path.GetDirectoryName(Path.Combine(FolderPath, path)), Path.GetFileName(path) + ".*").FirstOrDefault();
                if (file != null)
                    asset = new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) };
            }

            if (asset != null)
                s_Loaded[path] = asset;
            return asset;
        }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();

        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));

        public static Object[] LoadAll(string path, Type type)
        {
            string prefix = path.Length == 0 ? "" : path.TrimEnd('/') + "/";
            IEnumerable<string> paths = s_Factories.Keys.Where(k => k.StartsWith(prefix));
            if (Directory.Exists(Path.Combine(FolderPath, path)))
            {
                paths = paths.Concat(Directory.GetFiles(Path.Combine(FolderPath, path), "*", SearchOption.AllDirectories)
                    .Select(f => Path.ChangeExtension(Path.GetRelativePath(FolderPath, f), null).Replace('\\', '/')));
            }

            return paths.Distinct().Select(p => Load(p, type)).Where(o => o != null).ToArray();
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));

        public static ResourceRequest LoadAsync(string path, Type type)
        {
            // The load runs synchronously and the request is already complete when it is returned,
            // unlike Unity, which loads in the background over later frames.
            var request = new ResourceRequest { asset = Load(path, type) };
            request.Complete();
            return request;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);

        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }

        /// <summary>
        /// Empty body: the asset is not freed and stays cached in s_Loaded, unlike Unity, which
        /// unloads it from memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload)
        {
        }
    }
}
