/*
 * A camera spot that the user flies with the MapEditorActions FlyCam input map. Its callbacks only
 * store the latest Move, Look and RiseFall values, and Update applies them each frame. The map is
 * enabled only while the component is active and EnableDisable has set focus. Disabling or
 * destroying the component turns the map off and clears the stored input. OnEnable reseeds the
 * look angles from the transform, so looking continues from any pose set while the spot was off,
 * such as the one set by the camera selector.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValdeDor.Builder.Modalities.Content
{
	public class MapEditorFlyCam : MapEditorCameraIdentifier
	{
		[SerializeField]
		private float moveSpeed = 5f;

		[SerializeField]
		private float lookSpeed = 3f;

		private Vector3 _inputMovement;
		private Vector3 _inputVertical;
		private Vector2 _inputLook;

		private MapEditorActions _mapEditorActions;
		private bool             _isFocused;

		private float xRot;
		private float yRot;

		protected override void Awake()
		{
			// Set before base.Awake so the mode is FlyCam whatever value was serialized.
			Mode = MapEditorCameraMode.FlyCam;
			base.Awake();

			_mapEditorActions = new MapEditorActions();
			_mapEditorActions.FlyCam.Move.performed      += OnMove;
			_mapEditorActions.FlyCam.Move.canceled       += OnMove;
			_mapEditorActions.FlyCam.Look.performed      += OnLook;
			_mapEditorActions.FlyCam.Look.canceled       += OnLook;
			_mapEditorActions.FlyCam.RiseFall.performed  += OnRiseFall;
			_mapEditorActions.FlyCam.RiseFall.canceled   += OnRiseFall;
		}

		protected void OnEnable()
		{
			// DeltaAngle maps pitch into the range -180 to 180, e.g. 350 becomes -10, so the ±90
			// clamp in Update does not snap the view.
			xRot = Mathf.DeltaAngle(0f, transform.rotation.eulerAngles.x);
			yRot = transform.rotation.eulerAngles.y;
			ApplyInputState();
		}

		protected void OnDisable()
		{
			DisableInput();
		}

		protected void OnDestroy()
		{
			DisableInput();

			if (_mapEditorActions == null)
			{
				return;
			}

			_mapEditorActions.FlyCam.Move.performed      -= OnMove;
			_mapEditorActions.FlyCam.Move.canceled       -= OnMove;
			_mapEditorActions.FlyCam.Look.performed      -= OnLook;
			_mapEditorActions.FlyCam.Look.canceled       -= OnLook;
			_mapEditorActions.FlyCam.RiseFall.performed  -= OnRiseFall;
			_mapEditorActions.FlyCam.RiseFall.canceled   -= OnRiseFall;
			_mapEditorActions.Dispose();
			_mapEditorActions = null;
		}

		private void OnMove(InputAction.CallbackContext obj)
		{
			// The Vector2 is widened to a Vector3 with z 0; x strafes and y moves forward.
			_inputMovement = obj.ReadValue<Vector2>();
		}

		private void OnLook(InputAction.CallbackContext obj)
		{
			_inputLook = obj.ReadValue<Vector2>();
		}

		private void OnRiseFall(InputAction.CallbackContext obj)
		{
			var input = obj.ReadValue<float>();
			// Only the sign is kept, so any positive value rises at full rate.
			_inputVertical = input > 0 ? Vector3.up : input < 0 ? Vector3.down : Vector3.zero;
		}

		private void Update()
		{
			// Returns early, keeping the pose unchanged, while unfocused or while the map is off.
			if (!_isFocused || _mapEditorActions == null || !_mapEditorActions.FlyCam.enabled)
			{
				return;
			}

			// Mouse Look
			if (_inputLook != Vector2.zero)
			{
				yRot += _inputLook.x * lookSpeed;
				xRot -= _inputLook.y * lookSpeed;
				// Stops pitch at straight up or straight down.
				xRot =  Mathf.Clamp(xRot, -90f, 90f);

				transform.rotation = Quaternion.Euler(xRot, yRot, 0);
			}

			// Movements
			var forward = transform.forward.normalized * _inputMovement.y * moveSpeed * Time.deltaTime;
			var right   = transform.right.normalized * _inputMovement.x * moveSpeed * Time.deltaTime;
			// RiseFall moves along world up or down at one unit per second, independent of
			// moveSpeed and of facing.
			transform.position += forward + right + _inputVertical * Time.deltaTime;
		}

		/// <summary>
		/// Called with the focus state; input is enabled only when this is true and the component
		/// is active.
		/// </summary>
		public void EnableDisable(bool isFocused)
		{
			_isFocused = isFocused;
			ApplyInputState();
		}

		private void ApplyInputState()
		{
			if (!isActiveAndEnabled || !_isFocused || _mapEditorActions == null)
			{
				DisableInput();
				return;
			}

			_mapEditorActions.FlyCam.Enable();
		}

		private void DisableInput()
		{
			if (_mapEditorActions != null)
			{
				_mapEditorActions.FlyCam.Disable();
			}

			// Cleared so stale values do not move the camera when input is enabled again.
			_inputMovement = Vector3.zero;
			_inputVertical = Vector3.zero;
			_inputLook = Vector2.zero;
		}
	}
}
