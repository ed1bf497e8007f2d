using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Gives plain classes Unity's per-frame hooks, coroutines and delayed calls. One hidden
    /// MonoBehaviour, kept across scene loads, runs them all; it is created on first use.
    /// </summary>
    public static class Lifecycle
    {
        private static readonly List<Action> s_update = new List<Action>();
        private static readonly List<Action> s_lateUpdate = new List<Action>();
        private static LifecycleBehaviour s_runner;

        private static LifecycleBehaviour Runner
        {
            get
            {
                // Unity's null test also covers a runner destroyed since it was made.
                if (s_runner == null)
                {
                    var go = new GameObject(nameof(Lifecycle)) { hideFlags = HideFlags.HideAndDontSave };
                    Object.DontDestroyOnLoad(go);
                    s_runner = go.AddComponent<LifecycleBehaviour>();
                }

                return s_runner;
            }
        }

        /// <summary>
        /// Runs the action every frame, during Update, until it is removed. Adding the same action
        /// twice runs it twice.
        /// </summary>
        public static void OnUpdate(Action action)
        {
            _ = Runner;
            s_update.Add(action);
        }

        public static void OnUpdateRemove(Action action) => s_update.Remove(action);

        /// <summary>
        /// Runs the action every frame, during LateUpdate, until it is removed.
        /// </summary>
        public static void OnLateUpdate(Action action)
        {
            _ = Runner;
            s_lateUpdate.Add(action);
        }

        public static void OnLateUpdateRemove(Action action) => s_lateUpdate.Remove(action);

        public static Coroutine StartCoroutine(IEnumerator routine) => Runner.StartCoroutine(routine);

        /// <summary>
        /// A null coroutine, or one that already ended, is ignored.
        /// </summary>
        public static void StopCoroutine(Coroutine routine)
        {
            if (routine != null && s_runner != null)
            {
                s_runner.StopCoroutine(routine);
            }
        }

        /// <summary>
        /// Runs the action once, after the given number of seconds of game time.
        /// </summary>
        public static void Invoke(float seconds, Action action) => Runner.StartCoroutine(InvokeAfter(seconds, action));

        private static IEnumerator InvokeAfter(float seconds, Action action)
        {
            yield return new WaitForSeconds(seconds);
            action();
        }

        /// <summary>
        /// A copy is walked, so actions may add or remove actions while running; one removed
        /// during the pass is skipped if it has not run yet. An action that throws is logged and
        /// the rest still run.
        /// </summary>
        private static void Run(List<Action> actions)
        {
            foreach (var action in actions.ToArray())
            {
                if (!actions.Contains(action))
                {
                    continue;
                }

                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }

        private sealed class LifecycleBehaviour : MonoBehaviour
        {
            private void Update() => Run(s_update);
            private void LateUpdate() => Run(s_lateUpdate);
        }
    }
}
