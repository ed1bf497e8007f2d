/*
 * Drives the loaded player's character controller and animator from Input System actions. Input
 * callbacks write _inputMovement or call player actions. Update turns that input into snapped
 * animation values, a camera-relative direction and a vertical speed, and moves the controller
 * directly only while airborne; grounded movement goes through CheckForAnimatorMove with the
 * animator's root motion. A frozen flag, combined from the FreezePlayer event and the play-mode
 * transition state, blocks most input and the whole of Update. The animator and controller are
 * looked up through StateManager on every access.
 */
using System;
using System.ComponentModel;
using ValdeDor.Common.Architecture;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks.Entities.Environments;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Assets.Utilities;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;
using static ValdeDor.Common.Utilities.Constants;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;
using UnityEngine.UI.Extensions;
using UnityEngine.Diagnostics;

namespace ValdeDor.Common.Manager.Player
{
    /// <summary>
    /// AllowMovement, AllowStrafe and UseCameraMovement are read at the moment they matter, so
    /// callers can flip them at runtime; AllowMovement only gates new input in OnMovement.
    /// </summary>
    public class PlayerMovement : MonoBehaviour
    {
        [field: SerializeField]
        public bool AllowMovement { get; set; } = true;

        [Header("Input Actions")]
        [SerializeField]
        private InputActionReference actionMove;

        [SerializeField]
        private InputActionReference actionLook;

        [SerializeField]
        private InputActionReference actionWalk;

        [SerializeField]
        private InputActionReference actionJump;

        [SerializeField]
        private InputActionReference actionDuck;

        [SerializeField]
        private InputActionReference actionInteract;

        [SerializeField]
        private InputActionReference actionAttack;

        [SerializeField]
        private InputActionReference actionGrab;

        [SerializeField]
        private InputActionReference actionRaycastLaser;

        /// <summary>
        /// The serialized value is replaced in Start from PlayerPrefs and later by the settings
        /// event; FormerlySerializedAs keeps data saved under the earlier field name.
        /// </summary>
        [Header("Movement Parameters")]
        [SerializeField, FormerlySerializedAs("_lookSensitivityMultiplier")]
        private float lookSensitivityMultiplier = 1.0f;

        /// <summary>
        /// Degrees per second the body turns toward the movement direction; at 320 and 60 fps that
        /// is about 5.3 degrees per frame.
        /// </summary>
        [SerializeField]
        private float rotationSpeed = 320.0f;

        /// <summary>
        /// Look speed in degrees per second per unit of look input, scaled by
        /// lookSensitivityMultiplier.
        /// </summary>
        [SerializeField]
        private float lookSensitivity = 50;

        /// <summary>
        /// Upward speed at jump start with physics on; with physics off it is the flight speed for
        /// both jump (up) and duck (down).
        /// </summary>
        [SerializeField]
        private float jumpSpeed = 5.0f;

        /// <summary>
        /// Horizontal speed while airborne, halved while walk is held.
        /// </summary>
        [SerializeField]
        private float jumpSpeedHorizontal = 4.0f;

        /// <summary>
        /// Used for two windows: how long after leaving the ground the player still counts as
        /// grounded, and how long a jump press stays pending before landing.
        /// </summary>
        [SerializeField]
        private float jumpButtonGracePeriod = 0.25f;

        /// <summary>
        /// Length of the downward ray; no hit within it while ySpeed is not positive counts as
        /// falling.
        /// </summary>
        [SerializeField]
        private float fallDistance = 1.0f;

        [Header("External Connections")]
        [SerializeField]
        private Transform cameraTransform;
        
        /// <summary>
        /// Only x (strafe) and z (forward) are written; y stays zero.
        /// </summary>
        private Vector3 _inputMovement = Vector3.zero;
        /// <summary>
        /// Vertical speed in units per second, accumulated by gravity with physics on and used by
        /// both the airborne move and the grounded root-motion move.
        /// </summary>
        private float ySpeed;

