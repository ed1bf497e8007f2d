/*
 * Static entry point that creates the single StepRunnerService before the first scene loads and
 * exposes it and its runner. Calling Initialize again reinitializes the existing service instead
 * of creating a second one. The bindings provider falls back to
 * StepBehaviorBindingsDataHandler.Instance until SetBindingsProvider supplies another, and passing
 * null restores that fallback.
 */
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Runtime.Steps
{
    public static class StepRuntimeBootstrap
    {
        private static StepRunnerService _service;
        private static IStepBehaviorBindingsProvider _bindingsProvider;

        public static StepRunnerService Service => _service;

        internal static IStepBehaviorBindingsProvider BindingsProvider => _bindingsProvider ?? StepBehaviorBindingsDataHandler.Instance;

        public static void SetBindingsProvider(IStepBehaviorBindingsProvider bindingsProvider)
        {
            _bindingsProvider = bindingsProvider;
        }

        public static bool IsInitialized => _service != null;

        public static StepRunner CurrentRunner => _service?.CurrentRunner;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void InitializeOnRuntimeLoad()
        {
            Initialize();
        }

        public static void Initialize()
        {
            StepBehaviorBindingsDataHandler.Initialize();
            if (_service != null)
            {
                _service.Initialize();
                return;
            }

            _service = new StepRunnerService();
            _service.Initialize();
        }

        /// <summary>
        /// Does nothing if no service exists. After a shutdown, a later Initialize builds a fresh
        /// service.
        /// </summary>
        public static void Shutdown()
        {
            if (_service == null)
            {
                return;
            }

            _service.Dispose();
            _service = null;
        }
    }
}
