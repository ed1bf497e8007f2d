/*
 * Turns a spark into a slider. Initialization fixes it as collidable and grabbable with physics
 * off, makes child mesh colliders convex, and adds a kinematic Rigidbody and a ConfigurableJoint.
 * It exposes axis, limit and collision traits. The axis decides which linear motions are limited
 * and which are locked, rotation is always locked, and every axis change reruns that mapping.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Utilities;
using UnityEngine;
using Joint = ValdeDor.Common.Architecture.Entities.Joint;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Assets.Types.Sparks.Entities
{
    public class JointSlide : Entity, Joint
    {
        private ConfigurableJoint joint;

        protected override void Initialize()
        {
            base.Initialize();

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

            joint = Actor.GetOrAddComponent<ConfigurableJoint>();
            joint.axis = Vector3.right;
            // Runs after the axis is set so the motion settings match it: with Vector3.right, only
            // X is Limited.
            UpdateAxisLimits();
            joint.autoConfigureConnectedAnchor = true;
            joint.connectedAnchor = Actor.transform.position;

            var axis = new TraitAnonymous<Vector3>("Local Axis",
                delegate { return joint.axis; },
                delegate (Vector3 value)
                {
                    joint.axis = value;
                    UpdateAxisLimits();
                }, Vector3.zero);

            var limit = new TraitAnonymous<float>("Limit",
                delegate { return joint.linearLimit.limit; },
                delegate (float value)
                {
                    // A new struct replaces the old limit, so every SoftJointLimit field except
                    // limit takes its default value.
                    joint.linearLimit = new SoftJointLimit { limit = value };
                }, 0);

            var ignoreCollisions = new TraitIgnoreCollision(this, "Ignore Collisions", new SparkPtr());

            AddTrait(typeof(JointSlide), axis);
            AddTrait(typeof(JointSlide), limit);
            AddTrait(typeof(JointSlide), ignoreCollisions);
        }

        /// <summary>
        /// Each linear motion is Limited where the axis has a nonzero component and Locked
        /// otherwise. For example, axis (0,1,0) limits Y and locks X and Z; axis (1,1,0) limits
        /// both X and Y.
        /// </summary>
        private void UpdateAxisLimits()
        {
            joint.xMotion = joint.axis.x != 0 ? ConfigurableJointMotion.Limited : ConfigurableJointMotion.Locked;
            joint.yMotion = joint.axis.y != 0 ? ConfigurableJointMotion.Limited : ConfigurableJointMotion.Locked;
            joint.zMotion = joint.axis.z != 0 ? ConfigurableJointMotion.Limited : ConfigurableJointMotion.Locked;

            // All three rotations are locked, so the joint can only translate.
            joint.angularXMotion = ConfigurableJointMotion.Locked;
            joint.angularYMotion = ConfigurableJointMotion.Locked;
            joint.angularZMotion = ConfigurableJointMotion.Locked;

            joint.anchor = Vector3.zero;
        }
    }
}
