// Stand-in for UnityEngine.Events (Unity is not available here): UnityAction delegates and
// UnityEvent with listeners added in code (what a scene's persistent listeners would be, too).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    [Serializable]
    public abstract class UnityEventBase
    {
        List<Delegate> m_Listeners = new List<Delegate>();

        protected void Add(Delegate listener)
        {
            if (listener != null)
                m_Listeners.Add(listener);
        }

        protected void Remove(Delegate listener) => m_Listeners.Remove(listener);

        /// <summary>A persistent listener of a void method: called without the event's arguments.</summary>
        internal void AddVoid(UnityAction listener) => Add(listener);

        /// <summary>
        /// In this stub this clears every listener, including those added through AddVoid that
        /// stand for persistent ones. Unity's RemoveAllListeners removes only the listeners added
        /// from script.
        /// </summary>
        public void RemoveAllListeners() => m_Listeners.Clear();

        /// <summary>
        /// This stub always gives 0. Unity counts the persistent listeners set up on the event in
        /// the Inspector.
        /// </summary>
        public int GetPersistentEventCount() => 0;

        /// <summary>Calls a snapshot of the listeners; an exception is logged and the others still run, as in Unity.</summary>
        protected void Call(params object[] args)
        {
            foreach (Delegate d in m_Listeners.ToArray())
            {
                try
                {
                    d.DynamicInvoke(d.Method.GetParameters().Length == 0 ? null : args);
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() => Call();
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) => Call(arg0);
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) => Call(arg0, arg1);
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) => Call(arg0, arg1, arg2);
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2, T3> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2, T3> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2, T3> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3) => Call(arg0, arg1, arg2, arg3);
    }
}
