// Stand-in for the Unity player (the host program, not available here): runs the
// [RuntimeInitializeOnLoadMethod] hooks in Unity's order, loads scene 0, then runs frames: Start,
// FixedUpdate, Update, coroutines, Invoke, LateUpdate, end of frame, destruction, and quitting.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine.Host
{
    public sealed class SceneEntry
    {
        public string Name;
        public Action Build;
    }

    public static class Player
    {
        public static readonly List<SceneEntry> Scenes = new List<SceneEntry>();

        /// <summary>Frames keep real time (60 a second) unless a test turns this off.</summary>
        public static bool Paced = true;

        public static bool HasQuit { get; private set; }

        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<(float at, Action action)> s_Timed = new List<(float, Action)>();
        static List<Action> s_EndOfFrame = new List<Action>();
        static readonly List<Invocation> s_Invokes = new List<Invocation>();
        static readonly MainThreadContext s_Context = new MainThreadContext();
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static bool s_QuitRequested;

        sealed class Invocation
        {
            public MonoBehaviour Target;
            public string Method;
            public float At;
            public float Repeat;
        }

        public static void AddScene(string name, Action build) => Scenes.Add(new SceneEntry { Name = name, Build = build });

        /// <summary>What the program's Resources folder holds, built in code when first loaded.</summary>
        public static void AddResource(string path, Func<Object> build) => Resources.Register(path, build);

        internal static float Realtime => (float)s_Clock.Elapsed.TotalSeconds;

        /// <summary>Runs the load hooks of the given assemblies in Unity's order around the load of scene 0.</summary>
        public static void Boot(params Assembly[] assemblies)
        {
            Attach();
            MethodInfo[] hooks = assemblies.SelectMany(SafeTypes)
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false)).ToArray();
            RuntimeInitializeLoadType[] before =
            {
                RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad
            };
            foreach (RuntimeInitializeLoadType type in before)
                RunHooks(hooks, type);
            if (Scenes.Count > 0)
                SceneManager.LoadNow(0, LoadSceneMode.Single);
            RunHooks(hooks, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>Makes the calling thread the main thread: continuations posted to it run during frames.</summary>
        public static void Attach() => SynchronizationContext.SetSynchronizationContext(s_Context);

        static IEnumerable<Type> SafeTypes(Assembly a)
        {
            try
            {
                return a.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        static void RunHooks(IEnumerable<MethodInfo> hooks, RuntimeInitializeLoadType type)
        {
            foreach (MethodInfo m in hooks.Where(h => h.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>().loadType == type))
            {
                try
                {
                    m.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                }
            }
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count && !HasQuit; i++)
                Frame();
        }

        /// <summary>Runs at the start of each frame, before Start and Update (the Input System's update).</summary>
        internal static event Action BeforeFrame;

        public static void Frame()
        {
            float frameStart = Realtime;
            Time.BeginFrame();
            BeforeFrame?.Invoke();
            s_Context.Drain();
            foreach (MonoBehaviour mb in Live())
            {
                if (!mb.m_Started && mb.isActiveAndEnabled)
                {
                    mb.m_Started = true;
                    Messages.Send(mb, "Start");
                }
            }

            Call("FixedUpdate");
            Call("Update");
            Coroutines.Tick(false);
            RunInvokes();
            RunTimed();
            Call("LateUpdate");
            Rendering.RenderPipelineManager.RenderFrame();
            s_Context.Drain();
            Coroutines.Tick(true);
            while (s_EndOfFrame.Count > 0)
            {
                List<Action> actions = s_EndOfFrame;
                s_EndOfFrame = new List<Action>();
                foreach (Action a in actions)
                    a();
            }

            if (s_QuitRequested)
                QuitNow();
            if (Paced)
            {
                int wait = (int)((1f / 60f - (Realtime - frameStart)) * 1000f);
                if (wait > 0)
                    Thread.Sleep(wait);
            }
        }

        static MonoBehaviour[] Live()
        {
            s_Behaviours.RemoveAll(b => !Object.IsAlive(b));
            return s_Behaviours.ToArray();
        }

        static void Call(string message)
        {
            foreach (MonoBehaviour mb in Live())
            {
                if (mb.m_Started && mb.isActiveAndEnabled)
                    Messages.Send(mb, message);
            }
        }

        internal static void Register(MonoBehaviour mb) => s_Behaviours.Add(mb);

        internal static void Later(float seconds, Action action) => s_Timed.Add((Time.time + seconds, action));

        internal static void EndOfFrame(Action action) => s_EndOfFrame.Add(action);

        /// <summary>Runs the action once the operation allows activation.</summary>
        internal static void WhenAllowed(AsyncOperation op, Action action)
        {
            if (op.allowSceneActivation)
                action();
            else
            {
                op.progress = 0.9f;
                s_Timed.Add((Time.time, () => WhenAllowed(op, action)));
            }
        }

        static void RunTimed()
        {
            foreach (var item in s_Timed.ToArray())
            {
                if (item.at <= Time.time)
                {
                    s_Timed.Remove(item);
                    item.action();
                }
            }
        }

        internal static void Invoke(MonoBehaviour target, string method, float time, float repeat) =>
            s_Invokes.Add(new Invocation { Target = target, Method = method, At = Time.time + time, Repeat = repeat });

        internal static void CancelInvoke(MonoBehaviour target, string method) =>
            s_Invokes.RemoveAll(i => ReferenceEquals(i.Target, target) && (method == null || i.Method == method));

        internal static bool IsInvoking(MonoBehaviour target, string method) =>
            s_Invokes.Any(i => ReferenceEquals(i.Target, target) && (method == null || i.Method == method));

        static void RunInvokes()
        {
            foreach (Invocation i in s_Invokes.ToArray())
            {
                if (!Object.IsAlive(i.Target))
                {
                    s_Invokes.Remove(i);
                    continue;
                }

                if (i.At > Time.time || !i.Target.isActiveAndEnabled)
                    continue;
                if (i.Repeat > 0f)
                    i.At += i.Repeat;
                else
                    s_Invokes.Remove(i);
                Messages.Send(i.Target, i.Method);
            }
        }

        /// <summary>Application.Quit: done at the end of the frame, if every wantsToQuit handler agrees.</summary>
        internal static void RequestQuit() => s_QuitRequested = true;

        static void QuitNow()
        {
            s_QuitRequested = false;
            if (!Application.AllowQuit())
                return;
            Application.RaiseQuitting();
            foreach (MonoBehaviour mb in Live())
                Messages.Send(mb, "OnApplicationQuit");
            PlayerPrefs.Save();
            HasQuit = true;
        }

        /// <summary>Lets frames run again after a quit, as a new run would (tests share one process).</summary>
        public static void Restart() => HasQuit = false;

        /// <summary>
        /// Starts a test from an empty world, as a new run of the program would: every scene object is
        /// destroyed, pending timers and invokes are dropped, and frames may run again.
        /// </summary>
        public static void Reset()
        {
            SceneManager.DestroyAll();
            Time.timeScale = 1f;
            s_Timed.Clear();
            s_Invokes.Clear();
            s_EndOfFrame.Clear();
            HasQuit = false;
        }

        /// <summary>
        /// Quits as the window's close does (end of input, the device's quit). A handler that refuses
        /// may quit again itself once its work is done (closing the platform session), so frames run
        /// until the player has quit, for up to two seconds of frames.
        /// </summary>
        public static void Quit()
        {
            RequestQuit();
            for (int i = 0; i < 120 && !HasQuit; i++)
                Frame();
        }

        /// <summary>Unity's main-thread synchronization context: posted continuations run during frames.</summary>
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly Queue<(SendOrPostCallback, object)> m_Queue = new Queue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state)
            {
                lock (m_Queue)
                    m_Queue.Enqueue((d, state));
            }

            public override void Send(SendOrPostCallback d, object state) => d(state);

            internal void Drain()
            {
                for (int n = 0; n < 10000; n++)
                {
                    (SendOrPostCallback d, object state) item;
                    lock (m_Queue)
                    {
                        if (m_Queue.Count == 0)
                            return;
                        item = m_Queue.Dequeue();
                    }

                    try
                    {
                        item.d(item.state);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}