        /// <summary>
        /// Time stamps of the last jump press and the last grounded frame. Null means none, and a
        /// lifted comparison with null is false, so a cleared stamp never passes the grace check.
        /// </summary>
        private float? jumpButtonPressedTime;
        private float? lastGroundedTime;
        private bool isJumping;
        private bool isGrounded;
        /// <summary>
        /// _isFrozen is the OR of the two flags above it and changes only through
        /// UpdateFrozenState.
        /// </summary>
        private bool _isExternallyFrozen;
        private bool _isPlayModeTransitioning;
        private bool _isFrozen;
        /// <summary>
        /// False means free flight: the controller excludes every layer, and jump and duck move
        /// straight up and down without gravity.
        /// </summary>
        private bool _physicsEnabled = true;

        /// <summary>
        /// Kept as fields so OnDisable can remove these exact responders.
        /// </summary>
        private EventListenerResponder _freezePlayerResponder;
        private EventListenerResponder _playerLoadedResponder;

        private Manager.Utilities.ApplyAnimMoveOffline _animatorMoveComp;

        /// <summary>
        /// Controller step offset captured in OnEnable; zeroed while airborne and restored whenever
        /// the grounded branch runs.
        /// </summary>
        private float stepOffset;

        /// <summary>
        /// Resolved through StateManager on every access, so both follow whichever player is
        /// currently loaded.
        /// </summary>
        private Animator Animator => StateManager.Instance.Assets.LoadedPlayer.Animator;
        private CharacterController CharacterController => StateManager.Instance.Assets.LoadedPlayer.CharacterController;
        
        private bool _isPointerOverUI;

        // Movement settings
        private const string PREFSKEY_MOUSE_SENSITIVITY = "MouseSensitivity";

        private const float DEFAULT_MOUSE_SENSITIVITY = 1.0f;

        /// <summary>
        /// x holds the accumulated camera pitch in degrees; y is not used.
        /// </summary>
        private Vector2 _cameraRotation;
        /// <summary>
        /// Set when unfreezing with camera movement on; the next non-zero look delta is then
        /// dropped.
        /// </summary>
        private bool _skipNextCameraFrame;

        public bool AllowStrafe { get; set; }
        public bool UseCameraMovement { get; set; }

        /// <summary>
        /// Subscribed in Awake and removed in OnDestroy rather than in OnEnable/OnDisable, so
        /// rebinds still arrive while the component is disabled.
        /// </summary>
        private void Awake()
        {
            InputControl.OnDataChangedGamepad += OnDataChangedGamepad;
            InputControl.OnDataChangedKeyboard += OnDataChangedKeyboard;
        }

        private void OnDestroy()
        {
            InputControl.OnDataChangedGamepad -= OnDataChangedGamepad;
            InputControl.OnDataChangedKeyboard -= OnDataChangedKeyboard;
        }

        /// <summary>
        /// Applies a gamepad rebind to the matching action. Move, Look, Walk and RaycastLaser have
        /// no case here, and any InputType without a case throws ArgumentOutOfRangeException.
        /// </summary>
        private void OnDataChangedGamepad(InputControl.InputType input, InputControl.GamepadType action)
        {
            string key = InputControl.GetControlPath(action);
            switch (input)
            {
                case InputControl.InputType.Attack:
                    actionAttack.action.ApplyBindingOverride(key);
                    break;
                case InputControl.InputType.Duck:
                    actionDuck.action.ApplyBindingOverride(key);
                    break;
                case InputControl.InputType.Grab:
                    actionGrab.action.ApplyBindingOverride(key);
                    break;
                case InputControl.InputType.Interact:
                    actionInteract.action.ApplyBindingOverride(key);
                    break;
                case InputControl.InputType.Jump:
                    actionJump.action.ApplyBindingOverride(key);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(input), input, null);
            }
        }

