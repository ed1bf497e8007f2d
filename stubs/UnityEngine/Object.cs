// Stand-in for UnityEngine.Object (Unity is not available here): the real object model. An object
// compares equal to null once destroyed; Instantiate deep-copies a GameObject tree and remaps the
// references inside it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int s_NextId = 1;
        static readonly List<Object> s_Live = new List<Object>();

        readonly int m_InstanceId;
        internal bool m_Destroyed;
        string m_Name = "";

        public Object()
        {
            // Instance IDs here count up from 1 for every object, assets and runtime objects
            // alike, whereas Unity gives objects created at runtime negative IDs.
            m_InstanceId = s_NextId++;
            lock (s_Live)
                s_Live.Add(this);
        }

        /// <summary>A component's name is its GameObject's.</summary>
        public string name
        {
            get => this is Component c && c.gameObject is GameObject go ? go.name : m_Name;
            set
            {
                if (this is Component c && c.gameObject is GameObject go)
                    go.name = value;
                else
                    m_Name = value ?? "";
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceId;

        public override int GetHashCode() => m_InstanceId;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);

        public override string ToString() => $"{name} ({GetType().FullName})";

        internal static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !IsAlive(a), bNull = !IsAlive(b);
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => IsAlive(o);

        internal static IEnumerable<Object> LiveObjects()
        {
            lock (s_Live)
            {
                s_Live.RemoveAll(o => o.m_Destroyed);
                return s_Live.ToArray();
            }
        }

        #region destroy

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj))
                return;
            if (t > 0f)
                Host.Player.Later(t, () => DestroyImmediate(obj));
            else
                Host.Player.EndOfFrame(() => DestroyImmediate(obj));
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj))
                return;
            // allowDestroyingAssets is ignored, so an asset is destroyed like any other object,
            // whereas Unity refuses to destroy an asset unless it is true.
            obj.OnDestroyObject();
        }

        internal virtual void OnDestroyObject()
        {
            m_Destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null)
                return;
            SceneManagement.SceneManager.MoveToDontDestroy(go.transform.root.gameObject);
        }

        #endregion

        #region find

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object =>
            FindObjectsOfType<T>(includeInactive).FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();

        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type, false).FirstOrDefault();

        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);

        public static Object[] FindObjectsOfType(Type type, bool includeInactive) =>
            LiveObjects().Where(o => type.IsInstanceOfType(o) && o.IsFindable(includeInactive)).ToArray();

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();

        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object =>
            FindObjectOfType<T>(inactive == FindObjectsInactive.Include);

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();

        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object =>
            FindObjectOfType<T>(inactive == FindObjectsInactive.Include);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();

        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsOfType<T>(inactive == FindObjectsInactive.Include);

        /// <summary>Scene objects are findable while active; assets (no GameObject) always.</summary>
        internal virtual bool IsFindable(bool includeInactive) => true;

        #endregion

        #region instantiate

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
            (T)Clone(original, parent, instantiateInWorldSpace, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone(original, parent, true, position, rotation);

        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);

        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null, null);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (!IsAlive(original))
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                Object copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            GameObject.BeginDeferAwake();
            try
            {
                var map = new Dictionary<Object, Object>();
                GameObject clone = CloneTree(sourceGo, map);
                clone.name = sourceGo.name + "(Clone)";
                foreach (var pair in map)
                {
                    if (pair.Key is Component src && !(src is Transform))
                        CopySerializedFields(src, pair.Value, map);
                }

                Transform t = clone.transform;
                if (parent != null)
                    t.SetParent(parent, worldStays);
                if (position.HasValue)
                    t.position = position.Value;
                if (rotation.HasValue)
                    t.rotation = rotation.Value;
                return map[original];
            }
            finally
            {
                GameObject.EndDeferAwake();
            }
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.transform.GetType());
            go.SetActiveNoMessages(source.activeSelf);
            go.tag = source.tag;
            go.layer = source.layer;
            map[source] = go;
            Transform st = source.transform, t = go.transform;
            map[st] = t;
            st.CopyTransformTo(t);
            foreach (Component c in source.GetComponentsList())
            {
                if (c is Transform)
                    continue;
                Component copy = go.AddComponentNoMessages(c.GetType());
                if (c is Behaviour b)
                    ((Behaviour)copy).SetEnabledNoMessages(b.enabled);
                map[c] = copy;
                GameObject.QueueWake(copy);
            }

            foreach (Transform child in st)
                CloneTree(child.gameObject, map).transform.SetParent(t, false);
            return go;
        }

        internal virtual Object CloneAsset()
        {
            var copy = (Object)Activator.CreateInstance(GetType(), true);
            CopySerializedFields(this, copy, new Dictionary<Object, Object>());
            return copy;
        }

        /// <summary>
        /// Copies what Unity serializes: public and [SerializeField] fields, arrays and lists of them and
        /// [Serializable] classes, remapping references to objects of the copied tree.
        /// </summary>
        internal static void CopySerializedFields(object source, object target, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in SerializedFields(source.GetType()))
                f.SetValue(target, CopyValue(f.GetValue(source), map, 0));
        }

        static readonly HashSet<Type> s_Core = new HashSet<Type>
        {
            typeof(object), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour),
            typeof(ScriptableObject), typeof(GameObject), typeof(Transform)
        };

        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static FieldInfo[] SerializedFields(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] fields))
                    return fields;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && !s_Core.Contains(t); t = t.BaseType)
                {
                    // A stand-in's own fields are its state and are all copied; the project's follow Unity's rule.
                    bool standIn = t.Assembly == typeof(Object).Assembly;
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsNotSerialized || standIn && typeof(Delegate).IsAssignableFrom(f.FieldType))
                            continue;
                        if (standIn || f.IsPublic || f.IsDefined(typeof(SerializeField), true) || f.IsDefined(typeof(SerializeReference), true))
                            list.Add(f);
                    }
                }

                return s_Fields[type] = list.ToArray();
            }
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                // A null field stays null in the copy, whereas Unity's serializer fills a null
                // public or [SerializeField] field of a [Serializable] class with a new default
                // instance (a [SerializeReference] field keeps null).
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case Delegate d when d.Target is Object target && map.TryGetValue(target, out Object mappedTarget):
                    // A listener on an object of the copied tree calls that object's copy, as a persistent listener does.
                    return Delegate.CreateDelegate(d.GetType(), mappedTarget, d.Method);
                case Delegate d when d.Target != null && d.Target.GetType().IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false):
                {
                    // A listener with bound arguments (a persistent listener's argument): the objects it holds become their copies.
                    object closure = Activator.CreateInstance(d.Target.GetType(), true);
                    foreach (FieldInfo f in d.Target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        f.SetValue(closure, CopyValue(f.GetValue(d.Target), map, depth + 1));
                    return Delegate.CreateDelegate(d.GetType(), closure, d.Method);
                }
                case string _:
                    return value;
                case Array array:
                {
                    var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                        copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                    return copy;
                }
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                        copy.Add(CopyValue(item, map, depth + 1));
                    return copy;
                }
            }

            Type type = value.GetType();
            // Beyond depth 8 the original value is shared rather than copied, whereas Unity's
            // serializer goes down to a depth of 10. A field whose class lacks [Serializable] also
            // ends up holding the original's instance; Unity does not serialize such a field, so
            // in Unity the copy keeps what its own initializer set.
            if (depth > 8 || type.IsPrimitive || type.IsEnum || !type.IsDefined(typeof(SerializableAttribute), false) || typeof(Delegate).IsAssignableFrom(type))
                return value;
            // As Unity's serializer, a class without a parameterless constructor is made without one.
            object clone = type.IsValueType ? value
                : type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            foreach (FieldInfo f in SerializedFields(type))
                f.SetValue(clone, CopyValue(f.GetValue(value), map, depth + 1));
            return clone;
        }

        #endregion
    }
}
