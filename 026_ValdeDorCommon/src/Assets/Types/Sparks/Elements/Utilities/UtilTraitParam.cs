/*
 * Binds a behavior's parameters to one trait of a spark. Parameter 0 is a DynamicEnum listing the
 * labels of selectable traits, parameter 1 may be a DynamicEnum condition, and the remaining
 * parameters hold comparison values, each shown only when its type matches the selected trait. The
 * constructor fills the list, resolves the trait and registers Update with Lifecycle. Update runs
 * at most once a frame, rebuilding the list when the trait count changes and re-resolving when the
 * selected label changes. IsConditionMet compares the trait's value with its matching parameter,
 * and Destroy unregisters Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Utilities {
    public class UtilTraitParam {
        public const string OPTION_PARAM_LABEL = "Option";
        private ITrait _trait;
        private readonly Spark _spark;
        /// <summary>
        /// Order matters: index 0 is the trait selector, index 1 is the condition when present, and
        /// later entries are the value parameters.
        /// </summary>
        private readonly Param[] _params;
        private readonly string _labelParam1 = string.Empty;
        private readonly string _labelParam2 = string.Empty;
        private readonly IBehavior? _behavior;
        /// <summary>
        /// Set while an option parameter points at a Guid that the trait's enum no longer has, so
        /// the error status is reset once the problem clears.
        /// </summary>
        private bool _hasMissingOption;

        private readonly bool _doCondition;
        /// <summary>
        /// Both sentinels start at -1 so that the first Update runs and rebuilds the names.
        /// </summary>
        private int _lastFrameCount = -1;
        private int _lastTraitCount = -1;
        private string _lastTraitName = "";
        private bool _isDestroyed;
        private const string _labelTrait = "Instance Name";

        /// <summary>
        /// Needs at least two params, and _doCondition ends up true only when param 1 is a
        /// DynamicEnum.
        /// </summary>
        public UtilTraitParam(Spark spark, Param[] @params, IBehavior? behavior = null) {
            _spark = spark;
            _params = @params;
            _behavior = behavior;
            
            // The first one is always the trait selection
            if (_params[0].WrappedType == typeof(DynamicEnum)) {
                _doCondition = false;
                _labelParam1 = _params[0].Label;
            }

            // The second one is probably the option (or the condition if there is one)
            if (_params[1].WrappedType == typeof(DynamicEnum)) {
                _doCondition = true;
                _labelParam2 = _params[1].Label;
            }

            // Names are built first so that parameter 0 holds a DynamicEnum whose label the value
            // lookup then reads.
            UpdateTraitNames();
            UpdateTraitValues();
            
            Lifecycle.OnUpdate(Update);
        }
        
        /// <summary>
        /// Repeat calls return early. Afterwards GetTrait and GetParam return null, and
        /// IsConditionMet returns false.
        /// </summary>
        internal void Destroy() {
            if (_isDestroyed) {
                return;
            }

            _isDestroyed = true;
            _trait = null!;
            Lifecycle.OnUpdateRemove(Update);
        }

        public ITrait? GetTrait() {
            return _isDestroyed ? null : _trait;
        }

        /// <summary>
        /// Returns the first parameter, other than the selector and the condition, whose wrapped
        /// type equals the trait's. For example, a float trait gets the first float parameter.
        /// </summary>
        public Param? GetParam(ITrait? trait) {
            if (_isDestroyed || trait == null) {
                return null;
            }

            return _params.FirstOrDefault(x =>
                x.Label != _labelParam1 && x.Label != _labelParam2 && x.WrappedType == trait.WrappedType);
        }

        public bool IsConditionMet() {
            if (_isDestroyed) {
                return false;
            }

            if (!_doCondition) {
                Debug.LogError("IsConditionMet should not be called without a condition param");
                return false;
            }
            
            // Forces Update once per frame so the trait and the names are current before
            // comparing.
            if (_lastFrameCount != Time.frameCount) {
                Update();
                _lastFrameCount = Time.frameCount;
            }

            var trait = GetTrait();
            if (trait == null) {
                return false;
            }

            var param = GetParam(trait);
            if (param == null) {
                return false;
            }

            // Enum traits compare by option Guid when the trait has Guids, which also requires
            // that Guid to still exist in the trait. Otherwise they compare by index.
            if (trait.ValueObject is DynamicEnum traitEnum &&
                param.ValueObject is DynamicEnum paramEnum) {
                if (!RefreshOptionReference()) {
                    return false;
                }
                if (traitEnum.OptionGuids != null) {
                    return traitEnum.TryGetOptionIndex(traitEnum.CurrentGuid, out _) &&
                           traitEnum.CurrentGuid == paramEnum.CurrentGuid;
                }
                return traitEnum.CurrentIndex == paramEnum.CurrentIndex;
            }

            // The option count set by UpdateCondition decides the mode: one option means plain
            // equality, and three mean Equal To, Less Than or Greater Than on floats. For example,
            // index 1 with a trait value of 2 and a parameter of 3 returns true.
            var condition = (_params[1].GetValue<DynamicEnum>()).CurrentIndex;
            var conditionsCount = (_params[1].GetValue<DynamicEnum>()).DisplayNames.Count;
            switch (conditionsCount) {
                case 1:
                    // Floats are compared with Mathf.Approximately so that rounding noise still
                    // counts as equal.
                    if (trait.ValueObject is float traitFloat && param.ValueObject is float paramFloat) {
                        return Mathf.Approximately(traitFloat, paramFloat);
                    }

                    return trait.ValueObject.Equals(param.ValueObject);
                case 3:
                    switch (condition) {
                        case 0:
                            return Mathf.Approximately(trait.GetValue<float>(), param.GetValue<float>());
                        case 1:
                            return trait.GetValue<float>() < param.GetValue<float>();
                        case 2:
                            return trait.GetValue<float>() > param.GetValue<float>();
                    }

                    break;
                default:
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Runs from Lifecycle each frame and from IsConditionMet. The frame check makes any second
        /// call in the same frame do nothing.
        /// </summary>
        private void Update() {
            if (_isDestroyed) {
                return;
            }
            
            // Don't update traits twice a frame
            if (_lastFrameCount == Time.frameCount) {
                return;
            }
            
            // If the number of traits changes from last frame, update the collection of trait names
            var traitCount = _spark.Traits.Count();
            if (_lastTraitCount != traitCount) {
                _lastTraitCount = traitCount;
                UpdateTraitNames();
            }
            var traitName = _params[0].GetValue<DynamicEnum>().Label;

            // When FindByLabel returns a trait whose label is not an ordinal match for the stored
            // one, the list is rebuilt preferring the trait's own label. The selector then stores
            // that exact text.
            if (GetSelectableTraits().FindByLabel(traitName) is { } traitMatch && !string.Equals(traitMatch.Label, traitName, StringComparison.Ordinal)) {
                UpdateTraitNames(traitPreferredLabel: traitMatch.Label);
                traitName = _params[0].GetValue<DynamicEnum>().Label;
            }

            // If the trait param doesn't match the trait, update the trait params
            if (_lastTraitName != traitName) {
                _lastTraitName = traitName;
                UpdateTraitValues(traitName);
            }
            
            RefreshOptionReference();
            
            _lastFrameCount = Time.frameCount;
        }

        /// <summary>
        /// The stored selection is kept by label. For example, names "Altitude (Z)" and "Blocks
        /// Movement" with "Blocks Movement" stored give index 1, while an unknown label falls back
        /// to index 0.
        /// </summary>
        private void UpdateTraitNames(string? traitPreferredLabel = null) {
            var traitsSelectable = GetSelectableTraits().ToList();
            var traitNames = traitsSelectable.Select(x => x.Label).ToList();
            var lastTrait = _params[0]?.GetValue<DynamicEnum>()?.Label ?? string.Empty;
            var lastTraitName = string.IsNullOrEmpty(traitPreferredLabel) ? lastTrait : traitPreferredLabel;

            var matchedTrait = traitsSelectable.FindByLabel(lastTraitName);
            var matchedTraitName = matchedTrait?.Label ?? lastTraitName;

            var idx = traitNames.Contains(matchedTraitName) ? traitNames.IndexOf(matchedTraitName) : 0;
            _params[0].SetValue(new DynamicEnum(traitNames, idx));
        }

        // When Sparks is initialized, we do not know the Actor's Transform needed to locate the ITrait
        // This is called to initialize the Traits based on the serialized instance name
        // Because it matches the instance name, it skips all the evaluation done for the self-managed version
        private void UpdateTraitValues() {
            UpdateTraitValues((_params[0].GetValue<DynamicEnum>()).Label);
        }

        /// <summary>
        /// An unmatched label leaves the previous trait in place and logs an error.
        /// </summary>
        private void UpdateTraitValues(string traitName) {
            var matchedTrait = GetSelectableTraits().FindByLabel(traitName);
            if (matchedTrait != null) {
                _trait = matchedTrait;
                var traitType = _trait.WrappedType;

                // Value parameters start after the condition when one exists.
                var paramStartIndex = _doCondition ? 2 : 1;
                for (var i = paramStartIndex; i < _params.Length; i++) {
                    _params[i].IsVisible = _params[i].WrappedType == traitType;
                }

                if (_doCondition) {
                    UpdateCondition(traitType);
                }
            } else {
                Debug.LogError($"Failed to locate Trait for label: {traitName}");
            }
        }

        /// <summary>
        /// A trait is selectable only if it is visible, has a value parameter of its type, and is
        /// not labelled Instance Name.
        /// </summary>
        private IEnumerable<ITrait> GetSelectableTraits() {
            return _spark.Traits.Where(x =>
                x.IsVisible &&
                GetParam(x) != null &&
                x.Label != _labelTrait);
        }

        /// <summary>
        /// Returns false when the trait or its parameter is not a DynamicEnum, clearing an earlier
        /// missing-option status once. Otherwise it re-links the parameter to the trait's options
        /// and flags an error only when the parameter holds a non-empty Guid with no match.
        /// </summary>
        private bool RefreshOptionReference() {
            var currentTrait = _trait?.ValueObject as DynamicEnum;
            var currentParam = GetParam(_trait)?.ValueObject as DynamicEnum;
            if (currentTrait == null || currentParam == null) {
                if (_hasMissingOption) {
                    _behavior?.SetValidationStatus(BehaviorValidationSeverity.Info);
                    _hasMissingOption = false;
                }

                return false;
            }

            var hasMatch = currentParam.RefreshReference(currentTrait);
            _hasMissingOption = !hasMatch && currentParam.CurrentGuid != Guid.Empty;
            _behavior?.SetValidationStatus(
                _hasMissingOption ? BehaviorValidationSeverity.Error : BehaviorValidationSeverity.Info,
                _hasMissingOption ? $"Option '{currentParam.LastKnownDisplayName}' no longer exists." : string.Empty);
            return hasMatch;
        }

        /// <summary>
        /// Works on serialized data alone. For each cause and effect that has both a Trait and an
        /// Option parameter, it returns true on the first option Guid that the named trait's enum
        /// no longer lists.
        /// </summary>
        public static bool HasMissingOptionReferences(Spark. Json spark) {
            foreach (var behavior in spark.CauseInstances.Cast<Behavior.Json>().Concat(spark.EffectInstances)) {
                if (!behavior.Params.TryGetValue("Trait", out var traitJson) ||
                    !behavior.Params.TryGetValue(OPTION_PARAM_LABEL, out var optionJson)) {
                    continue;
                }

                var traitName = Json.DeserializeValue<DynamicEnum>(traitJson)?.Label;
                var trait = spark.Traits.FirstOrDefault(x => x.Label == traitName);
                if (trait == null) {
                    continue;
                }

                var option = Json.DeserializeValue<DynamicEnum>(optionJson);
                if (option == null || option.CurrentGuid == Guid.Empty) {
                    continue;
                }

                var traitToken = Json.DeserializeValue<JToken>(trait.Json);
                // Traits whose JSON is not an object with DisplayNames are not enums and are
                // skipped.
                if (traitToken is not JObject traitObject || traitObject["DisplayNames"] == null) {
                    continue;
                }

                var traitEnum = traitToken.ToObject<DynamicEnum>();
                if (traitEnum != null && !traitEnum.TryGetOptionIndex(option.CurrentGuid, out _)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rewrites the condition options in place. Int and float traits get three comparisons and
        /// keep their index, while other types get only Equal To with the index reset to 0. These
        /// are the option counts that IsConditionMet switches on.
        /// </summary>
        private void UpdateCondition(Type type) {
            var dynamicEnum = (_params[1].GetValue<DynamicEnum>())!;
            var isNumber = type == typeof(int) || type == typeof(float);
            dynamicEnum.DisplayNames.Clear();
            if (isNumber) {
                dynamicEnum.DisplayNames.Add("Equal To");
                dynamicEnum.DisplayNames.Add("Less Than");
                dynamicEnum.DisplayNames.Add("Greater Than");
            } else {
                dynamicEnum.DisplayNames.Add("Equal To");
                dynamicEnum.CurrentIndex = 0;
            }
        }
    }
}
