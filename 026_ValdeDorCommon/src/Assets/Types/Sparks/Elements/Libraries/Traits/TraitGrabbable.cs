/*
 * Lets the player pick up a spark's actor and carry it, binding it to the player's grab transform
 * with a ParentConstraint. Outside edit mode it listens to the player's grab-on, grab-off and
 * grab-transform events. A grab that hits the actor or a child marks it grabbed and enables the
 * constraint. A matching release, or turning the trait off, undoes this. OnChange, OnGrabbed and
 * OnDropped report these steps. In XR the constraint work is skipped, so only the flag and the
 * events change.
 */
using System;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    public class TraitGrabbable : Common.Trait<bool>
    {
        private bool UsePhysics
        {
            get => _spark.GetTrait<TraitPhysics>().Value;
            set => _spark.GetTrait<TraitPhysics>().Value = value;
        }

        private bool _isGrabbed;

        private readonly Spark _spark;
        /// <summary>
        /// Optional child named by the spark's GrabPoint metadata and found with Transform.Find; it
        /// sets where the actor sits relative to the grab transform.
        /// </summary>
        private readonly Transform _grabPoint;

        private Players.Player Player => Singleton<AssetCache>.Instance.LoadedPlayer;
        private Transform Transform => _spark.Actor.transform;

        private ParentConstraint _parentConstraint;
        /// <summary>
        /// Fetched or added on first use and then cached; null while the spark has no actor.
        /// </summary>
        private ParentConstraint ParentConstraint
        {
            get
            {
                if (!_parentConstraint && _spark.Actor)
                {
                    _parentConstraint = _spark.Actor.GetOrAddComponent<ParentConstraint>();
                }
                return _parentConstraint;
            }
        }
        
        private Transform _sourceParent;
        /// <summary>
        /// Grab transform used as the constraint source. It is kept so DisableParentConstraint
        /// removes exactly that source even if the player's grab transform has changed since.
        /// </summary>
        private Transform _grabSource;

        public Action<bool> OnChange;
        public Action OnGrabbed;
        public Action OnDropped;

        public TraitGrabbable(Spark spark) : base("Is Grabbable")
        {
            _spark = spark;

            if (spark.Metadata.KeyVals.TryGetValue("GrabPoint", out var grabPoint))
            {
                _grabPoint = spark.Actor.transform.Find(grabPoint);
            }

            OnValueChanged += OnGrabbableChanged;

            // In the editor outside play mode no player events are hooked, and Destroy skips
            // unhooking them for the same reason.
            if (Application.isEditor && !Application.isPlaying)
            {
                return;
            }
            
            Player.Actions.OnGrabOn += OnGrabOn;
            Player.Actions.OnGrabOff += OnGrabOff;
            Player.GrabTransformChanged += OnGrabTransformChanged;
        }

        public override void Destroy()
        {
            OnValueChanged -= OnGrabbableChanged;
            
            if (Application.isEditor && !Application.isPlaying)
            {
                return;
            }
            
            Player.Actions.OnGrabOn -= OnGrabOn;
            Player.Actions.OnGrabOff -= OnGrabOff;
            Player.GrabTransformChanged -= OnGrabTransformChanged;
        }
        
        public override Guid Guid => new Guid("42e4e7c2-3e70-4fa0-930c-3ef260f4a4ab");

        protected override bool OnGet()
        {
            return _value;
        }

        protected override void OnSet(bool value)
        {
        }
        
        private void OnGrabbableChanged(OnValueChangedStruct change)
        {
            OnChange?.Invoke(change.NewValue);

            // Turning the trait off while the actor is held asks the player to let go of it.
            if (change.NewValue == false && _isGrabbed && Value == false)
            {
                Player.Actions.ReleaseHeldTarget(Transform);

                // Checked again because the release call may already have cleared the grabbed
                // state through OnGrabOff.
                if (_isGrabbed && Value == false)
                {
                    ReleaseGrabbedState();
                }
            }
        }

        private void OnGrabOn(object sender, Transform hit)
        {
            if (Value == false)
            {
                return;
            }
            
            if (hit == null)
            {
                return;
            }
            
            if (_spark == null)
            {
                return;
            }

            // Transform.IsChildOf is also true for the actor's own transform, so hits on the root
            // or on any descendant count.
            if (hit.IsChildOf(Transform))
            {
                _isGrabbed = true;
                EnableParentConstraint();
                OnGrabbed?.Invoke();
            }
        }

        private void OnGrabOff(object sender, Transform hit)
        {
            if (_isGrabbed == false)
            {
                return;
            }
            
            if (hit == null)
            {
                return;
            }
            
            if (_spark == null)
            {
                return;
            }

            if (hit.IsChildOf(Transform))
            {
                ReleaseGrabbedState();
            }
        }

        private void ReleaseGrabbedState()
        {
            _isGrabbed = false;
            DisableParentConstraint();
            OnDropped?.Invoke();
        }

        private void EnableParentConstraint()
        {
            if (Singleton<StateData>.Instance.IsInXR)
            {
                return;
            }
            
            _grabSource = Player.TransformGrab;
            var index = ParentConstraint.AddSource(new ConstraintSource
            {
                sourceTransform = _grabSource,
                weight = 1
            });

            Vector3 offsetPosition = default;
            var offsetRotation = Quaternion.identity;

            // The offsets invert the grab point's local pose so the grab point lands on the grab
            // transform. A grab point at local (0, 0.2, 0) gives a translation offset of (0, -0.2,
            // 0). Without a grab point, the actor's pivot follows the grab transform.
            if (_grabPoint)
            {
                offsetPosition = -_grabPoint.localPosition;
                offsetRotation = Quaternion.Inverse(_grabPoint.localRotation);
            }
            
            ParentConstraint.SetTranslationOffset(index, offsetPosition);
            ParentConstraint.SetRotationOffset(index, offsetRotation.eulerAngles);
            ParentConstraint.constraintActive = true;

            foreach (var col in Transform.GetCandidateComponentsInChildren<Collider>())
            {
                // Adds the player layers to each collider's excluded layers so the carried actor
                // doesn't collide with the player; DisableParentConstraint removes them again.
                col.excludeLayers |= Constants.Layers.PlayerMask;
            }
        }

        private void DisableParentConstraint()
        {
            if (Singleton<StateData>.Instance.IsInXR)
            {
                return;
            }
            
            var parentConstraint = ParentConstraint;

            // Removes only the last source that matches the stored grab transform and leaves any
            // other sources in place.
            for (int i = parentConstraint.sourceCount - 1; i >= 0; i--)
            {
                if (parentConstraint.GetSource(i).sourceTransform == _grabSource)
                {
                    parentConstraint.RemoveSource(i);
                    break;
                }
            }

            // The constraint stays active while other sources remain.
            if (parentConstraint.sourceCount == 0)
            {
                parentConstraint.constraintActive = false;
            }
            
            foreach (var col in Transform.GetCandidateComponentsInChildren<Collider>())
            {
                col.excludeLayers &= ~Constants.Layers.PlayerMask;
            }

            _grabSource = null;
        }

        private void OnGrabTransformChanged()
        {
            if (_isGrabbed == false)
            {
                return;
            }
            
            if (Singleton<StateData>.Instance.IsInXR)
            {
                return;
            }
            
            // Disabling then enabling makes the current Player.TransformGrab the source and
            // recomputes the offsets.
            DisableParentConstraint();
            EnableParentConstraint();
        }

        public bool IsGrabbed => _isGrabbed;
    }
}
