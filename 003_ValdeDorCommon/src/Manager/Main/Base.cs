/*
 * Abstract MonoBehaviour lifecycle base. Awake runs the subclass's OnAwake and then
 * StreamingAssetsUtility.EnsureDefaultAssetsRestored, logging any exception from that call instead
 * of letting it propagate. Start runs OnStart before applying the frame-rate limit. Update,
 * OnEnable and OnDisable forward straight to the subclass hooks.
 */
using System;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Assets.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Manager.Main
{
    public abstract class Base : MonoBehaviour
    {
        [SerializeField]
        private bool fpsLimit = true;

        [SerializeField]
        private int fpsTarget = 72;

        protected abstract void OnStart();
        protected abstract void OnUpdate();

        private void Awake()
        {
            OnAwake();
            ExtractStreamingAssets();
        }

        protected virtual void OnAwake() { }
        protected virtual void OnEnableSub() { }
        protected virtual void OnDisableSub() { }

        private void Start()
        {
            OnStart();
            // Applied once, after OnStart; later changes to fpsLimit or fpsTarget are not
            // reapplied by this class.
            TargetFPS.Set(fpsLimit, fpsTarget);
        }

        private void Update()
        {
            OnUpdate();
        }

        private void OnEnable()
        {
            OnEnableSub();
        }

        private void OnDisable()
        {
            OnDisableSub();
        }

        private static void ExtractStreamingAssets()
        {
            try
            {
                // Caught here so a failing restore is logged and Awake still returns normally.
                StreamingAssetsUtility.EnsureDefaultAssetsRestored();
            }
            catch (Exception ex)
            {
                LogUtility.LogException(ex);
            }
        }
    }
}
