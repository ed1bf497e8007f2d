/*
 * Pins an entity to a bone of the currently loaded player through a Unity ParentConstraint. Traits
 * choose whether it is attached, which bone to follow, and the position and rotation offsets.
 * Initialize sets up the traits, adds the constraint, reads the player from the AssetCache
 * singleton and attaches right away. Later LoadedPlayer changes arrive through PropertyChanged
 * until DeInitialize unsubscribes. Trait changes, grab, drop and player changes all end in
 * AttachToPlayerBody, which either releases the entity or binds constraint source 0 to the chosen
 * bone.
 */
using System;
using System.ComponentModel;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Players;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.UI.Extensions;
using Color32 = UnityEngine.Color32;
using Object = UnityEngine.Object;

namespace ValdeDor.Common.Assets.Types.Sparks.Entities
{
    // Utilities.X here means ValdeDor.Common.Assets.Types.Utilities, not ...Sparks.Utilities.
    using Utilities = ValdeDor.Common.Assets.Types.Utilities;

    public class Accessory : Entity
    {
        private Player _player;
        private TraitAnonymous<bool> _isAttachedTrait;
        private TraitAnonymous<HumanBodyBones> _bodyPartTrait;
        private TraitAnonymous<Vector3> _offsetPositionTrait;
        private TraitAnonymous<Vector3> _offsetRotationTrait;
        private TraitCollidable _traitCollidable;
        private TraitPhysics _traitPhysics;
        private ParentConstraint _parentConstraint;
        /// <summary>
        /// Attached flag saved by OnGrabbed and restored by OnDropped. It starts false, so a drop
        /// with no earlier grab leaves the entity detached.
        /// </summary>
        private bool _wasAttachedBeforeGrab;

        protected override void Initialize()
        {
            base.Initialize();
            
            SetupTraits();
            
            // The constraint must exist before the first AttachToPlayerBody call just below, which
            // reads and writes it.
            _parentConstraint = Actor.GetOrAddComponent<ParentConstraint>();

            _player = Singleton<Utilities.AssetCache>.Instance.LoadedPlayer;

            // With no player loaded yet, attachment waits for the LoadedPlayer change that
            // OnPropertyChanged handles.
            if (_player != null)
            {
                AttachToPlayerBody(_bodyPartTrait.Value);
            }

            Singleton<Utilities.AssetCache>.Instance.PropertyChanged += OnPropertyChanged;
        }

        protected override void DeInitialize()
        {
            // Without this removal the singleton's event keeps a reference to this entity and
            // would still call OnPropertyChanged on it after teardown.
            Singleton<Utilities.AssetCache>.Instance.PropertyChanged -= OnPropertyChanged;
            base.DeInitialize();
        }

        private void SetupTraits()
        {
            // Drops the base Entity's altitude, position and rotation traits, leaving placement to
            // the constraint and the offset traits added below.
            RemoveTrait(typeof(Entity), typeof(TraitAltitude));
            RemoveTrait(typeof(Entity), typeof(TraitPosition));
            RemoveTrait(typeof(Entity), typeof(TraitRotation3D));

            _traitCollidable = GetTrait<TraitCollidable>();
            _traitPhysics    = GetTrait<TraitPhysics>();

            var traitGrabbable = GetTrait<TraitGrabbable>();

            traitGrabbable.OnGrabbed += OnGrabbed;
            traitGrabbable.OnDropped += OnDropped;

            // Each handler here leads into AttachToPlayerBody. The Body Part handler passes the
            // new bone in directly, while the others re-read the bone from _bodyPartTrait.
            _isAttachedTrait = new TraitAnonymous<bool>("Is Attached?", _ => RefreshAttachment());
            AddTrait(typeof(Accessory), _isAttachedTrait);

            _bodyPartTrait = new TraitAnonymous<HumanBodyBones>("Body Part", AttachToPlayerBody);
            AddTrait(typeof(Accessory), _bodyPartTrait);

            _offsetPositionTrait = new TraitAnonymous<Vector3>("Offset Position", _ => RefreshAttachment());
            AddTrait(typeof(Accessory), _offsetPositionTrait);

            _offsetRotationTrait = new TraitAnonymous<Vector3>("Offset Rotation", _ => RefreshAttachment());
            AddTrait(typeof(Accessory), _offsetRotationTrait);
        }

        private void OnGrabbed()
        {
            // Remembers the flag, then clears it while the object is held. With the flag false,
            // AttachToPlayerBody turns the constraint off and collision back on.
            _wasAttachedBeforeGrab = _isAttachedTrait.Value;
            
            _isAttachedTrait.Value = false;
        }

        private void OnDropped()
        {
            _isAttachedTrait.Value = _wasAttachedBeforeGrab;
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "LoadedPlayer")
            {
                _player = Singleton<Utilities.AssetCache>.Instance.LoadedPlayer;
                AttachToPlayerBody(_bodyPartTrait.Value);
            }
        }

        private void RefreshAttachment()
        {
            AttachToPlayerBody(_bodyPartTrait.Value);
        }

        /// <summary>
        /// If the flag is off, collision is turned on and the constraint off. If the flag is on but
        /// there is no player or no such bone, the method returns early and the constraint keeps
        /// its previous state. If the flag is on and the bone exists, the constraint is activated
        /// with that bone as source 0 at weight 1, plus the two offset traits.
        /// </summary>
        private void AttachToPlayerBody(HumanBodyBones bodyPart)
        {
            if (!_isAttachedTrait.Value)
            {
                _traitCollidable.Value    = true;
                _parentConstraint.constraintActive = false;

                return;
            }

            var bodyPartTransform = _player != null ? _player.GetBodyPart(bodyPart) : null;

            if (bodyPartTransform == null)
            {
                return;
            }

            // In XR, a collidable accessory stays collidable and its MeshCollider child, if found,
            // is made convex. Outside XR, or when collision was already off, collision is switched
            // off while attached.
            if (Singleton<StateData>.Instance.IsInXR && _traitCollidable.Value)
            {
                var meshCollider = Actor.GetCandidateComponentInChildren<MeshCollider>();

                if (meshCollider != null)
                {
                    meshCollider.convex = true;
                }
            }
            else
            {
                _traitCollidable.Value    = false;
            }

            _parentConstraint.constraintActive = true;
            
            var constraintSource = new ConstraintSource
                                   {
                                       sourceTransform = bodyPartTransform,
                                       weight          = 1f
                                   };

            // Only one source is kept: the first attach adds it and later calls overwrite index 0.
            // Changing the bone therefore never stacks sources, and the offsets below target that
            // same index.
            if (_parentConstraint.sourceCount == 0)
            {
                _parentConstraint.AddSource(constraintSource);
            }
            else
            {
                _parentConstraint.SetSource(0, constraintSource);
            }

            _parentConstraint.SetTranslationOffset(0, _offsetPositionTrait.Value);
            _parentConstraint.SetRotationOffset(0, _offsetRotationTrait.Value);
        }
    }
}
