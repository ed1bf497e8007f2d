/*
 * Wraps a player GameObject as an asset. It either builds a new actor with an Animator, a
 * CharacterController and a BoxCollider, or adopts an existing actor and collects all of its child
 * colliders. Both constructors end in Initialize, which creates the PlayerActions for the animator
 * and body transform. Body-part lookups resolve humanoid bones through the Animator and fall back
 * to other transforms. The grab transform switches between the right hand and a lazily created
 * first-person anchor, and GrabTransformChanged is raised whenever that switch happens.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValdeDor.Common.Assets.Types.Players
{
    public class Player : Common.Asset
    {
        /// <summary>
        /// Each collider is paired with an optional bone, which GetTransform searches when the
        /// animator throws. Every entry added in this file has a null bone.
        /// </summary>
        public List<(Collider collider, HumanBodyBones? bone)> TriggerColliders { get; } = new List<(Collider collider, HumanBodyBones? bone)>();
        /// <summary>
        /// Only GetBodyPart consults these overrides. TransformHead and the hand properties go
        /// through GetTransform, which reads the animator directly.
        /// </summary>
        private readonly Dictionary<HumanBodyBones, Transform> _animatorOverriddenBones = new();

        private Transform _firstPersonHoldAnchor;
        /// <summary>
        /// Set on each activation so that the next read of TransformGrab snaps the anchor to the
        /// hand exactly once.
        /// </summary>
        private bool _firstPersonHoldAnchorNeedsAlignment;
        private bool _useFirstPersonHoldAnchor;

        public event System.Action GrabTransformChanged;

        /// <summary>
        /// Animator must be added before Initialize runs, because PlayerActions wraps its
        /// controller in an override controller.
        /// </summary>
        public Player()
        {
            Actor = new GameObject
                (
                "Empty"
                );

            Animator                    = Actor.AddComponent<Animator>();
            // The controller loaded here is later replaced by PlayerActions with an
            // AnimatorOverrideController built on top of it.
            Animator.runtimeAnimatorController = Resources.Load<RuntimeAnimatorController>("Player/Player Animator");
            CharacterController = Actor.AddComponent<CharacterController>();

            TriggerColliders.Add((Actor.AddComponent<BoxCollider>(), null));

            Initialize();
        }

        /// <summary>
        /// Initialize hands Animator to PlayerActions, so the adopted actor is expected to carry an
        /// Animator component.
        /// </summary>
        public Player(GameObject actor)
        {
            Actor               = actor;
            Animator            = actor.GetComponent<Animator>();
            CharacterController = actor.GetComponent<CharacterController>();
            // Get all colliders, they're assumed to be non-physical
            foreach (Collider col in actor.GetComponentsInChildren<Collider>(true))
            {
                // The true argument includes colliders on inactive children. Bones are left null,
                // as in the other constructor.
                TriggerColliders.Add((col,null));
            }

            Initialize();
        }

        /// <summary>
        /// Hides the base Actor. It is assigned only in the constructors.
        /// </summary>
        public new GameObject Actor
        {
            get;
        }

        public Transform TransformBody => Actor.transform;

        public Transform TransformHead => GetTransform(HumanBodyBones.Head);

        public Transform TransformHand => TransformHandRight;

        /// <summary>
        /// Returns the right hand unless the first-person anchor is active, in which case it
        /// returns the anchor.
        /// </summary>
        public Transform TransformGrab
        {
            get
            {
                if (!_useFirstPersonHoldAnchor)
                {
                    return TransformHand;
                }

                // The anchor is a child of the body, not of the hand. After this one alignment it
                // follows the body, so later hand motion does not move it.
                if (_firstPersonHoldAnchorNeedsAlignment)
                {
                    _firstPersonHoldAnchor.SetPositionAndRotation(TransformHand.position, TransformHand.rotation);
                    _firstPersonHoldAnchorNeedsAlignment = false;
                }

                return _firstPersonHoldAnchor;
            }
        }

        public Transform TransformHandLeft => GetTransform(HumanBodyBones.LeftHand);

        public Transform TransformHandRight => GetTransform(HumanBodyBones.RightHand);

        public PlayerActions Actions
        {
            get;
            private set;
        }

        public Animator Animator
        {
            get;
            private set;
        }

        public CharacterController CharacterController
        {
            get;
        }

        /// <summary>
        /// Uses a linear scan with reference comparison of the collider.
        /// </summary>
        public bool ContainsCollider(Collider col)
        {
            return TriggerColliders.Any(x => x.collider == col);
        }

        /// <summary>
        /// A second call for the same bone replaces the earlier transform.
        /// </summary>
        public void OverrideBoneTransform(HumanBodyBones bone, Transform boneTransform)
        {
            _animatorOverriddenBones[bone] = boneTransform;
        }

        /// <summary>
        /// Returns early when the state is unchanged, so GrabTransformChanged fires only on real
        /// transitions. On deactivation the anchor is kept and is realigned on the next activation.
        /// </summary>
        public void SetFirstPersonHoldAnchorActive(bool isActive)
        {
            if (_useFirstPersonHoldAnchor == isActive)
            {
                return;
            }

            if (isActive)
            {
                if (_firstPersonHoldAnchor == null)
                {
                    GameObject anchorObj = new GameObject("First Person Hold Anchor");
                    _firstPersonHoldAnchor = anchorObj.transform;
                    // Passing false keeps the new object's identity local pose, which places it at
                    // the body origin until TransformGrab aligns it.
                    _firstPersonHoldAnchor.SetParent(TransformBody, false);
                }

                _firstPersonHoldAnchorNeedsAlignment = true;
            }

            _useFirstPersonHoldAnchor = isActive;
            GrabTransformChanged?.Invoke();
        }

        /// <summary>
        /// Checks overrides first, then the animator's bone. Returns null when there is no animator
        /// or avatar, or when an exception is caught and logged.
        /// </summary>
        public Transform GetBodyPart(HumanBodyBones bone)
        {
            try
            {
                Debug.Log($"[Player: Get Body Part] Looking for bone {bone}");
                
                if (_animatorOverriddenBones.TryGetValue(bone, out Transform bodyPart))
                {
                    return bodyPart;
                }

                if (Animator == null || Animator.avatar == null)
                {
                    Debug.LogError("[Player] No animator has been found for this player model.");
                    return null;
                }
                
                return Animator.GetBoneTransform(bone);
            }
            catch (System.Exception e)
            {
                Debug.LogException(e.GetBaseException(), Actor);
            }
            return null;
        }

        private void Initialize()
        {
            Actions = new PlayerActions(Animator, TransformBody);

            // DontDestroyOnLoad is skipped in edit mode and applies only while the game is
            // running.
            if (Application.isEditor && !Application.isPlaying)
            {
                return;
            }

            Object.DontDestroyOnLoad(Actor);
        }

        /// <summary>
        /// Destroys the actor before the base asset cleanup runs.
        /// </summary>
        public override void Destroy()
        {
            Object.Destroy(Actor);
            base.Destroy();
        }

        /// <summary>
        /// Returns the animator bone when it is non-null. If the animator throws, for example
        /// because Animator is null, it looks for a trigger collider tagged with that bone.
        /// Otherwise it falls back to the body transform.
        /// </summary>
        private Transform GetTransform(HumanBodyBones bone)
        {
            try
            {
                Transform boneTransform = Animator.GetBoneTransform(bone);
                if (boneTransform != null)
                {
                    return boneTransform;
                }
            }
            catch
            {
                (Collider collider, HumanBodyBones? bone) item =
                    TriggerColliders.FirstOrDefault(x => x.bone == bone);

                // A tuple not found by FirstOrDefault is the default, with both fields null, and
                // this check rejects it.
                if (item.collider != null || item.bone != null)
                {
                    return item.collider.transform;
                }
            }

            return TransformBody;
        }
    }
}
