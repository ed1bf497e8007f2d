// Stand-in for UnityEngine.SceneManagement (Unity is not available here): scenes by build index,
// built by the start's scene classes; loading swaps scenes and keeps DontDestroyOnLoad objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        static int s_NextHandle = 1;
        internal readonly List<GameObject> m_Roots = new List<GameObject>();
        internal readonly string m_Name;
        internal readonly int m_BuildIndex;
        internal readonly int m_Handle = s_NextHandle++;
        internal bool m_Loaded;

        internal SceneData(string name, int buildIndex)
        {
            m_Name = name;
            m_BuildIndex = buildIndex;
        }

        internal Scene Handle => new Scene(this);

        internal void AddRoot(GameObject go)
        {
            if (!m_Roots.Contains(go))
                m_Roots.Add(go);
        }

        internal void RemoveRoot(GameObject go) => m_Roots.Remove(go);

        internal int IndexOfRoot(GameObject go) => m_Roots.IndexOf(go);

        internal void MoveRoot(GameObject go, int index)
        {
            m_Roots.Remove(go);
            m_Roots.Insert(Math.Clamp(index, 0, m_Roots.Count), go);
        }
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly SceneData m_Data;

        internal Scene(SceneData data)
        {
            m_Data = data;
        }

        public string name => m_Data?.m_Name;

        public int buildIndex => m_Data?.m_BuildIndex ?? -1;

        public int handle => m_Data?.m_Handle ?? 0;

        public bool isLoaded => m_Data != null && m_Data.m_Loaded;

        /// <summary>
        /// A fixed pattern built from the scene name, not the scene's real asset path as Unity
        /// reports it.
        /// </summary>
        public string path => m_Data == null ? null : $"Assets/Scenes/{m_Data.m_Name}.unity";

        public int rootCount => m_Data?.m_Roots.Count ?? 0;

        public bool IsValid() => m_Data != null;

        public GameObject[] GetRootGameObjects() => m_Data?.m_Roots.Where(g => g != null).ToArray() ?? new GameObject[0];

        public void GetRootGameObjects(List<GameObject> roots)
        {
            roots.Clear();
            roots.AddRange(GetRootGameObjects());
        }

        public bool Equals(Scene other) => m_Data == other.m_Data;

        public override bool Equals(object obj) => obj is Scene s && Equals(s);

        public override int GetHashCode() => handle;

        public static bool operator ==(Scene a, Scene b) => a.Equals(b);

        public static bool operator !=(Scene a, Scene b) => !a.Equals(b);
    }

    public static class SceneManager
    {
        static readonly List<SceneData> s_Loaded = new List<SceneData>();
        static SceneData s_Active = new SceneData("Untitled", -1) { m_Loaded = true };
        static SceneData s_Loading;
        static SceneData s_DontDestroy;
        static readonly SceneData s_Assets = new SceneData("Assets", -1);

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static int sceneCount => s_Loaded.Count;

        public static int sceneCountInBuildSettings => Host.Player.Scenes.Count;

        internal static SceneData SceneForNewObjects => s_Loading ?? s_Active;

        /// <summary>Objects of the asset scene (prefabs) are never active: they wake only in their copies.</summary>
        internal static bool IsAsset(SceneData scene) => scene == s_Assets;

        internal static Object BuildAsset(Func<Object> factory)
        {
            SceneData previous = s_Loading;
            s_Loading = s_Assets;
            try
            {
                return factory();
            }
            finally
            {
                s_Loading = previous;
            }
        }

        internal static void MoveToDontDestroy(GameObject root)
        {
            s_DontDestroy ??= new SceneData("DontDestroyOnLoad", -1) { m_Loaded = true };
            if (root.m_Scene == s_DontDestroy || root.transform.parent != null)
                return;
            root.m_Scene.RemoveRoot(root);
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                t.gameObject.m_Scene = s_DontDestroy;
            s_DontDestroy.AddRoot(root);
        }

        /// <summary>The loaded scenes' roots, with the untitled scene's while no scene has been loaded.</summary>
        internal static IEnumerable<GameObject> AllRoots() =>
            (s_Loaded.Contains(s_Active) ? s_Loaded : s_Loaded.Prepend(s_Active)).Concat(s_DontDestroy != null ? new[] { s_DontDestroy } : new SceneData[0]).SelectMany(s => s.m_Roots.ToArray());

        /// <summary>Destroys every scene object, DontDestroyOnLoad ones too, and leaves an empty untitled scene.</summary>
        internal static void DestroyAll()
        {
            foreach (GameObject go in AllRoots().ToArray())
                Object.DestroyImmediate(go);
            s_Loaded.Clear();
            s_Active = new SceneData("Untitled", -1) { m_Loaded = true };
        }

        public static Scene GetActiveScene() => s_Active.Handle;

        public static bool SetActiveScene(Scene scene)
        {
            SceneData data = s_Loaded.FirstOrDefault(s => s.Handle == scene);
            if (data == null)
                return false;
            Scene previous = s_Active.Handle;
            s_Active = data;
            activeSceneChanged?.Invoke(previous, scene);
            return true;
        }

        public static Scene GetSceneAt(int index) => s_Loaded[index].Handle;

        public static Scene GetSceneByName(string name) => s_Loaded.FirstOrDefault(s => s.m_Name == name)?.Handle ?? default;

        public static Scene GetSceneByBuildIndex(int buildIndex) => s_Loaded.FirstOrDefault(s => s.m_BuildIndex == buildIndex)?.Handle ?? default;

        /// <summary>
        /// A target scene that is not loaded, or an object that is not a root, makes this silently
        /// do nothing. Unity reports an error in these cases instead.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            SceneData data = s_Loaded.FirstOrDefault(s => s.Handle == scene);
            if (data == null || go.transform.parent != null)
                return;
            go.m_Scene.RemoveRoot(go);
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                t.gameObject.m_Scene = data;
            data.AddRoot(go);
        }

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadSceneAsync(sceneBuildIndex, mode);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadSceneAsync(sceneName, mode);

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            int index = Host.Player.Scenes.FindIndex(s => s.Name == sceneName || sceneName.EndsWith("/" + s.Name));
            if (index < 0)
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }

            return LoadSceneAsync(index, mode);
        }

        /// <summary>The load happens between frames, as in Unity, so the caller finishes its frame first.</summary>
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= Host.Player.Scenes.Count)
            {
                Debug.LogError($"Scene with build index {sceneBuildIndex} couldn't be loaded because it is not in the build settings.");
                return null;
            }

            var op = new AsyncOperation();
            Host.Player.EndOfFrame(() => Host.Player.WhenAllowed(op, () =>
            {
                LoadNow(sceneBuildIndex, mode);
                op.Complete();
            }));
            return op;
        }

        /// <summary>
        /// Any loaded scene may be unloaded here, even the last one, and an operation is always
        /// returned. Unity refuses to unload the last loaded scene and returns null for a scene it
        /// can't unload.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var op = new AsyncOperation();
            Host.Player.EndOfFrame(() =>
            {
                SceneData data = s_Loaded.FirstOrDefault(s => s.Handle == scene);
                if (data != null)
                    Unload(data);
                op.Complete();
            });
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        /// <summary>Builds the scene with the start's builder; components wake once the whole scene stands.</summary>
        internal static void LoadNow(int buildIndex, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData old in s_Loaded.ToArray())
                    Unload(old);
                if (s_Active.m_BuildIndex < 0 && s_Active.m_Name == "Untitled")
                {
                    foreach (GameObject go in s_Active.m_Roots.ToArray())
                        Object.DestroyImmediate(go);
                }
            }

            Host.SceneEntry entry = Host.Player.Scenes[buildIndex];
            var data = new SceneData(entry.Name, buildIndex);
            s_Loaded.Add(data);
            s_Loading = data;
            GameObject.BeginDeferAwake();
            try
            {
                entry.Build();
            }
            finally
            {
                s_Loading = null;
                data.m_Loaded = true;
                if (mode == LoadSceneMode.Single)
                {
                    Scene previous = s_Active.Handle;
                    s_Active = data;
                    activeSceneChanged?.Invoke(previous, data.Handle);
                }

                GameObject.EndDeferAwake();
            }

            sceneLoaded?.Invoke(data.Handle, mode);
        }

        static void Unload(SceneData data)
        {
            foreach (GameObject go in data.m_Roots.ToArray())
                Object.DestroyImmediate(go);
            data.m_Loaded = false;
            s_Loaded.Remove(data);
            sceneUnloaded?.Invoke(data.Handle);
        }
    }
}
