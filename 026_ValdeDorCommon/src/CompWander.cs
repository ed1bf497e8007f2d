/*
 * Walks an object at random within a disc around the place it stood at Start, pausing between
 * moves. Each frame, Update first measures the real horizontal speed from how far the object
 * moved. It then either counts down an idle pause or turns toward the goal and moves there through
 * a CharacterController. A goal ends when it is reached or when the move timer runs out. If the
 * object stays too slow for too long, a new goal is picked. CurrentMoveSpeed exposes the measured
 * speed, which CompWanderAnimation reads.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValdeDor.Common
{
    /// <summary>
    /// Moves randomly around an area and idly waits.
    /// <para>
    /// The wander area is set via <see cref="areaRadius"/>
    /// and movement vector over time.
    /// </para>
    /// </summary>
    public class CompWander : MonoBehaviour
    {
        [Min(0.5f)]
        [Tooltip("The radius of the area in which the AI will wander")]
        public float areaRadius = 25; // wander radius should be greater than stopping distance

        [Tooltip("The distance to the wander position to consider it reached")]
        public float goalSuccessDistance = 1;

        [Min(0f)]
        [Tooltip("The max duration in seconds the AI will attempt to reach the goal.")]
        public float maxMoveDuration = 10f;

        [Min(0f)]
        [Tooltip("The max duration in seconds the AI will remain idle.")]
        public float maxIdleDuration = 5f;

        [Min(0f)] 
        [Tooltip("The max duration in seconds the AI will remain stuck before choosing a new goal.")]
        public float maxStuckDuration = 0.5F;

        [Min(0f)]
        [Tooltip("The speed at which the AI will walk")]
        public float walkSpeed = 1.5f;

        [Min(0f)]
        [Tooltip("The speed at which the AI will run")]
        public float runSpeed = 5f;

        [Min(1f)]
        [Tooltip("The speed in degrees per second at which the AI will turn")]
        public float turnSpeed = 500f;

        /// <summary>
        /// When false, ValidateValues caps the idle timer at 0, so an idle pause ends on the next
        /// frame.
        /// </summary>
        public bool ShouldIdle { get; set; } = true;

        enum State
        {
            Idle,
            Moving
        }

        const float moveSmoothTime = 0.2f;
        const float yawSmoothTime = 0.2f;

        CharacterController _characterController;
        /// <summary>
        /// _start is fixed at Start, and every goal is a point in the XZ plane within areaRadius of
        /// it.
        /// </summary>
        Vector2 _start,  _goal;
        float _idleTimer, _moveTimer, _stuckTimer, _targetMoveSpeed;
        float _yaw, _yawSpeed, _moveSpeed, _goalDistance;
        Vector2 _goalDirection;
        Vector3 _priorPosition;
        State _state;

        /// <summary>
        /// Gets the current CharacterController move speed.
        /// </summary>
        public float CurrentMoveSpeed => _moveSpeed;

        /// <summary>
        /// If a Rigidbody exists, Update makes it kinematic each frame, so physics does not move
        /// the object while the CharacterController does.
        /// </summary>
        private Rigidbody rb;
        /// <summary>
        /// Records whether a controller already existed and was enabled, so OnDisable can put it
        /// back the way it was.
        /// </summary>
        private bool hadEnabledCharacterController;

        void OnValidate()
        {
            // Keeps the goal radius at no more than half the wander area. For example, an
            // areaRadius of 25 allows at most 12.5.
            goalSuccessDistance = Mathf.Min(goalSuccessDistance, areaRadius / 2);
            // Makes walkSpeed no larger than runSpeed, since Random.Range and Mathf.Clamp both use
            // walkSpeed as the lower end.
            walkSpeed = Mathf.Min(walkSpeed, runSpeed);
        }

        void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.yellow;
            // During play the area is drawn around _start. In the editor it is drawn around the
            // object's current position.
            var center = Application.isPlaying ? new Vector3(_start.x, transform.position.y, _start.y) : transform.position;
            Gizmos.DrawWireSphere(center, areaRadius);
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(new Vector3(_goal.x, transform.position.y, _goal.y), goalSuccessDistance);
        }

        void OnEnable()
        {
            rb = this.gameObject.GetComponentInChildren<Rigidbody>();
            _characterController = GetComponentInChildren<CharacterController>();
            // Read before the controller is enabled below, so it holds the state from before this
            // component changed anything.
            hadEnabledCharacterController = _characterController != null && _characterController.enabled;


            if (_characterController == null)
            {
                _characterController = gameObject.AddComponent<CharacterController>();
                if (TryGetBounds(gameObject, out var localBounds))
                {
                    // With a missing or zero-size renderer set, the added controller keeps Unity's
                    // defaults. The renderers' bounds are in world space and the controller's sizes
                    // local, so the height is divided by the object's scale. Example: bounds 2 high
                    // on an unscaled object give height 2, radius 0.5 and centre y 1 plus skinWidth.
                    var localHeight = localBounds.size.y / transform.lossyScale.y;
                    var localSkinOffset = localHeight * 0.5f + _characterController.skinWidth;
                    _characterController.center = new Vector3(0f, localSkinOffset, 0f);
                    _characterController.radius = localHeight / 4;
                    _characterController.height = localHeight;
                }
            }

            // Enabled here even when it was found disabled. OnDisable puts back the earlier state.
            _characterController.enabled = true;
        }

        void Start()
        {
            _start = XZ(gameObject.transform.position);
            // The first goal and speed are chosen here without an idle pause, because the state
            // starts as Moving.
            _goal = GetRandomPointInArea(_start, areaRadius);
            _targetMoveSpeed = Random.Range(walkSpeed, runSpeed);
            _moveTimer = maxMoveDuration;
            _priorPosition = transform.position;
            _state = State.Moving;
        }

        /// <summary>
        /// A controller added by OnEnable was recorded as not enabled, so it is switched off again
        /// here.
        /// </summary>
        void OnDisable()
        {
            if (_characterController != null)
                _characterController.enabled = hadEnabledCharacterController;
        }

        void Update()
        {

            if (rb != null)
            {

                if(!rb.isKinematic)
                    rb.isKinematic = true;
            }


            

            // Runs every frame, so lowering a maximum in the inspector also shortens any timer or
            // speed already in use.
            ValidateValues();
            // Must run before Move, because Move starts its smoothing from the measured _moveSpeed
            // this call writes.
            UpdateSpeed();

            if (_state == State.Idle)
            {
                _idleTimer -= Time.deltaTime;
                if (_idleTimer < 0f)
                {
                    _state = State.Moving;
                    // The stuck timer is reset along with the move timer, so a fresh goal starts
                    // with the full stuck allowance.
                    _stuckTimer = maxStuckDuration;
                    _moveTimer = maxMoveDuration;
                    _goal = GetRandomPointInArea(_start, areaRadius);
                    _targetMoveSpeed = Random.Range(walkSpeed, runSpeed);
                }
            }
            else
            {
                _moveTimer -= Time.deltaTime;
                // The object counts as stuck only below a fifth of walkSpeed. For example, a
                // walkSpeed of 1.5 means below 0.3 units per second.
                if (_moveSpeed < walkSpeed*.2f)
                    _stuckTimer -= Time.deltaTime;

                DirectionMagnitude(_goal - XZ(transform.position), out _goalDirection, out _goalDistance);
                Turn();
                Move();

                // A stuck object gets a new goal but keeps its move timer, so the overall time
                // limit still runs.
                if (_stuckTimer < 0f)
                {
                    _goal = GetRandomPointInArea(_start, areaRadius);
                    _stuckTimer = maxStuckDuration;
                }

                if (_goalDistance < goalSuccessDistance || _moveTimer < 0f)
                {
                    _state = State.Idle;
                    // The pause lasts a random time between a quarter of maxIdleDuration and the
                    // full amount, for example 1.25 to 5 seconds with the default 5.
                    _idleTimer = Random.Range(maxIdleDuration * 0.25f, maxIdleDuration);
                }
            }
        }

        void ValidateValues()
        {
            // Timers count down and are only capped here, never raised. The speed is clamped into
            // the walk–run range.
            _idleTimer = Mathf.Min(_idleTimer, ShouldIdle ? maxIdleDuration : 0f);
            _moveTimer = Mathf.Min(_moveTimer, maxMoveDuration);
            _stuckTimer = Mathf.Min(_stuckTimer, maxStuckDuration);
            _targetMoveSpeed = Mathf.Clamp(_targetMoveSpeed, walkSpeed, runSpeed);
            _yawSpeed = Mathf.Min(_yawSpeed, turnSpeed);
        }

        void UpdateSpeed()
        {
            // A frame with no game time (time scale 0) has nothing to measure a speed over.
            if (Time.deltaTime <= 0f)
                return;
            var position = transform.position;
            // XZ drops the height, and the cast to Vector3 gives (x, z, 0), so the magnitude is
            // the horizontal speed only. For example, moving 0.05 in a 0.02 second frame gives
            // 2.5.
            var displacement = (Vector3)(XZ(position - _priorPosition) / Time.deltaTime);
            _moveSpeed = displacement.magnitude;
            _priorPosition = position;
        }

        void Turn()
        {
            // Turns the XZ direction into a Unity yaw where 0 faces +Z. Direction (0,1) gives 90 −
            // 90 = 0, and (1,0) gives 0 + 90 = 90, facing +X.
            var targetYaw = -Mathf.Atan2(_goalDirection.y, _goalDirection.x) * Mathf.Rad2Deg + 90f;
            // turnSpeed caps the angular speed, and ValidateValues also caps the stored _yawSpeed
            // to it.
            _yaw = Mathf.SmoothDampAngle(_yaw, targetYaw, ref _yawSpeed, yawSmoothTime, turnSpeed);
            transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
        }

        void Move()
        {
            // Uses the negative distance as the current value and zero as the target, so the
            // velocity SmoothDamp produces is positive and points toward the goal.
            var distance = -_goalDistance;
            // Only the velocity written back into _moveSpeed is used, capped at _targetMoveSpeed.
            // The damped position it returns is discarded.
            Mathf.SmoothDamp(distance, 0f, ref _moveSpeed, moveSmoothTime, _targetMoveSpeed);
            // SimpleMove applies gravity itself and moves along the controller's facing, which
            // Turn has just set.
            _characterController.SimpleMove(_characterController.transform.forward * _moveSpeed);
            var thisTransform = transform;
            var characterControllerTransform = _characterController.transform;
            // When the controller sits on a child, the root is moved to where the child ended up,
            // and the child is reset to the root's origin, so the two stay together.
            if (thisTransform != characterControllerTransform)
            {
                thisTransform.position = characterControllerTransform.position;
                characterControllerTransform.localPosition = Vector3.zero;
            }
        }

        /// <summary>
        /// One shared list, cleared before and after each use, so bounds lookups do not allocate a
        /// new list.
        /// </summary>
        static readonly List<Renderer> _tempRenderers = new();

        /// <summary>
        /// insideUnitCircle gives a point anywhere inside the disc, including near its centre, not
        /// only on its edge.
        /// </summary>
        static Vector2 GetRandomPointInArea(Vector2 center, float radius) => center + Random.insideUnitCircle * radius;

        static Vector2 XZ(Vector3 value) => new(value.x, value.z);

        static void DirectionMagnitude(
            Vector2 value,
            out Vector2 direction, 
            out float magnitude)
        {
            magnitude = value.magnitude;
            // A zero vector, such as when standing on the goal, gives a zero direction instead of
            // dividing by zero.
            direction = magnitude > 0f ? value / magnitude : default;
        }

        /// <summary>
        /// Combines the world-space bounds of all renderers on the object and its children. Returns
        /// false when there are none, and the caller then keeps the controller's default sizes.
        /// </summary>
        static bool TryGetBounds(GameObject go, out Bounds bounds)
        {
            var found = false;
            bounds = default;
            _tempRenderers.Clear();
            go.GetComponentsInChildren(_tempRenderers);
            foreach (var r in _tempRenderers)
            {
                if (found)
                    bounds.Encapsulate(r.bounds);
                else
                {
                    bounds = r.bounds;
                    found = true;
                }
            }
            _tempRenderers.Clear();
            return found;
        }
    }
}
