/*
 * Mirrors the main camera into a render texture shown in a RawImage and turns pointer input on
 * that image into editing and play actions. Clicks select sparks, and dragging a transform handle
 * moves, rotates or scales the selection. In play mode, pointer events are forwarded to the
 * screen-space HUD canvas and to world-space canvases. Sparks, maps and presets dropped from the
 * browser are loaded and placed. Subscriptions made in OnEnable are undone in OnDisable, and those
 * made in Start are undone in OnDestroy. A handle drag runs through BeginHandlePress, then OnDrag,
 * then FinishHandlePress, which share the active handle and the transform snapshots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using ValdeDor.Builder.Manager;
using ValdeDor.Builder.Manager.Event;
using ValdeDor.Builder.Manager.Event.BrowserDrop;
using ValdeDor.Builder.Modalities.Content;
using ValdeDor.Builder.Modalities.Content.MapEditor;
using ValdeDor.Builder.Modalities.Presets;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Maps;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Framework.Browsers;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;
using static ValdeDor.Common.Utilities.Constants;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using TMPro;
using ValdeDor.Builder.Utilities;
using PanelMetadata = ValdeDor.Common.Framework.Windowing.Generic.PanelMetadata;

namespace Modalities.Content.MapExplorer
{
	public class MapExplorer : MonoBehaviour, IPointerClickHandler, IInitializePotentialDragHandler,
		IBeginDragHandler, IDragHandler, IEndDragHandler, IHandleBrowserDrop, IPointerMoveHandler,
		IPointerDownHandler, IPointerUpHandler
	{
		/// <summary>
		/// Snap step applied to a rotation handle while the multi-select modifier is held during a
		/// drag. Without the modifier the snap is set to 0.
		/// </summary>
		private const float ROTATION_SNAP_ANGLE_DEGREES = 15f;

		/// <summary>
		/// Input button polled in Update; pressing it clears the EventSystem selection.
		/// </summary>
		[SerializeField] private string buttonName;
		/// <summary>
		/// Shows the mirror camera's render texture. Its rect and uvRect also convert pointer
		/// positions into viewport coordinates for rays.
		/// </summary>
		[SerializeField] private RawImage viewportImage;
		/// <summary>
		/// Shows the UI camera's target texture. It is visible only in play mode, and its
		/// AspectRatioFitter follows the HUD canvas size.
		/// </summary>
		[SerializeField] private RawImage hudImage;
		[SerializeField] private Toggle gravityToggle;
		[SerializeField] private Toggle cameraToggle;
		[SerializeField] private MapColliderOverlay _colliderOverlay;
		[SerializeField] private TMP_Text generalHelpText;
		[SerializeField] private TMP_Text gravityHelpText;
		[Space] [SerializeField] private GameObject focusIcon;
		[SerializeField] private UnityEngine.UI.Extensions.TooltipTrigger focusIconTooltipTrigger;
		[Space] [SerializeField] private GameObject onScreenControls;
		[SerializeField] private GameObject jumpButton;
		[SerializeField] private GameObject riseFallButtons;
		[SerializeField] private TransformHandleGroup transformHandleGroupPrefab;
		[SerializeField] private Color activeHandleColor = Color.yellow;
		/// <summary>
		/// Layers hit by the drop raycast that places dropped sparks and presets on the map.
		/// </summary>
		[SerializeField] private LayerMask sparkDropLayerMask = Physics.DefaultRaycastLayers;
		/// <summary>
		/// Distance in front of the player used when the drop ray hits nothing.
		/// </summary>
		[SerializeField] private float sparkDropPlayerForwardDistance = 2f;
		[SerializeField] private InputActionReference _inputActionDelete;

		/// <summary>
		/// True only under the Keyboard control scheme. OnPanelFocus does nothing while it is
		/// false.
		/// </summary>
		private bool useFocus;
		private PlayerInput playerInput;
		/// <summary>
		/// Mirror camera created in GenerateRenderTexture. It stays null if there was no main
		/// camera at Start, so ray code falls back to Camera.main.
		/// </summary>
		private Camera _camera;
		/// <summary>
		/// The one HUD spark whose OnCanvasSizeChanged is subscribed. Change it only through
		/// UpdateHUDCanvasSizeSubscription so the old subscription is removed first.
		/// </summary>
		private ScreenSpaceUISpark _subscribedScreenSpaceUISpark;

		private TransformHandleGroup transformHandleGroup;
		/// <summary>
		/// Every handle under the group, inactive ones included, collected once in
		/// SetupTransformHandleGroup.
		/// </summary>
		private ITransformHandle[] transformHandles;
		/// <summary>
		/// Reused hit buffer for handle picking, so a press allocates no array. It holds up to 32
		/// hits.
		/// </summary>
		private readonly RaycastHit[] raycastHitsBuffer = new RaycastHit[32];
		/// <summary>
		/// Non-null from a successful BeginHandlePress until EndActiveHandleVisuals. While set, a
		/// second press is ignored.
		/// </summary>
		private ITransformHandle activeHandle;
		/// <summary>
		/// Set together with the cancellation source below in BeginHandlePress. Both are cleared in
		/// StopRotationFeedbackObservation.
		/// </summary>
		private Coroutine _rotationFeedbackRoutine;
		private CancellationTokenSource _rotationFeedbackCancellation;
		/// <summary>
		/// The handle's material colour saved before it is tinted with activeHandleColor.
		/// EndActiveHandleVisuals puts it back.
		/// </summary>
		private Color priorHandleColor;
		/// <summary>
		/// Transforms of the selected sparks captured at press time. Each drag step applies its
		/// transformation against these, and FinishHandlePress records them. The dictionary is
		/// cleared at both ends of a press.
		/// </summary>
		private readonly Dictionary<Spark, Transformation> transformationStarts = new();
		/// <summary>
		/// Kept as a field so OnDestroy can remove the same delegate instance that Start added.
		/// </summary>
		private PropertyChangedEventHandler _assetCachePropertyChangedHandler;
		private EventListenerResponder _changeCameraSchemeResponder;
		private EventListenerResponder _presetDropResponder;
		private EventListenerResponder _togglePhysicsResponder;
		/// <summary>
		/// Pointer that started the active press. Drag, up and end-drag events from any other
		/// pointer are ignored.
		/// </summary>
		private int _activeHandlePointerId;
		/// <summary>
		/// Becomes true once any drag step reports a change. Only then does FinishHandlePress
		/// record the transformation.
		/// </summary>
		private bool _hasTransformed;
		/// <summary>
		/// UI object that last received pointer-enter. EndHoverOnObject sends it pointer-exit, and
		/// pointer-up too while the button is down.
		/// </summary>
		private GameObject _hoveredUI;
		/// <summary>
		/// Set by any button press in play mode, cleared only by a left release. While it is set,
		/// leaving a hovered UI object also sends it pointer-up.
		/// </summary>
		private bool _buttonDown;
		/// <summary>
		/// Render texture created in GenerateRenderTexture; destroyed in OnDestroy.
		/// </summary>
		private RenderTexture _viewportTexture;

		/// <summary>
		/// Keyboard turns on focus handling and hides the on-screen controls, and Touch does the
		/// reverse. Any other scheme leaves both unchanged.
		/// </summary>
		public void OnControlsChanged(PlayerInput input)
		{
			switch (input.currentControlScheme)
			{
				case "Keyboard":
					useFocus = true;
					onScreenControls.SetActive(false);
					return;
				case "Touch":
					useFocus = false;
					onScreenControls.SetActive(true);
					return;
			}
		}

		/// <summary>
		/// The import drain is registered first. If PlayerData has no Controls object, enabling
		/// stops right after it, so no input, selection, play-mode, delete or preset-drop hooks are
		/// added.
		/// </summary>
		private void OnEnable()
		{
			// This is called on every enable; each registration replaces the previous drain, so
			// repeating it adds no duplicates.
			PlayModeSession.RegisterAuthoringImportDrain(
				BrowserUtility.DrainAuthoringImportsAsync);

			if (Singleton<PlayerData>.Instance.Controls == null)
				return;
			playerInput = Singleton<PlayerData>.Instance.Controls.GetComponent<PlayerInput>();
			playerInput.onControlsChanged += OnControlsChanged;
			OnControlsChanged(playerInput);

			// The handle group is found or created once and then reused across later enables.
			if (!transformHandleGroup)
				SetupTransformHandleGroup();

			Singleton<StateManager>.Instance.Assets.SelectedSparks.CollectionChanged +=
				UpdateTransformHandleGroupVisibility;
			Singleton<StateManager>.Instance.Assets.SelectedSparks.CollectionChanged +=
				UpdateFollowSparks;
			// Applied once now, because sparks selected before enabling raise no CollectionChanged
			// event.
			UpdateTransformHandleGroupVisibility();

			// Starts unfocused, which hides the focus icon and raises the help notification when
			// focus handling is on.
			OnPanelFocus(false);

			// Subscribes to the transform updates of sparks that are already selected.
			// UpdateFollowSparks only handles later selection changes.
			TrackAllSelected();
			Singleton<StateData>.Instance.OnPlayModeChanged += HandlePlayModeChanged;
			SetActiveHudTexture(Singleton<StateData>.Instance.PlayModeActive);
			if (_inputActionDelete)
			{
				_inputActionDelete.action.Enable();
				_inputActionDelete.action.performed += DeleteSparks;
			}

			if (cameraToggle)
				cameraToggle.onValueChanged.AddListener(SwitchCameraMode);

			// Preset drops are accepted only when the validator, which uses this component as
			// caller, sees a Preset payload. Success places the sparks and failure logs the
			// errors. OnDisable removes this responder.
			_presetDropResponder = new EventListenerResponder
			{
				ActionOnSuccess = OnPresetDropSuccess,
				ActionOnFailure = OnPresetDropFailure,
				Validators = new ValidatorBase[]
				{
					new DefaultBrowserDropValidator<Preset>
					{
						Caller = this,
						ValidPayloadObjectTypes = new List<Type> { typeof(Preset) }
					}
				}
			};
			EventManager.AddListener(BuilderEventCatalog.PresetDrop, _presetDropResponder);
		}

		/// <summary>
		/// An error object that is not a string sequence is logged as one error. A sequence whose
		/// entries are all null or empty (an empty sequence too) logs nothing. Otherwise each entry
		/// is logged.
		/// </summary>
		private void OnPresetDropFailure(object errors)
		{
			if (errors is not IEnumerable<string> { } enumerable)
			{
				Debug.LogError(errors);
				return;
			}

			if (enumerable.All(string.IsNullOrEmpty)) return;

			foreach (var e in enumerable) LogUtility.LogError(e);
		}

		/// <summary>
		/// The drop origin is found in order: the hit point under the mouse on the viewport
		/// texture, then a point ahead of the player, then the world origin. The selection is then
		/// replaced by the preset's sparks.
		/// </summary>
		private void OnPresetDropSuccess(object obj)
		{
			if (obj is not OnDropBrowserObjectPayload<Preset> payload) return;
			if (payload.BrowserObjectDropped is not { } preset) return;

			// Place every loaded spark near the drop point.
			var dropOrigin = Vector3.zero;
			if (PanelUtility.RaycastRenderTexture(
				    viewportImage,
				    _camera,
				    payload.MousePosition,
				    out var hit,
				    sparkDropLayerMask))
			{
				dropOrigin = hit.point;
			}
			else
			{
				var player = Singleton<AssetCache>.Instance.LoadedPlayer;
				var playerActor = player?.Actor;
				if (player is not null && playerActor)
				{
					var playerTransform = playerActor.transform;
					dropOrigin = playerTransform.position
					             + playerTransform.forward * sparkDropPlayerForwardDistance;
				}
			}

			Singleton<AssetCache>.Instance.SelectedSparks.Clear();
			foreach (var spark in preset.Sparks)
			{
				// Altitude sets height above the origin. With origin (3,0,5) and altitude 2, the
				// spark goes to (3,2,5).
				if (spark.TryGetTrait<TraitAltitude>(out var altitude))
					spark.Actor.transform.position = dropOrigin + Vector3.up * altitude.Value;
				// Stored relative positions are horizontal: their x and y become world x and z
				// offsets, and the height set above is kept. With origin (3,0,5) and relative
				// (1,-2), the spark goes to (4, its y, 3). A spark with neither trait keeps its
				// position.
				if (preset.PositionData is { } restoredData
				    && restoredData.RelativePositions.TryGetValue(spark.GuidInstance, out var relative))
				{
					var relativePosition = dropOrigin + new Vector3(relative.x, 0f, relative.y);
					relativePosition.y = spark.Actor.transform.position.y;
					spark.Actor.transform.position = relativePosition;
				}

				SparkSelectionUtility.TryAddSelected(spark);
			}
		}

		/// <summary>
		/// Matches the HUD image's aspect to the canvas: width divided by height, so 1920×1080
		/// gives about 1.78. hudImage needs an AspectRatioFitter.
		/// </summary>
		private void HandleHUDCanvasSizeChanged(Vector2 size)
		{
			var ratioFitter = hudImage.GetComponent<AspectRatioFitter>();
			ratioFitter.aspectRatio = size.x / size.y;
		}

		/// <summary>
		/// The Unity null check skips the call when this component is destroyed but still
		/// subscribed. It then picks up the current HUD spark, points the active HUD canvas at the
		/// UI camera on the "UISelected" layer, and shows or hides the HUD texture.
		/// </summary>
		private void HandlePlayModeChanged(object sender, bool playModeActive)
		{
			if (this == null) return;
			UpdateHUDCanvasSizeSubscription(ScreenSpaceUISpark.Instance);

			if (TryGetScreenSpaceRaycasterCanvas(out var uiComponents))
			{
				if (uiComponents.raycaster.GetComponentInParent<SparkRef>().Spark is ScreenSpaceUISpark
				    screenSpaceUISpark)
				{
					screenSpaceUISpark.SetCanvasCamera(ScreenSpaceUICameraSetter.UICamera);
					screenSpaceUISpark.Actor.SetLayerRecursively(LayerMask.NameToLayer("UISelected"));
				}
			}

			SetActiveHudTexture(playModeActive);
		}

		private void SetActiveHudTexture(bool isActive)
		{
			if (hudImage == null) return;
			hudImage.gameObject.SetActive(isActive);
		}

		/// <summary>
		/// Undoes OnEnable. FinishHandlePress ends any drag in progress, recording it if something
		/// moved, before the handle group is hidden.
		/// </summary>
		private void OnDisable()
		{
			if (playerInput != null) playerInput.onControlsChanged -= OnControlsChanged;
			OnPanelFocus(false);

			Singleton<StateManager>.Instance.Assets.SelectedSparks.CollectionChanged -=
				UpdateTransformHandleGroupVisibility;
			Singleton<StateManager>.Instance.Assets.SelectedSparks.CollectionChanged -=
				UpdateFollowSparks;
			Singleton<StateData>.Instance.OnPlayModeChanged -= HandlePlayModeChanged;
			FinishHandlePress();
			if (transformHandleGroup)
				transformHandleGroup.gameObject.SetActive(false);
			UntrackAllSelected();
			if (_inputActionDelete)
			{
				_inputActionDelete.action.performed -= DeleteSparks;
			}

			if (cameraToggle)
				cameraToggle.onValueChanged.RemoveListener(SwitchCameraMode);
			EventManager.RemoveListener(BuilderEventCatalog.PresetDrop, _presetDropResponder);
		}

		/// <summary>
		/// Runs once. The render texture and mirror camera are created before the collider overlay
		/// receives _camera. The responders added here live until OnDestroy, unlike the ones added
		/// in OnEnable.
		/// </summary>
		private void Start()
		{
			ScreenSpaceUICameraSetter.OnCameraChange += HandleScreenSpaceCameraChanged;
			GenerateRenderTexture();
			if (_colliderOverlay != null)
				_colliderOverlay.Initialize(_camera);

			// Keeps the gravity toggle in step with TogglePhysics events without raising the event
			// again. The gravity help text shows while physics is off.
			_togglePhysicsResponder = new EventListenerResponder
			{
				ActionOnSuccess = o =>
				{
					if (o is not bool b) return;

					gravityToggle.SetIsOnWithoutNotify(b);
					gravityHelpText.gameObject.SetActive(!b);
				}
			};
			EventManager.AddListener(CommonEventCatalog.TogglePhysics, _togglePhysicsResponder);

			_changeCameraSchemeResponder = new EventListenerResponder
			{
				ActionOnSuccess = o =>
				{
					if (!this) return;
					if (o is not PlayerCameraScheme cameraScheme) return;

					SyncCameraToggle(cameraScheme);
				}
			};
			EventManager.AddListener(CommonEventCatalog.ChangeCameraScheme, _changeCameraSchemeResponder);

			// Reacts only to LoadedBook changes, resetting the camera toggle to the new book's
			// default camera scheme.
			_assetCachePropertyChangedHandler = (sender, e) =>
			{
				if (!this) return;
				if (e.PropertyName != nameof(AssetCache.LoadedBook)) return;

				SyncCameraToggle(Singleton<StateManager>.Instance.Assets.LoadedBook.DefaultCameraSetting);
			};
			Singleton<AssetCache>.Instance.PropertyChanged += _assetCachePropertyChangedHandler;
			SyncCameraToggle(Singleton<StateManager>.Instance.Assets.LoadedBook.DefaultCameraSetting);

			Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone += HandleChapterLoaded;
			// Called once with null arguments to set up the HUD of the chapter that is already
			// loaded.
			HandleChapterLoaded(null, null);
			// Assumes a 1920×1080 HUD until the HUD spark reports its real canvas size.
			HandleHUDCanvasSizeChanged(new Vector2(1920, 1080));
		}

		/// <summary>
		/// Follows the main camera each frame, after Update-phase movement.
		/// </summary>
		private void LateUpdate()
		{
			SyncRenderCamera();
		}

		/// <summary>
		/// After a chapter change, the HUD spark may be a different instance. The size subscription
		/// is moved to it, and its canvas camera is reset. If play mode is already on, the
		/// play-mode setup runs again.
		/// </summary>
		private void HandleChapterLoaded(object sender, Chapter e)
		{
			UpdateHUDCanvasSizeSubscription(ScreenSpaceUISpark.Instance);

			ConfigureScreenSpaceCanvas();
			if (_subscribedScreenSpaceUISpark is not null)
			{
				if (Singleton<StateData>.Instance.PlayModeActive)
					HandlePlayModeChanged(null, true);
			}
		}

		/// <summary>
		/// Keeps at most one subscription. Passing the same instance does nothing, and passing
		/// null, as OnDestroy does, only unsubscribes.
		/// </summary>
		private void UpdateHUDCanvasSizeSubscription(ScreenSpaceUISpark screenSpaceUISpark)
		{
			if (ReferenceEquals(_subscribedScreenSpaceUISpark, screenSpaceUISpark))
				return;

			if (_subscribedScreenSpaceUISpark is not null)
			{
				_subscribedScreenSpaceUISpark.OnCanvasSizeChanged -= HandleHUDCanvasSizeChanged;
			}

			_subscribedScreenSpaceUISpark = screenSpaceUISpark;

			if (_subscribedScreenSpaceUISpark is not null)
				_subscribedScreenSpaceUISpark.OnCanvasSizeChanged += HandleHUDCanvasSizeChanged;
		}

		/// <summary>
		/// Ignores a null camera. Otherwise the HUD image shows the new UI camera's target and the
		/// HUD canvas is moved onto it.
		/// </summary>
		private void HandleScreenSpaceCameraChanged(Camera screenSpaceCamera)
		{
			if (screenSpaceCamera == null) return;
			hudImage.texture = screenSpaceCamera.targetTexture;
			ConfigureScreenSpaceCanvas();
		}

		/// <summary>
		/// Routes screen-space HUD input into Unity's normal UI canvas/camera pipeline.
		/// </summary>
		private void ConfigureScreenSpaceCanvas()
		{
			// Does nothing until both a HUD spark and a UI camera exist. The camera-change and
			// chapter-load paths both call this, so whichever happens last finishes the setup.
			if (_subscribedScreenSpaceUISpark == null || ScreenSpaceUICameraSetter.UICamera == null)
				return;

			// Re-assert the active HUD spark's camera.
			_subscribedScreenSpaceUISpark.SetCanvasCamera(ScreenSpaceUICameraSetter.UICamera);
		}

		/// <summary>
		/// Creates a 2048×2048 ARGB32 texture with a 24-bit depth buffer and 2× MSAA. If a main
		/// camera exists, a mirror camera copies its settings, pose and URP data and renders into
		/// the texture. Without a main camera the image gets the texture but no mirror camera is
		/// made.
		/// </summary>
		private void GenerateRenderTexture()
		{
			var texture = new RenderTexture(2048, 2048, 24, RenderTextureFormat.ARGB32)
			{
				antiAliasing = 2
			};
			texture.Create();
			_viewportTexture = texture;

			if (Camera.main != null)
			{
				var originalCamera = Camera.main;
				GameObject cameraMirrorGO
					= new GameObject("MapExplorer Camera");
				_camera = cameraMirrorGO.AddComponent<Camera>();
				
				_camera.CopyFrom(originalCamera);
				_camera.transform.SetPositionAndRotation(originalCamera.transform.position,
					originalCamera.transform.rotation);
				CopyUrpCameraData(originalCamera, _camera);
				_camera.targetTexture = texture;

				// Removes the "MapEditor" layer bit from the mirror camera only. SyncRenderCamera
				// never copies culling masks, so this exclusion stays.
				_camera.cullingMask &= ~(1 << LayerMask.NameToLayer("MapEditor"));

				// OnEnable runs before Start, so the handle group can already exist and must be
				// switched to the new camera here.
				if (transformHandleGroup) transformHandleGroup.SetCamera(_camera);
			}

			viewportImage.texture = texture;

			if (ScreenSpaceUICameraSetter.UICamera != null)
			{
				hudImage.texture = ScreenSpaceUICameraSetter.UICamera.targetTexture;
			}
		}

		/// <summary>
		/// Copies the pose and projection values each frame. Other settings keep what CopyFrom gave
		/// them when the camera was created.
		/// </summary>
		private void SyncRenderCamera()
		{
			if (_camera == null) return;

			var sourceCamera = Camera.main;
			// Nothing is done without a main camera, or when the main camera is the mirror itself.
			if (sourceCamera == null || sourceCamera == _camera) return;

			_camera.transform.SetPositionAndRotation(sourceCamera.transform.position,
				sourceCamera.transform.rotation);
			_camera.nearClipPlane = sourceCamera.nearClipPlane;
			_camera.farClipPlane = sourceCamera.farClipPlane;
			_camera.orthographic = sourceCamera.orthographic;
			_camera.orthographicSize = sourceCamera.orthographicSize;
			_camera.fieldOfView = sourceCamera.fieldOfView;
		}

		/// <summary>
		/// Copies URP per-camera settings that CopyFrom does not cover, so the mirror renders with
		/// the same post-processing, anti-aliasing and volume setup.
		/// </summary>
		private static void CopyUrpCameraData(Camera sourceCamera, Camera targetCamera)
		{
			var sourceData = sourceCamera.GetUniversalAdditionalCameraData();
			var targetData = targetCamera.GetUniversalAdditionalCameraData();

			targetData.renderType = sourceData.renderType;
			targetData.renderPostProcessing = sourceData.renderPostProcessing;
			targetData.renderShadows = sourceData.renderShadows;
			targetData.antialiasing = sourceData.antialiasing;
			targetData.antialiasingQuality = sourceData.antialiasingQuality;
			targetData.dithering = sourceData.dithering;
			targetData.stopNaN = sourceData.stopNaN;
			targetData.allowXRRendering = sourceData.allowXRRendering;
			targetData.requiresColorOption = sourceData.requiresColorOption;
			targetData.requiresColorTexture = sourceData.requiresColorTexture;
			targetData.requiresDepthOption = sourceData.requiresDepthOption;
			targetData.requiresDepthTexture = sourceData.requiresDepthTexture;
			targetData.volumeLayerMask = sourceData.volumeLayerMask;
			targetData.volumeTrigger = sourceData.volumeTrigger;

			// Only a Base camera carries an overlay stack. The target stack is emptied and then
			// refilled with the source's non-null entries.
			if (targetData.renderType != CameraRenderType.Base || targetData.cameraStack == null) return;

			// A base camera owns the overlay stack; mirror the source camera's stack.
			targetData.cameraStack.Clear();
			if (sourceData.cameraStack == null) return;

			foreach (var stackedCamera in sourceData.cameraStack.Where(stackedCamera => stackedCamera != null))
				targetData.cameraStack.Add(stackedCamera);
		}

		/// <summary>
		/// Pressing the configured button drops keyboard or UI focus from any selected control.
		/// </summary>
		private void Update()
		{
			if (InputManager.GetButtonDown(buttonName))
				EventSystem.current.SetSelectedGameObject(null);
		}

		/// <summary>
		/// Toggle callback. The raised TogglePhysics event also reaches this component's own
		/// responder, which sets the toggle again without notifying.
		/// </summary>
		public void ToggleGravity(bool isOn)
		{
			gravityHelpText.gameObject.SetActive(!isOn);
			EventManager.TriggerEvent(CommonEventCatalog.TogglePhysics, isOn);
		}

		/// <summary>
		/// Listener added in OnEnable: true selects first person and false selects third person.
		/// </summary>
		public void SwitchCameraMode(bool firstPerson)
		{
			EventManager.TriggerEvent(CommonEventCatalog.ChangeCameraScheme,
				firstPerson ? PlayerCameraScheme.FirstPerson : PlayerCameraScheme.ThirdPerson);
		}

		/// <summary>
		/// Uses SetIsOnWithoutNotify so syncing from an event does not call SwitchCameraMode and
		/// raise ChangeCameraScheme again.
		/// </summary>
		private void SyncCameraToggle(PlayerCameraScheme cameraScheme)
		{
			if (!cameraToggle) return;

			cameraToggle.SetIsOnWithoutNotify(cameraScheme == PlayerCameraScheme.FirstPerson);
		}

		/// <summary>
		/// The reload only starts when the playback policy allows a manual chapter change.
		/// </summary>
		public void ReloadChapter()
		{
			if (!BuilderPlaybackPolicy.CanManuallyChangeChapter)
				return;

			Singleton<AssetCache>.Instance.ReloadSelectedChapterAsync();
		}

		/// <summary>
		/// Does nothing under Touch. When focus is lost, the tooltip gets a pointer-exit so it does
		/// not stay open. MoveHelpNotification receives the opposite of focus.
		/// </summary>
		public void OnPanelFocus(bool focus)
		{
			if (!useFocus) return;
			if (focusIcon != null)
			{
				if (!focus)
					focusIconTooltipTrigger.OnPointerExit(null);
				focusIcon.gameObject.SetActive(focus);
			}

			EventManager.TriggerEvent(CommonEventCatalog.MoveHelpNotification, !focus);
		}

		/// <summary>
		/// The panel point becomes a viewport coordinate of the render texture, and that becomes a
		/// ray from the mirror camera, or the main camera as a fallback. With no camera at all, a
		/// default Ray with zero vectors is returned. Points outside the image are not clamped
		/// here.
		/// </summary>
		public Ray ScreenPointToRay(Vector2 screenPoint)
		{
			var activeCamera = _camera != null ? _camera : Camera.main;
			if (activeCamera == null)
				return default;

			var viewportPoint = GetViewportPoint(screenPoint);
			return activeCamera.ViewportPointToRay(viewportPoint);
		}

		/// <summary>
		/// Converts a panel point into pixels of the rendering camera. For example, viewport (0.25,
		/// 0.5) on a 2048×2048 target gives (512, 1024).
		/// </summary>
		private bool TryGetRenderCameraScreenPoint(Vector2 panelScreenPoint, Camera activeCamera,
			out Vector2 renderCameraScreenPoint)
		{
			renderCameraScreenPoint = default;
			if (activeCamera == null)
				return false;

			var viewportPoint = GetViewportPoint(panelScreenPoint);
			// Ignore pointer events that fall outside this texture instead of clamping
			// them into an unrelated world-camera ray.
			if (viewportPoint.x is < 0f or > 1f || viewportPoint.y is < 0f or > 1f)
				return false;

			renderCameraScreenPoint = activeCamera.ViewportToScreenPoint(viewportPoint);
			return true;
		}

		/// <summary>
		/// A null camera treats the point as overlay-canvas screen space. The image-local point is
		/// normalised to 0..1 and then mapped through uvRect. For example, with uvRect (0.5, 0,
		/// 0.5, 1), a normalised x of 0.5 becomes 0.75.
		/// </summary>
		private Vector2 GetViewportPoint(Vector2 panelScreenPoint)
		{
			var viewportAlias = viewportImage.rectTransform;
			RectTransformUtility.ScreenPointToLocalPointInRectangle(viewportAlias, panelScreenPoint, null,
				out var localPosition);
			var normalizedPoint = Rect.PointToNormalized(viewportAlias.rect, localPosition);

			// Preserve RawImage.uvRect; this control may sample part of the render.
			var uvRect = viewportImage.uvRect;
			return new Vector2(
				uvRect.x + normalizedPoint.x * uvRect.width,
				uvRect.y + normalizedPoint.y * uvRect.height);
		}

		/// <summary>
		/// With no drag threshold, the first pointer movement already counts as a drag, so the
		/// handle follows at once. The press starts here, and only when this panel received it.
		/// </summary>
		public void OnInitializePotentialDrag(PointerEventData eventData)
		{
			eventData.useDragThreshold = false;
			if (eventData.pointerPress == gameObject)
				BeginHandlePress(eventData);
		}

		/// <summary>
		/// Nothing is needed here, because the handle press already started in
		/// OnInitializePotentialDrag.
		/// </summary>
		public void OnBeginDrag(PointerEventData eventData)
		{
		}

		/// <summary>
		/// Left button only, and only one active handle at a time. The pick ray hits every default
		/// layer, triggers included. Turning off eligibleForClick stops the release after a handle
		/// drag from also running selection in OnPointerClick.
		/// </summary>
		private void BeginHandlePress(PointerEventData eventData)
		{
			if (activeHandle != null) return;
			if (eventData.button != PointerEventData.InputButton.Left) return;

			var ray = ScreenPointToRay(eventData.position);
			if (PhysicsUtility.Raycast(ray, raycastHitsBuffer, out var hit, out ITransformHandle handle,
				    float.MaxValue, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide))
			{
				activeHandle = handle;
				_activeHandlePointerId = eventData.pointerId;
				_hasTransformed = false;
				eventData.eligibleForClick = false;

				if (transformHandleGroup != null) transformHandleGroup.BeginDrag(activeHandle);

				// Snapshot of the non-symbol selection taken before the handle starts, so every
				// drag step is applied against the transforms from press time.
				transformationStarts.Clear();
				TransformHandleUtility.GetStarts(SelectedSparks(), transformationStarts);

				if (TryGetRenderer(activeHandle, out var rend))
				{
					priorHandleColor = rend.material.color;
					rend.material.color = activeHandleColor;
				}

				// Gives the handle the press ray before any PerformTransformation call.
				activeHandle.StartTransformation(ray);

				// Track the modifier state while a rotation handle is dragged so the
				// snapping appearance follows it.
				if (activeHandle is RotationAxisHandle rotationAxisHandle)
				{
					// Stops any earlier observer so only one coroutine and one token exist at a
					// time.
					StopRotationFeedbackObservation();
					_rotationFeedbackCancellation = new CancellationTokenSource();
					_rotationFeedbackRoutine = StartCoroutine(ObserveRotationFeedback(
						rotationAxisHandle,
						_rotationFeedbackCancellation.Token));
				}
			}
		}

		/// <summary>
		/// Polls the modifier once per frame and changes the snapping look only when the held state
		/// flips. It stops when cancelled or when the handle is destroyed or disabled. Those
		/// conditions are checked again after each yield, because they can change during the wait.
		/// </summary>
		private IEnumerator ObserveRotationFeedback(
			RotationAxisHandle rotationAxisHandle,
			CancellationToken cancellationToken)
		{
			var modifierHeld = InputManager.IsMultiSelectModifierHeld;
			rotationAxisHandle.SetSnappingAppearance(modifierHeld);

			while (!cancellationToken.IsCancellationRequested
			       && rotationAxisHandle != null
			       && rotationAxisHandle.isActiveAndEnabled)
			{
				yield return null;
				if (cancellationToken.IsCancellationRequested
				    || rotationAxisHandle == null
				    || !rotationAxisHandle.isActiveAndEnabled)
					break;

				var heldThisFrame = InputManager.IsMultiSelectModifierHeld;
				if (heldThisFrame != modifierHeld)
				{
					modifierHeld = heldThisFrame;
					rotationAxisHandle.SetSnappingAppearance(modifierHeld);
				}
			}
		}

		/// <summary>
		/// Only left drags from the pointer that owns the press are handled. The OR keeps
		/// _hasTransformed true for the rest of the press once any step changed something. The
		/// handle group is then moved back to the centre of the selection.
		/// </summary>
		public void OnDrag(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left) return;
			if (activeHandle == null || eventData.pointerId != _activeHandlePointerId) return;

			var ray = ScreenPointToRay(eventData.position);
			if (activeHandle is RotationAxisHandle rotationAxisHandle)
			{
				// A stale snap must not survive a modifier release within the same drag.
				rotationAxisHandle.SnapAngle = InputManager.IsMultiSelectModifierHeld
					? ROTATION_SNAP_ANGLE_DEGREES
					: 0f;
			}
			
			var transformation = activeHandle.PerformTransformation(ray);
			_hasTransformed |= TransformHandleUtility.ApplyTransformation(transformationStarts, transformation);
			UpdateTransformHandleGroupPosition();
		}

		/// <summary>
		/// Hover is forwarded only in play mode. The HUD is tried first, so it takes priority over
		/// world-space canvases behind it.
		/// </summary>
		public void OnPointerMove(PointerEventData eventData)
		{
			if (!Singleton<StateData>.Instance.PlayModeActive) return;
			if (MoveOnScreenSpaceUI(eventData))
				return;

			MoveOnWorldSpaceUI(eventData);
		}

		private bool MoveOnScreenSpaceUI(PointerEventData eventData)
		{
			if (!TryGetScreenSpaceRaycasterCanvas(out var uiComponents))
			{
				return false;
			}

			// Maps the pointer into HUD canvas units, and the raycast uses a fresh event at that
			// position.
			var viewportMousePos = CalculateUVMapPoint(hudImage.rectTransform, eventData, uiComponents.canvas);
			PointerEventData mouseClickData = new (EventSystem.current)
			{
				position = viewportMousePos
			};

			var results = GetUIFromPointerEventData(uiComponents.raycaster, mouseClickData);

			// Only the topmost result counts. When it changes, the old object gets exit (and up
			// while the button is down) and the new one gets enter. Move is sent on every call. A
			// miss leaves the old hover in place for the world-space pass to end.
			if (results.Length != 0)
			{
				if (_hoveredUI != results[0].gameObject)
				{
					EndHoverOnObject(mouseClickData);
                    
					_hoveredUI = results[0].gameObject;
					ExecuteHeirarchy<IPointerEnterHandler>(_hoveredUI, mouseClickData,
						ExecuteEvents.pointerEnterHandler);
				}

				ExecuteHeirarchy<IPointerMoveHandler>(results[0].gameObject, mouseClickData,
					ExecuteEvents.pointerMoveHandler);
			}

			return results.Length != 0;
		}

		private void EndHoverOnObject(PointerEventData data)
		{
			if (_hoveredUI == null) return;
			
			if (_buttonDown)
				ExecuteHeirarchy<IPointerUpHandler>(_hoveredUI, data, ExecuteEvents.pointerUpHandler);
			
			ExecuteHeirarchy<IPointerExitHandler>(_hoveredUI, data,
				ExecuteEvents.pointerExitHandler);
			_hoveredUI = null;
		}

		/// <summary>
		/// The physics ray ignores the Player layer. The canvas is searched under the hit collider.
		/// With no hit, no canvas or no UI under the pointer, the current hover ends.
		/// </summary>
		private bool MoveOnWorldSpaceUI(PointerEventData data)
		{
			if (!GetRaycastHit(data.position, out var hit, ~(1 << LayerMask.NameToLayer("Player"))))
			{
				EndHoverOnObject(data);
				return false;
			}

			var canvas = hit.collider.GetComponentInChildren<Canvas>();
			if (canvas == null)
			{
				EndHoverOnObject(data);
				return false;
			}

			var results = Array.Empty<RaycastResult>();
			PointerEventData worldSpaceEventData = null;
			Camera previousWorldCamera = null;

			// The finally block restores the canvas's own world camera even if a handler throws.
			try
			{
				results = GetWorldSpaceUIUnderPointer(canvas, data.position, out worldSpaceEventData,
					out previousWorldCamera);

				if (results.Length > 0)
				{
					var uiFromMousePosition = results[0].gameObject;
					if (_hoveredUI != uiFromMousePosition)
					{
						EndHoverOnObject(worldSpaceEventData);
						_hoveredUI = uiFromMousePosition;
						ExecuteHeirarchy<IPointerEnterHandler>(_hoveredUI, worldSpaceEventData,
							ExecuteEvents.pointerEnterHandler);
					}

					ExecuteHeirarchy<IPointerMoveHandler>(uiFromMousePosition, worldSpaceEventData,
						ExecuteEvents.pointerMoveHandler);
				}
				else
				{
					EndHoverOnObject(data);
				}
			}
			finally
			{
				RestoreWorldSpaceUICamera(canvas, previousWorldCamera);
			}

			return results.Length != 0;
		}

		/// <summary>
		/// Play mode only. Unlike up and click, down events are not limited to the left button. The
		/// HUD gets the first chance, and then any world-space canvas under the hit collider.
		/// </summary>
		public void OnPointerDown(PointerEventData eventData)
		{
            if (!Singleton<StateData>.Instance.PlayModeActive) return;
            _buttonDown = true;
            
            if (ExecuteEventOnScreenSpaceUI<IPointerDownHandler>(eventData, ExecuteEvents.pointerDownHandler, out _)) return;
			if (!GetRaycastHit(eventData.position, out var hit, ~(1 << LayerMask.NameToLayer("Player")))) return;
			var canvas = hit.collider.GetComponentInChildren<Canvas>();
			if (canvas == null) return;
			ExecuteEventOnWorldSpaceUI(canvas, eventData.position, ExecuteEvents.pointerDownHandler);
		}

		/// <summary>
		/// Left release only. A release that ends this pointer's handle press is consumed there.
		/// Otherwise pointer-up goes to the HUD, or to the world canvas under the pointer.
		/// </summary>
		public void OnPointerUp(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left) return;
			_buttonDown = false;
			if (activeHandle != null && eventData.pointerId == _activeHandlePointerId)
			{
				FinishHandlePress();
				return;
			}

			ProcessPointer(eventData, ExecuteEvents.pointerUpHandler);
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left) return;
			ProcessPointer(eventData, ExecuteEvents.pointerClickHandler, true);
		}

		/// <summary>
		/// In play mode, a HUD hit consumes the event. A ray that hits nothing changes nothing. The
		/// event then goes to a world-space canvas under the hit in play mode, but a shift-click on
		/// a non-spark returns before that.
		/// </summary>
		private void ProcessPointer<T>(PointerEventData eventData, ExecuteEvents.EventFunction<T> eventFunction,
			bool doClick = false)
			where T : IEventSystemHandler
		{
			if (TryInteractWithScreenSpaceUI(eventData, eventFunction)) return;
			if (!GetRaycastHit(eventData.position, out var hit, ~(1 << LayerMask.NameToLayer("Player")))) return;

			if (doClick && !eventData.dragging)
			{
				var selectedSpark = SparkRef.AsSpark(hit.transform.gameObject);
				// Click rules: a Config hit, or a non-spark hit without shift, clears the selected
				// sparks and behaviours. A spark hit without shift clears and then toggles that
				// spark, which selects it. A spark hit with shift toggles it and keeps the rest
				// selected. A non-spark hit with shift changes nothing.
				if (selectedSpark == null && !InputManager.IsShiftHeld || selectedSpark is Config)
				{
					Singleton<AssetCache>.Instance.SelectedSparks.Clear();
					Singleton<StateManager>.Instance.Assets.SelectedBehaviors.Clear();
					return;
				}

				if (!InputManager.IsShiftHeld) Singleton<AssetCache>.Instance.SelectedSparks.Clear();
				if (selectedSpark is null) return;
				SelectionUtility.TryToggleSelectedSpark(selectedSpark);
			}

			TryInteractWithWorldSpaceUI(eventData.position, hit.collider.GetComponentInChildren<Canvas>(),
				eventFunction);
		}

		private void TryInteractWithWorldSpaceUI<T>(Vector2 panelScreenPoint, Canvas canvas,
			ExecuteEvents.EventFunction<T> eventFunction) where T : IEventSystemHandler
		{
			if (!Singleton<StateData>.Instance.PlayModeActive || canvas == null) return;

			ExecuteEventOnWorldSpaceUI(canvas, panelScreenPoint, eventFunction);
		}

		/// <summary>
		/// The EventSystem selection becomes the HUD object that was hit, or null when nothing was
		/// hit, so each forwarded play-mode event also resets UI focus.
		/// </summary>
		private bool TryInteractWithScreenSpaceUI<T>(PointerEventData eventData,
			ExecuteEvents.EventFunction<T> eventFunction)
			where T : IEventSystemHandler
		{
			if (!Singleton<StateData>.Instance.PlayModeActive) return false;

			var executedUIObject = ExecuteEventOnScreenSpaceUI(eventData, eventFunction, out var selectedUIObject);
			EventSystem.current.SetSelectedGameObject(selectedUIObject);
			return executedUIObject;
		}

		/// <summary>
		/// The topmost world-space UI object gets the event, passed up its hierarchy, and also
		/// becomes the EventSystem selection. The canvas camera is always put back.
		/// </summary>
		private bool ExecuteEventOnWorldSpaceUI<T>(Canvas canvas, Vector2 panelScreenPoint,
			ExecuteEvents.EventFunction<T> eventFunction)
			where T : IEventSystemHandler
		{
			PointerEventData mouseClickData = null;
			Camera previousWorldCamera = null;
			RaycastResult[] results = Array.Empty<RaycastResult>();
			try
			{
				results = GetWorldSpaceUIUnderPointer(canvas, panelScreenPoint, out mouseClickData,
					out previousWorldCamera);
				if (results.Length > 0)
				{
					ExecuteHeirarchy(results[0].gameObject, mouseClickData, eventFunction);
					EventSystem.current.SetSelectedGameObject(results[0].gameObject);
				}

				return results.Length != 0;
			}
			finally
			{
				RestoreWorldSpaceUICamera(canvas, previousWorldCamera);
			}
		}

		/// <summary>
		/// The returned event is never null. The previous camera is saved before the later early
		/// exits, so the caller's restore writes back the same value when nothing was changed.
		/// </summary>
		private RaycastResult[] GetWorldSpaceUIUnderPointer(Canvas canvas, Vector2 panelScreenPoint,
			out PointerEventData worldSpaceEventData, out Camera previousWorldCamera)
		{
			worldSpaceEventData = new PointerEventData(EventSystem.current);
			previousWorldCamera = null;

			if (canvas == null)
				return Array.Empty<RaycastResult>();

			// This canvas lives in world space, so the GraphicRaycaster still needs
			// a world camera to turn screen input into normalized device space.
			// Preserve and restore the original value so serialized data stays clean.
			previousWorldCamera = canvas.worldCamera;
			var raycaster = canvas.GetComponent<GraphicRaycaster>();
			if (raycaster == null)
				return Array.Empty<RaycastResult>();

			var mapExplorerCamera = _camera != null ? _camera : Camera.main;
			if (mapExplorerCamera == null)
				return Array.Empty<RaycastResult>();

			if (!TryGetRenderCameraScreenPoint(panelScreenPoint, mapExplorerCamera,
				    out var renderCameraScreenPoint))
				return Array.Empty<RaycastResult>();

			// The pointer is given in mirror-camera pixels, and the canvas temporarily uses that
			// camera, so the raycaster sees the same view that is drawn in the panel.
			worldSpaceEventData.position = renderCameraScreenPoint;
			canvas.worldCamera = mapExplorerCamera;
			var results = GetUIFromPointerEventData(raycaster, worldSpaceEventData);
			if (results.Length > 0)
			{
				// Both raycast fields are filled so handlers that read them see the hit graphic.
				worldSpaceEventData.pointerCurrentRaycast = results[0];
				worldSpaceEventData.pointerPressRaycast = results[0];
			}

			return results;
		}

		private static void RestoreWorldSpaceUICamera(Canvas canvas, Camera previousWorldCamera)
		{
			if (canvas == null) return;
			canvas.worldCamera = previousWorldCamera;
		}

		/// <summary>
		/// The output object is set whenever something is hit, even though the event is sent up the
		/// hierarchy from it.
		/// </summary>
		private bool ExecuteEventOnScreenSpaceUI<T>(PointerEventData eventData,
			ExecuteEvents.EventFunction<T> eventFunction,
			out GameObject executedGameObject)
			where T : IEventSystemHandler
		{
			executedGameObject = null;
			if (!TryGetScreenSpaceRaycasterCanvas(out var uiComponents)) return false;

			var viewportAlias = hudImage.rectTransform;
			var viewportMousePos = CalculateUVMapPoint(viewportAlias, eventData, uiComponents.canvas);
			PointerEventData mouseClickData = new (EventSystem.current)
			{
				position = viewportMousePos
			};

			var results = GetUIFromPointerEventData(uiComponents.raycaster, mouseClickData);
			if (results.Length > 0)
				executedGameObject = results[0].gameObject;
			return ExecuteEventUnderMouse(results, mouseClickData, eventFunction);
		}

		/// <summary>
		/// Uses the first loaded ScreenSpaceUISpark whose actor is active, together with the Canvas
		/// in its children and that canvas's GraphicRaycaster.
		/// </summary>
		private bool TryGetScreenSpaceRaycasterCanvas(out (GraphicRaycaster raycaster, Canvas canvas) data)
		{
			data.raycaster = null;
			data.canvas = null;

			var hudPanelSpark = Singleton<AssetCache>.Instance.LoadedSparks
				.FirstOrDefault(s => s is ScreenSpaceUISpark && s.Actor.activeSelf);

			if (hudPanelSpark is null) return false;

			var canvas = hudPanelSpark.Actor.GetComponentInChildren<Canvas>();
			data.canvas = canvas;
			data.raycaster = canvas.GetComponent<GraphicRaycaster>();
			return data.raycaster != null && data.canvas != null;
		}

		/// <summary>
		/// Maps a screen point on the HUD image to HUD canvas units, without uvRect or clamping.
		/// For example, a centred 400×225 image (rect x -200, y -112.5) with local (0, 0) gives
		/// normalised (0.5, 0.5), which is (960, 540) on a 1920×1080 canvas.
		/// </summary>
		private Vector2 CalculateUVMapPoint(RectTransform viewportRect,
			PointerEventData eventData, Canvas canvas)
		{
			RectTransformUtility.ScreenPointToLocalPointInRectangle(viewportRect, eventData.position,
				eventData.pressEventCamera, out var localPosition);
			Vector2 normalizedPoint = new((localPosition.x - viewportRect.rect.x) / viewportRect.rect.width,
				(localPosition.y - viewportRect.rect.y) / viewportRect.rect.height);

			var canvasRect = canvas.GetComponent<RectTransform>();
			return new Vector2(normalizedPoint.x * canvasRect.rect.width,
				normalizedPoint.y * canvasRect.rect.height);
		}

		private bool ExecuteEventUnderMouse<T>(RaycastResult[] results, PointerEventData data,
			ExecuteEvents.EventFunction<T> eventFunction) where T : IEventSystemHandler
		{
			if (results.Length != 0)
				ExecuteHeirarchy(results[0].gameObject, data, eventFunction);
			return results.Length != 0;
		}

		/// <summary>
		/// Sends the event to the nearest object up the hierarchy from uiGameObject that handles T.
		/// </summary>
		private void ExecuteHeirarchy<T>(GameObject uiGameObject, PointerEventData data,
			ExecuteEvents.EventFunction<T> eventFunction)
			where T : IEventSystemHandler
		{
			ExecuteEvents.ExecuteHierarchy(uiGameObject, data, eventFunction);
		}

		/// <summary>
		/// A new list is made for each call. Callers treat element 0 as the topmost graphic.
		/// </summary>
		private RaycastResult[] GetUIFromPointerEventData(GraphicRaycaster raycaster, PointerEventData data)
		{
			List<RaycastResult> results = new ();
			raycaster.Raycast(data, results);
			return results.ToArray();
		}

        /// <summary>
        /// Whichever of OnPointerUp or OnEndDrag comes first finishes the press. activeHandle is
        /// then null, so the other one does not record it again.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left) return;
			if (activeHandle != null && eventData.pointerId == _activeHandlePointerId) FinishHandlePress();
		}

		/// <summary>
		/// Ends and records any press when the application loses focus, so a handle does not stay
		/// active without its release.
		/// </summary>
		private void OnApplicationFocus(bool hasFocus)
		{
			if (!hasFocus) FinishHandlePress();
		}

		/// <summary>
		/// Safe to call with no press, as OnDisable does. The transformation is recorded only when
		/// a handle was active and something moved. The finally block clears the press state even
		/// if recording throws.
		/// </summary>
		private void FinishHandlePress()
		{
			try
			{
				if (activeHandle != null && _hasTransformed)
					TransformHandleUtility.RecordTransformation(transformationStarts);
			}
			finally
			{
				EndActiveHandleVisuals();
				_hasTransformed = false;
				transformationStarts.Clear();
			}
		}

		/// <summary>
		/// Cancels first so the coroutine's loop sees the cancellation, then stops the coroutine
		/// and disposes the source.
		/// </summary>
		private void StopRotationFeedbackObservation()
		{
			if (_rotationFeedbackCancellation is not null)
				_rotationFeedbackCancellation.Cancel();

			if (_rotationFeedbackRoutine is not null)
			{
				StopCoroutine(_rotationFeedbackRoutine);
				_rotationFeedbackRoutine = null;
			}

			if (_rotationFeedbackCancellation is not null)
			{
				_rotationFeedbackCancellation.Dispose();
				_rotationFeedbackCancellation = null;
			}
		}

		/// <summary>
		/// The observer stops before EndVisualFeedback so it cannot reapply the snapping look
		/// afterwards. The colour is restored before activeHandle is cleared, because
		/// TryGetRenderer needs the handle.
		/// </summary>
		private void EndActiveHandleVisuals()
		{
			StopRotationFeedbackObservation();
			if (activeHandle is RotationAxisHandle rotationAxisHandle)
				rotationAxisHandle.EndVisualFeedback();

			if (TryGetRenderer(activeHandle, out var rend)) rend.material.color = priorHandleColor;
			activeHandle = null;

			if (transformHandleGroup != null) transformHandleGroup.EndDrag();
		}

		/// <summary>
		/// Selected sparks that report transform updates move the handle group when something else
		/// moves them. A Reset has no OldItems, so the current selection is subscribed again. Move
		/// actions change nothing.
		/// </summary>
		private void UpdateFollowSparks(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					foreach (var newItem in e.NewItems)
						if (newItem is ITransformUpdate transformUpdate)
							transformUpdate.OnTransformUpdated += UpdateTransform;
					return;
				case NotifyCollectionChangedAction.Remove:
					foreach (var oldItem in e.OldItems)
						if (oldItem is ITransformUpdate transformUpdate)
							transformUpdate.OnTransformUpdated -= UpdateTransform;
					return;
				case NotifyCollectionChangedAction.Reset:
					TrackAllSelected();
					return;
				case NotifyCollectionChangedAction.Replace:
					foreach (var oldItem in e.OldItems)
						if (oldItem is ITransformUpdate transformUpdate)
							transformUpdate.OnTransformUpdated -= UpdateTransform;

					foreach (var newItem in e.NewItems)
						if (newItem is ITransformUpdate transformUpdate)
							transformUpdate.OnTransformUpdated += UpdateTransform;
					return;
				default:
					return;
			}
		}

		/// <summary>
		/// Removing before adding means repeated calls leave exactly one subscription per spark.
		/// </summary>
		private void TrackAllSelected()
		{
			foreach (var spark in Singleton<StateManager>.Instance.Assets.SelectedSparks)
				if (spark is ITransformUpdate transformUpdate)
				{
					transformUpdate.OnTransformUpdated -= UpdateTransform;
					transformUpdate.OnTransformUpdated += UpdateTransform;
				}
		}

		private void UntrackAllSelected()
		{
			foreach (var spark in Singleton<StateManager>.Instance.Assets.SelectedSparks)
				if (spark is ITransformUpdate transformUpdate)
					transformUpdate.OnTransformUpdated -= UpdateTransform;
		}

		/// <summary>
		/// The spark argument is not used; the group is always recentred on the whole selection.
		/// </summary>
		private void UpdateTransform(Spark spark)
		{
			UpdateTransformHandleGroupPosition();
		}

		private void UpdateTransformHandleGroupVisibility(object sender, NotifyCollectionChangedEventArgs e)
		{
			UpdateTransformHandleGroupVisibility();
        }

		/// <summary>
		/// Scratch list reused by TryGetRenderer so a lookup does not allocate.
		/// </summary>
		private readonly List<Renderer> temp = new ();

		/// <summary>
		/// Builds the union of handles needed by the visible traits of selected Entity sparks. For
		/// example, position plus a 1D rotation gives TranslationX, TranslationZ,
		/// TranslationPlaneXZ and RotationY. Case order matters: a fixed-ratio 3D scale matches
		/// ScaleUniform before the general TraitScale3D case.
		/// </summary>
		private void UpdateTransformHandleGroupVisibility()
		{
			if (transformHandleGroup == null || transformHandleGroup.gameObject == null) return;

			var handles = TransformHandles.None;
			foreach (var spark in SelectedSparks())
			{
				if (spark is not Entity) continue;
				foreach (var trait in spark.Traits)
				{
					if (!trait.IsVisible) continue;
					switch (trait)
					{
						case TraitRotation1D:
							handles |= TransformHandles.RotationY;
							break;
						case TraitRotation3D:
							handles |= TransformHandles.Rotation;
							break;
						case TraitPosition:
							handles |= TransformHandles.TranslationX | TransformHandles.TranslationZ |
							           TransformHandles.TranslationPlaneXZ;
							break;
						case TraitAltitude:
							handles |= TransformHandles.TranslationY | TransformHandles.TranslationPlaneYZ |
							           TransformHandles.TranslationPlaneXY;
							break;
						case TraitScale1D:
							handles |= TransformHandles.ScaleUniform;
							break;
						case TraitScale2D { shouldMaintainFixedRatio: false }:
							handles |= TransformHandles.ScaleX | TransformHandles.ScaleZ;
							break;
						case TraitScale2D { shouldMaintainFixedRatio: true }:
						case TraitScale3D { shouldMaintainFixedRatio: true }:
							handles |= TransformHandles.ScaleUniform;
							break;
						case TraitScale3D:
							handles |= TransformHandles.Scale;
							break;
					}
				}
			}

			// The group is shown only when some selected non-symbol spark is an Entity, even if
			// that spark has no visible transform traits.
			transformHandleGroup.gameObject.SetActive(SelectedSparks().Any(s => s is Entity));

			foreach (var transformHandle in transformHandles)
			{
				if (transformHandle is not UnityEngine.Component unityObject) continue;

				var handleContainer = unityObject.GetComponentInParent<TransformHandleContainer>(true);
				if (!handleContainer) continue;
				// A handle's container is shown when any of its flags overlap the required set.
				var showHandle = (transformHandle.Handles & handles) > 0;
				handleContainer.gameObject.SetActive(showHandle);
			}

			UpdateTransformHandleGroupPosition();
		}

		/// <summary>
		/// Centres the group on the combined renderer bounds of the selection. When no bounds are
		/// found, it stays where it is.
		/// </summary>
		private void UpdateTransformHandleGroupPosition()
		{
			if (TransformHandleUtility.TryGetRendererBounds(SelectedSparks(), out var bounds))
				transformHandleGroup.transform.position = bounds.center;
		}

		/// <summary>
		/// Looks first for a renderer on the handle itself, then for the first renderer under its
		/// parent, the parent included. The returned Unity object becomes true only when one was
		/// found.
		/// </summary>
		private bool TryGetRenderer(ITransformHandle handle, out Renderer rend)
		{
			rend = null;
			if (handle is not UnityEngine.Component unityObject) return false;
			if (unityObject.TryGetComponent(out rend)) return true;
			if (unityObject.transform.parent)
			{
				temp.Clear();
				unityObject.transform.parent.GetComponentsInChildren(temp);
				if (temp.Count > 0) rend = temp[0];
			}

			return rend;
		}

		/// <summary>
		/// Lazy view of the selection without Symbol sparks. Each enumeration reads the live
		/// selection again.
		/// </summary>
		private IEnumerable<Spark> SelectedSparks()
		{
			foreach (var spark in Singleton<StateManager>.Instance.Assets.SelectedSparks)
			{
				if (spark is Symbol) continue;
				yield return spark;
			}
		}

		/// <summary>
		/// A layer mask of -1 uses the default-layer raycast overload. The callers here pass a mask
		/// without the Player layer.
		/// </summary>
		private bool GetRaycastHit(Vector2 position, out RaycastHit hitInfo, int layerMask = -1)
		{
			var ray = ScreenPointToRay(position);
			if (layerMask != -1) return Physics.Raycast(ray, out hitInfo, float.PositiveInfinity, layerMask);

			return Physics.Raycast(ray, out hitInfo);
		}

		/// <summary>
		/// Reuses a handle group already in the scene, or makes one from the prefab on the
		/// "MapExplorer" layer. On the first OnEnable, _camera is still null, and
		/// GenerateRenderTexture sets it later.
		/// </summary>
		private void SetupTransformHandleGroup()
		{
			transformHandleGroup = FindAnyObjectByType<TransformHandleGroup>();
			if (!transformHandleGroup)
			{
				transformHandleGroup = Instantiate(transformHandleGroupPrefab);
				transformHandleGroup.gameObject.SetLayerRecursively(LayerMask.NameToLayer("MapExplorer"));
			}

			if (!SelectedSparks().Any()) transformHandleGroup.gameObject.SetActive(false);
			transformHandles = transformHandleGroup.GetComponentsInChildren<ITransformHandle>(true);
			if (_camera) transformHandleGroup.SetCamera(_camera);
		}

		/// <summary>
		/// Undoes Start's subscriptions. The mirror camera is destroyed only when it is not the
		/// main camera, and the render texture is freed.
		/// </summary>
		private void OnDestroy()
		{
			EventManager.RemoveListener(CommonEventCatalog.TogglePhysics, _togglePhysicsResponder);
			EventManager.RemoveListener(CommonEventCatalog.ChangeCameraScheme, _changeCameraSchemeResponder);
			Singleton<AssetCache>.Instance.PropertyChanged -= _assetCachePropertyChangedHandler;
			ScreenSpaceUICameraSetter.OnCameraChange -= HandleScreenSpaceCameraChanged;
			Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone -= HandleChapterLoaded;
			UpdateHUDCanvasSizeSubscription(null);
			if (_camera != null && _camera != Camera.main) Destroy(_camera.gameObject);
			if (_viewportTexture != null) Destroy(_viewportTexture);
		}

		/// <summary>
		/// A Preview whose type ends in "Map" replaces the current map. Any other preview loads as
		/// a spark, is added to the loaded sparks and is placed 2 units in front of the player. No
		/// raycast is done on this path.
		/// </summary>
		public void OnBrowserDrop(object droppedObject)
		{
			if (droppedObject is not Preview preview) return;

			if (preview.Metadata.Type.EndsWith("Map"))
			{
				AssetLoader.LoadMap(
					new Spark.BundledAssetInfo(Path.GetFileName(preview.FilePath), preview.FilePath, "Map"),
					map => { Singleton<StateManager>.Instance.Assets.Map = map; },
					true);
				return;
			}

			AssetLoader.LoadSpark(
				new Spark.BundledAssetInfo(Path.GetFileName(preview.FilePath), preview.FilePath, "Spark"),
				spark =>
				{
					Singleton<StateManager>.Instance.Assets.LoadedSparks.Add(spark);
					var displayOrigin = Singleton<AssetCache>.Instance.LoadedPlayer.Actor.transform;
					spark.Actor.transform.position = displayOrigin.position + displayOrigin.forward * 2f;
				},
				false);
		}

		/// <summary>
		/// Deleting is skipped while play-mode restoration is pending, and when both sparks and
		/// behaviours are selected. Selected sparks are deleted only when the focused UI object
		/// carries PanelMetadata.
		/// </summary>
		private void DeleteSparks(InputAction.CallbackContext context)
		{
			if (Singleton<StateData>.Instance.PlayModeRestorationPending)
				return;

			if (Singleton<AssetCache>.Instance.SelectedSparks.Count > 0
			    && Singleton<AssetCache>.Instance.SelectedBehaviors.Count > 0) return;

			var selectedObject = EventSystem.current.currentSelectedGameObject;
			if (selectedObject != null &&
			    selectedObject.TryGetComponent<PanelMetadata>(out _))
			{
				if (Singleton<AssetCache>.Instance.SelectedSparks.Count > 0)
					SelectionUtility.DeleteSelectedSparks();
			}
		}

		/// <summary>
		/// Tries, in order, an Entity spark, a map and then a preset, and stops at the first that
		/// accepts the drop. Anything else gets a warning in the log and in a dialog.
		/// </summary>
		public void OnBrowserDrop(DropArgs dropArgs)
		{
			if (BrowserUtility.AuthoringDropsBlocked)
				return;

			// SparkDrop is raised before placement. The spark then goes to the viewport hit point,
			// or ahead of the player, or stays where it is.
			if (BrowserUtility.TryLoadSpark<Entity>(dropArgs, spark =>
			    {
				    EventManager.TriggerEvent(BuilderEventCatalog.SparkDrop,
					    new OnDropBrowserObjectPayload<Spark>
					    {
						    BrowserObjectDropped = spark, ValidComponentHit = dropArgs.droppedOn,
						    MousePosition = dropArgs.mousePosition
					    });

				    if (!spark.Actor) return;

				    if (PanelUtility.RaycastRenderTexture(viewportImage, _camera, dropArgs.mousePosition,
					        out var hit, sparkDropLayerMask))
				    {
					    spark.Actor.transform.position = hit.point;
					    return;
				    }

				    var player = Singleton<AssetCache>.Instance.LoadedPlayer;
				    var playerActor = player?.Actor;
				    if (player is not null && playerActor)
				    {
					    var playerTransform = playerActor.transform;
					    spark.Actor.transform.position = playerTransform.position
					                                     + playerTransform.forward * sparkDropPlayerForwardDistance;
				    }
			    })) return;

			if (BrowserUtility.TryLoadMap(dropArgs, map =>
				    EventManager.TriggerEvent(BuilderEventCatalog.MapDrop,
					    new OnDropBrowserObjectPayload<Map>
					    {
						    BrowserObjectDropped = map, ValidComponentHit = dropArgs.droppedOn,
						    MousePosition = dropArgs.mousePosition
					    }))) return;

			// Accepts any preview whose type name contains "Preset" and returns true as soon as
			// loading starts. The loaded preset is raised as PresetDrop for OnPresetDropSuccess.
			// The last argument checks that this component still exists and that the drop target
			// is set.
			bool TryDropPreset(DropArgs args)
			{
				if (args.droppedObject is not Preview preview) return false;
				if (!preview.Metadata.Type.Contains(nameof(Preset))) return false;
				PresetManager.LoadPreset(
					preview.FilePath,
					preset =>
					{
						LogUtility.Log("Preset loaded");
						EventManager.TriggerEvent(BuilderEventCatalog.PresetDrop,
							new OnDropBrowserObjectPayload<Preset>
							{
								BrowserObjectDropped = preset, ValidComponentHit = dropArgs.droppedOn,
								MousePosition = dropArgs.mousePosition
							});
					},
					() => this != null && dropArgs.droppedOn != null);
				return true;
			}

			if (TryDropPreset(dropArgs)) return;

			// The raw dropped object describes the drop, unless it is a Preview, which is
			// described by its display name.
			var candidatePreview = dropArgs.droppedObject as Preview;
			var objectDescription = candidatePreview is null
				? dropArgs.droppedObject
				: DisplayNameUtility.GetDisplayName(
					candidatePreview.Metadata.Type,
					candidatePreview.Metadata.Name);
			var validDropWarning = $"Object '{objectDescription}' is not a valid <b>Entity</b> or <b>Map</b>.";
			LogUtility.LogWarning(validDropWarning);
			// Shows the same warning in a modal dialog with the "Toast" argument and the manager's
			// default auto-close time.
			ModalDialogManager.Instance.ShowDialog(
				"Can't Drop There",
				validDropWarning,
				null,
				"Toast",
				false,
				null,
				ModalDialogManager.DefaultTimeToAutoCloseIfEnabled);
		}
	}
}
