/*
 * Shows the map in an editor panel: a camera built at runtime renders into a render texture on the
 * panel's RawImage, and screen positions are mapped back through that image into rays and world
 * points for picking, placing, snapping and dropping sparks. On MapLoaded the window measures the
 * map's renderer bounds, then sets zoom limits, where the camera sits and its clip planes. On
 * SparksLoaded it keeps a bounds cache for each spark and listens for transform and visibility
 * changes. Any change recomputes the top-down camera's altitude and far clip, so the camera stays
 * above the highest spark and still reaches the lowest. Awake must build the camera before the
 * overlay and mode components are given it. Enable and disable add and remove the paste, delete
 * and spark listeners.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cinemachine;
using ValdeDor.Builder.Manager;
using ValdeDor.Builder.Modalities.Presets;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Maps;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Entities.Environments;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Builder.Modalities.Content.MapEditor
{
    internal class MapEditorWindow : MonoBehaviour, ITransformationPanel, IPointerClickHandler
    {
        /// <summary>
        /// Layer mask for placement and picking rays: -5 is every bit except bit 2 (value 4,
        /// Unity's built-in Ignore Raycast layer), and the player layers are also cleared.
        /// </summary>
        private static int DefaultPlacementMask => -5 & ~Constants.Layers.PlayerMask;

        [SerializeField]
        private float cameraNearClipPlane = 0.3f;

        [SerializeField]
        private float cameraFarClipPlane = 1000f;

        [SerializeField]
        private Vector3 cameraStartPosition = Vector3.zero;

        [SerializeField]
        private Quaternion cameraStartRotation = Quaternion.Euler(90f, 0f, 0f);

        [SerializeField]
        private float cameraOrthographicSize = 5f;
        /// <summary>
        /// The larger of the two zoom limits. When a map loads it is replaced by the map's wider
        /// horizontal extent.
        /// </summary>
        [SerializeField]
        private float cameraMinZoom = 100f;
        [SerializeField]
        private float cameraMaxZoom = 0.5f;
        [SerializeField]
        private float cameraZoomFactor = 0.1f;
        /// <summary>
        /// Added to the map's height when the far clip plane is derived on map load.
        /// </summary>
        [SerializeField]
        private float cameraYOffset = 1000f;

        [Header("Camera Settings")]
        [SerializeField]
        private MapEditorCameraSelector _cameraSelector;
        [SerializeField]
        private CinemachineBlenderSettings CustomBlends;
        [SerializeField]
        private bool usePostProcessing = true;
        [SerializeField]
        private float minPerspectiveFoV = 45f;
        [SerializeField]
        private float maxPerspectiveFoV = 120f;
        [SerializeField]
        private RenderTextureFormat renderTextureFormat;

        public Camera Camera => _camera;
        public MapEditorCameraSelector CameraSelector => _cameraSelector;
        public float CameraMaxZoom => cameraMaxZoom;
        public float CameraMinZoom => cameraMinZoom;
        public float CameraMinPerspectiveFieldOfView => minPerspectiveFoV;
        public float CameraMaxPerspectiveFieldOfView => maxPerspectiveFoV;
        public float CameraZoomFactor => cameraZoomFactor;

        [Header("Render Texture Settings")]
        [SerializeField]
        private int renderTextureWidth = 1024;
        [SerializeField]
        private int renderTextureHeight = 1024;
        [SerializeField]
        private int renderTextureDepth = 128;

        [Header("Mode Settings")]
        [SerializeField]
        private Button zoomToPlayerButton;
        [SerializeField]
        private Button zoomToSelectedButton;
        [SerializeField]
        private Slider _mapZoomSlider;
        [SerializeField]
        private Toggle _mapXRayCheckbox;
        [SerializeField]
        private MapColliderOverlay _colliderOverlay;
        [SerializeField]
        private Slider _mapXRaySlider;
        [SerializeField]
        private float _mapXRayNearClipPadding = 5f;
        [SerializeField]
        private TMP_InputField rotationSnapDegrees;
        [SerializeField]
        private TMP_InputField positionSnapMeters;
        [SerializeField]
        private Toggle sparkSnapToggle;
        [SerializeField]
        private Button _dropSparkButton;

        public Slider MapZoomSlider => _mapZoomSlider;
        public Toggle MapXRayCheckbox => _mapXRayCheckbox;
        public Slider MapXRaySlider => _mapXRaySlider;
        public float MapXRayNearClipPadding => _mapXRayNearClipPadding;

        public Button ZoomToPlayerButton => zoomToPlayerButton;
        public Button ZoomToFitButton => zoomToSelectedButton;

        public bool IsSnapActive => sparkSnapToggle.isOn;
        /// <summary>
        /// Falls back to 5 degrees whenever the input text does not parse as a float, including
        /// when it is empty.
        /// </summary>
        public float SnapAngleDegrees => float.TryParse(rotationSnapDegrees.text, out float num) ? num : 5f;
        public Vector3 FlatRotationAxis => Vector3.up;
        public Button DropSparkButton => _dropSparkButton;

        public RectTransform RT => transform as RectTransform;

        public bool SkipRedraw { get; set; }

        [Space]
        [SerializeField]
        private MapEditorFlyCam flyCam;
        [SerializeField]
        private InputActionReference _inputActionDelete;
        [SerializeField]
        private GameObject focusIcon;
        [SerializeField]
        private TooltipTrigger focusIconTooltipTrigger;
        private CanvasGroup _canvasGroup;

        private Camera _camera;
        private RawImage _rawImage;
        private RenderTexture _renderTexture;
        private SparkMode _currentSparkMode;

        private MapZoomMode mapZoomMode;
        private MapXRayMode mapXRayMode;

        private EventListenerResponder _responder;
        private EventListenerResponder _pasteResponder;
        private EventListenerResponder _sparksLoadedResponder;
        private Coroutine _sparkBoundsRefreshCoroutine;
        private Bounds _mapBounds;
        /// <summary>
        /// Local Y of the top-down camera, read once in Awake. It is used as the height kept above
        /// the highest point and as extra far-clip margin.
        /// </summary>
        private float _topDownCameraDefaultOffset;
        private bool _hasMapBounds;
        /// <summary>
        /// Reused by the drop raycast so no array is allocated per spark. Hits beyond 128 are
        /// discarded by RaycastNonAlloc.
        /// </summary>
        private readonly RaycastHit[] hitsBuffer = new RaycastHit[128];
        /// <summary>
        /// Keys are the sparks being tracked. A null value means the spark has no usable renderer
        /// bounds (no actor, inactive, or no renderers), so it does not affect camera altitude or
        /// far clip.
        /// </summary>
        private readonly Dictionary<Spark, Bounds?> _sparkBounds = new Dictionary<Spark, Bounds?>();
        /// <summary>
        /// Keeps the exact delegate added to each spark's visibility trait, because a lambda can
        /// only be unsubscribed with the same instance.
        /// </summary>
        private readonly Dictionary<Spark, (TraitVisible traitVisible, Action<bool> handler)> _sparkVisibilityHandlers = new Dictionary<Spark, (TraitVisible, Action<bool>)>();
        /// <summary>
        /// Sparks added by TrackSparks whose bounds are measured again one frame later by
        /// RefreshNewSparkBoundsNextFrame.
        /// </summary>
        private readonly HashSet<Spark> _pendingSparkBoundsRefresh = new HashSet<Spark>();

        private void Awake()
        {
            // Must run first: it creates _camera and initializes the camera selector, which the
            // overlay, the default offset read and the mode components below depend on.
            Construct();
            _topDownCameraDefaultOffset = _cameraSelector.TopDownCamera.transform.localPosition.y;
            if ((bool)_colliderOverlay)
            {
                _colliderOverlay.Initialize(_camera);
            }
            _responder = new EventListenerResponder
            {
                ActionOnSuccess = HandleMapLoadedChange
            };
            EventManager.AddListener(CommonEventCatalog.MapLoaded, _responder);
            _sparksLoadedResponder = new EventListenerResponder();
            _sparksLoadedResponder.ActionOnSuccess = HandleLoadedSparksChange;
            EventManager.AddListener(CommonEventCatalog.SparksLoaded, _sparksLoadedResponder);
            gameObject.AddComponent<SparkInstantiateMode>().Initialize(this);
            gameObject.AddComponent<MapMoveMode>().Initialize(this);
            mapZoomMode = gameObject.AddComponent<MapZoomMode>();
            mapZoomMode.Initialize(this);
            mapXRayMode = gameObject.AddComponent<MapXRayMode>();
            mapXRayMode.Initialize(this);
            // If a valid map is already cached before this window exists, no MapLoaded event will
            // arrive for it, so it is handled directly here.
            _dropSparkButton.onClick.AddListener(OnSparkDrop);

            // if the cache already has a valid map (e.g. open a previous project that was saved with a Map), load it in the map editor
            Map cachedMap = Singleton<AssetCache>.Instance.Map;
            if (cachedMap != null && cachedMap.IsValid)
            {
                HandleMapLoadedChange(cachedMap);
            }
        }

        private void OnEnable() {
            // Recreated on every enable and removed in OnDisable. When elements are pasted, the
            // selection is replaced by the pasted sparks.
            _pasteResponder = new EventListenerResponder
            {
                ActionOnSuccess = o =>
                {
                    if (o is not IEnumerable<Spark> sparks)
                        return;

                    Singleton<StateManager>.Instance.Assets.SelectedSparks.Clear();

                    foreach (Spark s in sparks)
                    {
                        s.TryAddSelected();
                    }
                }
            };
            EventManager.AddListener(UtilityEventCatalog.GlueElements, _pasteResponder);
            // The delete action is enabled and subscribed only while the window is enabled, and
            // unsubscribed in OnDisable.
            if (_inputActionDelete)
            {
                _inputActionDelete.action.Enable();
                _inputActionDelete.action.performed += DeleteSparks;
            }
            // The panel always starts unfocused, so the fly camera is off and the focus icon is
            // hidden until OnPanelFocus(true).
            OnPanelFocus(false);
            // Sparks loaded while the window was disabled were ignored by
            // HandleLoadedSparksChange, so the current set is re-read here.
            TrackSparks(Singleton<AssetCache>.Instance.LoadedSparks);
            UpdateTopDownCameraBounds();
        }

        private void OnDisable()
        {
            OnPanelFocus(false);
            EventManager.RemoveListener(UtilityEventCatalog.GlueElements, _pasteResponder);
            if ((bool)_inputActionDelete)
            {
                _inputActionDelete.action.performed -= DeleteSparks;
            }
            UntrackSparks();
        }

        private void OnDestroy()
        {
            // The MapLoaded and SparksLoaded listeners live from Awake to OnDestroy, unlike the
            // paste listener, which follows enable and disable.
            EventManager.RemoveListener(CommonEventCatalog.MapLoaded, _responder);
            EventManager.RemoveListener(CommonEventCatalog.SparksLoaded, _sparksLoadedResponder);
            UntrackSparks();
            if (_camera != null)
            {
                Destroy(_camera.gameObject);
            }
            if (_renderTexture.IsCreated())
            {
                _renderTexture.Release();
            }
            _renderTexture = null;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Only an undragged left-button click (button 0) selects, so drags used to move the
            // camera do not change the selection.
            if (eventData.button != 0 || eventData.dragging)
            {
                return;
            }

            // Without Shift the selection is cleared before the raycast, so clicking empty space
            // deselects everything. With Shift the hit spark is toggled in or out of the existing
            // selection.
            if (!InputManager.IsShiftHeld)
            {
                Singleton<AssetCache>.Instance.SelectedSparks.Clear();
            }

            if (!GetRaycastHit(eventData.position, out var hitInfo))
                return;

            // The collider hit may belong to any child of a spark's actor, so the SparkRef is
            // looked up in the parents.
            SparkRef sparkRef = hitInfo.collider.gameObject.GetComponentInParent<SparkRef>();

            if (sparkRef == null)
                return;

            SelectionUtility.TryToggleSelectedSpark(sparkRef.Spark);
        }

        public void OnPanelFocus(bool isFocused)
        {
            if (flyCam != null)
            {
                flyCam.EnableDisable(isFocused);
            }
            if (focusIcon != null)
            {
                if (!isFocused)
                {
                    // Forces the tooltip closed when focus is lost, since the icon is hidden
                    // before any pointer-exit event could reach it.
                    focusIconTooltipTrigger.OnPointerExit(null);
                }
                focusIcon.gameObject.SetActive(isFocused);
            }
        }

        private void HandleMapLoadedChange(object obj)
        {
            // Cleared first so an invalid map, or one without renderers, leaves the top-down
            // updates disabled rather than using the previous map's bounds.
            _hasMapBounds = false;

            if (obj is not Map { IsValid: true } map || map.Actor == null)
            {
                return;
            }

            Renderer[] mapRenderers = map.Actor.GetComponentsInChildren<Renderer>();
            if (mapRenderers.Length == 0)
            {
                return;
            }

            Bounds mapBounds = default;
            for (int i = 0; i < mapRenderers.Length; i++)
            {
                mapBounds.Encapsulate(mapRenderers[i].bounds);
            }
            _mapBounds = mapBounds;
            _hasMapBounds = true;
            // Example: a map 200 wide on X and 350 deep on Z gives a zoom limit of 350.
            cameraMinZoom = Mathf.Max(mapBounds.size.x, mapBounds.size.z);

            mapZoomMode.Initialize(this);
            mapZoomMode.SetZoomSize(cameraOrthographicSize);
            // The selector is detached from the UI hierarchy, keeping its world transform
            // independent of the panel.
            _cameraSelector.transform.SetParent(null, false);
            var spawnPoint = Singleton<AssetCache>.Instance.LoadedSparks.OfType<SpawnPoint>().FirstOrDefault();
            var spawnPosition= spawnPoint == null ? Vector3.zero : spawnPoint.Actor.transform.position;
            // The camera starts above the spawn point (or the world origin if there is none), at
            // the top of the map bounds.
            _cameraSelector.transform.position = new Vector3(spawnPosition.x, (mapBounds.center.y + mapBounds.extents.y), spawnPosition.z);
            _cameraSelector.NearClipPlane = cameraNearClipPlane;

            // Example: near 0.3, map height 40 and offset 1000 give a far plane of 1040.3, which
            // reaches the bottom of the map from its top.
            cameraFarClipPlane = _cameraSelector.NearClipPlane + mapBounds.size.y + cameraYOffset;
            _cameraSelector.FarClipPlane = cameraFarClipPlane;
            mapXRayMode.Initialize(this);

            // Refresh tracked sparks when the map loads (we may have already called Sparks Loaded)
            if (isActiveAndEnabled)
            {
                // SparksLoaded may already have fired before this map arrived, and that update was
                // dropped because _hasMapBounds was false. Re-tracking here recomputes the camera
                // with the new map bounds.
                UntrackSparks();
                TrackSparks(Singleton<AssetCache>.Instance.LoadedSparks);
                UpdateTopDownCameraBounds();
            }

        }

        private void HandleLoadedSparksChange(object obj)
        {
            if (!isActiveAndEnabled || obj is not IEnumerable<Spark> sparks)
            {
                return;
            }

            TrackSparks(sparks);
            UpdateTopDownCameraBounds();
        }

        /// <summary>
        /// Reconciles the tracked set with the given sparks. Tracked sparks that are missing from
        /// it are unsubscribed and forgotten, and untracked ones are measured, queued for a second
        /// measurement and subscribed. Sparks already tracked keep their cached bounds and
        /// subscriptions.
        /// </summary>
        private void TrackSparks(IEnumerable<Spark> sparks)
        {
            HashSet<Spark> newSparks = new HashSet<Spark>(sparks);
            // Iterates a copy of the keys because entries are removed from the dictionary inside
            // the loop.
            foreach (Spark tracked in _sparkBounds.Keys.ToList())
            {
                if (newSparks.Contains(tracked))
                {
                    continue;
                }

                if (tracked is ITransformUpdate transformUpdate)
                {
                    transformUpdate.OnTransformUpdated -= HandleSparkTransformUpdated;
                }
                UntrackSparkVisibility(tracked);
                _sparkBounds.Remove(tracked);
                _pendingSparkBoundsRefresh.Remove(tracked);
            }

            foreach (Spark spark in newSparks)
            {
                if (spark == null || _sparkBounds.ContainsKey(spark))
                {
                    continue;
                }

                UpdateSparkBounds(spark);
                _pendingSparkBoundsRefresh.Add(spark);
                if (spark is ITransformUpdate transformUpdate)
                {
                    transformUpdate.OnTransformUpdated += HandleSparkTransformUpdated;
                }
                if (spark.TryGetTrait<TraitVisible>(out var traitVisible))
                {
                    // Any visibility change reuses the transform handler, since hiding or showing
                    // a spark changes whether its bounds count.
                    Action<bool> visibleHandler = _ => HandleSparkTransformUpdated(spark);
                    traitVisible.OnChange += visibleHandler;
                    _sparkVisibilityHandlers[spark] = (traitVisible, visibleHandler);
                }
            }

            // At most one refresh coroutine runs at a time. Sparks added while it is pending join
            // the same set and are handled by that run.
            if (isActiveAndEnabled && _pendingSparkBoundsRefresh.Count > 0 && _sparkBoundsRefreshCoroutine == null)
            {
                _sparkBoundsRefreshCoroutine = StartCoroutine(RefreshNewSparkBoundsNextFrame());
            }
        }

        private IEnumerator RefreshNewSparkBoundsNextFrame()
        {
            yield return null;
            // Cleared before the work so a later TrackSparks call can start a new refresh.
            _sparkBoundsRefreshCoroutine = null;

            foreach (Spark spark in _pendingSparkBoundsRefresh)
            {
                // Skips sparks that were untracked during the frame of waiting.
                if (_sparkBounds.ContainsKey(spark))
                {
                    UpdateSparkBounds(spark);
                }
            }
            _pendingSparkBoundsRefresh.Clear();
            UpdateTopDownCameraBounds();
        }

        private void UntrackSparkVisibility(Spark spark)
        {
            if (_sparkVisibilityHandlers.TryGetValue(spark, out var trackedVisibility))
            {
                trackedVisibility.traitVisible.OnChange -= trackedVisibility.handler;
                _sparkVisibilityHandlers.Remove(spark);
            }
        }

        private void UntrackSparks()
        {
            // Stops any pending refresh so it cannot run against a cleared cache.
            if (_sparkBoundsRefreshCoroutine != null)
            {
                StopCoroutine(_sparkBoundsRefreshCoroutine);
                _sparkBoundsRefreshCoroutine = null;
            }
            _pendingSparkBoundsRefresh.Clear();

            foreach (Spark spark in _sparkBounds.Keys)
            {
                if (spark is ITransformUpdate transformUpdate)
                {
                    transformUpdate.OnTransformUpdated -= HandleSparkTransformUpdated;
                }
                UntrackSparkVisibility(spark);
            }
            _sparkBounds.Clear();
        }

        private void HandleSparkTransformUpdated(Spark spark)
        {
            UpdateSparkBounds(spark);
            UpdateTopDownCameraBounds();
        }

        private void UpdateSparkBounds(Spark spark)
        {
            // Bounds are stored only for an active actor whose renderer bounds can be computed.
            // Otherwise null is stored, which keeps the spark tracked but ignored by
            // UpdateTopDownCameraBounds.
            _sparkBounds[spark] = spark.Actor != null && spark.Actor.activeInHierarchy && TransformHandleUtility.TryGetRendererBounds(spark.Actor, out Bounds bounds)
                ? bounds
                : null;
        }

        /// <summary>
        /// Example: map top 10, offset 20, base far plane 1040, one spark spanning Y -5 to 25. The
        /// highest point is 25 and the altitude 45. The far plane becomes 1040 + 15 = 1055, then
        /// max(1055, 45 + 5 + 20 = 70) keeps 1055.
        /// </summary>
        private void UpdateTopDownCameraBounds()
        {
            // Without map bounds there is no reference height, so the camera is left unchanged
            // until a map loads.
            if (!_hasMapBounds)
            {
                return;
            }

            float highestPoint = _mapBounds.max.y;
            foreach (Bounds? bounds in _sparkBounds.Values)
            {
                if (bounds.HasValue)
                {
                    highestPoint = Mathf.Max(highestPoint, bounds.Value.max.y);
                }
            }

            float cameraAltitude = highestPoint + _topDownCameraDefaultOffset;
            _cameraSelector.SetTopDownCameraAltitude(cameraAltitude);

            // How far sparks rise above the map top. The far plane grows by the same amount so the
            // map bottom stays in range after the camera rises.
            float underMapDepth = highestPoint - _mapBounds.max.y;
            float topDownFarClip = cameraFarClipPlane + underMapDepth;
            foreach (Bounds? bounds in _sparkBounds.Values)
            {
                if (bounds.HasValue)
                {
                    // Also ensures the lowest point of each spark, plus the offset margin, fits
                    // inside the far plane, even for sparks far below the map.
                    topDownFarClip = Mathf.Max(topDownFarClip, cameraAltitude - bounds.Value.min.y + _topDownCameraDefaultOffset);
                }
            }

            mapXRayMode.SetTopDownDefaultFarClipPlane(topDownFarClip);
        }

        private void Construct()
        {
            GameObject cameraGO = new GameObject("Map Editor Camera");

            _rawImage = gameObject.GetOrAddComponent<RawImage>();

            _camera = cameraGO.AddComponent<Camera>();
            // Gives the handle mover this camera so its handle math uses the same view that is
            // rendered into the texture.
            if (TryGetComponent(out TransformHandleGroupMover mover))
            {
                mover.SetCamera(_camera);
            }
            CinemachineBrain cameraBrain = cameraGO.AddComponent<CinemachineBrain>();
            cameraBrain.m_CustomBlends = CustomBlends;

            _cameraSelector.Initialize(cameraBrain);
            _cameraSelector.transform.position = cameraStartPosition;
            // Position goes to the selector but rotation to the rendering camera itself.
            _camera.transform.rotation = cameraStartRotation;
            _cameraSelector.NearClipPlane = cameraNearClipPlane;
            _cameraSelector.FarClipPlane = cameraFarClipPlane;
            _cameraSelector.OrthographicSize = cameraOrthographicSize;
            _camera.GetUniversalAdditionalCameraData().renderPostProcessing = usePostProcessing;

            var mapExplorerMask = (LayerMask)LayerMask.GetMask("MapExplorer");
            // Everything except the MapExplorer layer is rendered.
            _camera.cullingMask = ~(int)mapExplorerMask;

            _renderTexture = new RenderTexture(renderTextureWidth, renderTextureHeight, renderTextureDepth, renderTextureFormat);
            _renderTexture.Create();

            // The camera renders only into this texture, which the RawImage shows. Screen-to-world
            // conversions go through the image's rect for this reason.
            _rawImage.texture = _renderTexture;
            _camera.targetTexture = _renderTexture;
        }

        private void DeleteSparks(InputAction.CallbackContext context) {
            // Deletion is ignored while play-mode restoration is pending, and while both sparks
            // and behaviors are selected.
            if (Singleton<StateData>.Instance.PlayModeRestorationPending) {
                return;
            }

            if (Singleton<AssetCache>.Instance.SelectedSparks.Count > 0 && Singleton<AssetCache>.Instance.SelectedBehaviors.Count > 0) {
                return;
            }

            var currentSelected = EventSystem.current.currentSelectedGameObject;
            // Only deletes when this window is the EventSystem's selected object, so the delete
            // key pressed in other panels does not remove sparks.
            if (currentSelected != null && currentSelected == gameObject && Singleton<AssetCache>.Instance.SelectedSparks.Count > 0) {
                SelectionUtility.DeleteSelectedSparks();
            }
        }

        public Vector2 InverseTransformPoint(Vector2 position)
        {
            return _rawImage.rectTransform.InverseTransformPoint(position);
        }

        public bool GetRaycastHit(Vector2 screenPoint, out RaycastHit hitInfo, int layerMask = -1)
        {
            Ray screenRay = GetScreenRay(screenPoint);
            // -1 means use the placement mask, so a caller cannot request an all-layers raycast by
            // passing -1.
            if (layerMask == -1)
            {
                layerMask = DefaultPlacementMask;
            }
            return Physics.Raycast(screenRay, out hitInfo, float.PositiveInfinity, layerMask);
        }

        internal bool GetPlacementRaycastHit(Vector2 screenPoint, IReadOnlyList<Spark> sparks, out RaycastHit hitInfo)
        {
            // True when the hit belongs to the hierarchy of any spark being placed, so the ray
            // looks through the objects being moved to the surface behind them.
            bool IsPlacementActor(Transform hitTransform)
            {
                foreach (Spark sparkItem in sparks)
                {
                    if (sparkItem.Actor != null && hitTransform.IsChildOf(sparkItem.Actor.transform))
                    {
                        return true;
                    }
                }
                return false;
            }

            Ray ray = GetScreenRay(screenPoint);
            // RaycastAll returns hits in no guaranteed order, so the loop below searches for the
            // nearest one itself.
            RaycastHit[] hits = Physics.RaycastAll(ray, float.PositiveInfinity, DefaultPlacementMask);

            float shortestDistance = float.PositiveInfinity;
            hitInfo = default;
            bool hasAnyHit = false;

            foreach (var hit in hits)
            {
                // Checked before IsPlacementActor so hits farther than the best found so far skip
                // the per-spark hierarchy walk.
                if (hit.distance >= shortestDistance)
                    continue;

                if (IsPlacementActor(hit.transform))
                    continue;

                shortestDistance = hit.distance;
                hitInfo = hit;
                hasAnyHit = true;
            }

            return hasAnyHit;
        }

        /// <summary>
        /// Screen point to the RawImage's local space, then to 0..1 across its rect, which is used
        /// as a viewport point of the camera. This works because the camera's whole view fills the
        /// image.
        /// </summary>
        private Ray GetScreenRay(Vector2 screenPoint)
        {
            Vector2 localPoint = ScreenPointToLocalPointInRectangle(screenPoint);
            Vector2 normalized = Rect.PointToNormalized(_rawImage.rectTransform.rect, localPoint);
            return _camera.ViewportPointToRay(normalized);
        }

        public Vector2 WorldToScreenPoint(Vector3 worldPoint)
        {
            Vector3 viewportPoint = _camera.WorldToViewportPoint(worldPoint);
            Bounds parallelogramBounds = new Parallelogram(RT).GetBounds();
            // Example: bounds min (100, 50), size (400, 300) and viewport (0.5, 0.25) give (300,
            // 125). The viewport depth is discarded when the result becomes a Vector2.
            return parallelogramBounds.min + Vector3.Scale(parallelogramBounds.size, viewportPoint);
        }

        public Vector2 WorldPointToRectPoint(Vector3 worldPoint) {
            Vector2 viewportPoint = _camera.WorldToViewportPoint(worldPoint);
            Rect rect = RT.rect;
            // Same viewport mapping as WorldToScreenPoint, but into RT's local rect coordinates
            // instead of the parallelogram bounds.
            return rect.min + rect.size * viewportPoint;
        }

        public Vector3 ScreenToWorldPoint(Vector2 screenPoint)
        {
            Bounds parallelogramBounds = new Parallelogram(RT).GetBounds();
            // Inverse of WorldToScreenPoint. The viewport Z stays 0, so the point is returned at
            // zero depth from the camera.
            Vector2 viewportPoint = (screenPoint - (Vector2)parallelogramBounds.min) / parallelogramBounds.size;
            return _camera.ViewportToWorldPoint(viewportPoint);
        }

        public Vector3 SnapWorldPoint(Vector3 worldPoint)
        {
            // Snaps each axis to a multiple of the snap size, which falls back to 15 when the text
            // does not parse. Example: size 2 and point (3.4, 0, -4.9) divide to (1.7, 0, -2.45),
            // round to (2, 0, -2) and scale to (4, 0, -4).
            Vector3 worldSnapSize = Vector3.one * (float.TryParse(positionSnapMeters.text, out float value) ? value : 15f);
            Vector3 worldPivot = default;
            Vector3 point = worldPoint - worldPivot;
            Vector3 vector = TransformHandleUtility.Round(TransformHandleUtility.Divide(point, worldSnapSize));
            vector = Vector3.Scale(vector, worldSnapSize);
            return worldPivot + vector;
        }

        internal Vector3 SnapWorldTranslation(Vector3 referenceStart, Vector3 translation, TransformHandles handles)
        {
            // The end point is snapped rather than the delta, so the object lands on grid
            // positions. Example: start (1.4, 0, 0), translation (0, 2.6, 0), size 1 gives (-0.4,
            // 3, 0).
            Vector3 snappedWorldTranslation = SnapWorldPoint(referenceStart + translation) - referenceStart;
            const TransformHandles translationXHandles = TransformHandles.TranslationX | TransformHandles.TranslationPlaneXZ | TransformHandles.TranslationPlaneXY | TransformHandles.TranslationPlaneCamera;
            const TransformHandles translationYHandles = TransformHandles.TranslationY | TransformHandles.TranslationPlaneYZ | TransformHandles.TranslationPlaneXY | TransformHandles.TranslationPlaneCamera;
            const TransformHandles translationZHandles = TransformHandles.TranslationZ | TransformHandles.TranslationPlaneYZ | TransformHandles.TranslationPlaneXZ | TransformHandles.TranslationPlaneCamera;
            // Axes the active handle cannot move get their raw translation back. In the example, a
            // Y-only handle restores X and Z to 0, giving (0, 3, 0).
            if ((handles & translationXHandles) == 0)
            {
                snappedWorldTranslation.x = translation.x;
            }
            if ((handles & translationYHandles) == 0)
            {
                snappedWorldTranslation.y = translation.y;
            }
            if ((handles & translationZHandles) == 0)
            {
                snappedWorldTranslation.z = translation.z;
            }
            return snappedWorldTranslation;
        }

        public Vector2 ScreenPointToRectPoint(Vector2 screenPoint)
        {
            // A null camera is what RectTransformUtility expects for a screen-space overlay
            // canvas.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(RT, screenPoint, null, out Vector2 result);
            return result;
        }

        private void OnSparkDrop()
        {
            // All drops are grouped so one undo restores every selected spark.
            UndoManager.StartGroup("Drop selected sparks");
            foreach (Spark spark in Singleton<AssetCache>.Instance.SelectedSparks)
            {
                Vector3 origin = spark.Actor.transform.position;
                // Starting a tiny step above the pivot lets a surface exactly at the spark's
                // height still be hit.
                origin.y += 0.00001f;
                float distance = Camera.farClipPlane - Camera.nearClipPlane;
                // The spark's own hierarchy is excluded so the ray does not stop on the spark
                // itself.
                if (Raycast(new Ray(origin, Vector3.down), hitsBuffer, out RaycastHit hitInfo, distance, spark.Actor.transform))
                {
                    origin.y = hitInfo.point.y;
                    // The undo entry captures the current position before it changes. Its setter
                    // restores or reapplies the position later.
                    UndoManager.RecordChange("Drop spark "+ spark.NameInstance,
                        new ModifyValueCommand<Vector3>(
                            spark.Actor.transform.position,
                            origin,
                           (pos => spark.Actor.transform.position = pos)
                            ));
                    spark.Actor.transform.position = origin;
                }
                // Runs whether or not ground was found, so every selected spark ends up active.
                spark.Actor.SetActive(true);
            }
            UndoManager.SubmitGroup();
        }

        private Vector2 ScreenPointToLocalPointInRectangle(Vector2 position)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_rawImage.rectTransform, position, null, out Vector2 localPoint);
            return localPoint;
        }

        private static bool Raycast(Ray ray, RaycastHit[] hitsBuffer, out RaycastHit hit, float distance, Transform ignoreParent)
        {
            // The ray is cast against all layers, unlike the placement mask used for picking.
            var hitsCount = Physics.RaycastNonAlloc(ray, hitsBuffer, distance);
            RemoveChildrenOfParent(hitsBuffer, ref hitsCount, ignoreParent);
            hit = GetNearestHit(hitsBuffer, hitsCount);
            // A default hit, returned when nothing remains, has no collider entity, so this is the
            // only way of telling "no hit" apart.
            return hit.colliderEntityId != default;
        }

        private static void RemoveChildrenOfParent(RaycastHit[] hits, ref int count, Transform parent)
        {
            // Clamped in case the count is larger than the buffer.
            count = Mathf.Min(hits.Length, count);
            for (int i = 0; i < count; i++)
            {
                var hit = hits[i];
                if (hit.transform.IsChildOf(parent))
                {
                    // The last hit is swapped into slot i and i is stepped back, so that
                    // swapped-in hit is checked too. Example: [a(child), b, c] with count 3
                    // becomes [c, b, a] with count 2, and index 0 (c) is checked next.
                    RemoveAtSwitchBack(hits, i, ref count);
                    i--;
                }
            }
        }

        private static void RemoveAtSwitchBack<T>(T[] array, int index, ref int count)
        {
            (array[index], array[count - 1]) = (array[count - 1], array[index]);
            // Constant-time removal that does not preserve order, which is acceptable because only
            // the nearest hit is wanted afterwards.
            count--;
        }

        private static RaycastHit GetNearestHit(RaycastHit[] hits, int count)
        {
            var nearestDistance = float.MaxValue;
            RaycastHit closestHit = default;
            count = Mathf.Min(hits.Length, count);
            for (int i = 0; i < count; i++)
            {
                var hit = hits[i];
                // Strict comparison means that among equally distant hits the first one found
                // wins.
                if (nearestDistance <= hit.distance) continue;
                nearestDistance = hit.distance;
                closestHit = hit;
            }
            return closestHit;
        }
    }
}
