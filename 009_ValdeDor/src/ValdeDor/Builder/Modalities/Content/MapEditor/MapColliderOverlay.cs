/*
 * Draws editor-only outlines of the map's colliders by building a clone for each qualifying spark
 * on a dedicated preview layer and rendering that layer through an overlay camera stacked on the
 * live camera. Initialize validates the references and the URP setup, then Subscribe hooks the
 * toggle, the asset and state events and the collider notifications. Those events only mark sparks
 * or membership dirty and call QueueRefresh, which runs at most one RefreshNextFrame coroutine to
 * rebuild tracking and visuals. Just before the base camera renders, the preview camera copies its
 * pose and projection, and clones under animated hierarchies are refreshed. Clear and Release tear
 * everything down, and either can run again later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using Constants = ValdeDor.Common.Utilities.Constants;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace ValdeDor.Builder.Modalities.Content.MapEditor
{
    // Scene-level overlay that owns a second-pass PreviewCamera. The live scene camera remains the
    // world context; the preview camera disables ordinary rendering, explicitly matches the client
    // camera, and renders only the preview-owned collider clone layer.
    internal sealed class MapColliderOverlay : MonoBehaviour
    {
        /// <summary>
        /// Static, so every overlay instance shares one on/off state.
        /// </summary>
        private static bool _showColliders;

        [SerializeField] private Toggle _toggle;
        [SerializeField] private Material _material;
        [SerializeField] private GameObject _boxVisual;
        [SerializeField] private GameObject _sphereVisual;
        [SerializeField] private GameObject _capsuleVisual;

        [SerializeField] private string _previewLayerName;
        [SerializeField] private Camera _previewCamera;

        private AssetCache _assets;
        private StateData _state;
        private Camera _camera;
        private List<Camera> _cameraStack;
        private Mesh _box;
        private Mesh _sphere;
        private Mesh _capsule;
        private GameObject _visualRoot;
        private Coroutine _refresh;
        private int _previewLayer;
        private bool _subscribed;
        private bool _membershipDirty;

        /// <summary>
        /// Maps each spark with a visual to the collider it mirrors and the clone built from it;
        /// RefreshSpark reuses an entry only while its collider is unchanged.
        /// </summary>
        private readonly Dictionary<Spark, (Collider, ColliderVisualizer)> _visuals = new Dictionary<Spark, (Collider, ColliderVisualizer)>();

        /// <summary>
        /// Stores the trait references and the exact delegate instances subscribed in TrackSparks,
        /// because lambdas can only be unsubscribed by passing the same instance back in Untrack.
        /// </summary>
        private readonly Dictionary<Spark, (TraitVisible, Action<bool>, TraitPhysics, Action<Trait<bool>.OnValueChangedStruct>)> _tracked =
            new Dictionary<Spark, (TraitVisible, Action<bool>, TraitPhysics, Action<Trait<bool>.OnValueChangedStruct>)>();

        /// <summary>
        /// Clones whose collider sits under an Animation and below the actor root; they have their
        /// matrices polled every frame, since no transform event covers them.
        /// </summary>
        private readonly Dictionary<Spark, AnimatedPreview> _animatedVisuals = new Dictionary<Spark, AnimatedPreview>();
        /// <summary>
        /// Rebuilt in TrackSparks from every loaded spark's actor and passed to the collider
        /// search.
        /// </summary>
        private readonly HashSet<Transform> _actorRoots = new HashSet<Transform>();
        private readonly HashSet<Spark> _dirtySparks = new HashSet<Spark>();
        /// <summary>
        /// Reusable key buffer so Untrack can change _tracked while the keys are walked.
        /// </summary>
        private readonly List<Spark> _removed = new List<Spark>();
        private readonly List<Collider> _scratch = new List<Collider>();

        // Serialized OnValueChanged registrations on a private static do not survive domain reload.
        // A static C# event has no serialized listener list, and this remains the canonical state.
        private static event Action<bool> ShowCollidersChanged;

        /// <summary>
        /// _subscribed is checked first, so _state and _assets are only read after Initialize has
        /// assigned them.
        /// </summary>
        private bool IsShowing =>
            _subscribed && isActiveAndEnabled && _camera != null && _showColliders && !_state.PlayModeActive &&
            !_assets.IsLoadingChapter && _assets.SelectedChapter != null;

        /// <summary>
        /// Each failed check returns before _state is set, so OnEnable never subscribes an overlay
        /// that could not be configured.
        /// </summary>
        public void Initialize(Camera camera)
        {
            if (camera == null || _previewCamera == null || _toggle == null || _material == null ||
                _boxVisual == null || _sphereVisual == null || _capsuleVisual == null)
            {
                Debug.LogError("Map collider overlay is missing its camera or serialized references.");
                return;
            }

            _previewLayer = LayerMask.NameToLayer(_previewLayerName);
            _box = _boxVisual.GetComponent<MeshFilter>().sharedMesh;
            _sphere = _sphereVisual.GetComponent<MeshFilter>().sharedMesh;
            _capsule = _capsuleVisual.GetComponent<MeshFilter>().sharedMesh;

            if (_previewLayer < 0 || _box == null || _sphere == null || _capsule == null)
            {
                Debug.LogError("Map collider overlay is missing its preview layer or meshes.");
                return;
            }

            _camera = camera;

            var cameraData = _camera.GetUniversalAdditionalCameraData();
            var previewData = _previewCamera.GetUniversalAdditionalCameraData();
            _cameraStack = cameraData.cameraStack;
            // An overlay camera that keeps the base depth buffer can be depth-tested against the
            // scene, and turning off post-processing keeps effects off the clones.
            if (_cameraStack == null || previewData.renderType != CameraRenderType.Overlay ||
                previewData.clearDepth || previewData.renderPostProcessing)
            {
                Debug.LogError("Map collider overlay requires a base camera stack and an overlay camera with depth clearing and post-processing disabled.");
                return;
            }

            // Takes the preview layers off the base camera so the clones are drawn only by the
            // preview pass.
            _camera.cullingMask &= ~Constants.Layers.ColliderPreviewMask;
            _previewCamera.cullingMask = 1 << _previewLayer;
            // Kept disabled until some visual exists; OnBeginCameraRendering ignores it while
            // disabled.
            _previewCamera.enabled = false;

            _assets = AssetCache.Instance;
            _state = StateData.Instance;

            if (isActiveAndEnabled)
            {
                Subscribe();
            }
        }

        /// <summary>
        /// Skipped before Initialize has succeeded, because _state is only assigned at the end of a
        /// successful Initialize.
        /// </summary>
        private void OnEnable()
        {
            if (_state != null)
            {
                Subscribe();
            }
        }

        private void Subscribe()
        {
            // Guards against double registration when Initialize and OnEnable both reach this on
            // the same enable.
            if (_subscribed)
            {
                return;
            }

            _subscribed = true;
            if (!_cameraStack.Contains(_previewCamera))
            {
                // Index 0 puts the preview pass first among the stacked overlays; the Contains
                // check keeps a re-subscribe from adding it twice.
                _cameraStack.Insert(0, _previewCamera);
            }

            RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
            _toggle.onValueChanged.AddListener(OnToggle);
            ShowCollidersChanged += OnShowCollidersChanged;

            _assets.PropertyChanged += OnAssetsChanged;
            _assets.OnSelectedChapterChangeStart += OnChapterStarting;
            _assets.OnSelectedChapterChangeDone += OnChapterDone;
            _assets.OnLoadedBookChangeStart += OnBookStarting;
            _assets.OnLoadedBookChangeDone += OnBookDone;
            _state.OnPlayModeChanged += OnModeChanged;
            _state.OnAdvancedModeChanged += OnModeChanged;

            ColliderUtility.CollidersChanged += OnCollidersChanged;
            // Brings the toggle and the camera in line with the current state right after wiring.
            RefreshVisibility();
        }

        private void OnDisable()
        {
            Release();
        }

        private void OnDestroy()
        {
            Release();
        }

        /// <summary>
        /// Reacts only to the base camera while the preview is enabled, so other cameras and the
        /// idle state cost nothing.
        /// </summary>
        private void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            if (camera != _camera || _previewCamera == null || !_previewCamera.enabled)
            {
                return;
            }

            // Animated clones are updated first so their pose matches the frame about to be drawn.
            RefreshAnimatedVisuals();

            _previewCamera.transform.SetPositionAndRotation(camera.transform.position, camera.transform.rotation);
            _previewCamera.orthographic = camera.orthographic;
            _previewCamera.orthographicSize = camera.orthographicSize;
            _previewCamera.fieldOfView = camera.fieldOfView;
            _previewCamera.aspect = camera.aspect;
            _previewCamera.nearClipPlane = camera.nearClipPlane;
            _previewCamera.farClipPlane = camera.farClipPlane;
            _previewCamera.rect = camera.rect;
            // Both matrices are assigned as well as the individual settings, so the preview uses
            // exactly the view and projection the base camera renders with, including any custom
            // matrices.
            _previewCamera.worldToCameraMatrix = camera.worldToCameraMatrix;
            _previewCamera.projectionMatrix = camera.projectionMatrix;
        }

        private void RefreshAnimatedVisuals()
        {
            // AnimatedPreview is a class, so its Matrix can be updated here without writing back
            // to the dictionary, which would break the enumeration.
            foreach (var pair in _animatedVisuals)
            {
                var preview = pair.Value;
                if (preview.Collider == null || preview.Visual == null)
                {
                    // A destroyed collider or clone is not removed here; the spark is sent to
                    // RefreshSpark, which rebuilds or drops its visual.
                    _dirtySparks.Add(pair.Key);
                    continue;
                }

                var matrix = preview.Collider.transform.localToWorldMatrix;
                // Unchanged matrices skip the rebuild, so still animations cost only one
                // comparison per frame.
                if (preview.Matrix == matrix)
                {
                    continue;
                }

                preview.Visual.RefreshVisual();
                preview.Matrix = matrix;
            }

            // Called every frame, but it starts a coroutine only when something is dirty.
            QueueRefresh();
        }

        private void OnToggle(bool value)
        {
            // Ignores repeat values so an unchanged click does not fan out to every overlay.
            if (_showColliders == value)
            {
                return;
            }

            _showColliders = value;
            // Raised through the static event so every subscribed overlay, including this one,
            // resyncs its toggle and visuals.
            ShowCollidersChanged?.Invoke(value);
        }

        private void OnShowCollidersChanged(bool value)
        {
            RefreshVisibility();
        }

        private void OnModeChanged(object sender, bool value)
        {
            RefreshVisibility();
        }

        private void OnChapterStarting(object sender, Chapter chapter)
        {
            // Book and chapter switches clear everything before the content changes, and the
            // matching Done handler rebuilds through RefreshVisibility.
            Clear();
        }

        private void OnChapterDone(object sender, Chapter chapter)
        {
            RefreshVisibility();
        }

        private void OnBookStarting(object sender, Book book)
        {
            Clear();
        }

        private void OnBookDone(object sender, Book book)
        {
            RefreshVisibility();
        }

        private void RefreshVisibility()
        {
            // Without notify, so that syncing the control does not call OnToggle again.
            _toggle.SetIsOnWithoutNotify(_showColliders);
            // The toggle is locked during play mode, while IsShowing already hides the overlay.
            _toggle.interactable = !_state.PlayModeActive;

            if (!IsShowing)
            {
                Clear();
                return;
            }

            // The camera is turned on at once if any existing spark is selectable; the queued
            // refresh then sets it from the visuals count.
            var visible = false;
            foreach (var pair in _visuals)
            {
                var selectable = pair.Key.IsSelectable();
                pair.Value.Item2.SetVisible(selectable);
                visible |= selectable;
            }

            _previewCamera.enabled = visible;

            // Forces a full membership pass, since showing again after Clear starts with nothing
            // tracked.
            _membershipDirty = true;
            QueueRefresh();
        }

        private void OnAssetsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // Only these properties can change which sparks exist or which map they belong to;
            // others are ignored.
            if (args.PropertyName == nameof(AssetCache.LoadedSparks) ||
                args.PropertyName == nameof(AssetCache.SelectedChapter) ||
                args.PropertyName == nameof(AssetCache.Map))
            {
                _membershipDirty = true;
                QueueRefresh();
            }
        }

        /// <summary>
        /// Transform.IsChildOf also returns true for the same transform, so a spark is marked dirty
        /// when the changed object is its actor, under it, or above it.
        /// </summary>
        private void OnCollidersChanged(GameObject actor)
        {
            if (actor == null || !IsShowing)
            {
                return;
            }

            foreach (var key in _tracked.Keys)
            {
                if (key.Actor == null)
                {
                    continue;
                }

                if (actor.transform.IsChildOf(key.Actor.transform) || key.Actor.transform.IsChildOf(actor.transform))
                {
                    _dirtySparks.Add(key);
                }
            }

            QueueRefresh();
        }

        /// <summary>
        /// Clones under the moved actor are refreshed at once for a smooth drag, and are also
        /// marked dirty so the next frame can pick a different collider.
        /// </summary>
        private void OnTransformChanged(Spark changed)
        {
            if (changed.Actor == null || !IsShowing)
            {
                return;
            }

            foreach (var key in _tracked.Keys)
            {
                if (key.Actor == null || !key.Actor.transform.IsChildOf(changed.Actor.transform))
                {
                    continue;
                }

                if (_visuals.TryGetValue(key, out var visual) && visual.Item1 != null && visual.Item2 != null)
                {
                    visual.Item2.RefreshVisual();
                }

                _dirtySparks.Add(key);
            }

            QueueRefresh();
        }

        private void QueueRefresh()
        {
            // At most one pending coroutine; events during the wait just add to _dirtySparks and
            // are handled by the same pass.
            if (!IsShowing || _refresh != null)
            {
                return;
            }

            if (_membershipDirty || _dirtySparks.Count > 0)
            {
                _refresh = StartCoroutine(RefreshNextFrame());
            }
        }

        private IEnumerator RefreshNextFrame()
        {
            // Waiting one frame merges bursts of events, such as a chapter load, into a single
            // rebuild.
            yield return null;
            // Cleared before any work so that events raised during this pass can queue another
            // one.
            _refresh = null;
            if (!IsShowing)
            {
                yield break;
            }

            // Membership runs before the per-spark pass because TrackSparks marks every loaded
            // spark dirty and rebuilds _actorRoots for the collider search.
            if (_membershipDirty)
            {
                TrackSparks();
                _membershipDirty = false;
            }

            foreach (var spark in _dirtySparks)
            {
                RefreshSpark(spark);
            }
            _dirtySparks.Clear();

            // For example, three sparks tracked but none selectable gives zero visuals, and the
            // preview camera turns off.
            _previewCamera.enabled = _visuals.Count > 0;
        }

        private void TrackSparks()
        {
            _actorRoots.Clear();
            var sparks = _assets.LoadedSparks;
            _removed.Clear();
            // Removed sparks are collected first, because Untrack changes _tracked and this loop
            // is enumerating its keys.
            foreach (var spark in _tracked.Keys)
            {
                if (!sparks.Contains(spark))
                {
                    _removed.Add(spark);
                }
            }

            foreach (var spark in _removed)
            {
                Untrack(spark);
            }

            foreach (var spark in sparks)
            {
                if (spark == null)
                {
                    continue;
                }

                if (spark.Actor != null)
                {
                    _actorRoots.Add(spark.Actor.transform);
                }

                // Sparks already tracked keep their subscriptions and only get re-evaluated.
                if (_tracked.ContainsKey(spark))
                {
                    _dirtySparks.Add(spark);
                    continue;
                }

                spark.PropertyChanged += OnSparkPropertyChanged;
                if (spark is ITransformUpdate update)
                {
                    update.OnTransformUpdated += OnTransformChanged;
                }

                Action<bool> visibleChanged = null;
                if (spark.TryGetTrait<TraitVisible>(out var visible))
                {
                    // The lambda captures this spark, so a visibility change re-checks the sparks
                    // related to its actor through OnCollidersChanged.
                    visibleChanged = _ => OnCollidersChanged(spark.Actor);
                    visible.OnChange += visibleChanged;
                }

                Action<Trait<bool>.OnValueChangedStruct> physicsChanged = null;
                if (spark.TryGetTrait<TraitPhysics>(out var physics))
                {
                    physicsChanged = _ => OnCollidersChanged(spark.Actor);
                    physics.OnValueChanged += physicsChanged;
                }

                // The trait or delegate can be null when the spark lacks that trait; Untrack
                // checks for null before unsubscribing.
                _tracked.Add(spark, (visible, visibleChanged, physics, physicsChanged));
                _dirtySparks.Add(spark);
            }
        }

        private void RefreshSpark(Spark spark)
        {
            // Skips sparks untracked after being marked dirty.
            if (!_tracked.ContainsKey(spark))
            {
                return;
            }

            Collider collider = null;
            // Non-selectable sparks or sparks without an actor end with a null collider, which
            // removes any visual they had.
            if (spark.IsSelectable() && spark.Actor != null)
            {
                collider = ColliderUtility.FindLargestEligibleTriggerCollider(spark.Actor, _scratch, _actorRoots);
            }

            if (_visuals.TryGetValue(spark, out var visual))
            {
                // The clone is reused only while it mirrors the same collider; otherwise, for
                // example when a larger collider replaces the old one, it is destroyed and rebuilt
                // below.
                if (collider != null && visual.Item1 == collider && visual.Item2 != null)
                {
                    visual.Item2.SetVisible(true);
                    visual.Item2.RefreshVisual();
                    TrackAnimatedVisual(spark, collider, visual.Item2);
                    return;
                }

                RemoveVisual(spark);
            }

            if (collider == null)
            {
                return;
            }

            // The root is created lazily and marked DontSave so the clones are never written into
            // the scene; Clear destroys it.
            if (_visualRoot == null)
            {
                _visualRoot = new GameObject(_previewLayerName ?? "");
                _visualRoot.hideFlags = HideFlags.DontSave;
            }

            var cloneObject = new GameObject(GetPreviewName(spark));
            cloneObject.hideFlags = HideFlags.DontSave;
            cloneObject.transform.SetParent(_visualRoot.transform, false);
            var clone = cloneObject.AddComponent<ColliderVisualizer>();
            clone.Create(collider, _material, _box, _sphere, _capsule, _previewLayer, _visualRoot.transform, true);
            _visuals.Add(spark, (collider, clone));
            TrackAnimatedVisual(spark, collider, clone);
        }

        private void TrackAnimatedVisual(Spark spark, Collider collider, ColliderVisualizer visual)
        {
            // Colliders on the actor root are left out, as are those without an Animation ancestor
            // (inactive ones count); the first case gets transform events and the second does not
            // move by itself.
            if (collider.transform == spark.Actor.transform || collider.GetComponentInParent<Animation>(true) == null)
            {
                _animatedVisuals.Remove(spark);
                return;
            }

            if (!_animatedVisuals.TryGetValue(spark, out var preview))
            {
                preview = new AnimatedPreview();
                _animatedVisuals.Add(spark, preview);
            }

            preview.Collider = collider;
            preview.Visual = visual;
            // Stores the current pose so RefreshAnimatedVisuals only acts after it changes.
            preview.Matrix = collider.transform.localToWorldMatrix;
        }

        /// <summary>
        /// Falls back from NameInstance to Name: "Gate" gives "Collider Preview - Gate", and when
        /// both are blank the result is "Collider Preview - Unnamed Spark".
        /// </summary>
        private static string GetPreviewName(Spark spark)
        {
            var instanceName = string.IsNullOrWhiteSpace((spark as Spark)?.NameInstance)
                ? spark.Name
                : (spark as Spark)?.NameInstance;
            return "Collider Preview - " + (string.IsNullOrWhiteSpace(instanceName) ? "Unnamed Spark" : instanceName);
        }

        private void OnSparkPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // A null or empty property name means every property may have changed, so it also
            // leads to a rename.
            if (!string.IsNullOrEmpty(args.PropertyName) && args.PropertyName != nameof(Spark.NameInstance))
            {
                return;
            }

            if (sender is Spark spark && _visuals.TryGetValue(spark, out var visual))
            {
                visual.Item2.gameObject.name = GetPreviewName(spark);
            }
        }

        private void RemoveVisual(Spark spark)
        {
            // The animated entry is dropped first so the per-frame poll never touches a clone
            // being destroyed.
            _animatedVisuals.Remove(spark);
            if (_visuals.TryGetValue(spark, out var visual))
            {
                if (visual.Item2 != null)
                {
                    visual.Item2.DestroyVisual();
                    // DestroyVisual runs before the GameObject is destroyed.
                    Destroy(visual.Item2.gameObject);
                }

                _visuals.Remove(spark);
            }
        }

        private void Untrack(Spark spark)
        {
            // Unsubscribing runs before the _tracked lookup, so it happens even for a spark
            // missing from that dictionary.
            spark.PropertyChanged -= OnSparkPropertyChanged;
            if (spark is ITransformUpdate update)
            {
                update.OnTransformUpdated -= OnTransformChanged;
            }

            if (_tracked.TryGetValue(spark, out var tracked))
            {
                if (tracked.Item1 != null)
                {
                    tracked.Item1.OnChange -= tracked.Item2;
                }

                if (tracked.Item3 != null)
                {
                    tracked.Item3.OnValueChanged -= tracked.Item4;
                }
            }

            _tracked.Remove(spark);
            // Also removed from the dirty set so a pending refresh does not rebuild its visual.
            _dirtySparks.Remove(spark);
            RemoveVisual(spark);
        }

        private void Clear()
        {
            if (_previewCamera != null)
            {
                _previewCamera.enabled = false;
            }

            // Stops the pending pass so it cannot rebuild what is being torn down.
            if (_refresh != null)
            {
                StopCoroutine(_refresh);
                _refresh = null;
            }

            _removed.Clear();
            // Keys are copied into _removed because Untrack removes entries from _tracked.
            _removed.AddRange(_tracked.Keys);
            foreach (var spark in _removed)
            {
                Untrack(spark);
            }

            if (_visualRoot != null)
            {
                // Destroy is deferred to the end of the frame, so the root is deactivated first to
                // hide any remaining clones now.
                _visualRoot.SetActive(false);
                Destroy(_visualRoot);
                _visualRoot = null;
            }

            _actorRoots.Clear();
            _dirtySparks.Clear();
            _animatedVisuals.Clear();
            _scratch.Clear();
        }

        private void Release()
        {
            // The _subscribed guard allows OnDisable followed by OnDestroy; the second call only
            // runs Clear, which finds nothing left to untrack.
            if (_subscribed)
            {
                RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
                // Takes the preview camera off the shared base camera stack so that stack does not
                // keep it after this overlay stops.
                _cameraStack.Remove(_previewCamera);
                _toggle.onValueChanged.RemoveListener(OnToggle);
                ShowCollidersChanged -= OnShowCollidersChanged;

                _assets.PropertyChanged -= OnAssetsChanged;
                _assets.OnSelectedChapterChangeStart -= OnChapterStarting;
                _assets.OnSelectedChapterChangeDone -= OnChapterDone;
                _assets.OnLoadedBookChangeStart -= OnBookStarting;
                _assets.OnLoadedBookChangeDone -= OnBookDone;
                _state.OnPlayModeChanged -= OnModeChanged;
                _state.OnAdvancedModeChanged -= OnModeChanged;
                ColliderUtility.CollidersChanged -= OnCollidersChanged;
                _subscribed = false;
            }

            Clear();
        }

        /// <summary>
        /// Per-spark state for animated clones: the collider followed, its clone, and the last
        /// world matrix the clone was built for.
        /// </summary>
        private sealed class AnimatedPreview
        {
            public Collider Collider;
            public ColliderVisualizer Visual;
            public Matrix4x4 Matrix;
        }
    }
}
