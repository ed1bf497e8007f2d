// Stand-in for Unity's coroutine scheduler and yield instructions (Unity is not available here):
// null, WaitForSeconds[Realtime], WaitForEndOfFrame, WaitUntil/While, nested IEnumerator,
// Coroutine, AsyncOperation and CustomYieldInstruction, resumed by the player's frames.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal string m_MethodName;
        internal bool m_Done;
        internal Func<bool> m_Ready;
        internal bool m_EndOfFrame;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>
    /// Coroutines.Step has no case for this class, so it falls to the default one and resumes on
    /// the next frame. Unity instead resumes it after the next physics step.
    /// </summary>
    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntil = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f)
                    m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntil;
                if (!wait)
                    m_WaitUntil = -1f;
                return wait;
            }
        }

        public override void Reset() => m_WaitUntil = -1f;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;

        public WaitUntil(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;

        public WaitWhile(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting => m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        bool m_IsDone;
        Action<AsyncOperation> m_Completed;

        public bool isDone => m_IsDone;

        public float progress { get; internal set; }

        public int priority { get; set; }

        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (m_IsDone)
                    value(this);
                else
                    m_Completed += value;
            }
            remove => m_Completed -= value;
        }

        internal void Complete()
        {
            progress = 1f;
            m_IsDone = true;
            m_Completed?.Invoke(this);
            m_Completed = null;
        }
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var c = new Coroutine { m_Owner = owner, m_MethodName = methodName };
            c.m_Stack.Push(routine);
            s_Running.Add(c);
            Step(c);
            return c;
        }

        static void Step(Coroutine c)
        {
            c.m_Ready = null;
            c.m_EndOfFrame = false;
            while (!c.m_Done)
            {
                if (c.m_Stack.Count == 0)
                {
                    c.m_Done = true;
                    break;
                }

                IEnumerator top = c.m_Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, c.m_Owner);
                    c.m_Done = true;
                    break;
                }

                if (!more)
                {
                    c.m_Stack.Pop();
                    continue;
                }

                int frame = Time.frameCount;
                switch (top.Current)
                {
                    case IEnumerator nested when !(nested is CustomYieldInstruction):
                        c.m_Stack.Push(nested);
                        continue;
                    case CustomYieldInstruction custom:
                        c.m_Ready = () => Time.frameCount > frame && !custom.keepWaiting;
                        break;
                    case WaitForSeconds wait:
                        float until = Time.time + wait.m_Seconds;
                        c.m_Ready = () => Time.frameCount > frame && Time.time >= until;
                        break;
                    case WaitForEndOfFrame _:
                        c.m_EndOfFrame = true;
                        break;
                    case Coroutine other:
                        c.m_Ready = () => other.m_Done;
                        break;
                    case AsyncOperation op:
                        c.m_Ready = () => op.isDone;
                        break;
                    default:
                        c.m_Ready = () => Time.frameCount > frame;
                        break;
                }

                return;
            }

            s_Running.Remove(c);
        }

        /// <summary>Resumes the coroutines whose wait is over: the normal pass after Update, or the end-of-frame pass.</summary>
        internal static void Tick(bool endOfFrame)
        {
            foreach (Coroutine c in s_Running.ToArray())
            {
                if (c.m_Done || c.m_EndOfFrame != endOfFrame)
                    continue;
                if (!Object.IsAlive(c.m_Owner) || !c.m_Owner.gameObject.activeInHierarchy)
                {
                    Stop(c);
                    continue;
                }

                if (endOfFrame || c.m_Ready == null || c.m_Ready())
                    Step(c);
            }
        }

        internal static void Stop(Coroutine c)
        {
            if (c == null)
                return;
            c.m_Done = true;
            s_Running.Remove(c);
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in s_Running.ToArray())
            {
                if (c.m_Owner == owner && c.m_Stack.Count > 0 && c.m_Stack.ToArray()[c.m_Stack.Count - 1] == routine)
                    Stop(c);
            }
        }

        internal static void Stop(MonoBehaviour owner, string methodName)
        {
            foreach (Coroutine c in s_Running.ToArray())
            {
                if (ReferenceEquals(c.m_Owner, owner) && c.m_MethodName == methodName)
                    Stop(c);
            }
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_Running.ToArray())
            {
                if (ReferenceEquals(c.m_Owner, owner))
                    Stop(c);
            }
        }
    }
}
