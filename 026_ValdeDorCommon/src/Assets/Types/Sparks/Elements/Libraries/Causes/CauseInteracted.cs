/*
 * Raises output 0 when the loaded player interacts with this spark's actor. It raises output 1 on
 * interact-off, but only when the cause has at least two outputs. The constructor wires player
 * events, the Interactable trait, output-collection changes and play-mode changes, and Destroy
 * undoes each of them. In One Shot mode each output fires at most once per play session. The
 * per-output flags reset when play mode ends.
 */
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Utilities;
using UnityEngine;
using System;
using System.Collections.Specialized;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Players;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Causes
{
    [Guid("94e04752-90c3-4e71-860d-c01067af29ee")]
    public class CauseInteracted : Cause
    {
        /// <summary>
        /// Output indices: 0 always exists, and 1 is used only when a second output is present.
        /// </summary>
        private const int INTERACT_ON_OUTPUT = 0;
        private const int LEGACY_INTERACT_OFF_OUTPUT = 1;

        private readonly Spark _spark;
        private readonly TraitInteractable _trait;
        /// <summary>
        /// One-shot flags, one per output, so interacting on and off are tracked separately.
        /// </summary>
        private bool _hasInteractedOn;
        private bool _hasInteractedOff;

        private Player Player => AssetCache.Instance.LoadedPlayer;
        
        /// <summary>
        /// Reads parameter 0 on every interaction, so changing One Shot takes effect immediately.
        /// </summary>
        private bool IsOneShot => GetParams()[0].GetValue<bool>();

        public CauseInteracted(Spark spark) : base(spark,
            new Param<bool>("One Shot", false, "Only invoke each available interaction output once while playing.")
        )
        {
            SetTooltip(INTERACT_ON_OUTPUT, "Activated");
            // Tooltips follow the output count, so they are recomputed whenever outputs are added
            // or removed.
            Outputs.CollectionChanged += OnOutputsChanged;
            
            _trait = spark.GetTrait<TraitInteractable>();
            // Only a validation warning; interactions are still handled when the trait is false.
            if (!_trait.Value)
                SetValidationStatus(BehaviorValidationSeverity.Warning, "Is Interactable must be set to true.");

            _trait.OnValueChanged += OnInteractableChanged;

            _spark = spark;

            Player.Actions.OnInteractOn += OnInteractOn;
            Player.Actions.OnInteractOff += OnLegacyInteractOff;

            StateData.Instance.OnPlayModeChanged += OnPlayModeChanged;
        }

        private void OnInteractableChanged(Trait<bool>.OnValueChangedStruct change)
        {
            var value = change.NewValue;
            SetValidationStatus(value ? BehaviorValidationSeverity.Valid : BehaviorValidationSeverity.Warning, 
                value ? string.Empty : "Spark must be interactable.");
        }

        /// <summary>
        /// Example: with 1 output, output 0 reads "Activated". With 2 outputs, the labels are
        /// "Interact On" and "Interact Off". With 0 outputs, nothing is set.
        /// </summary>
        private void OnOutputsChanged(object sender, NotifyCollectionChangedEventArgs change)
        {
            if (Outputs.Count == 0) return;

            if (Outputs.Count <= 1)
            {
                // No Interact Off
                SetTooltip(INTERACT_ON_OUTPUT, "Activated");
                return;
            }

            SetTooltip(INTERACT_ON_OUTPUT, "Interact On");
            SetTooltip(LEGACY_INTERACT_OFF_OUTPUT, "Interact Off");
        }

        public override void Destroy()
        {
            Outputs.CollectionChanged -= OnOutputsChanged;

            var player = Player;
            if (player != null)
            {
                player.Actions.OnInteractOn -= OnInteractOn;
                player.Actions.OnInteractOff -= OnLegacyInteractOff;
            }

            if (_trait != null) _trait.OnValueChanged -= OnInteractableChanged;

            StateData.Instance.OnPlayModeChanged -= OnPlayModeChanged;

            base.Destroy();
        }

        private void OnInteractOn(object sender, Transform hit)
        {
            if (hit == null) return;
            if (_spark.Actor == null) return;

            if (hit.IsChildOf(_spark.Actor.transform))
            {
                InvokeInteraction(INTERACT_ON_OUTPUT, ref _hasInteractedOn);
            }
        }

        private void OnLegacyInteractOff(object sender, Transform hit)
        {
            // Without a second output there is nowhere to send interact-off, so the event is
            // dropped.
            if (Outputs.Count <= 1) return;
            if (hit == null) return;
            if (_spark.Actor == null) return;

            if (hit.IsChildOf(_spark.Actor.transform))
                InvokeInteraction(LEGACY_INTERACT_OFF_OUTPUT, ref _hasInteractedOff);
        }

        /// <summary>
        /// The flag is passed by ref so this one helper marks the field that belongs to the output
        /// being fired.
        /// </summary>
        private void InvokeInteraction(int outputId, ref bool hasInteracted)
        {
            // In the non-one-shot path the output fires directly, without the frozen or gate
            // checks below.
            if (!IsOneShot)
            {
                InvokeOutput(Spark, outputId);
                return;
            }

            // These checks come before the flag is set, so a blocked interaction does not use up
            // the one shot.
            if (hasInteracted || StateData.Instance.BehaviorsFrozen || !BehaviorExecutionGate.CanExecute(this))
            {
                return;
            }

            hasInteracted = true;
            InvokeOutput(Spark, outputId);
        }

        private void OnPlayModeChanged(object sender, bool isPlayModeActive)
        {
            // Flags are cleared only when play mode turns off, so the next play session can fire
            // each output again.
            if (isPlayModeActive) return;

            _hasInteractedOn = false;
            _hasInteractedOff = false;
        }
    }
}
