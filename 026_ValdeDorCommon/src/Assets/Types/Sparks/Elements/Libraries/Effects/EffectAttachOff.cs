/*
 * Releases the attachments that EffectAttachOn made on the same spark. Each such instance has its
 * constraint turned off. If it still has a parent, the actor holding it is found from its attach
 * type and told to detach this spark's actor. EffectAttachUtils holds the shared helpers for
 * finding that holding actor and for toggling collisions between two hierarchies.
 */
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
    [GuidAttribute("d7c57185-6bd1-424d-b1f9-d08e9eb9a49a")]
    public class EffectAttachOff : Effect
    {
        private readonly Spark _spark;

        public EffectAttachOff(Spark spark)
            : base(spark, 1)
        {
            _spark = spark;
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            // Scans every effect instance of the owning spark, so several EffectAttachOn effects
            // are all released in one call; other effect types are skipped.
            foreach (var e in _spark.EffectInstances)
            {
                if (e is not EffectAttachOn eao) continue;

                // The constraint is turned off before the parent check, so even an attach with no
                // parent stops constraining.
                eao.ConstraintEnable = false;

                if (eao.Parent == null) continue;

                // Param 0 of EffectAttachOn is its attach type; it decides whether the parent
                // itself or its root is searched for EffectAttachComp.
                var actor = EffectAttachUtils.GetActor(((IValueWrapperRO)eao.GetParams()[0]).GetValue<EffectAttachOn.AttachType>(), eao.Parent.gameObject);
                if (actor == null) continue;

                var ec = actor.GetComponent<EffectAttachComp>();
                if (ec == null) continue;

                ec.DetachChild(_spark.Actor, true);
            }
            
            // Output 0 fires once after the loop, whether or not anything was detached.
            InvokeOutput(invoker, 0);
        }
    }
}

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
    public class EffectAttachUtils
    {
        /// <summary>
        /// Applies the flag to every pair of one collider under parent and one under self; 3 and 4
        /// colliders give 12 calls. Returns at once when either object is null.
        /// </summary>
        public static void SetIgnoreCollision(GameObject parent, GameObject self, bool ignore)
        {
            if (parent == null || self == null) return;

            var parentCollidersArray = parent.GetComponentsInChildren<Collider>();
            var selfCollidersArray = self.GetComponentsInChildren<Collider>();

            foreach (var pc in parentCollidersArray)
            {
                foreach (var sc in selfCollidersArray)
                {
                    Physics.IgnoreCollision(pc, sc, ignore);
                }
            }
        }
        
        public static GameObject GetActor(EffectAttachOn.AttachType type, GameObject actor)
        {
            var attachedActor = actor;
            // A spark is held by its own actor; the player's head and hands resolve to the top of
            // their hierarchy, the player. An object with no parent is its own root.
            if (type != EffectAttachOn.AttachType.Spark)
            {
                attachedActor = actor.transform.root.gameObject;
            }

            return attachedActor;
        }
    }
}
