/*
 * Turns a spark into a hinge that pivots around one local axis. Initialization fixes it as
 * collidable and grabbable with physics off, makes child mesh colliders convex, and adds a
 * kinematic Rigidbody and a sprung HingeJoint. It also exposes axis, limit and collision traits
 * whose delegates read and write the joint directly. In authoring, the joint's connected anchor
 * follows the actor; in other states it is set once, after a chapter change finishes. Two causes
 * poll the actor's rotation every update: one fires after a set amount of turning, the other when
 * the angle enters or leaves a window around a target.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;
using Joint = ValdeDor.Common.Architecture.Entities.Joint;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Assets.Types.Sparks.Entities
{
    public class JointPivot : Entity, Joint
    {
        /// <summary>
        /// Created or reused in Initialize; the traits, both causes and both anchor handlers read
        /// it, and the handlers return early while it is missing.
        /// </summary>
        private HingeJoint joint;
        private HingeJointPositionSaver _positionSaver;

        protected override void Initialize()
        {
            base.Initialize();

            // These three traits get fixed values and are hidden, so the trait list never offers
            // them for this spark.
            GetTrait<TraitCollidable>().Value = true;
            GetTrait<TraitCollidable>().IsVisible = false;

            GetTrait<TraitGrabbable>().Value = true;
            GetTrait<TraitGrabbable>().IsVisible = false;

            GetTrait<TraitPhysics>().Value = false;
            GetTrait<TraitPhysics>().IsVisible = false;

            foreach (var meshCollider in Actor.GetCandidateComponentsInChildren<MeshCollider>())
            {
                meshCollider.convex = true;
            }

            var rb = Actor.GetOrAddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.linearDamping = 10;
            rb.angularDamping = 5;

            // The default hinge turns about local X, with its anchor at the actor's origin and
            // limits switched off.
            joint = Actor.GetOrAddComponent<HingeJoint>();
            joint.axis = Vector3.right;
            joint.anchor = new Vector3(0, 0, 0);
            joint.autoConfigureConnectedAnchor = true;
            joint.connectedAnchor = (Vector3)Position;
            joint.useLimits = false;

            // Limits is a struct property, so it is copied, edited and assigned back. Storing ±180
            // while limits are off means enabling Use Limits starts from the full range.
            var tempLimits = joint.limits;
            tempLimits.min = -180;
            tempLimits.max = 180;
            joint.limits = tempLimits;

            // A weak spring and damper (0.1 each) with target 0 pull the hinge gently back toward
            // its rest angle.
            joint.useSpring = true;
            var jointSpring = new JointSpring
            {
                damper = 0.1f,
                spring = 0.1f,
                targetPosition = 0
            };
            joint.spring = jointSpring;

            // The state is read once here, so only one of the two handlers is ever subscribed for
            // this instance.
            if (StateData.Instance.CurrentState == Constants.SystemState.Authoring)
            {
                OnTransformUpdated += SetWorldJointPosition;
            }
            else
            {
                AssetCache.Instance.OnSelectedChapterChangeDone += SetWorldJointPosition;
            }

            var axis = new TraitAnonymous<Vector3>("Local Axis",
                delegate { return joint.axis; },
                delegate (Vector3 value) { joint.axis = value; }, Vector3.zero);

            // Min and Max start hidden to match Use Limits defaulting to false. Their setters go
            // through SetLimits, so the pair stays within ±180 and min never exceeds max.
            var min = new TraitAnonymous<float>("Min Angle", delegate { return joint.limits.min; },
                delegate (float value) { SetLimits(value, joint.limits.max); }, 0)
            { IsVisible = false };

            var max = new TraitAnonymous<float>("Max Angle", delegate { return joint.limits.max; },
                delegate (float value) { SetLimits(joint.limits.min, value); }, 0)
            { IsVisible = false };

            // Toggling limits also shows or hides the Min and Max traits, so they are only offered
            // while they take effect.
            var useLimits = new TraitAnonymous<bool>("Use Limits",
                delegate { return joint.useLimits; },
                delegate (bool value)
                {
                    joint.useLimits = value;
                    min.IsVisible = value;
                    max.IsVisible = value;
                }, false);

            var ignoreCollisions = new TraitIgnoreCollision(this, "Ignore Collisions", new SparkPtr());

            AddTrait(typeof(JointPivot), axis);
            AddTrait(typeof(JointPivot), useLimits);
            AddTrait(typeof(JointPivot), min);
            AddTrait(typeof(JointPivot), max);
            AddTrait(typeof(JointPivot), ignoreCollisions);

            // Each cause subscribes its own per-frame check when it is constructed.
            AddCauseDefinition<CauseJointPivotTurnedBy>();
            AddCauseDefinition<CauseJointPivotTurnedTo>();

            // Added after the chapter handler is subscribed, which is why that handler checks the
            // saver before using it.
            _positionSaver = Actor.AddComponent<HingeJointPositionSaver>();
        }

        /// <summary>
        /// Authoring handler: on each transform update it moves the connected anchor to the world
        /// position of the spark passed in. It does nothing if the joint or that spark's actor is
        /// gone.
        /// </summary>
        private void SetWorldJointPosition(Spark spark)
        {
            if (!joint)
            {
                return;
            }

            if (!spark.Actor)
            {
                return;
            }

            joint.connectedAnchor = spark.Actor.transform.position;
        }

        /// <summary>
        /// One-shot handler: it sets the anchor to the actor's current position and records its
        /// rotation as the saver's initial rotation. It then unsubscribes, so later chapter changes
        /// leave both alone.
        /// </summary>
        private void SetWorldJointPosition(object sender, Chapter chapter)
        {
            if (!joint)
            {
                return;
            }

            if (!Actor)
            {
                return;
            }

            joint.connectedAnchor = Actor.transform.position;
            if (_positionSaver)
            {
                _positionSaver.InitialRotation = Actor.transform.rotation;
            }

            AssetCache.Instance.OnSelectedChapterChangeDone -= SetWorldJointPosition;
        }

        /// <summary>
        /// Max is clamped to [-180, 180] first, then min to [-180, max]. For example,
        /// SetLimits(200, 90) gives max 90 and min Clamp(200, -180, 90) = 90.
        /// </summary>
        private void SetLimits(float min, float max)
        {
            if (!joint)
            {
                return;
            }

            var limits = joint.limits;
            limits.max = Mathf.Clamp(max, -180, 180);
            limits.min = Mathf.Clamp(min, -180, limits.max);
            joint.limits = limits;
        }

        /// <summary>
        /// Fires output 0 each time the pivot has turned past Rotation Amount degrees in one
        /// direction since the last firing. A negative amount counts turning the other way.
        /// </summary>
        [Guid("f7c19557-129f-4a6f-9775-0c420f1dd5fd")]
        private class CauseJointPivotTurnedBy : Cause
        {
            private readonly JointPivot _spark;

            private Vector3 _rotationAxis => _spark.joint.axis.normalized; 
            /// <summary>
            /// Scaling the Euler angles by the unit axis keeps only that axis's angle. For example,
            /// axis (1,0,0) and euler (30,45,0) give (30,0,0), magnitude 30, always within 0..360.
            /// </summary>
            private float _rotationCur => Vector3.Scale(_spark.Actor.transform.rotation.eulerAngles, _rotationAxis).magnitude;
            private float _rotationThreshold => GetParams()[0].GetValue<float>();

            //On Transform Update the Rotation value will update after the check
            //so it cannot be checked like that, we need to store the last rotation value

            private float _rotationAccum;
            private float _rotationLast;

            public CauseJointPivotTurnedBy(ISpark spark) : base(spark, 1,
                new Param<float>("Rotation Amount"))
            {
                _spark = spark as JointPivot;
                // Seeded with the current angle so the first check accumulates nothing.
                _rotationLast = _rotationCur;

                Lifecycle.OnUpdate(CheckRotation);
            }

            private void CheckRotation()
            {
                // This only logs; accumulation continues with the value computed from the scaled
                // vector.
                if (!IsAxisAligned(_rotationAxis))
                {
                    Debug.LogError("CauseJointPivotTurnedBy Hinge axis is not axis aligned, rotation value may be incorrect");
                }

                //Validate current vs last rotation, 270 -> 90 +=
                if (_rotationLast > 270 && _rotationCur < 90)
                {
                    // Crossing 360 to 0 forward: last 350, current 10 makes last -10, so the
                    // accumulation adds 20 instead of -340.
                    _rotationLast -= 360;
                }
                else if (_rotationLast < 90 && _rotationCur > 270)
                {
                    // Crossing 0 to 360 backward: last 10, current 350 makes last 370, so the
                    // accumulation adds -20.
                    _rotationLast += 360;
                }

                //Accumulate the rotation handle clockwise/counter 0
                _rotationAccum += _rotationCur - _rotationLast;

                // The threshold's sign picks the direction. Turning the opposite way is clamped
                // away, so it never builds credit; with threshold 90, 95 accumulated degrees fire
                // once and reset to 0.
                if (_rotationThreshold >= 0)
                {
                    _rotationAccum = Mathf.Max(_rotationAccum, 0);

                    if (_rotationAccum > _rotationThreshold)
                    {
                        InvokeOutput(Spark, 0);
                        _rotationAccum = 0;
                    }
                }
                else
                {
                    _rotationAccum = Mathf.Min(_rotationAccum, 0);

                    if (_rotationAccum < _rotationThreshold)
                    {
                        InvokeOutput(Spark, 0);
                        _rotationAccum = 0;
                    }
                }

                // Stores the raw angle after the unwrap above, so the next frame compares against
                // an angle within 0..360.
                _rotationLast = _rotationCur;
            }

            /// <summary>
            /// True only when exactly one component is nonzero: (0,1,0) is true, while (1,1,0) and
            /// the zero vector are false.
            /// </summary>
            private static bool IsAxisAligned(Vector3 value)
            {
                var axisCount = 0;
                if (value.x != 0)
                {
                    axisCount++;
                }

                if (value.y != 0)
                {
                    axisCount++;
                }

                if (value.z != 0)
                {
                    axisCount++;
                }

                return axisCount == 1;
            }
        }

        /// <summary>
        /// Output 0 fires when the pivot's angle enters the window Rotation Value ± threshold, and
        /// output 1 fires when it leaves.
        /// </summary>
        [Guid("9e02cd35-6283-4e6f-a568-43ff613e20cd")]
        private class CauseJointPivotTurnedTo : Cause
        {
            private readonly JointPivot _jointPivotSpark;
            private readonly Param _rotationParam;
            private readonly Param _thresholdParam;
            /// <summary>
            /// Remembers whether the angle was inside the window, so each output fires once per
            /// crossing rather than every frame.
            /// </summary>
            private bool _hasCrossedThreshold;

            public CauseJointPivotTurnedTo(ISpark spark) : base(spark, 2, new Param<float>("Rotation Value"),
                new Param<float>("+/- Threshold"))
            {
                _jointPivotSpark = spark as JointPivot;
                _rotationParam = GetParams()[0];
                _thresholdParam = GetParams()[1];

                Lifecycle.OnUpdate(CheckRotation);

                SetTooltip(0, "On Enter");
                SetTooltip(1, "On Exit");
            }

            private void CheckRotation()
            {
                if (_jointPivotSpark == null)
                {
                    return;
                }

                var axis = _jointPivotSpark.joint.axis.normalized;
                if (!IsAxisAligned(axis))
                {
                    Debug.LogError("CauseJointPivotTurnedTo Hinge axis is not axis aligned, rotation value may be incorrect");
                }

                var currentRotation = Vector3.Scale(_jointPivotSpark.Actor.transform.rotation.eulerAngles, axis);
                // DeltaAngle gives the shortest signed difference, so the window wraps at 360. For
                // example, target 90, threshold 10 and current 85 give 5, which is inside; target
                // 0 and current 355 give -5, also inside.
                if (Mathf.Abs(Mathf.DeltaAngle(currentRotation.magnitude, _rotationParam.GetValue<float>())) < _thresholdParam.GetValue<float>())
                {
                    if (!_hasCrossedThreshold)
                    {
                        _hasCrossedThreshold = true;
                        InvokeOutput(_jointPivotSpark, 0);
                        return;
                    }
                }
                else
                {
                    // Output 1 is raised only if output 0 was raised earlier, so starting outside
                    // the window stays silent.
                    if (_hasCrossedThreshold)
                    {
                        InvokeOutput(_jointPivotSpark, 1);
                    }
                    _hasCrossedThreshold = false;
                }
            }

            /// <summary>
            /// Same exactly-one-nonzero-component test as in the other cause.
            /// </summary>
            private static bool IsAxisAligned(Vector3 value)
            {
                var axisCount = 0;
                if (value.x != 0)
                {
                    axisCount++;
                }

                if (value.y != 0)
                {
                    axisCount++;
                }

                if (value.z != 0)
                {
                    axisCount++;
                }

                return axisCount == 1;
            }
        }
    }

    /// <summary>
    /// Adds no members, so it behaves exactly as JointPivot under another type name.
    /// </summary>
    public class Hinged : JointPivot
    {
    }
}
