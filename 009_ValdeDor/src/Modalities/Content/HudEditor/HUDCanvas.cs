/*
 * Hosts the HUD editor view, which shows the selected UI container's canvas inside an editor
 * panel. Offscreen cameras draw that canvas into render textures, and the panel image displays
 * them. When the UI manager reports a new active UI, HandleActiveUIChanged picks ActiveCanvas, its
 * camera and its texture; outside play mode, a world-space container whose Visible trait is false
 * is edited through a hidden billboard proxy instead. Browser drops go from OnBrowserDrop to the
 * HUD_CanvasDrop event, which is validated and then passed to AddToHUD. Other members pan, zoom
 * and snap to the grid, convert points between the panel and the canvas, and record proxy edits as
 * undoable trait changes, bumping EditableContextVersion whenever the editable context changes.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using ValdeDor.Builder.Manager;
using ValdeDor.Builder.Manager.Event;
using ValdeDor.Builder.Manager.Event.BrowserDrop;
using ValdeDor.Builder.Modalities.Content;
using ValdeDor.Builder.Utilities;
using ValdeDor.Builder.Utilities.Interfaces;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Framework;
using ValdeDor.Common.Framework.Browsers;
using ValdeDor.Common.Framework.Windowing.Generic;
using ValdeDor.Common.Manager;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Camera = UnityEngine.Camera;
using Image = UnityEngine.UI.Image;
using Rect = UnityEngine.Rect;
using Slider = UnityEngine.UI.Slider;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace Modalities.Content.HudEditor
{
    /// <summary>
    /// The required RectTransform lets RT cast transform without a null result.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class HUDCanvas : MonoBehaviour, IHaveChangeableMode<PanelMode>, IHandleBrowserDrop, IScrollHandler, IDragHandler,
        ITransformationPanel, IEditableTransformResolver
    {
        /// <summary>
        /// Gets the canvas with the currently selected UI
        /// </summary>
        public Canvas ActiveCanvas { get; private set; }

        /// <summary>
        /// CalculateBaseScale sets this slider's range to 0.9–1.5, and OnScale multiplies the fit
        /// scale by a value in that range.
        /// </summary>
        [SerializeField]
        private Slider zoomSlider;
        /// <summary>
        /// Middle-drag pans this transform and zoom scales it; AddToHUD also converts drop points
        /// into its local space.
        /// </summary>
        [SerializeField]
        private RectTransform scalerTransform;
        /// <summary>
        /// Sized by SetCanvasSize; its rect, compared with the scaler's rect, gives the fit-to-view
        /// scale.
        /// </summary>
        [SerializeField]
        private RectTransform contentTransform;
        /// <summary>
        /// Holds background spark actors and is the area a drop must land in while a UI is active;
        /// Awake allows it to be null.
        /// </summary>
        [SerializeField]
        private RectTransform backgroundTransform;
        [SerializeField]
        private UICanvasManager uiCanvasManager;
        /// <summary>
        /// Displays the active render texture, and its rect is the panel side of the coordinate
        /// conversions.
        /// </summary>
        [SerializeField]
        private RawImage _editorRenderImage;
        [SerializeField]
        private Toggle _snapToggle;
        /// <summary>
        /// HandleSnapClicked uses this relay and the focus panel below to move UI selection off the
        /// snap toggle after a left click.
        /// </summary>
        [SerializeField]
        private Clickable _snapClickRelay;
        [SerializeField]
        private PanelMetadata _focusPanel;
        /// <summary>
        /// The number of grid cells across and down the canvas; each cell spans 1/x by 1/y of
        /// canvas UV space.
        /// </summary>
        [SerializeField]
        private Vector2 gridCellCount = new Vector2(32, 18);
        [SerializeField]
        private float snapAngleDegrees = 5f;
        public float SnapAngleDegrees => snapAngleDegrees;

        public ModeChangingPanel<PanelMode> Mode { get; } = new ModeChangingPanel<PanelMode>();

        /// <summary>
        /// Flipped only by ToggleSnapToGrid.
        /// </summary>
        public bool IsSnapActive { get; private set; } = true;
        public bool IsUsingEditableProxy => _hiddenBillboardPreviewProxy.IsActive;
        /// <summary>
        /// Incremented on every active-UI change, snap toggle, disable and preview refresh, so a
        /// stored value that differs from the current one means the editable context has changed.
        /// </summary>
        internal int EditableContextVersion { get; private set; }
        /// <summary>
        /// Nested Begin/End calls are counted; editing lasts until the count drops back to zero.
        /// </summary>
        internal bool IsEditingTransform => _editableTransformEditCount > 0;
        public RectTransform RT => transform as RectTransform;
        /// <summary>
        /// Reads ActiveCanvas directly, so it requires a selected canvas.
        /// </summary>
        public Vector3 FlatRotationAxis => -ActiveCanvas.transform.forward;

        /// <summary>
        /// These statics are shared by every HUDCanvas; the first Awake creates them and the flag
        /// stops later instances from creating more.
        /// </summary>
        private static bool areRenderObjectsInitialized;
        private static WorldSpaceRenderCameraController _worldSpaceCameraController;
        private static Camera _screenSpaceRenderCamera;
        private static Camera _worldSpaceRenderCamera;
        private static Camera _explorerOverlayCamera;
        private static RenderTexture _worldSpaceUIRenderTexture;
        private static RenderTexture _screenSpaceUIRenderTexture;

        private int _editableTransformEditCount;
        private RectTransform _parentCanvas;
        private Image _defaultBackgroundImage;
        /// <summary>
        /// The uniform scale that fits the content rect inside the scaler rect; a zero value means
        /// it has not been computed yet, and OnScroll checks for that.
        /// </summary>
        private Vector3 _baseViewAllScale;
        /// <summary>
        /// Set to null when the active UI is not a spark with an actor;
        /// RefreshHiddenBillboardPreview reuses it.
        /// </summary>
        private IHoldUIContainer _activeUI;
        /// <summary>
        /// Kept so OnDisable can remove the same responder instance it registered.
        /// </summary>
        private EventListenerResponder sparkDropResponder;
        private readonly HiddenBillboardPreviewProxy _hiddenBillboardPreviewProxy = new HiddenBillboardPreviewProxy();

        private void Awake()
        {
            _parentCanvas = transform.root.GetComponentInChildren<Canvas>().GetComponent<RectTransform>();

            if (backgroundTransform != null)
            {
                _defaultBackgroundImage = backgroundTransform.GetComponent<Image>();
            }

            // The base scale is computed before the zoom is reset, so the slider callback applies
            // a valid fit scale.
            CalculateBaseScale();
            SetZoomSliderToMin();

            // OnDestroy removes this subscription.
            uiCanvasManager.OnActiveUIChanged += HandleActiveUIChanged;
            GenerateEditorRenderObjects();
        }
        /// <summary>
        /// Checks the manager first, because it may already be destroyed when this component is
        /// torn down.
        /// </summary>
        private void OnDestroy()
        {
            if (uiCanvasManager != null)
            {
                uiCanvasManager.OnActiveUIChanged -= HandleActiveUIChanged;
            }
        }

        /// <summary>
        /// Creates three cameras and two render textures, once per run. The screen-space and
        /// world-space cameras draw only the UISelected layer, each into its own texture. The
        /// explorer camera is an overlay camera for the UI layer and gets no target texture.
        /// </summary>
        private void GenerateEditorRenderObjects()
        {
            if (areRenderObjectsInitialized)
            {
                return;
            }

            areRenderObjectsInitialized = true;

            //Create Screen space render camera for HUD rendering
            _screenSpaceRenderCamera = new GameObject("ScreenSpaceUIEditorRenderCamera").AddComponent<Camera>();
            _screenSpaceRenderCamera.transform.position = new Vector3(-1000f, -1000f, -1000f);
            _screenSpaceRenderCamera.GetUniversalAdditionalCameraData().renderType = CameraRenderType.Base;
            _screenSpaceRenderCamera.cullingMask = LayerMask.GetMask("UISelected");
            _screenSpaceRenderCamera.clearFlags = CameraClearFlags.SolidColor;

            _worldSpaceRenderCamera = new GameObject("WorldSpaceUIEditorRenderCamera").AddComponent<Camera>();
            _worldSpaceRenderCamera.transform.position = new Vector3(1000f, -1000f, -1000f);
            _worldSpaceRenderCamera.GetUniversalAdditionalCameraData().renderType = CameraRenderType.Base;
            _worldSpaceRenderCamera.cullingMask = LayerMask.GetMask("UISelected");
            _worldSpaceRenderCamera.clearFlags = CameraClearFlags.SolidColor;
            // The world-space camera is orthographic; its controller is given the selected canvas
            // as a target and is enabled only for world-space canvases.
            _worldSpaceRenderCamera.orthographic = true;
            _worldSpaceRenderCamera.orthographicSize = 1f;
            _worldSpaceCameraController = _worldSpaceRenderCamera.gameObject.AddComponent<WorldSpaceRenderCameraController>();

            _explorerOverlayCamera = new GameObject("ExplorerScreenSpaceRenderCamera").AddComponent<Camera>();
            _explorerOverlayCamera.transform.position = new Vector3(-1000f, 1000f, -1000f);
            _explorerOverlayCamera.GetUniversalAdditionalCameraData().renderType = CameraRenderType.Overlay;
            _explorerOverlayCamera.cullingMask = LayerMask.GetMask("UI");
            _explorerOverlayCamera.clearFlags = CameraClearFlags.SolidColor;

            _screenSpaceUIRenderTexture = new RenderTexture(1920, 1080, 32);
            _worldSpaceUIRenderTexture = new RenderTexture(1024, 1024, 32);

            _screenSpaceRenderCamera.targetTexture = _screenSpaceUIRenderTexture;
            _worldSpaceRenderCamera.targetTexture = _worldSpaceUIRenderTexture;

            // Publishes the screen-space camera so other code can reach it through
            // ScreenSpaceUICameraSetter.
            ScreenSpaceUICameraSetter.UICamera = _screenSpaceRenderCamera;
        }

        /// <summary>
        /// Tears down the previous selection and then binds the new one. The version is bumped
        /// first, so any cached editable state is stale even if the method returns early.
        /// </summary>
        private void HandleActiveUIChanged(IHoldUIContainer activeUI)
        {
            EditableContextVersion++;

            // Undoes the previous selection: an active proxy is destroyed; otherwise the old
            // canvas goes back to the UI layer, unless it is a screen-space canvas in play mode.
            if (_hiddenBillboardPreviewProxy.IsActive)
            {
                _hiddenBillboardPreviewProxy.Destroy();
            }
            else if (ActiveCanvas != null
                && (ActiveCanvas.renderMode == RenderMode.WorldSpace || !StateData.Instance.PlayModeActive))
            {
                ActiveCanvas.gameObject.SetLayerRecursively(LayerMask.NameToLayer("UI"));
            }

            _activeUI = activeUI;

            // This also covers a null activeUI; in that case the view is cleared and the
            // world-space camera controller is turned off.
            if (activeUI is not Spark activeSpark || activeSpark.Actor == null)
            {
                _activeUI = null;
                ActiveCanvas = null;

                if (_editorRenderImage != null)
                {
                    _editorRenderImage.texture = null;
                }
                if (_worldSpaceCameraController != null)
                {
                    _worldSpaceCameraController.target = null;
                    _worldSpaceCameraController.enabled = false;
                }

                return;
            }

            // The hidden billboard path edits a proxy canvas, so the real canvas's layer and
            // render mode are left untouched.
            if (ShouldUseHiddenBillboardPreview(activeUI))
            {
                var worldSpaceUI = activeUI as WorldSpaceUIContainer;
                _hiddenBillboardPreviewProxy.Rebuild(worldSpaceUI);
                ActiveCanvas = _hiddenBillboardPreviewProxy.Canvas;
                ActiveCanvas.worldCamera = _worldSpaceRenderCamera;
                _editorRenderImage.texture = _worldSpaceUIRenderTexture;
                _worldSpaceCameraController.target = ActiveCanvas.transform as RectTransform;
                _worldSpaceCameraController.enabled = true;
                return;
            }

            // Includes inactive children. Moving the canvas to UISelected means only the editor
            // cameras draw it.
            ActiveCanvas = activeSpark.Actor.GetComponentInChildren<Canvas>(true);
            ActiveCanvas.gameObject.SetLayerRecursively(LayerMask.NameToLayer("UISelected"));

            switch (ActiveCanvas.renderMode)
            {
                // An overlay canvas is not drawn by any camera, so it is switched to camera mode
                // to be captured into the screen-space texture; the switch is not reverted here.
                case RenderMode.ScreenSpaceOverlay:
                    ActiveCanvas.renderMode = RenderMode.ScreenSpaceCamera;
                    ActiveCanvas.worldCamera = _screenSpaceRenderCamera;
                    _editorRenderImage.texture = _screenSpaceUIRenderTexture;
                    break;
                case RenderMode.ScreenSpaceCamera:
                    ActiveCanvas.worldCamera = _screenSpaceRenderCamera;
                    _editorRenderImage.texture = _screenSpaceUIRenderTexture;
                    break;
                case RenderMode.WorldSpace:
                    ActiveCanvas.worldCamera = _worldSpaceRenderCamera;
                    _editorRenderImage.texture = _worldSpaceUIRenderTexture;
                    break;
            }

            // The target is set for every render mode, but the controller runs only for
            // world-space canvases.
            _worldSpaceCameraController.target = ActiveCanvas.transform as RectTransform;
            _worldSpaceCameraController.enabled = ActiveCanvas.renderMode == RenderMode.WorldSpace;
        }

        /// <summary>
        /// Returns true only outside play mode, for a WorldSpaceUIContainer that has a Visible
        /// trait whose value is false; a container without that trait returns false.
        /// </summary>
        private static bool ShouldUseHiddenBillboardPreview(IHoldUIContainer activeUI)
        {
            if (StateData.Instance.PlayModeActive)
            {
                return false;
            }

            return activeUI is WorldSpaceUIContainer worldSpaceUI
                && worldSpaceUI.GetTrait<TraitVisible>() is { Value: false };
        }

        /// <summary>
        /// Hooks up the snap relay, the play-mode listener and the two event listeners, which
        /// together drive selection, drops and the background toggle.
        /// </summary>
        private void OnEnable()
        {
            if (_snapClickRelay != null)
            {
                _snapClickRelay.Clicked += HandleSnapClicked;
            }

            // Removing before adding keeps the handler from being attached twice across repeated
            // enables.
            StateData.Instance.OnPlayModeChanged -= HandlePlayModeChanged;
            StateData.Instance.OnPlayModeChanged += HandlePlayModeChanged;

            // The validator gets this component as its Caller, and its check runs before AddToHUD.
            var handler = this;
            sparkDropResponder = new EventListenerResponder()
            {
                ActionOnSuccess = AddToHUD,
                ActionOnFailure = (errors) =>
                {
                    // A failure payload may be a collection of messages or a single object; each
                    // message is logged separately.
                    if (errors is IEnumerable<string> errorsCast)
                    {
                        foreach (var error in errorsCast)
                        {
                            Debug.LogError(error);
                        }
                    } else
                    {
                        Debug.LogError(errors);
                    }
                },
                Validators = new ValidatorBase[1]
                {
                    new HudCanvasDropValidator<Spark>(uiCanvasManager)
                    {
                        Caller = handler,
                    }
                }
            };
            EventManager.AddListener(BuilderEventCatalog.HUD_CanvasDrop, sparkDropResponder);
            EventManager.AddListener(CommonEventCatalog.OnChapterSelectedChangeDone,
                new EventListenerResponder()
                {
                    ActionOnSuccess = (x) =>
                    {
                        var chapter = x as Chapter;

                        if (chapter == null || _defaultBackgroundImage == null)
                        {
                            return;
                        }

                        // The plain background image is shown only while the selected chapter has
                        // no BackgroundSpark.
                        _defaultBackgroundImage.enabled = !chapter.Sparks.Any(s => s is BackgroundSpark);
                    }
                });
        }

        private void OnDisable()
        {
            if (_snapClickRelay != null)
            {
                _snapClickRelay.Clicked -= HandleSnapClicked;
            }

            // Resets the edit counter so an edit left open before the disable does not keep
            // IsEditingTransform true.
            _editableTransformEditCount = 0;
            EditableContextVersion++;
            StateData.Instance.OnPlayModeChanged -= HandlePlayModeChanged;
            _hiddenBillboardPreviewProxy.Destroy();
            EventManager.RemoveListener(BuilderEventCatalog.HUD_CanvasDrop, sparkDropResponder);
        }

        private void LateUpdate()
        {
            // Runs after the frame's updates, so the proxy sees trait changes made during them.
            _hiddenBillboardPreviewProxy.PollForRealTraitChanges();
        }

        private void HandlePlayModeChanged(object sender, bool isPlayModeActive)
        {
            // Play mode changes both the layer-restore rule and whether the hidden preview
            // applies, so the whole selection is rebuilt.
            HandleActiveUIChanged(uiCanvasManager.ActiveUI);
        }

        /// <summary>
        /// Called with a payload that passed the drop validator. The hard cast requires an
        /// OnDropBrowserObjectPayload&lt;Spark&gt;.
        /// </summary>
        private void AddToHUD(object payloadObj)
        {
            var payload = (OnDropBrowserObjectPayload<Spark>) payloadObj;
            var spark = payload.BrowserObjectDropped;
            var cloned = spark.Actor;

            // Background sparks go to the background and skip widget setup and positioning.
            if (spark is BackgroundSpark)
            {
                SetBackgroundSpark(spark);
                return;
            }

            RectTransformUtility.ScreenPointToLocalPointInRectangle(backgroundTransform,
                payload.MousePosition, null, out _);

            // With an active UI, the spark is added to that container only if the drop point is
            // inside the background rect. A drop outside logs a warning, and the widget setup and
            // positioning below still run.
            if (uiCanvasManager.ActiveUI != null)
            {
                if (RectTransformUtility.RectangleContainsScreenPoint(backgroundTransform, payload.MousePosition, null))
                {
                    uiCanvasManager.ActiveUI.Container.AddSparkToContainer(spark);
                }
                else
                {
                    Debug.LogWarning("Must be in a valid area.");
                }
            } else
            {
                // With no active UI, the actor is parented straight to the content rect, with its
                // local values kept.
                cloned.transform.SetParent(contentTransform, false);
            }

            // An existing HUDWidget is reused rather than a second one being added.
            var widget = cloned.GetComponent<HUDWidget>();
            if (widget == null)
            {
                widget = cloned.AddComponent<HUDWidget>();
            }
            widget.Setup(this, spark);

            // In proxy mode, the mouse point is converted to a canvas world point, then to
            // proxy-local space, written to the Position trait, mirrored to the real object, and
            // the preview is rebuilt.
            if (_hiddenBillboardPreviewProxy.IsActive && spark is Symbol symbolSpark)
            {
                var localPosition = _hiddenBillboardPreviewProxy.WorldToLocalPosition(ScreenToWorldPoint(payload.MousePosition));
                var positionTrait = symbolSpark.GetTrait<TraitPosition>();
                if (positionTrait != null)
                {
                    positionTrait.Value = localPosition;
                    _hiddenBillboardPreviewProxy.ApplyRealLocalPosition(symbolSpark, localPosition);
                }

                RefreshHiddenBillboardPreview();
            }
            else
            {
                // Otherwise the actor is placed at the mouse point expressed in the scaler's local
                // space.
                cloned.transform.localPosition = scalerTransform.InverseTransformPoint((Vector2)payload.MousePosition);
            }
        }

        /// <summary>
        /// Makes this actor the only active child of the background rect.
        /// </summary>
        public void SetBackgroundSpark(Spark cloned)
        {
            var clonedGameObject = cloned.Actor;

            foreach (Transform child in backgroundTransform)
            {
                if (child == clonedGameObject.transform)
                {
                    clonedGameObject.SetActive(true);
                }
                else
                {
                    child.gameObject.SetActive(false);
                }
            }

            // Disable background color
            var background = backgroundTransform.GetComponent<Image>();

            if (background)
            {
                // Hides the solid background colour so the spark shows through.
                background.enabled = false;
            }

            clonedGameObject.transform.SetParent(backgroundTransform, false);

            // Resize it to fit it's parent
            if (clonedGameObject.transform is RectTransform rectTransform)
            {
                // A zero sizeDelta makes the rect's size equal to the span of its anchors.
                rectTransform.sizeDelta = Vector3.zero;
            }
        }

        public void ToggleSnapToGrid()
        {
            IsSnapActive = !IsSnapActive;
            // Snapping changes how edits behave, so the editable context version is bumped as
            // well.
            EditableContextVersion++;
        }

        /// <summary>
        /// Acts only on a left click on an active, interactable snap toggle that currently holds
        /// the EventSystem selection; it then moves the selection to the focus panel.
        /// </summary>
        private void HandleSnapClicked(object sender, PointerEventArgs eventArgs)
        {
            if (eventArgs.EventData == null
                || eventArgs.EventData.button != PointerEventData.InputButton.Left
                || _snapToggle == null
                || !_snapToggle.IsActive()
                || !_snapToggle.IsInteractable()
                || _focusPanel == null)
            {
                return;
            }

            var eventSystem = EventSystem.current;
            if (eventSystem == null || eventSystem.currentSelectedGameObject != _snapToggle.gameObject)
            {
                return;
            }

            eventSystem.SetSelectedGameObject(_focusPanel.gameObject, eventArgs.EventData);
        }

        /// <summary>
        /// Input action overload; the callback context is ignored.
        /// </summary>
        private void ToggleSnapToGrid(InputAction.CallbackContext context)
        {
            ToggleSnapToGrid();
        }

        public void OnDrag(PointerEventData eventData)
        {
            // Only the middle button pans. The pointer's screen-pixel delta is added directly to
            // anchoredPosition.
            if (eventData.button != PointerEventData.InputButton.Middle)
            {
                return;
            }

            scalerTransform.anchoredPosition += eventData.delta;
        }

        public void OnScroll(PointerEventData eventData)
        {
            // The fit scale is computed lazily here in case it was zero, for example when the
            // rects had no size yet.
            if ((Vector2)_baseViewAllScale == Vector2.zero)
            {
                CalculateBaseScale();
            }

            // Each scroll unit changes the zoom by 0.01; for example, value 1.0 with scrollDelta.y
            // of 10 becomes 1.1, clamped to the slider range.
            var delta = eventData.scrollDelta.y * 0.01f;
            zoomSlider.value = Mathf.Clamp(zoomSlider.value + delta, zoomSlider.minValue, zoomSlider.maxValue);
        }

        public void OnScale(float value)
        {
            // Final scale is the fit scale times the zoom value: base 0.5 at zoom 1.2 gives 0.6. Z
            // stays 1.
            scalerTransform.localScale = new Vector3(_baseViewAllScale.x * value, _baseViewAllScale.y * value, 1f);
        }

        public void ViewAll()
        {
            // Recentres the pan, then refits and resets the zoom.
            scalerTransform.anchoredPosition = Vector3.zero;
            CalculateBaseScale();
            SetZoomSliderToMin();
        }

        private void SetZoomSliderToMin()
        {
            // Setting the slider to its current value raises no change event, so when it is
            // already within 0.01 of the minimum, the event is invoked by hand to reapply the
            // scale.
            if (Math.Abs(zoomSlider.value - zoomSlider.minValue) > 0.01f)
            {
                zoomSlider.value = zoomSlider.minValue;
                return;
            }

            zoomSlider.onValueChanged.Invoke(zoomSlider.minValue);
        }

        public void SetCanvasSize(Vector2 canvasSize)
        {
            // A zero dimension is ignored; CalculateBaseScale divides by these sizes.
            if (canvasSize.x == 0 || canvasSize.y == 0)
            {
                return;
            }

            contentTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, canvasSize.x);
            contentTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, canvasSize.y);
            CalculateBaseScale();
            SetZoomSliderToMin();
        }

        private void CalculateBaseScale()
        {
            var scalerRect = scalerTransform.rect;
            var contentRect = contentTransform.rect;
            // Picks the smaller ratio so the whole content fits: a 960x600 scaler and 1920x1080
            // content give min(0.5, 0.556) = 0.5.
            var minScale = Mathf.Min((scalerRect.width /contentRect.width),
            (scalerRect.height/contentRect.height));

            _baseViewAllScale = new Vector3(minScale, minScale, 1f);

            // The slider range is reset on every recalculation.
            zoomSlider.minValue = 0.9f;
            zoomSlider.maxValue = 1.5f;
        }

        public void OnBrowserDrop(DropArgs args)
        {
            // Only Symbol sparks are accepted; a loaded spark is sent on as HUD_CanvasDrop
            // together with the drop target and mouse position.
            if (!args.TryLoadSpark<Symbol>((spark) =>
                {
                    EventManager.TriggerEvent(BuilderEventCatalog.HUD_CanvasDrop,
                        new OnDropBrowserObjectPayload<Spark>()
                        {
                            BrowserObjectDropped = spark,
                            ValidComponentHit = args.droppedOn,
                            MousePosition = args.mousePosition,
                        });
                }))
            {
                // On failure, the message names a Preview by its metadata display name, or any
                // other object as it is.
                var droppedAsset = args.droppedObject as Preview;
                var message = $"Object '{(droppedAsset == null ? args.droppedObject : droppedAsset.Metadata.Type.GetDisplayName(droppedAsset.Metadata.Name))}' is not a valid <b>Symbol<b>.";
                LogUtility.LogWarning(message);
                ModalDialogManager.Instance.ShowDialog("Can't Drop There", message, type: ModalDialogDrawerTemplateConfiguration.Toast,
                    timeToAutoDismiss: ModalDialogManager.DefaultTimeToAutoCloseIfEnabled);
            }
        }

        /// <summary>
        /// Maps a point on the active canvas to the panel: a Parallelogram per rect turns the point
        /// into normalized UV, and the same UV is placed on the render image rect. Requires
        /// ActiveCanvas.
        /// </summary>
        public Vector2 WorldToScreenPoint(Vector3 worldPoint)
        {
            Parallelogram worldToScreenCanvas = new (ActiveCanvas.transform as RectTransform);
            Parallelogram screenCanvasToHUDPanel = new(_editorRenderImage.rectTransform);
            var positionUV = worldToScreenCanvas.WorldPointToUV(worldPoint);
            return screenCanvasToHUDPanel.UVToWorldPoint(positionUV);
        }

        /// <summary>
        /// Inverse of WorldToScreenPoint: panel point to UV on the render image, then UV to a point
        /// on the active canvas.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector2 screenPoint)
        {
            Parallelogram worldToScreenCanvas = new(ActiveCanvas.transform as RectTransform);
            Parallelogram screenCanvasToHUDPanel = new(_editorRenderImage.rectTransform);
            var positionUV = screenCanvasToHUDPanel.WorldPointToUV(screenPoint);
            return worldToScreenCanvas.UVToWorldPoint(positionUV);
        }

        /// <summary>
        /// Rounds to the nearest grid intersection in canvas UV. With a 32x18 grid, UV (0.51, 0.26)
        /// becomes cells (16.32, 4.68), rounds to (16, 5) and returns UV (0.5, 0.278). Returns the
        /// zero vector when there is no canvas.
        /// </summary>
        public Vector3 SnapWorldPoint(Vector3 worldPoint)
        {
            if (ActiveCanvas == null)
            {
                return default;
            }

            var uiRoot = ActiveCanvas.transform as RectTransform;

            if (uiRoot == null)
            {
                return default;
            }

            Parallelogram worldToScreenCanvas = new(uiRoot);
            var gridCellSize = Vector2.one / gridCellCount;
            var positionUV = worldToScreenCanvas.WorldPointToUV(worldPoint) / gridCellSize;
            var snappedUV = new Vector2(Mathf.Round(positionUV.x), Mathf.Round(positionUV.y)) * gridCellSize;
            return worldToScreenCanvas.UVToWorldPoint(snappedUV);
        }

        /// <summary>
        /// Moves a point by direction, measured in grid cells. When snapping, only the moved axes
        /// are rounded first: x at cell 16.3 with direction (1, 0) gives 17, or 17.3 without
        /// snapping, and y is left as is.
        /// </summary>
        public Vector3 NudgeInDirection(Vector3 worldPoint, Vector2 direction, bool snapToGrid)
        {
            if (ActiveCanvas == null)
            {
                return default;
            }

            var uiRoot = ActiveCanvas.transform as RectTransform;

            if (uiRoot == null)
            {
                return default;
            }

            Parallelogram worldToScreenCanvas = new(uiRoot);
            var gridCellSize = Vector2.one / gridCellCount;
            var positionUV = worldToScreenCanvas.WorldPointToUV(worldPoint) / gridCellSize;
            var nudgedUV = positionUV;

            if (snapToGrid && direction.x != 0)
            {
                nudgedUV.x = Mathf.Round(positionUV.x);
            }

            if (snapToGrid && direction.y != 0)
            {
                nudgedUV.y = Mathf.Round(positionUV.y);
            }

            nudgedUV += direction;

            var nextUV = nudgedUV * gridCellSize;
            return worldToScreenCanvas.UVToWorldPoint(nextUV);
        }

        /// <summary>
        /// Proxy transforms take priority for symbols; otherwise the actor's RectTransform is used.
        /// Returns false when neither exists.
        /// </summary>
        public bool TryGetEditableTransform(Spark spark, out RectTransform editableTransform)
        {
            editableTransform = null;

            if (spark is Symbol symbol && _hiddenBillboardPreviewProxy.TryGetProxy(symbol, out editableTransform))
            {
                return editableTransform != null;
            }

            editableTransform = spark.Actor != null ? spark.Actor.transform as RectTransform : null;
            return editableTransform != null;
        }

        /// <summary>
        /// Reverse of TryGetEditableTransform: a proxy lookup first, then the nearest SparkRef on
        /// the transform or its parents.
        /// </summary>
        public bool TryGetSymbolFromEditableTransform(RectTransform editableTransform, out Symbol symbol)
        {
            if (_hiddenBillboardPreviewProxy.TryGetSymbol(editableTransform, out symbol))
            {
                return true;
            }

            var sparkRef = editableTransform.GetComponentInParent<SparkRef>();
            symbol = sparkRef != null ? sparkRef.Spark as Symbol : null;
            return symbol != null;
        }

        /// <summary>
        /// While the proxy is active, its symbols are returned. Otherwise the active canvas is
        /// scanned for Symbol SparkRefs whose actors have a RectTransform; the list is empty if
        /// there is no canvas or it is inactive.
        /// </summary>
        public IEnumerable<(Symbol Symbol, RectTransform EditableTransform)> GetEditableSymbols()
        {
            if (_hiddenBillboardPreviewProxy.IsActive)
            {
                return _hiddenBillboardPreviewProxy.GetSymbols();
            }

            var symbols = new List<(Symbol Symbol, RectTransform EditableTransform)>();

            if (ActiveCanvas == null || !ActiveCanvas.gameObject.activeInHierarchy)
            {
                return symbols;
            }

            foreach (var sparkRef in ActiveCanvas.GetComponentsInChildren<SparkRef>())
            {
                if (sparkRef.Spark is not Symbol symbol)
                {
                    continue;
                }

                if (symbol.Actor.transform is RectTransform editableTransform)
                {
                    symbols.Add((symbol, editableTransform));
                }
            }

            return symbols;
        }

        /// <summary>
        /// Proxy mode only. Records undo entries for position, rotation and size from the proxy,
        /// then copies the proxy position to the real object and resyncs the proxy from the stored
        /// values. Returns false when there is no proxy for the symbol.
        /// </summary>
        public bool RecordEditableTransform(Spark spark, Transformation start)
        {
            if (!_hiddenBillboardPreviewProxy.IsActive || spark is not Symbol symbol)
            {
                return false;
            }

            if (!_hiddenBillboardPreviewProxy.TryGetProxy(symbol, out var proxyTransform))
            {
                return false;
            }

            RecordPosition(symbol);
            RecordRotation(symbol, proxyTransform);
            RecordSize(symbol, proxyTransform);
            _hiddenBillboardPreviewProxy.ApplyProxyPositionToReal(symbol, proxyTransform);
            _hiddenBillboardPreviewProxy.SyncFromReal(symbol);
            return true;
        }

        public void BeginEditableTransformEdit()
        {
            // The proxy's BeginEdit runs on every call, but its EndEdit runs only when the
            // outermost End brings the count to zero.
            _editableTransformEditCount++;
            _hiddenBillboardPreviewProxy.BeginEdit();
        }

        public void EndEditableTransformEdit()
        {
            // An End without a matching Begin is ignored, so the count never goes negative.
            if (_editableTransformEditCount == 0)
            {
                return;
            }

            _editableTransformEditCount--;
            if (_editableTransformEditCount > 0)
            {
                return;
            }

            _hiddenBillboardPreviewProxy.EndEdit();
        }

        public void RefreshHiddenBillboardPreview()
        {
            // Bumps the version even when there is no proxy, so callers can always use this to
            // invalidate cached state.
            EditableContextVersion++;

            if (!_hiddenBillboardPreviewProxy.IsActive)
            {
                return;
            }

            // If the container is still hidden, the proxy is rebuilt in place; if not, the proxy
            // is dropped and full selection runs again so the real canvas is used.
            if (_activeUI is WorldSpaceUIContainer worldSpaceUI && ShouldUseHiddenBillboardPreview(worldSpaceUI))
            {
                _hiddenBillboardPreviewProxy.Rebuild(worldSpaceUI);
                ActiveCanvas = _hiddenBillboardPreviewProxy.Canvas;
                ActiveCanvas.worldCamera = _worldSpaceRenderCamera;
                _worldSpaceCameraController.target = ActiveCanvas.transform as RectTransform;
                _worldSpaceCameraController.enabled = true;
            }
            else
            {
                _hiddenBillboardPreviewProxy.Destroy();
                ActiveCanvas = null;
                HandleActiveUIChanged(_activeUI);
            }
        }

        /// <summary>
        /// Takes the new position from the proxy when there is one, otherwise from the current
        /// LocalPosition2D trait. Records an undo step only if it differs from oldValue, then
        /// applies it and resyncs the proxy.
        /// </summary>
        internal bool RecordEditablePosition(Symbol symbol, Vector2 oldValue)
        {
            var positionTrait = symbol.GetTrait<TraitLocalPosition2D>();

            if (positionTrait == null || symbol.Actor == null)
            {
                return false;
            }

            var value = _hiddenBillboardPreviewProxy.TryGetProxy(symbol, out var proxyTransform)
                ? _hiddenBillboardPreviewProxy.GetLocalPosition(proxyTransform)
                : positionTrait.Value;

            if (oldValue.Equals(value))
            {
                return false;
            }

            UndoManager.RecordChange("Transform " + symbol.NameInstance,
                new ModifyValueCommand<Vector2>(oldValue, value, (value) =>
                {
                    // The undo and redo action does nothing once the symbol's actor is gone.
                    if (symbol.Actor == null)
                    {
                        return;
                    }

                    positionTrait.Value = value;
                    _hiddenBillboardPreviewProxy.SyncFromReal(symbol);
                }));
            positionTrait.Value = value;
            _hiddenBillboardPreviewProxy.SyncFromReal(symbol);
            return true;
        }

        private void RecordPosition(Symbol symbol)
        {
            // Passes the trait's current value as the old value, so a change is recorded only when
            // the proxy position differs from it.
            var positionTrait = symbol.GetTrait<TraitLocalPosition2D>();
            if (positionTrait != null)
            {
                RecordEditablePosition(symbol, positionTrait.Value);
            }
        }

        private void RecordRotation(Symbol symbol, RectTransform proxyTransform)
        {
            var rotationTrait = symbol.GetTrait<TraitRotation1D>();
            if (rotationTrait == null)
            {
                return;
            }

            var oldValue = rotationTrait.Value;
            var value = proxyTransform.localEulerAngles.z;
            // DeltaAngle handles wrap-around, so 350° and -10° count as equal and nothing is
            // recorded. The proxy's z Euler angle is taken as the new rotation.
            if (Mathf.Abs(Mathf.DeltaAngle(oldValue, value)) < 0.001f)
            {
                return;
            }

            UndoManager.RecordChange("Rotate " + symbol.NameInstance,
                new ModifyValueCommand<float>(oldValue, value, (value) =>
                {
                    rotationTrait.Value = value;
                    _hiddenBillboardPreviewProxy.SyncFromReal(symbol);
                }));
            rotationTrait.Value = value;
        }

        private void RecordSize(Symbol symbol, RectTransform proxyTransform)
        {
            // Uses the first trait labelled "Size" that is a TraitAnonymous<Vector2>; the proxy's
            // sizeDelta is the new value.
            var sizeTrait = symbol.Traits
                .FirstOrDefault(trait => trait.Label == "Size") as TraitAnonymous<Vector2>;
            if (sizeTrait == null)
            {
                return;
            }

            var oldValue = sizeTrait.Value;
            var value = proxyTransform.sizeDelta;
            // Differences under 0.001 are treated as no change, so nothing is recorded.
            if (Vector2.Distance(oldValue, value) < 0.001f)
            {
                return;
            }

            UndoManager.RecordChange("Resize " + symbol.NameInstance,
                new ModifyValueCommand<Vector2>(oldValue, value, (value) =>
                {
                    sizeTrait.Value = value;
                    _hiddenBillboardPreviewProxy.SyncFromReal(symbol);
                }));
            sizeTrait.Value = value;
        }
    }
}
