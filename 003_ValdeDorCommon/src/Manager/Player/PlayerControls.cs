/*
 * Sets up player input and camera placement. OnEnable picks the keyboard scheme, shows on-screen
 * controls only for the Touch scheme, and switches to "Pause Menu" whenever a FreezePlayer event
 * or StateData.PlayModeTransitioning asks for it, otherwise "Player Actions". Camera schemes
 * arrive from the loaded book's DefaultCameraSetting, ChangeCameraScheme events and index calls.
 * ChangeCameraScheme reparents the one player camera under the matching anchor, toggles the Player
 * layer in its culling mask, and configures movement and the loaded player. The last applied
 * scheme is kept in static CurrentScheme for later player-loaded events.
 */
using System;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;
using static ValdeDor.Common.Utilities.Constants;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValdeDor.Common.Manager.Player
{
	public class PlayerControls : MonoBehaviour
	{
		#region Init Serialized

		[SerializeField] private Camera playerCamera;
		[SerializeField] private PlayerInput playerInput;
		[SerializeField] private Canvas onScreenControls;
		[SerializeField] private GameObject firstPersonCameraAnchor;
		[SerializeField] private GameObject thirdPersonCameraAnchor;
		[SerializeField] private GameObject topDownCameraAnchor;
		
		#endregion
		
		private PlayerCameraThird _playerCameraThird;
		
		private EventListenerResponder _playerLoadedResponder;
		private EventListenerResponder _freezePlayerResponder;
		private EventListenerResponder _changeCameraSchemeResponder;

		/// <summary>
		/// Either flag being true selects the Pause Menu action map.
		/// </summary>
		private bool _isExternallyFrozen;
		private bool _isPlayModeTransitioning;
		
		/// <summary>
		/// Static, so it is shared by all instances and read when a player-loaded event arrives.
		/// </summary>
		public static PlayerCameraScheme CurrentScheme;

		private void OnEnable() {
			var scheme = GetDefaultControlScheme();

			if (onScreenControls != null)
				onScreenControls.gameObject.SetActive(scheme == "Touch");

			playerInput.defaultControlScheme = scheme;
			playerInput.onControlsChanged += OnControlsChanged;
			playerInput.SwitchCurrentControlScheme(playerInput.defaultControlScheme);
			// Called directly so the on-screen canvas is set now rather than waiting for a change
			// event.
			OnControlsChanged(playerInput);
			
			// Reads the current value before subscribing so the map is correct from the start.
			_isPlayModeTransitioning = Singleton<StateData>.Instance.PlayModeTransitioning;
			Singleton<StateData>.Instance.PropertyChanged += OnStateDataPropertyChanged;

			_freezePlayerResponder = new EventListenerResponder
			{
				ActionOnSuccess = o =>
				{
					// Non-bool payloads are ignored, and true freezes input.
					if (o is not bool value) return;
					_isExternallyFrozen = value;
					UpdateActionMap();
				}
			};
			
			EventManager.AddListener(CommonEventCatalog.FreezePlayer, _freezePlayerResponder);

			UpdateActionMap();

			_changeCameraSchemeResponder = new EventListenerResponder
			{
				ActionOnSuccess = o =>
				{
					if (o is not PlayerCameraScheme cameraScheme) return;
					ChangeCameraScheme(cameraScheme);
				}
			};
			EventManager.AddListener(CommonEventCatalog.ChangeCameraScheme, _changeCameraSchemeResponder);

			_playerLoadedResponder = new EventListenerResponder
			{
				ActionOnSuccess = o =>
				{
					if (o is not ValdeDor.Common.Assets.Types.Players.Player player) return;
					// A newly loaded player gets the grab and hold-anchor settings of the scheme
					// already in use.
					ConfigurePlayerForCameraScheme(player, CurrentScheme);
				}
			};

			EventManager.AddListener(CommonEventCatalog.OnPlayerLoadedChange, _playerLoadedResponder);
			// Tracks the current book; Awake's handler moves this subscription when the book is
			// replaced.
			StateManager.Instance.Assets.LoadedBook.PropertyChanged += OnPropertyChanged;
		}

		private void OnStateDataPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName != nameof(StateData.PlayModeTransitioning))
				return;

			_isPlayModeTransitioning = Singleton<StateData>.Instance.PlayModeTransitioning;
			UpdateActionMap();
		}

		private void UpdateActionMap()
		{
			if (playerInput == null) return;

			var shouldUseMenu = _isExternallyFrozen || _isPlayModeTransitioning;
			var targetMap = shouldUseMenu ? "Pause Menu" : "Player Actions";

			// Skips switching when the target map is already current, and the ?. handles having no
			// current map.
			if (playerInput.currentActionMap?.name == targetMap)
				return;

			playerInput.SwitchCurrentActionMap(targetMap);
		}

		private void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName != nameof(StateManager.Instance.Assets.LoadedBook.DefaultCameraSetting)) return;
			ChangeCameraScheme(StateManager.Instance.Assets.LoadedBook.DefaultCameraSetting);
		}

		private void OnDisable()
		{
			playerInput.onControlsChanged -= OnControlsChanged;
			EventManager.RemoveListener(CommonEventCatalog.FreezePlayer, _freezePlayerResponder);
			EventManager.RemoveListener(CommonEventCatalog.ChangeCameraScheme, _changeCameraSchemeResponder);
			Singleton<StateData>.Instance.PropertyChanged -= OnStateDataPropertyChanged;

			EventManager.RemoveListener(CommonEventCatalog.OnPlayerLoadedChange, _playerLoadedResponder);
			// Unsubscribes from whichever book is loaded at this moment.
			StateManager.Instance.Assets.LoadedBook.PropertyChanged -= OnPropertyChanged;
		}

		private void OnDestroy()
		{
			if (playerInput != null)
				playerInput.onControlsChanged -= OnControlsChanged;
		}

		private void Awake()
		{
			if (playerInput != null) {
				// Saved binding overrides from the "rebinds" PlayerPrefs key are applied before
				// any scheme or map switch.
				var rebinds = PlayerPrefs.GetString("rebinds");
				if (!string.IsNullOrEmpty(rebinds))
					playerInput.actions.LoadBindingOverridesFromJson(rebinds);
			}

			if (thirdPersonCameraAnchor)
			{
				_playerCameraThird = thirdPersonCameraAnchor.GetComponent<PlayerCameraThird>();
			}

			// Awake runs before OnEnable, so the camera is placed before input schemes are
			// configured.
			ChangeCameraScheme(StateManager.Instance.Assets.LoadedBook.DefaultCameraSetting);

			StateManager.Instance.Assets.PropertyChanged += (_, args) =>
			{
				if (args.PropertyName != nameof(StateManager.Instance.Assets.LoadedBook)) return;
				ChangeCameraScheme(StateManager.Instance.Assets.LoadedBook.DefaultCameraSetting);
				// Removing before adding keeps the handler from being attached twice to the same
				// book.
				StateManager.Instance.Assets.LoadedBook.PropertyChanged -= OnPropertyChanged;
				StateManager.Instance.Assets.LoadedBook.PropertyChanged += OnPropertyChanged;
			};
		}

		private void OnControlsChanged(PlayerInput a) {
			if (onScreenControls == null) return;
			onScreenControls.gameObject.SetActive(playerInput.currentControlScheme == "Touch");
		}

		private static string GetDefaultControlScheme() {
			return "Keyboard";
		}
		
		public void ChangeCameraSchemeByIndex(int idx)
		{
			// Integers that match no enum member are ignored.
			if (!Enum.IsDefined(typeof(PlayerCameraScheme), idx)) return;
			ChangeCameraScheme((PlayerCameraScheme)idx);
		}

		public void ChangeCameraScheme(PlayerCameraScheme scheme)
		{
			if (playerInput == null) return;
			CurrentScheme = scheme;
			playerInput.gameObject.SetActive(true);
			playerCamera.gameObject.SetActive(true);

			Transform parent = playerCamera.transform;

			// Unlisted values parent to the third-person anchor and then throw in the switch below
			// after reparenting.
			Transform targetParent = CurrentScheme switch
			{
				PlayerCameraScheme.FirstPerson => firstPersonCameraAnchor.transform,
				PlayerCameraScheme.ThirdPerson => thirdPersonCameraAnchor.transform,
				PlayerCameraScheme.TopDown => topDownCameraAnchor.transform,
				_ => thirdPersonCameraAnchor.transform
			};

			// Passing false keeps the local transform, which is then reset so the camera sits
			// exactly on the anchor.
			parent.SetParent(targetParent, false);
			switch (scheme)
			{
				case PlayerCameraScheme.FirstPerson:
					// Clears the Player layer bit so this camera does not render objects on that
					// layer, while the other schemes set it.
					playerCamera.cullingMask &= ~(1 << LayerMask.NameToLayer("Player"));
					break;

				case PlayerCameraScheme.ThirdPerson:
				case PlayerCameraScheme.TopDown:
					playerCamera.cullingMask |= 1 << LayerMask.NameToLayer("Player");
					break;

				default:
					throw new ArgumentOutOfRangeException(nameof(scheme), scheme, null);
			}

			playerCamera.transform.localPosition = Vector3.zero;
			playerCamera.transform.localRotation = Quaternion.identity;

			var playerMovement = playerInput.GetComponent<PlayerMovement>();
			// Without a PlayerMovement, player configuration and the PlayerData assignment are
			// skipped.
			if (playerMovement == null) return;

			// Only first person uses camera-relative movement and strafing.
			playerMovement.UseCameraMovement = CurrentScheme == PlayerCameraScheme.FirstPerson;
			playerMovement.AllowStrafe = CurrentScheme == PlayerCameraScheme.FirstPerson;

			ValdeDor.Common.Assets.Types.Players.Player player = StateManager.Instance.Assets.LoadedPlayer;
			if (player != null)
			{
				ConfigurePlayerForCameraScheme(player, CurrentScheme);
			}
			
			Singleton<PlayerData>.Instance.Controls = playerInput.gameObject;
		}

		private static void ConfigurePlayerForCameraScheme(ValdeDor.Common.Assets.Types.Players.Player player, PlayerCameraScheme scheme)
		{
			var isFirstPerson = scheme == PlayerCameraScheme.FirstPerson;
			// First person turns off the single grab animation and activates the first-person hold
			// anchor, and other schemes do the reverse.
			player.Actions.SetSingleGrabAnimationEnabled(!isFirstPerson);
			player.SetFirstPersonHoldAnchorActive(isFirstPerson);
		}
	}
}
