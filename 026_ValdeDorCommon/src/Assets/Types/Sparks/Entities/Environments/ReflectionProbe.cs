/*
 * ReflectionProbe adds a realtime Unity reflection probe to the actor and re-renders it from the
 * update loop. Renders are paced by a dirty-flag timer, which is marked by size edits, chapter
 * switches, transform updates and sky exposure changes. The probe's renderers and colliders are
 * active only in advanced mode, and leaving advanced mode also deselects the probe. The event
 * subscriptions made in Initialize are removed in DeInitialize and again in the finalizer.
 */
namespace ValdeDor.Common.Assets.Types.Sparks.Entities.Environments
{
    using ValdeDor.Common.Assets.Types.Sparks.Configs;
    using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
    using ValdeDor.Common.Assets.Types.Utilities;
    using ValdeDor.Common.Utilities;
    using System;
    using UnityEngine;
    using UnityEngine.UI.Extensions;

    public class ReflectionProbe : Environment
    {
        /// <summary>
        /// SetDirty flags that a render is needed. TryTick is fed frame time and decides when that
        /// render may run.
        /// </summary>
        private DirtyTickTimer _dirtyTick = new(60);
        private Renderer[] _iconRenderers = Array.Empty<Renderer>();
        /// <summary>
        /// These arrays record each renderer's and collider's enabled state at setup, so advanced
        /// mode re-enables only the ones that were on.
        /// </summary>
        private bool[] _iconRendererStates = Array.Empty<bool>();
        private Collider[] _selectionColliders = Array.Empty<Collider>();
        private bool[] _selectionColliderStates = Array.Empty<bool>();

        protected override void Initialize()
        {
            base.Initialize();

            GetTrait<TraitAltitude>().SetValue(1.5f);
            GetTrait<TraitScale3D>().IsVisible = false;
            GetTrait<TraitRotation3D>().IsVisible = false;

            // Turn off scale
            RemoveEffectDefinition<Elements.Libraries.Effects.EffectScale>();

            var rp = Actor.GetOrAddComponent<UnityEngine.ReflectionProbe>();

            rp.boxProjection = true;
            // The player, map-view and collider-preview layers are excluded from what the probe
            // captures.
            rp.cullingMask = ~(Constants.Layers.PlayerMask | Constants.Layers.MapViewMask | Constants.Layers.ColliderPreviewMask);
            rp.hdr = true;
            rp.mode = UnityEngine.Rendering.ReflectionProbeMode.Realtime;
            // After the render on awake, further renders are requested manually through
            // RenderProbe in RefreshProbe.
            rp.refreshMode = UnityEngine.Rendering.ReflectionProbeRefreshMode.OnAwake;
            rp.resolution = 512;
            // The probe box is a cube whose edge equals the far clip plane. The Size trait keeps
            // the two equal, so 20 gives a 20×20×20 box.
            rp.size = Vector3.one * rp.farClipPlane;

            // This trait only has a setter, and its initial value is the current far clip plane.
            AddTrait(typeof(ReflectionProbe),
                new TraitAnonymous<float>("Size",
                    (float val) =>
                    {
                        rp.farClipPlane = val;
                        rp.size = Vector3.one * val;
                        _dirtyTick.SetDirty();
                    },
                    rp.farClipPlane));

            Lifecycle.OnUpdate(OnUpdate);

            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone += SetDirty;
            OnTransformUpdated += SetDirty;
            Sky.SkyExposureChanged += SetDirty;
            Singleton<StateData>.Instance.OnAdvancedModeChanged += OnAdvancedModeChanged;
            // The original states must be captured before ApplyAdvancedMode first overrides them.
            // In the reverse order, the cache would hold the overridden states.
            CacheAdvancedModeControlledComponents();
            ApplyAdvancedMode(Singleton<StateData>.Instance.AdvancedModeEnabled);
        }

        protected override void DeInitialize()
        {
            Lifecycle.OnUpdateRemove(OnUpdate);
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone -= SetDirty;
            OnTransformUpdated -= SetDirty;
            Sky.SkyExposureChanged -= SetDirty;
            Singleton<StateData>.Instance.OnAdvancedModeChanged -= OnAdvancedModeChanged;

            base.DeInitialize();
        }

        /// <summary>
        /// The finalizer repeats the unsubscriptions of DeInitialize, except for the update
        /// callback.
        /// </summary>
        ~ReflectionProbe()
        {
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone -= SetDirty;
            OnTransformUpdated -= SetDirty;
            Sky.SkyExposureChanged -= SetDirty;
            Singleton<StateData>.Instance.OnAdvancedModeChanged -= OnAdvancedModeChanged;
        }

        /// <summary>
        /// Each overload matches one event's signature, and all of them just mark the probe dirty.
        /// </summary>
        private void SetDirty(object sender, Chapters.Chapter chapter) => _dirtyTick.SetDirty();
        private void SetDirty(Spark spark) => _dirtyTick.SetDirty();
        private void SetDirty(Sky sky) => _dirtyTick.SetDirty();

        private void OnAdvancedModeChanged(object sender, bool advancedModeEnabled) => ApplyAdvancedMode(advancedModeEnabled);

        private void CacheAdvancedModeControlledComponents()
        {
            if (Actor == null)
                return;

            // Passing true includes inactive children, so their states are cached as well.
            _iconRenderers = Actor.GetComponentsInChildren<Renderer>(true);
            _iconRendererStates = new bool[_iconRenderers.Length];

            for (int i = 0; i < _iconRenderers.Length; i++)
                _iconRendererStates[i] = _iconRenderers[i].enabled;

            _selectionColliders = Actor.GetComponentsInChildren<Collider>(true);
            _selectionColliderStates = new bool[_selectionColliders.Length];

            for (int i = 0; i < _selectionColliders.Length; i++)
                _selectionColliderStates[i] = _selectionColliders[i].enabled;
        }

        private void ApplyAdvancedMode(bool advancedModeEnabled)
        {
            for (int i = 0; i < _iconRenderers.Length; i++)
            {
                if (_iconRenderers[i] != null)
                    _iconRenderers[i].enabled = advancedModeEnabled && _iconRendererStates[i];
            }

            for (int i = 0; i < _selectionColliders.Length; i++)
            {
                if (_selectionColliders[i] != null)
                    _selectionColliders[i].enabled = advancedModeEnabled && _selectionColliderStates[i];
            }

            // Leaving advanced mode also removes this probe from the selected sparks.
            if (!advancedModeEnabled)
                Singleton<AssetCache>.Instance.SelectedSparks.Remove(this);
        }

        private void OnUpdate()
        {
            RefreshProbe();
        }

        private void RefreshProbe()
        {
            if (Actor == null)
                return;

            var reflectionProbe = Actor.GetComponent<UnityEngine.ReflectionProbe>();

            // A missing or inactive probe returns before TryTick, so its frame time is never
            // counted.
            if (reflectionProbe == null || !reflectionProbe.isActiveAndEnabled)
                return;

            // TryTick receives this frame's delta time, and a render happens only on frames where
            // it returns true.
            if (!_dirtyTick.TryTick(Time.deltaTime))
                return;

            reflectionProbe.RenderProbe();
        }
    }
}
