// Stand-in for UnityEngine.GameObject (Unity is not available here): components, activation with
// its messages (Awake, OnEnable, OnDisable, OnDestroy), scenes, tags and layers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        readonly List<Component> m_Components = new List<Component>();
        bool m_ActiveSelf = true;
        string m_Tag = "Untagged";
        internal SceneManagement.SceneData m_Scene;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, typeof(Transform))
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            var transform = (Transform)Activator.CreateInstance(transformType, true);
            transform.Attach(this);
            m_Components.Add(transform);
            m_Scene = SceneManagement.SceneManager.SceneForNewObjects;
            m_Scene.AddRoot(this);
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t))
                    AddComponent(t);
            }
        }

        public Transform transform => (Transform)m_Components[0];

        public GameObject gameObject => this;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_ActiveSelf || SceneManagement.SceneManager.IsAsset(m_Scene))
                    return false;
                Transform parent = transform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public string tag
        {
            get => m_Tag;
            // This stub stores any string, tags that were never defined included. Unity throws
            // when given a tag that is not defined.
            set => m_Tag = value;
        }

        /// <summary>
        /// This stub accepts any int. Unity keeps the layer in the range 0 to 31 and logs an error
        /// for a value outside it.
        /// </summary>
        public int layer { get; set; }

        public bool isStatic { get; set; }

        public SceneManagement.Scene scene => m_Scene.Handle;

        public bool CompareTag(string tag) => m_Tag == tag;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value)
                return;
            bool wasActive = activeInHierarchy;
            m_ActiveSelf = value;
            if (activeInHierarchy != wasActive)
                PropagateActive(value);
        }

        internal void SetActiveNoMessages(bool value) => m_ActiveSelf = value;

        /// <summary>Sends activation messages down the hierarchy after this object's active state changed.</summary>
        internal void PropagateActive(bool nowActive)
        {
            foreach (Component c in m_Components.ToArray())
            {
                if (nowActive)
                    c.Wake();
                else
                    c.Sleep();
            }

            foreach (Transform child in transform)
            {
                if (child.gameObject.m_ActiveSelf)
                    child.gameObject.PropagateActive(nowActive);
            }
        }

        #region components

        internal List<Component> GetComponentsList() => m_Components;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
                return ReplaceTransform(componentType);
            Component c = AddComponentNoMessages(componentType);
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type t in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (t != null && GetComponent(t) == null && !t.IsAbstract)
                        AddComponent(t);
                }
            }

            if (s_DeferAwake > 0)
                QueueWake(c);
            else if (activeInHierarchy)
                c.Wake();
            return c;
        }

        /// <summary>Adding a RectTransform (or a UI component that requires one) swaps the object's Transform, as in Unity.</summary>
        Transform ReplaceTransform(Type transformType)
        {
            Transform old = transform;
            if (transformType.IsInstanceOfType(old))
                return old;
            var t = (Transform)Activator.CreateInstance(transformType, true);
            t.Attach(this);
            t.TakeOver(old);
            m_Components[0] = t;
            return t;
        }

        internal Component AddComponentNoMessages(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.Attach(this);
            m_Components.Add(c);
            return c;
        }

        internal void RemoveComponent(Component c) => m_Components.Remove(c);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => m_Components.FirstOrDefault(c => Object.IsAlive(c) && type.IsInstanceOfType(c));

        public Component GetComponent(string type) => m_Components.FirstOrDefault(c => Object.IsAlive(c) && c.GetType().Name == type);

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && (!(component is Object o) || o != null);
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }

        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public Component[] GetComponents(Type type) => m_Components.Where(c => Object.IsAlive(c) && type.IsInstanceOfType(c)).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive) =>
            GetComponentsInChildren(type, includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var result = new List<Component>();
            CollectInChildren(type, includeInactive, result);
            return result.ToArray();
        }

        void CollectInChildren(Type type, bool includeInactive, List<Component> result)
        {
            if (!includeInactive && !activeInHierarchy)
                return;
            result.AddRange(GetComponents(type));
            foreach (Transform child in transform)
                child.gameObject.CollectInChildren(type, includeInactive, result);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);

        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);

        public Component GetComponentInParent(Type type, bool includeInactive) =>
            GetComponentsInParent(type, includeInactive).FirstOrDefault();

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive) => GetComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray();

        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInParent<T>(includeInactive));
        }

        public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
        {
            var result = new List<Component>();
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                    result.AddRange(t.gameObject.GetComponents(type));
            }

            return result.ToArray();
        }

        #endregion

        #region messages

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);

        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);

        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (Component c in m_Components.ToArray())
            {
                if (c is MonoBehaviour mb && Object.IsAlive(mb))
                    received |= Messages.Send(mb, methodName, value);
            }

            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError($"SendMessage {methodName} has no receiver!");
        }

        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            // This stub ignores the options argument and sends with DontRequireReceiver at every
            // level. So no error is logged when nothing up the chain receives, unlike Unity, which
            // logs one for RequireReceiver.
            for (Transform t = transform; t != null; t = t.parent)
                t.gameObject.SendMessage(methodName, value, SendMessageOptions.DontRequireReceiver);
        }

        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            // Every object, this one and each descendant, is sent DontRequireReceiver, so the
            // options argument never leads to an error here. Unity logs one when RequireReceiver
            // finds no receiver in the whole hierarchy.
            SendMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
            foreach (Transform child in transform)
                child.gameObject.BroadcastMessage(methodName, parameter, options);
        }

        #endregion

        #region find

        public static GameObject CreatePrimitive(PrimitiveType type) => Mesh.CreatePrimitiveObject(type);

        public static GameObject Find(string name)
        {
            foreach (Object o in LiveObjects())
            {
                if (o is GameObject go && go.activeInHierarchy && (go.name == name || name.Contains('/') && go.transform.HasPath(name)))
                    return go;
            }

            return null;
        }

        public static GameObject FindWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();

        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);

        /// <summary>
        /// This stub gives an empty array for a tag that is not defined, and FindWithTag then gives
        /// null. Unity throws when given a tag that is not defined.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            LiveObjects().OfType<GameObject>().Where(go => go.activeInHierarchy && go.m_Tag == tag).ToArray();

        // Prefabs (the assets scene) are never found, as Unity finds only objects in scenes.
        internal override bool IsFindable(bool includeInactive) =>
            !SceneManagement.SceneManager.IsAsset(m_Scene) && (includeInactive || activeInHierarchy);

        #endregion

        #region awake deferral

        static int s_DeferAwake;
        static readonly List<Component> s_Pending = new List<Component>();

        /// <summary>While deferred (a scene or prefab is being built), new components wait for their Awake.</summary>
        internal static void BeginDeferAwake() => s_DeferAwake++;

        internal static void QueueWake(Component c) => s_Pending.Add(c);

        internal static void EndDeferAwake()
        {
            if (--s_DeferAwake > 0)
                return;
            Component[] pending = s_Pending.ToArray();
            s_Pending.Clear();
            foreach (Component c in pending)
            {
                if (Object.IsAlive(c) && c.gameObject.activeInHierarchy)
                    c.Wake();
            }
        }

        #endregion

        internal override void OnDestroyObject()
        {
            if (m_Destroyed)
                return;
            foreach (Transform child in transform.Cast<Transform>().ToArray())
                child.gameObject.OnDestroyObject();
            bool active = activeInHierarchy;
            foreach (Component c in m_Components.ToArray().Reverse())
            {
                if (active)
                    c.Sleep();
                c.DestroyComponent(false);
            }

            transform.DetachFromParent();
            m_Scene?.RemoveRoot(this);
            base.OnDestroyObject();
        }
    }

    public enum SendMessageOptions
    {
        RequireReceiver,
        DontRequireReceiver
    }
}
