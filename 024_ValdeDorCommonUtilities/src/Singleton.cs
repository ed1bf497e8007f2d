using System;

namespace ValdeDor.Common.Utilities
{
    public abstract class Singleton<T> where T : class
    {
        /// <summary>
        /// Lazy gives thread-safe, one-time creation on first access to Instance.
        /// </summary>
        private static readonly Lazy<T> s_instance = new Lazy<T>(() => CreateInstanceOfT());
        public static T Instance => s_instance.Value;

        private static T CreateInstanceOfT()
        {
            // CreateInstance is only allowed on types that can be assigned to
            // the returned object so we can safely cast this
            return Activator.CreateInstance(typeof(T), true) as T;
        }
    }
}
