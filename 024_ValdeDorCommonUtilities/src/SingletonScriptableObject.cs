/*
 * Gives each ScriptableObject subclass one shared asset, found lazily in Resources. Each read of
 * Instance reuses the cached asset or loads it, then calls Init once on the asset it finds. If no
 * asset or more than one asset exists, an error is logged and Instance is null.
 */
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    public abstract class SingletonScriptableObject<T> : ScriptableObject where T : SingletonScriptableObject<T>
    {
        private static T instance;

        public static T Instance
        {
            get
            {
                SetUpInstance();
                return instance;
            }
        }

        protected virtual void Init() { }

        private static void SetUpInstance()
        {
            // Unity's bool check treats a destroyed asset as false, so it is looked up again.
            if (instance)
            {
                return;
            }

            instance = FindInstanceInResources();
            if (instance)
            {
                instance.Init();
            }
        }

        private static T FindInstanceInResources()
        {
            if (instance)
            {
                return null;
            }

            // The empty path searches every Resources folder for assets of type T.
            var items = Resources.LoadAll<T>("");
            if (items.Length == 0)
            {
                Debug.LogError($"There are no {typeof(T)} assets in the project. There should be exactly one.");
                return null;
            }

            // With more than one asset it is unclear which to use, so none is chosen.
            if (items.Length > 1)
            {
                Debug.LogError($"There are more than one {typeof(T)} assets in the project. There should be exactly one.");
                return null;
            }

            return items[0];
        }
    }
}
