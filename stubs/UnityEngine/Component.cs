// Stand-in for UnityEngine.Component, Behaviour, MonoBehaviour and ScriptableObject (Unity is not
// available here): the component life cycle and its messages, coroutines, Invoke and SendMessage.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        GameObject m_GameObject;
        internal bool m_Awoken;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject?.transform;

        public string tag
        {
            get => m_GameObject.tag;
            set => m_GameObject.tag = value;
        }

        /// <summary>What the device's screen shows of this component (texts, states), if anything.</summary>
        internal virtual string DeviceText => null;

        internal void Attach(GameObject go)
        {
            m_GameObject = go;
        }

        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public Component GetComponent(string type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_GameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => m_GameObject.GetComponentInChildren(type);
        public Component GetComponentInChildren(Type type, bool includeInactive) => m_GameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_GameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => m_GameObject.GetComponentInParent(type);
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInParent(includeInactive, results);

        public void SendMessage(string methodName) => m_GameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => m_GameObject.SendMessage(methodName, value);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => m_GameObject.SendMessage(methodName, value, options);
        public void SendMessage(string methodName, SendMessageOptions options) => m_GameObject.SendMessage(methodName, options);
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) =>
            m_GameObject.SendMessageUpwards(methodName, value, options);
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) =>
            m_GameObject.BroadcastMessage(methodName, parameter, options);

        /// <summary>The object became active in the hierarchy: Awake once, then OnEnable.</summary>
        internal virtual void Wake()
        {
            m_Awoken = true;
        }

        /// <summary>The object became inactive in the hierarchy.</summary>
        internal virtual void Sleep()
        {
        }

        internal virtual void DestroyComponent(bool detach)
        {
            m_Destroyed = true;
            if (detach)
                m_GameObject.RemoveComponent(this);
        }

        internal override void OnDestroyObject()
        {
            if (this is Transform)
            {
                m_GameObject.OnDestroyObject();
                return;
            }

            if (m_GameObject.activeInHierarchy)
                Sleep();
            DestroyComponent(true);
        }

        internal override bool IsFindable(bool includeInactive) => m_GameObject.IsFindable(includeInactive);
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        // OnEnable and OnDisable alternate: a behaviour an OnEnable has just enabled (an object
        // activated from inside another's OnEnable) is not enabled again by the activation under way.
        bool m_EnableSent;

        internal void SendEnabled()
        {
            if (m_EnableSent)
                return;
            m_EnableSent = true;
            OnBecameEnabled();
        }

        internal void SendDisabled()
        {
            if (!m_EnableSent)
                return;
            m_EnableSent = false;
            OnBecameDisabled();
        }

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value)
                    return;
                m_Enabled = value;
                if (!m_Awoken || !gameObject.activeInHierarchy)
                    return;
                if (value)
                    SendEnabled();
                else
                    SendDisabled();
            }
        }

        public bool isActiveAndEnabled => m_Enabled && m_Awoken && gameObject.activeInHierarchy;

        internal void SetEnabledNoMessages(bool value) => m_Enabled = value;

        internal virtual void OnBecameEnabled()
        {
        }

        internal virtual void OnBecameDisabled()
        {
        }

        internal override void Wake()
        {
            base.Wake();
            if (m_Enabled)
                SendEnabled();
        }

        internal override void Sleep()
        {
            if (m_Enabled && m_Awoken)
                SendDisabled();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Started;

        public bool useGUILayout { get; set; } = true;

        [NonSerialized] System.Threading.CancellationTokenSource m_DestroyCancellation;

        /// <summary>Cancelled when the behaviour is destroyed.</summary>
        public System.Threading.CancellationToken destroyCancellationToken =>
            (m_DestroyCancellation ??= new System.Threading.CancellationTokenSource()).Token;

        public static void print(object message) => Debug.Log(message);

        internal override void Wake()
        {
            if (!m_Awoken)
            {
                m_Awoken = true;
                Host.Player.Register(this);
                Messages.Send(this, "Awake");
                if (m_Destroyed || !gameObject.activeInHierarchy)
                    return;
            }

            if (enabled)
                SendEnabled();
        }

        internal override void OnBecameEnabled() => Messages.Send(this, "OnEnable");

        internal override void OnBecameDisabled() => Messages.Send(this, "OnDisable");

        internal override void Sleep()
        {
            base.Sleep();
            Coroutines.StopAll(this);
        }

        internal override void DestroyComponent(bool detach)
        {
            CancelInvoke();
            Coroutines.StopAll(this);
            if (m_Awoken)
                Messages.Send(this, "OnDestroy");
            m_DestroyCancellation?.Cancel();
            base.DestroyComponent(detach);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
                throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }

            return Coroutines.Start(this, routine, null);
        }

        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);

        /// <summary>
        /// When no method has that name, this throws MissingMethodException, and an inactive object
        /// gives null with no error logged, whereas Unity logs an error in both cases.
        /// </summary>
        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo m = Messages.Find(GetType(), methodName);
            if (m == null)
                throw new MissingMethodException(GetType().Name, methodName);
            var routine = (IEnumerator)m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value });
            if (!gameObject.activeInHierarchy)
                return null;
            return Coroutines.Start(this, routine, methodName);
        }

        public void StopCoroutine(Coroutine routine) => Coroutines.Stop(routine);

        public void StopCoroutine(IEnumerator routine) => Coroutines.Stop(this, routine);

        public void StopCoroutine(string methodName) => Coroutines.Stop(this, methodName);

        public void StopAllCoroutines() => Coroutines.StopAll(this);

        public void Invoke(string methodName, float time) => Host.Player.Invoke(this, methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate) => Host.Player.Invoke(this, methodName, time, repeatRate);

        public void CancelInvoke() => Host.Player.CancelInvoke(this, null);

        public void CancelInvoke(string methodName) => Host.Player.CancelInvoke(this, methodName);

        public bool IsInvoking() => Host.Player.IsInvoking(this, null);

        public bool IsInvoking(string methodName) => Host.Player.IsInvoking(this, methodName);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }

        public void SetDirty()
        {
        }

        internal override void OnDestroyObject()
        {
            Messages.Send(this, "OnDisable");
            Messages.Send(this, "OnDestroy");
            base.OnDestroyObject();
        }
    }

    /// <summary>Finds and calls Unity's message methods (private or public, declared anywhere up the class chain).</summary>
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue((type, name), out MethodInfo method))
                    return method;
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition)
                        {
                            method = m;
                            if (m.GetParameters().Length == 0)
                                break;
                        }
                    }
                }

                return s_Cache[(type, name)] = method;
            }
        }

        /// <summary>Calls the message if the object has it; exceptions are logged as Unity does.</summary>
        internal static bool Send(Object target, string name, object arg = null)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null)
                return false;
            try
            {
                object result = m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
                // Here any message whose method returns IEnumerator is started as a coroutine,
                // Awake included, whereas Unity does not run Awake as a coroutine.
                if (result is IEnumerator routine && target is MonoBehaviour mb && mb.gameObject.activeInHierarchy)
                    Coroutines.Start(mb, routine, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
            }

            return true;
        }
    }
}