        /// <summary>
        /// Keyboard counterpart of OnDataChangedGamepad, with the same mapping and the same throw
        /// for types without a case.
        /// </summary>
        private void OnDataChangedKeyboard(InputControl.InputType input, InputControl.KeyboardType action)
        {
            string key = InputControl.GetControlPath(action);
            switch (input)
            {
                case InputControl.InputType.Attack:
                    actionAttack.action.ApplyBindingOverride(key);
                    break;
                case InputControl.InputType.Duck:
                    actionDuck.action.ApplyBindingOverride(key);
                    break;
                case InputControl.InputType.Grab:
                    actionGrab.action.ApplyBindingOverride(key);
                    break;
                case InputControl.InputType.Interact:
                    actionInteract.action.ApplyBindingOverride(key);
                    break;
                case InputControl.InputType.Jump:
                    actionJump.action.ApplyBindingOverride(key);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(input), input, null);
            }
        }

        /// <summary>
        /// Runs after OnEnable, so the stored sensitivity (default 1) replaces the serialized
        /// multiplier once; the settings event updates it after that.
        /// </summary>
        private void Start()
        {
            // load player prefs
            lookSensitivityMultiplier = PlayerPrefs.GetFloat(PREFSKEY_MOUSE_SENSITIVITY, DEFAULT_MOUSE_SENSITIVITY);
        }

        protected virtual void OnEnable()
        {
            // Reads the current transition state before subscribing, so a transition already in
            // progress freezes the player at once.
            _isPlayModeTransitioning = StateData.Instance.PlayModeTransitioning;
            UpdateFrozenState();
            StateData.Instance.PropertyChanged += OnStateDataPropertyChanged;

            // A bool payload switches physics: ~0 excludes every layer so the controller collides
            // with nothing, and 0 restores all collisions. Payloads of any other type are ignored.
            EventManager.AddListener(CommonEventCatalog.TogglePhysics, new EventListenerResponder()
            {
                ActionOnSuccess = (obj) =>
                {
                    if (obj is not bool isOn)
                    {
                        return;
                    }

                    _physicsEnabled = isOn;
                    CharacterController.excludeLayers = isOn ? 0 : ~0;
                }
            });

            EventManager.AddListener(CommonEventCatalog.OnChapterSelectedChangeDone, new EventListenerResponder()
            {
                ActionOnSuccess = (_) =>
                {
                    PlayerMovementUtilities.MovePlayerToSpawnPoint();
                }
            });

            _freezePlayerResponder = new EventListenerResponder()
            {
                ActionOnSuccess = (obj) =>
                {
                    if (obj is not bool isFrozen)
                    {
                        return;
                    }

                    _isExternallyFrozen = isFrozen;
                    UpdateFrozenState();
                }
            };
            EventManager.AddListener(CommonEventCatalog.FreezePlayer, _freezePlayerResponder);

            _playerLoadedResponder = new EventListenerResponder()
            {
                ActionOnSuccess = (obj) =>
                {
                    // Each newly loaded player gets an ApplyAnimMoveOffline on its animator
                    // object, linked to this instance through Setup. The helper on the previous
                    // player is destroyed first, so only one stays.
                    if (obj is not Assets.Types.Players.Player loadedPlayer)
                    {
                        return;
                    }

                    if (_animatorMoveComp != null)
                    {
                        Destroy(_animatorMoveComp);
                    }

                    _animatorMoveComp = loadedPlayer.Animator.gameObject.GetOrAddComponent<Manager.Utilities.ApplyAnimMoveOffline>();
                    _animatorMoveComp.Setup(this);
                }
            };
            EventManager.AddListener(CommonEventCatalog.OnPlayerLoadedChange, _playerLoadedResponder);

            // A new multiplier from settings takes effect on the next look frame; payloads that
            // are not floats are ignored.
            EventManager.AddListener(Manager.Utilities.UtilityEventCatalog.SettingsMouseSensitivityUpdated, new EventListenerResponder()
            {
                ActionOnSuccess = (obj) =>
                {
                    if (obj is not float sensitivityMultiplier)
                    {
                        return;
                    }

                    lookSensitivityMultiplier = sensitivityMultiplier;
                }
            });

            // Move listens to both performed and canceled, so releasing the stick delivers a zero
            // vector. Interact and grab also listen to canceled, but only OnInteract acts on it.
            actionMove.action.performed += OnMovement;
            actionMove.action.canceled += OnMovement;
            actionAttack.action.started += OnAttack;
            actionInteract.action.started += OnInteract;
            actionInteract.action.canceled += OnInteract;
            actionGrab.action.started += OnGrab;
            actionGrab.action.canceled += OnGrab;
            actionRaycastLaser.action.started += OnRaycastLaser;

            stepOffset = CharacterController.stepOffset;

            // Resets the loaded player's actions when a chapter change starts.
            AssetCache.Instance.OnSelectedChapterChangeStart += ResetPlayer;
        }

        /// <summary>
        /// Only PlayModeTransitioning changes are acted on; other property names are ignored.
        /// </summary>
        private void OnStateDataPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(StateData.PlayModeTransitioning))
            {
                return;
            }

            _isPlayModeTransitioning = StateData.Instance.PlayModeTransitioning;
            UpdateFrozenState();
        }

        /// <summary>
        /// Acts only when the combined flag changes. Freezing clears the movement input and zeroes
        /// the animator directly, because Update returns early while frozen and would otherwise
        /// leave the last values in place. Unfreezing arms the camera-frame skip.
        /// </summary>
        private void UpdateFrozenState()
        {
            var isFrozen = _isExternallyFrozen || _isPlayModeTransitioning;
            if (_isFrozen == isFrozen)
            {
                return;
            }

            _isFrozen = isFrozen;

            if (_isFrozen)
            {
                _inputMovement = Vector3.zero;
                StopLocomotionAnimation();
            }

            OnPauseMenuPause(isFrozen);
        }

        /// <summary>
        /// While movement is disallowed or frozen, the input is forced to zero instead of read from
        /// the action.
        /// </summary>
        private void OnMovement(InputAction.CallbackContext obj)
        {
            if (!AllowMovement || _isFrozen)
            {
                _inputMovement.x = _inputMovement.z = 0.0f;
            }
            else
            {
                var val = obj.ReadValue<Vector2>();
                _inputMovement.x = val.x;
                _inputMovement.z = val.y;
            }
        }

        public void OnAttack(InputAction.CallbackContext context)
        {
            if (_isFrozen)
            {
                return;
            }

            if (context.started)
            {
                StateManager.Instance.Assets.LoadedPlayer.Actions.DoAttack();
            }
        }

        /// <summary>
        /// A cancel reaches DoInteractOff even while frozen, so an interaction begun before a
        /// freeze still gets its off call. A start while frozen falls into the else branch and does
        /// nothing, because started and canceled are not both set.
        /// </summary>
        public void OnInteract(InputAction.CallbackContext context)
        {
            if (context.started && !_isFrozen)
            {
                StateManager.Instance.Assets.LoadedPlayer.Actions.DoInteractOn();
            }
            else if (context.canceled) // note 'else'
            {
                StateManager.Instance.Assets.LoadedPlayer.Actions.DoInteractOff();
            }
        }

        public void OnGrab(InputAction.CallbackContext context)
        {
            if (_isFrozen)
            {
                return;
            }

            if (context.started)
            {
                StateManager.Instance.Assets.LoadedPlayer.Actions.DoGrabToggle();
            }
        }

        private void OnRaycastLaser(InputAction.CallbackContext callbackContext)
        {
            if (_isFrozen)
            {
                return;
            }

            // Flips the shared laser toggle for every registered line renderer, not just this
            // player's.
            PlayerRaycastLaser.ToggleLine();
        }

        protected virtual void OnDisable()
        {
            actionMove.action.performed -= OnMovement;
            actionMove.action.canceled -= OnMovement;
            actionAttack.action.started -= OnAttack;
            actionInteract.action.started -= OnInteract;
            actionInteract.action.canceled -= OnInteract;
            actionGrab.action.started -= OnGrab;
            actionGrab.action.canceled -= OnGrab;
            actionRaycastLaser.action.started -= OnRaycastLaser;

            AssetCache.Instance.OnSelectedChapterChangeStart -= ResetPlayer;
            EventManager.RemoveListener(CommonEventCatalog.FreezePlayer, _freezePlayerResponder);
            EventManager.RemoveListener(CommonEventCatalog.OnPlayerLoadedChange, _playerLoadedResponder);
            StateData.Instance.PropertyChanged -= OnStateDataPropertyChanged;
        }

        private void Update()
        {
            // Frozen skips everything below, including gravity and camera look.
            if (_isFrozen)
            {
                return;
            }

            _isPointerOverUI = EventSystem.current.IsPointerOverGameObject();

            // Snap the input value to predefined values that match the existing animations
            // idle, walk, switch to run, run
            float inputMagnitudeHorizontal = SnapToAnimationCheckpoints(_inputMovement.x);
            // Each axis snaps on its own, e.g. a stick at (0.3, 0.7) becomes (0.5, 1). The
            // combined length is clamped, so a full diagonal (1, 1) of length 1.41 gives 1.
            float inputMagnitudeForward = SnapToAnimationCheckpoints(_inputMovement.z);
            var movementDirection = new Vector3(inputMagnitudeHorizontal, 0.0f, inputMagnitudeForward);
            float inputMagnitude = Mathf.Clamp01(movementDirection.magnitude);
            float currentJumpHorizontalSpeed = jumpSpeedHorizontal;

            // Walk halves both the animation magnitude and the airborne speed: full input 1
            // becomes 0.5, and 4 becomes 2.
            if (actionWalk.action.IsPressed())
            {
                inputMagnitude /= 2.0f;
                currentJumpHorizontalSpeed /= 2.0f;
            }

            // For top down movement removes the direction values
            if (AllowStrafe)
            {
                // With strafing both axes drive the blend; otherwise only the combined length goes
                // to Forward Magnitude. A damping time of 0.05 s smooths each change.
                Animator.SetFloat("Horizontal Magnitude", inputMagnitudeHorizontal, 0.05f,
                    Time.deltaTime);
                Animator.SetFloat("Forward Magnitude", inputMagnitudeForward, 0.05f,
                    Time.deltaTime);
            }
            else
            {
                Animator.SetFloat("Forward Magnitude", inputMagnitude,
                    0.05f, Time.deltaTime);
            }

            // set the move direction in world space
            if (CharacterController != null)
            {
                // Runs first so isGrounded and ySpeed are current for the airborne move below.
                ApplyVerticalForces();

                // orient movement direction based on camera movement direction
                OrientMovementDirection(ref movementDirection);

                // Moves the controller only when airborne; grounded motion is left to
                // CheckForAnimatorMove.
                HandleMovementIfInAir(movementDirection, inputMagnitude, currentJumpHorizontalSpeed);
                CameraMovement();
            }
        }

        /// <summary>
        /// Rotates the input by the camera yaw, e.g. yaw 90 with forward input (0,0,1) gives world
        /// +x, then normalizes, so speed comes only from inputMagnitude. Without camera movement
        /// the body turns toward that direction at rotationSpeed; with it, CameraMovement turns the
        /// body instead.
        /// </summary>
        private void OrientMovementDirection(ref Vector3 movementDirection)
        {
            movementDirection = Quaternion.AngleAxis(cameraTransform.rotation.eulerAngles.y, Vector3.up) *
                                movementDirection;
            movementDirection.Normalize();
            if (movementDirection != Vector3.zero)
            {
                Animator.SetBool("IsMoving", true);
                if (!UseCameraMovement)
                {
                    var lookRotation = Quaternion.LookRotation(movementDirection, Vector3.up);
                    CharacterController.transform.rotation = Quaternion.RotateTowards(
                        CharacterController.transform.rotation,
                        lookRotation, rotationSpeed * Time.deltaTime);
                }
            }
            else
            {
                Animator.SetBool("IsMoving", false);
            }
        }

        private void StopLocomotionAnimation()
        {
            // Null-checked here, unlike the Animator property, so it returns without effect when
            // no player or animator is present.
            var player = StateManager.Instance.Assets.LoadedPlayer;
            if (player == null || player.Animator == null)
            {
                return;
            }

            // Set without damping so the locomotion animation stops at once.
            player.Animator.SetFloat("Horizontal Magnitude", 0.0f);
            player.Animator.SetFloat("Forward Magnitude", 0.0f);
            player.Animator.SetBool("IsMoving", false);
        }

        private void ResetPlayer(object sender, Chapter chapter)
        {
            AssetCache.Instance.LoadedPlayer.Actions.Reset();
        }

        /// <summary>
        /// Applies root motion while grounded: the animator's horizontal delta plus a vertical step
        /// of ySpeed times the frame time. A small downward step is pushed to -0.05, e.g. ySpeed
        /// -0.5 at 0.016 s gives -0.008, which is moved as -0.05 to keep the controller pressed
        /// onto the ground. With physics off the player always counts as grounded, so flight also
        /// moves through here.
        /// </summary>
        public void CheckForAnimatorMove()
        {
            if (_isFrozen)
            {
                return;
            }

            // only apply animator delta position when the player is grounded or close to being grounded.
            if (!isGrounded)
            {
                return;
            }

            var currentAnimatorDeltaPosition = Animator.deltaPosition;

            currentAnimatorDeltaPosition.y = ySpeed * Time.deltaTime;

            var deltaPositionY = currentAnimatorDeltaPosition.y;
            if (deltaPositionY < 0.0f && deltaPositionY > -0.05f)
            {
                currentAnimatorDeltaPosition.y = -0.05f;
            }

            CharacterController.Move(currentAnimatorDeltaPosition);
        }

        private void ApplyVerticalForces()
        {
            // With physics off the ground stamp is refreshed every frame, so the grounded branch
            // below always runs.
            if (CharacterController.isGrounded || !_physicsEnabled)
            {
                lastGroundedTime = Time.time;
            }

            var isJumpPressed = actionJump.action.IsPressed();

            // Holding jump refreshes the stamp every frame, so a pending jump lasts for the whole
            // hold plus the grace period.
            if (isJumpPressed)
            {
                jumpButtonPressedTime = Time.time;
            }

            // Duck moves the player only with physics off; with physics on it has no effect here.
            var isDuckPressed = !_physicsEnabled && actionDuck.action.IsPressed();
            
            var verticalValue = isJumpPressed ? 1 : isDuckPressed ? -1 : 0;
            // Physics on: gravity accumulates, e.g. with the default -9.81 at 0.02 s, ySpeed drops
            // by about 0.2 per frame. Physics off: ySpeed is set outright to 5, -5 or 0 for jump,
            // duck or neither.
            ySpeed = _physicsEnabled ? ySpeed + Physics.gravity.y * Time.deltaTime : jumpSpeed * verticalValue;

            // Grounded at 10.0 s and then walked off a ledge, the player still counts as grounded,
            // and can still jump, until 10.25 s.
            if (Time.time - lastGroundedTime <= jumpButtonGracePeriod)
            {
                CharacterController.stepOffset = stepOffset;
                Animator.SetBool("IsGrounded", true);
                isGrounded = true;
                Animator.SetBool("IsJumping", false);
                isJumping = false;
                Animator.SetBool("IsFalling", false);

                // Reset gravity when on the ground
                if (!_physicsEnabled)
                {
                    // Flight keeps the vertical speed set above instead of the ground reset.
                    return;
                }

                // A small constant downward speed keeps the controller in contact with the ground.
                ySpeed = -0.5f;
                // A press up to 0.25 s before landing still jumps. Clearing both stamps ends the
                // grounded window and the pending press, so the next frame takes the air branch
                // unless the controller reports ground again.
                if (Time.time - jumpButtonPressedTime <= jumpButtonGracePeriod)
                {
                    ySpeed = jumpSpeed;
                    Animator.SetBool("IsJumping", true);
                    isJumping = true;
                    jumpButtonPressedTime = null;
                    lastGroundedTime = null;
                }
            }
            else
            {
                // In the air the step offset is zeroed, and IsFalling is raised once a jump is
                // descending or CheckIfFalling finds no ground within fallDistance.
                CharacterController.stepOffset = 0;
                Animator.SetBool("IsGrounded", false);
                isGrounded = false;

                if (!((isJumping && ySpeed < 0.0f) || CheckIfFalling()))
                {
                    return;
                }

                Animator.SetBool("IsFalling", true);
            }
        }

        /// <summary>
        /// Always false with physics off. A downward ray of fallDistance from the controller's
        /// position that hits nothing, while ySpeed is not positive, means falling; a short drop
        /// onto ground within 1 unit does not set IsFalling.
        /// </summary>
        private bool CheckIfFalling()
        {
            if (!_physicsEnabled)
            {
                return false;
            }

            var ray = new Ray(CharacterController.transform.position, -CharacterController.transform.up);

            Debug.DrawRay(CharacterController.transform.position, -CharacterController.transform.up, Color.red);

            return !Physics.Raycast(ray, out var hit, fallDistance) && ySpeed <= 0;
        }

        /// <summary>
        /// Combines the camera-relative direction, the snapped magnitude and the air speed with
        /// ySpeed, e.g. at camera yaw 0 with full forward input, speed 4 and ySpeed 5, the velocity
        /// is (0, 5, 4) units per second. Hitting a ceiling while rising zeroes ySpeed, so gravity
        /// starts the fall from rest.
        /// </summary>
        private void HandleMovementIfInAir(Vector3 movementDirection, float inputMagnitude,
            float currentJumpHorizontalSpeed)
        {
            if (isGrounded)
            {
                return;
            }

            var velocity = movementDirection * inputMagnitude * currentJumpHorizontalSpeed;
            velocity.y = ySpeed;

            var characterControllerCollisionFlags = CharacterController.Move(velocity * Time.deltaTime);
            var characterControllerCollisionFlagsHit =
                (characterControllerCollisionFlags & CollisionFlags.Above) > 0;
            var isImpacted = characterControllerCollisionFlagsHit & ySpeed > 0;

            if (isImpacted)
            {
                ySpeed = 0;
            }
        }

        /// <summary>
        /// Only unfreezing with camera movement on arms the skip; freezing, or any change without
        /// camera movement, leaves it unchanged.
        /// </summary>
        private void OnPauseMenuPause(bool isOn)
        {
            if (!UseCameraMovement || isOn)
            {
                return;
            }


            _skipNextCameraFrame = true;
        }

        /// <summary>
        /// Pitch goes to the camera, clamped from -30 to 60 degrees, and yaw turns the character
        /// body. E.g. a vertical delta of 10 with sensitivity 50 and multiplier 1 at 0.02 s
        /// subtracts 10 degrees of pitch.
        /// </summary>
        private void CameraMovement()
        {
            if (Animator == null || !UseCameraMovement)
            {
                return;
            }

            var mouseDelta = actionLook.action.ReadValue<Vector2>();

            // reset when using mouse
            if (mouseDelta != default && _skipNextCameraFrame)
            {
                // A zero delta does not consume the skip; only the first non-zero delta after
                // unfreezing is dropped.
                _skipNextCameraFrame = false;
                return;
            }

            _cameraRotation.x -= mouseDelta.y * (lookSensitivity * lookSensitivityMultiplier) *
                                 Time.deltaTime;
            _cameraRotation.x = Mathf.Clamp(_cameraRotation.x, -30, 60);

            cameraTransform.localRotation = Quaternion.Euler(_cameraRotation.x, 0, 0);
            CharacterController.transform.Rotate(Vector3.up, mouseDelta.x * (lookSensitivity * lookSensitivityMultiplier) *
                                                             Time.deltaTime);
        }

        /// <summary>
        /// Maps an axis to 0, ±0.5 or ±1: magnitudes up to 0.2 give 0, above 0.2 up to 0.55 give
        /// 0.5, and above 0.55 give 1. E.g. 0.3 gives 0.5, -0.6 gives -1, and exactly 0.2 or -0.2
        /// falls through to 0.
        /// </summary>
        private float SnapToAnimationCheckpoints(float inputValue)
        {
            if (inputValue < 0.0f)
            {
                if (inputValue < -0.2f)
                {
                    if (inputValue < -0.55f)
                    {
                        return -1f;
                    }
                    else
                    {
                        return -0.5f;
                    }
                }
                else if (inputValue > -0.2f)
                {
                    return 0;
                }
            }
            else if (inputValue > 0.0f)
            {
                if (inputValue > 0.2f)
                {
                    if (inputValue <= 0.55f)
                    {
                        return 0.5f;
                    }
                    else
                    {
                        return 1f;
                    }
                }
                else if (inputValue < 0.2f)
                {
                    return 0;
                }
            }

            return 0;
        }
    }
}
