/*
 * Attaches the spark's actor to a chosen parent, either another spark's actor or the loaded
 * player's head or one hand, by driving a ParentConstraint on the actor. The constructor adds one
 * zero-weight source to the actor's ParentConstraint, which other instances on the same actor may
 * share, and keeps that source's index. OnEffect points the source at the parent with the offset
 * parameters and sets its weight to 1, or to 0 when no parent resolves. It also records the
 * attachment in EffectAttachComp so collision pairs follow the attach tree, and for a grabbable
 * spark, grabbing suspends the constraint while dropping restores it.
 */
using System;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.UI.Extensions;

using Object = UnityEngine.Object;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
    [Guid("ef2f1f34-6fd8-4737-99e5-94342bf3a565")]
    public class EffectAttachOn : Effect
    {
        public enum AttachType
        {
            Spark,
            Player_Head,
            Player_Hand_L,
            Player_Hand_R,
        }
        
        /// <summary>
        /// Resolved on every read, so a change of type or chosen spark applies at the next trigger.
        /// It is null for an unknown type, and the Spark case gives null when the cast yields no
        /// spark.
        /// </summary>
        public Transform Parent
        {
            get
            {
                switch (AttachTypeSelected)
                {
                    case AttachType.Player_Head:
                        return Singleton<AssetCache>.Instance.LoadedPlayer.TransformHead;
                    case AttachType.Player_Hand_L:
                        return Singleton<AssetCache>.Instance.LoadedPlayer.TransformHandLeft;
                    case AttachType.Player_Hand_R:
                        return Singleton<AssetCache>.Instance.LoadedPlayer.TransformHandRight;
                    case AttachType.Spark:
                        return ((Spark)GetParams()[1].GetValue<SparkPtr>())?.Actor?.transform;
                    default:
                        return null;
                }
            }
        }

        private AttachType AttachTypeSelected => GetParams()[0].GetValue<AttachType>(); 

        public Vector3 OffsetPosition
        {
            get => GetParams()[2].GetValue<Vector3>();
            set => GetParams()[2].SetValue(value);
        }
        
        public Vector3 OffsetRotation
        {
            get => GetParams()[3].GetValue<Vector3>();
            set => GetParams()[3].SetValue(value);
        }

        /// <summary>
        /// Only a Spark-type parent can be measured; the player targets always report false.
        /// </summary>
        public bool CanCalculateCurrentOffset => AttachTypeSelected == AttachType.Spark
                                                 && Parent != null
                                                 && _spark != null
                                                 && _spark.Actor;

        public bool TryCalculateCurrentOffset(out Vector3 offsetPosition, out Vector3 offsetRotation)
        {
            offsetPosition = default;
            offsetRotation = default;
            if (!CanCalculateCurrentOffset)
            {
                return false;
            }

            var parent = Parent;
            var child = _spark.Actor.transform;
            // Expresses the child's pose in the parent's rotation frame, ignoring scale. For
            // example, a parent at the origin turned 90 degrees about Y with a child at (1,0,0)
            // gives an offset of (0,0,1), one unit along the parent's forward.
            offsetPosition = Quaternion.Inverse(parent.rotation) * (child.position - parent.position);
            offsetRotation = (Quaternion.Inverse(parent.rotation) * child.rotation).eulerAngles;
            return true;
        }

        /// <summary>
        /// Changes only this instance's source weight; the constraint as a whole stays active while
        /// any source, possibly from another instance on the same actor, still has positive weight.
        /// </summary>
        public bool ConstraintEnable
        {
            set
            {
                _constraintSource.weight = value ? 1f : 0f;
                _parentConstraint.SetSource(_constraintIndex, _constraintSource);
                bool any = false;
                for (int i = 0; i < _parentConstraint.sourceCount; i++)
                {
                    if (_parentConstraint.GetSource(i).weight > 0f)
                    {
                        any = true;
                        break;
                    }
                }
                _parentConstraint.constraintActive = any;
            }
        }

        public UnityEngine.Transform ConstraintSource
        {
            set
            {
                _constraintSource.sourceTransform = value;
                // SetSource is needed because ConstraintSource is a struct, so editing the field
                // alone does not reach the constraint.
                _parentConstraint.SetSource(_constraintIndex, _constraintSource);
            }
        }

        private readonly Spark _spark;
        private readonly int _constraintIndex;
        private UnityEngine.Animations.ConstraintSource _constraintSource;
        private readonly ParentConstraint _parentConstraint;
        private EffectAttachComp _parentAttachComp = null;
       
        public EffectAttachOn(Spark spark)
            : base(spark, 1,
                new Param<AttachType>("Type"),
                new SparkFilterParam("Parent", null),
                new Param<Vector3>("Offset Position"),
                new Param<Vector3>("Offset Rotation")
            )
        {
            _spark = spark;
            (GetParams()[1] as SparkFilterParam).Filter = IsValidSpark;
            
            // Starts at zero weight so the actor stays free until the first trigger.
            _constraintSource = new UnityEngine.Animations.ConstraintSource
            {
                weight = 0f,
            };
            _parentConstraint = _spark.Actor.GetOrAddComponent<ParentConstraint>();
            _constraintIndex = _parentConstraint.AddSource(_constraintSource);

            Lifecycle.OnUpdate(() =>
            {
                // The Parent picker is shown only for the Spark type.
                GetParams()[1].IsVisible = GetParams()[0].GetValue<AttachType>() == AttachType.Spark;
            });
            
            ProcessGrab(spark);
        }

        ~EffectAttachOn()
        {
            try
            {
                // Any error during removal is swallowed so the finalizer never throws.
                _parentConstraint?.RemoveSource(_constraintIndex);
            }
            catch
            {
            }
        }
        
        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            if (Parent == null)
            {
                // With no parent, the source is switched off and its offsets are cleared, and the
                // output still fires.
                ConstraintEnable = false;
                _parentConstraint.SetRotationOffset(_constraintIndex, Vector3.zero);
                _parentConstraint.SetTranslationOffset(_constraintIndex, Vector3.zero);
                InvokeOutput(invoker, 0);
                return;
            }

            if (IsRotateToCamera())
            {
                // With the rotate-towards-camera trait on, rotation is not constrained, and only
                // position follows the parent.
                _parentConstraint.rotationAxis = Axis.None;
            }
            else
            {
                _parentConstraint.rotationAxis = Axis.X | Axis.Y | Axis.Z;
            }

            ConstraintEnable = true;
            ConstraintSource = Parent;
            _parentConstraint.SetRotationOffset(_constraintIndex, OffsetRotation);
            _parentConstraint.SetTranslationOffset(_constraintIndex, OffsetPosition);

            // The actor that receives the attachment record comes from EffectAttachUtils.GetActor
            // for this type and parent object; the spark's actor is added to it as a direct child.
            GameObject actor = EffectAttachUtils.GetActor(GetParams()[0].GetValue<AttachType>(), Parent.gameObject);
            _parentAttachComp = actor.GetOrAddComponent<EffectAttachComp>();
            _parentAttachComp.AttachChild(_spark.Actor, true);

            InvokeOutput(invoker, 0);
        }

        private bool IsRotateToCamera()
        {
            var rotateToCameraTrait = _spark.Traits.Find(x => x.Label == WorldSpaceUIContainer.RotateTowardsCameraTraitName);
            if (rotateToCameraTrait == null)
            {
                return false;
            }

            return rotateToCameraTrait.GetValue<bool>();
        }
        
        private void ProcessGrab(Spark spark)
        {
            TraitGrabbable trait = spark.GetTrait<TraitGrabbable>();
            if (trait is null)
            {
                return;
            }

            // Captured by both handlers, this remembers whether the source was on when the grab
            // began. For example, if the source is attached with weight 1, a grab switches it off
            // and the drop switches it back on; if it was unattached, it stays off after the drop.
            bool lastWeight = false;
            
            trait.OnGrabbed += () =>
            {
                lastWeight = _constraintSource.weight > 0f;
                ConstraintEnable = false;
            };
            trait.OnDropped += () =>
            {
                ConstraintEnable = lastWeight;
            };
        }
        
        /// <summary>
        /// Filter for the Parent picker. It rejects null sparks and missing actors, and any spark
        /// whose actor is this actor or one of its ancestors, since IsChildOf also returns true for
        /// the transform itself.
        /// </summary>
        private bool IsValidSpark(Spark s)
        {
            if (s == null)
            {
                return false;
            }

            if (_spark == null)
            {
                return false;
            }

            if (!s.Actor)
            {
                return false;
            }
            
            if (!_spark.Actor)
            {
                return false;
            }
                        
            if (_spark.Actor.transform.IsChildOf(s.Actor.transform))
            {
                return false;
            }

            return true;
        }
    }
}
