/*
 * Raises output 0 when the loaded player grabs this spark's actor and output 1 when they release
 * it. The constructor subscribes to the player's grab events and to the Grabbable trait. The
 * trait's value only sets the validation status; it does not stop outputs. Destroy removes every
 * subscription the constructor made.
 */
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;
using UnityEngine;
using System;
using ValdeDor.Common.Assets.Types.Players;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Causes
{
    [Guid("1512f6ed-b1ed-400d-8b28-00c1e7e2a4af")]
    public class CauseGrabbed : Cause
    {
        private readonly Spark _spark;
        /// <summary>
        /// Its value decides the validation status, both at construction and on each change.
        /// </summary>
        private readonly TraitGrabbable _trait;

        private Player Player => AssetCache.Instance.LoadedPlayer;

        /// <summary>
        /// Declares two outputs (0 grabbed, 1 released) and a single One Shot parameter, read later
        /// as parameter 0.
        /// </summary>
        public CauseGrabbed(Spark spark) : base(spark, 2,
            new Param<bool>("One Shot")
        )
        {
            _spark = spark;
            
            // Fun assumption: there will never be more than one player
            Player.Actions.OnGrabOn += OnGrabOn;
            // These subscriptions keep this cause reachable from the player until Destroy removes
            // them.
            Player.Actions.OnGrabOff += OnGrabOff;

            _trait = spark.GetTrait<TraitGrabbable>();
            // This is only a warning; grab events are still handled while the trait is false.
            if (!_trait.Value)
                SetValidationStatus(BehaviorValidationSeverity.Warning, "Is Grabbable must be set to true.");

            _trait.OnValueChanged += OnGrabbableChanged;
            
            SetTooltip(0, "On Grabbed");
            SetTooltip(1, "On Released");
        }

        /// <summary>
        /// Unsubscribes when the cause is destroyed; the player's events would keep it alive, so a
        /// finalizer would never run while the player is loaded.
        /// </summary>
        public override void Destroy()
        {
            var player = Player;
            // If no player is loaded, the player's events are not unsubscribed here.
            if (player != null)
            {
                player.Actions.OnGrabOn -= OnGrabOn;
                player.Actions.OnGrabOff -= OnGrabOff;
            }
            
            if (_trait != null) _trait.OnValueChanged -= OnGrabbableChanged;

            base.Destroy();
        }

        /// <summary>
        /// Clears the warning when the trait becomes true and restores it when the trait becomes
        /// false.
        /// </summary>
        private void OnGrabbableChanged(Trait<bool>.OnValueChangedStruct change)
        {
            var value = change.NewValue;
            SetValidationStatus(value ? BehaviorValidationSeverity.Valid : BehaviorValidationSeverity.Warning, 
                value ? string.Empty : "Spark must be grabbable.");
        }

        private void OnGrabOn(object sender, Transform hit)
        {
            if (hit == null) return;
            
            if (_spark.Actor == null) return;
            // Transform.IsChildOf also returns true when hit is the actor's own transform, so
            // grabbing the root or any descendant counts.
            if (hit.IsChildOf(_spark.Actor.transform))
            {
                // In One Shot mode only the grab handler is removed, so release still fires once
                // on its own first matching event.
                if (GetParams()[0].GetValue<bool>())
                    Player.Actions.OnGrabOn -= OnGrabOn;
                
                InvokeOutput(Spark, 0);
            }
        }

        private void OnGrabOff(object sender, Transform hit)
        {
            if (hit == null) return;

            if (_spark.Actor == null) return;
            if (hit.IsChildOf(_spark.Actor.transform))
            {
                if (GetParams()[0].GetValue<bool>())
                    Player.Actions.OnGrabOff -= OnGrabOff;
                
                InvokeOutput(Spark, 1);
            }
        }
    }
}
