/*
 * Lets the user pick the map editor's camera from a TMP dropdown and switches virtual cameras to
 * match. Initialize maps each MapEditorCameraMode display name to its enum value and each mode to
 * its camera spot, then fills the dropdown with those names. CurrentMode is derived on every read
 * from the dropdown option text at the stored index, so Initialize must have run before any
 * mode-based member is used. A selection change disables the old spot and camera, prepares the new
 * one, enables it, and raises OnCameraChanged only when the mode actually changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cinemachine;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;
using TMPro;
using UnityEngine;

namespace ValdeDor.Builder.Modalities.Content
{
	public class MapEditorCameraSelector : MonoBehaviour
	{
		/// <summary>
		/// Raised from OnCameraSelectionChanged only when the old and new modes differ.
		/// </summary>
		public EventHandler<CameraChangedArgs> OnCameraChanged;

		/// <summary>
		/// Added to the player body position each time the fly camera is selected.
		/// </summary>
		[SerializeField]
		private Vector3 flycamShoulderOffset;

		[SerializeField]
		private List<MapEditorCameraIdentifier> cameraSpots;

		[SerializeField]
		private TMP_Dropdown cameraSelectorDropdown;

		/// <summary>
		/// Index into the dropdown options, not into cameraSpots; it starts at 0.
		/// </summary>
		private int _currentCameraIndex;

		private CinemachineBrain _brain;
		/// <summary>
		/// Keyed by GetDisplayName of each enum value, so two values with the same display name
		/// leave only the later one.
		/// </summary>
		private Dictionary<string, MapEditorCameraMode> displayNameToCameraMode = new Dictionary<string, MapEditorCameraMode>();
		/// <summary>
		/// Built from cameraSpots; when two spots share a Mode the last one in the list wins, and a
		/// mode with no spot makes lookups by that mode throw KeyNotFoundException.
		/// </summary>
		private Dictionary<MapEditorCameraMode, MapEditorCameraIdentifier> modeToCameraSpot = new Dictionary<MapEditorCameraMode, MapEditorCameraIdentifier>();

		public CinemachineVirtualCamera CurrentCamera => modeToCameraSpot[CurrentMode].Camera;

		public CinemachineVirtualCamera TopDownCamera => modeToCameraSpot[MapEditorCameraMode.TopDown].Camera;

		private float? _topDownCameraAltitude;
		/// <summary>
		/// Uses the altitude stored by SetTopDownCameraAltitude and falls back to the top-down
		/// camera's current world Y until one is set.
		/// </summary>
		public float TopDownCameraAltitude => _topDownCameraAltitude ?? TopDownCamera.transform.position.y;

		public MapEditorCameraMode CurrentMode
		{
			get
			{
				// Maps the option text back through displayNameToCameraMode, so the options must
				// be the names added in Initialize.
				var currentCameraSpot = cameraSelectorDropdown.options[_currentCameraIndex];
				return displayNameToCameraMode[currentCameraSpot.text];
			}
		}

		/// <summary>
		/// The getter reads the current camera, while the setter writes every camera spot so all
		/// modes share one size.
		/// </summary>
		public float OrthographicSize
		{
			get { return CurrentCamera.m_Lens.OrthographicSize; }
			set { SetOrthographicSize(value); }
		}

		public bool IsOrthographic => CurrentCamera.m_Lens.Orthographic;

		public float NearClipPlane
		{
			get { return CurrentCamera.m_Lens.NearClipPlane; }
			set { SetNearClipPlane(value); }
		}

		public float FarClipPlane
		{
			get { return CurrentCamera.m_Lens.FarClipPlane; }
			set { SetFarClipPlane(value); }
		}

		private bool IsInitialized { get; set; }

		/// <summary>
		/// Unlike the other lens setters, this writes only the current camera.
		/// </summary>
		public float FieldOfView
		{
			get { return CurrentCamera.m_Lens.FieldOfView; }
			set { CurrentCamera.m_Lens.FieldOfView = value; }
		}

		private void Awake()
		{
			if (!IsInitialized)
			{
				// Runs with no brain when nothing called Initialize earlier.
				this.Initialize(null);
			}
		}

		public void Initialize(CinemachineBrain brain)
		{
			// Stored before the guard, so a repeat call still updates the brain but does not
			// rebuild the maps or add a second dropdown listener.
			_brain = brain;

			if (IsInitialized)
			{
				return;
			}

			var enumValues = Enum.GetValues(typeof(MapEditorCameraMode));
			foreach (MapEditorCameraMode enumValue in enumValues)
			{
				var displayName = enumValue.GetDisplayName();
				displayNameToCameraMode[displayName] = enumValue;
			}

			foreach (var cameraSpot in cameraSpots)
			{
				modeToCameraSpot[cameraSpot.Mode] = cameraSpot;
			}

			// Options follow the order in which the dictionary enumerates its keys, and
			// CurrentMode resolves them by text, not by position.
			cameraSelectorDropdown.AddOptions(displayNameToCameraMode.Keys.ToList());

			cameraSelectorDropdown.onValueChanged.AddListener(OnCameraSelectionChanged);

			// fire event to ensure the default camera matches the user's expectations
			this.OnCameraSelectionChanged(cameraSelectorDropdown.value);

			// Set only after the first selection has been applied.
			IsInitialized = true;
		}

		public void MoveTo(Vector3 position)
		{
			// FlyCam moves the camera itself. TopDown moves this object but keeps its height, e.g.
			// (3, 0, 7) with this object at y 20 gives (3, 20, 7). Other modes move this object to
			// the exact point.
			if (CurrentMode == MapEditorCameraMode.FlyCam)
			{
				CurrentCamera.transform.position = position;
			}
			else if (CurrentMode == MapEditorCameraMode.TopDown)
			{
				transform.position = new Vector3(position.x, transform.position.y, position.z);
			}
			else
			{
				transform.position = position;
			}
		}

		public void SetTopDownCameraAltitude(float altitude)
		{
			// Remembered so the altitude is applied again each time TopDown is selected.
			_topDownCameraAltitude = altitude;

			var topDownCameraTransform = TopDownCamera.transform;
			var position = topDownCameraTransform.position;
			position.y = altitude;
			topDownCameraTransform.position = position;
		}

		private void SetOrthographic(bool value)
		{
			foreach (var cameraSpot in cameraSpots)
			{
				cameraSpot.Camera.m_Lens.Orthographic = value;
			}
		}

		private void SetOrthographicSize(float value)
		{
			foreach (var cameraSpot in cameraSpots)
			{
				cameraSpot.Camera.m_Lens.OrthographicSize = value;
			}
		}

		private void SetNearClipPlane(float value)
		{
			foreach (var cameraSpot in cameraSpots)
			{
				// Spots without a camera are skipped.
				if (cameraSpot.Camera == null)
				{
					continue;
				}

				cameraSpot.Camera.m_Lens.NearClipPlane = value;
			}
		}

		private void SetFarClipPlane(float value)
		{
			foreach (var cameraSpot in cameraSpots)
			{
				cameraSpot.Camera.m_Lens.FarClipPlane = value;
			}
		}


		private void OnCameraSelectionChanged(int idx)
		{
			// Disable the settings of the prior camera spot
			if (_currentCameraIndex != -1 && CurrentCamera != null)
			{
				modeToCameraSpot[CurrentMode].enabled = false;

				// Also turn off the prior virtual camera
				CurrentCamera.enabled = false;
			}

			// OldValue is read before the index changes. On the first call from Initialize, when
			// the dropdown value equals the starting index 0, both values match and no event is
			// raised.
			var args = new CameraChangedArgs
			{
				OldValue = CurrentMode,
			};

			_currentCameraIndex = idx;

			args.NewValue = CurrentMode;

			// Applies the stored altitude again when TopDown is selected.
			if (CurrentMode == MapEditorCameraMode.TopDown && _topDownCameraAltitude != null)
			{
				SetTopDownCameraAltitude(_topDownCameraAltitude.Value);
			}

			if (CurrentMode == MapEditorCameraMode.FlyCam)
			{
				// The fly camera starts at the player body plus the shoulder offset, looking with the
				// player's pitch and yaw (no roll), as MapEditorFlyCam keeps it.
				var posOnPlayer = StateManager.Instance.Assets.LoadedPlayer.TransformBody;
				CurrentCamera.transform.SetPositionAndRotation(posOnPlayer.position + flycamShoulderOffset, Quaternion.Euler(posOnPlayer.eulerAngles.x, posOnPlayer.eulerAngles.y, 0));
			}

			// Apply the settings of new cameraSpot
			modeToCameraSpot[CurrentMode].enabled = true;
			CurrentCamera.enabled = true;

			if (args.OldValue != args.NewValue)
			{
				OnCameraChanged?.Invoke(this, args);
			}
		}
	}

	/// <summary>
	/// Event data for OnCameraChanged, carrying the modes before and after the switch.
	/// </summary>
	public class CameraChangedArgs: EventArgs
	{
		public MapEditorCameraMode OldValue;
		public MapEditorCameraMode NewValue;
	}
}
