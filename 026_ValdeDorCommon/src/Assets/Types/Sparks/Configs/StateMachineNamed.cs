/*
 * Keeps a named list of states for a spark, gives each state a GUID, and tracks which state is
 * current. Causes and effects refer to states through a DynamicEnum parameter that stores a GUID,
 * so renaming or reordering states keeps those references bound. StateReferenceBinding copies the
 * spark's options into each reference whenever they change, and marks references whose GUID no
 * longer exists with an error. The name list and the OptionGuids list must stay the same length
 * and in the same order; list events, undo callbacks and ReconcileStateGuidCount keep them that
 * way. The static HasMissingStateReferences runs the same missing-state check on serialized spark
 * JSON without building the spark.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using static ValdeDor.Common.Assets.Types.Sparks.Elements.Common.Trait<System.Collections.ObjectModel.ObservableCollection<string>>;

namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
    public class StateMachineNamed : Config
    {
        private const string CURRENT_STATE_TRAIT_LABEL = "Current State";
        private const string SERIALIZED_TYPE_SUFFIX = "Sparks.Configs.StateMachineNamed";
        private const string STATE_NAME_PARAM_LABEL = "State Name";

        /// <summary>
        /// Fired when the current state changes, and also once when play starts in the selected
        /// chapter; OnState causes subscribe to it.
        /// </summary>
        private Action OnStateChange;
        /// <summary>
        /// Raised when the option GUIDs or names may have changed, so every StateReferenceBinding
        /// can rebuild its copy of the options.
        /// </summary>
        private event Action StateOptionsChanged;
        /// <summary>
        /// Cached current index, or -1 when there are no states. SetCurrentStateDynamicEnum reads
        /// it to find the previous current GUID.
        /// </summary>
        private int _id;
        private TraitList<string> _stateNamesListTrait;
        private TraitAnonymous<DynamicEnum> _currentStateSelectedTrait;
        /// <summary>
        /// Holds the GUID for each state in OptionGuids, in the same order as the names, plus
        /// CurrentGuid, CurrentIndex and LastKnownDisplayName for the current state.
        /// </summary>
        private DynamicEnum _stateNamesDynamicEnum = new DynamicEnum();

        private int Id
        {
            get
            {
                // With no states this returns -1 whatever CurrentIndex holds. That is why Id++ on
                // an empty machine asks for index 0, which SetCurrentStateIndex then resets to -1.
                if (_stateNamesListTrait.Count <= 0)
                {
                    return -1;
                }

                // Reads the index from the current-state trait's value, and that trait's getter
                // returns _stateNamesDynamicEnum.
                return _currentStateSelectedTrait.Value.CurrentIndex;
            }
            set
            {
                // Setting the index always notifies and is clamped to the list, so StateNext on
                // the last of 3 states asks for 3, gets clamped back to 2, and fires no change.
                SetCurrentStateIndex(value, true);
            }
        }

        public int CurrentStateId => Id;
        private Guid CurrentStateGuid => _stateNamesDynamicEnum.CurrentGuid;
        public string CurrentStateName
        {
            get
            {
                int id = Id;

                // Returns an empty string rather than throwing when there are no states or the
                // index is out of range, and also when a stored name is null.
                if (_stateNamesListTrait == null || id < 0 || id >= _stateNamesListTrait.Count)
                {
                    return string.Empty;
                }

                return _stateNamesListTrait[id] ?? string.Empty;
            }
        }

        public static bool HasMissingStateReferences(Spark.Json spark)
        {
            // Only sparks whose serialized type ends with this class's type suffix are checked;
            // all other sparks report no missing references.
            if (spark == null || string.IsNullOrEmpty(spark.Type) ||
                !spark.Type.EndsWith(SERIALIZED_TYPE_SUFFIX, StringComparison.Ordinal))
            {
                return false;
            }

            DynamicEnum stateOptions = GetSerializedStateOptions(spark);

            // A spark with no serialized "Current State" trait has no option list to compare
            // against, so it counts as having none missing.
            if (stateOptions == null)
            {
                return false;
            }

            foreach (Behavior.Json behavior in GetSerializedBehaviors(spark))
            {
                // Only behaviors carrying a "State Name" param are checked. The first unresolved
                // reference ends the scan with true.
                if (behavior?.Params != null &&
                    behavior.Params.TryGetValue(STATE_NAME_PARAM_LABEL, out string serializedReference))
                {
                    DynamicEnum stateReference = global::ValdeDor.Common.Utilities.Json.DeserializeValue<DynamicEnum>(
                        serializedReference);

                    if (IsMissingStateReference(stateOptions, stateReference))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        
        protected override void Initialize()
        {
            base.Initialize();
            // Undo callbacks let the list save and restore each item's GUID, so undoing a delete
            // brings back the same GUID and existing references bind to it again.
            _stateNamesListTrait = new TraitList<string>("State Names");
            _stateNamesListTrait.CaptureItemUndoState = CaptureStateNamesUndoState;
            _stateNamesListTrait.RestoreItemUndoState = RestoreStateNamesUndoState;
            _stateNamesListTrait.ResolveItemUndoIndex = ResolveStateNamesUndoIndex;
            _stateNamesListTrait.CollectionChanged += OnStateNamesCollectionChanged;
            _stateNamesListTrait.OnValueChanged += OnValueChanged;
            _stateNamesListTrait.OnCollectionChanged += OnCollectionChanged;
            AddTrait(typeof(StateMachineNamed), _stateNamesListTrait);
            _currentStateSelectedTrait = new TraitAnonymous<DynamicEnum>(
                CURRENT_STATE_TRAIT_LABEL,
                () => _stateNamesDynamicEnum,
                SetCurrentStateDynamicEnum);
            AddTrait(typeof(StateMachineNamed), _currentStateSelectedTrait);
            // Fills in GUIDs for any names the list already holds before any cause or effect
            // binding reads them. It passes false because nothing is subscribed to
            // StateOptionsChanged yet.
            SynchronizeStateOptions(false);
            // Drops the generic modify effect and adds the state-specific cause and effects, which
            // all bind to states by GUID.
            this.RemoveEffectDefinition<EffectModify>();
            this.AddCauseDefinition<OnState>();
            this.AddEffectDefinition<StateGoto>();
            this.AddEffectDefinition<StateIfIs>();
            this.AddEffectDefinition<StateNext>();
            this.AddEffectDefinition<StatePrev>();
            // Both handlers unsubscribe themselves once they fire, so the entering-state signal
            // for the starting state is sent only once per spark.
            Singleton<StateData>.Instance.OnPlayModeChanged += OnPlayModeChanged;
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone += OnChapterStart;
        }

        protected override void DeInitialize()
        {
            // Detaches every handler that Initialize attached.
            _stateNamesListTrait.CollectionChanged -= OnStateNamesCollectionChanged;
            _stateNamesListTrait.OnValueChanged -= OnValueChanged;
            _stateNamesListTrait.OnCollectionChanged -= OnCollectionChanged;
            Singleton<StateData>.Instance.OnPlayModeChanged -= OnPlayModeChanged;
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone -= OnChapterStart;
        }
        
        private void OnChapterStart(object sender, Chapter e)
        {
            // Only a spark in the selected chapter reacts, and only while play mode is active.
            if (!IsInSelectedChapter)
            {
                return;
            }

            if (!Singleton<StateData>.Instance.PlayModeActive)
            {
                return;
            }
            
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone -= OnChapterStart;
            // Re-announces the current state so that OnState causes bound to the starting state
            // fire when play begins.
            OnStateChange?.Invoke();
        }

        private void OnPlayModeChanged(object sender, bool e)
        {
            if (!IsInSelectedChapter)
            {
                return;
            }

            if (!Singleton<StateData>.Instance.PlayModeActive)
            {
                return;
            }
            
            // One-shot: after the first activation in the selected chapter, later play-mode
            // toggles no longer re-announce the state.
            Singleton<StateData>.Instance.OnPlayModeChanged -= OnPlayModeChanged;

            OnStateChange?.Invoke();
        }

        [Guid("2cd48a51-32ab-499f-8147-8d42e719089a")]
        private class OnState : Cause
        {
            private readonly StateMachineNamed _spark;
            private readonly StateReferenceBinding _stateReference;

            public OnState(ISpark spark) : base(spark, 1, new Param<DynamicEnum>(STATE_NAME_PARAM_LABEL))
            {
                // The cast assumes this cause is only created on a StateMachineNamed; any other
                // spark would leave _spark null, and the next line would throw.
                _spark = spark as StateMachineNamed;
                _spark.OnStateChange += OnStateChange;
                _stateReference = new StateReferenceBinding(_spark, this, GetParams()[0] as Param<DynamicEnum>);
            }

            public override void Destroy()
            {
                _spark.OnStateChange -= OnStateChange;
                _stateReference.Dispose();
                base.Destroy();
            }

            private void OnStateChange()
            {
                // Compares GUIDs rather than indexes, so a reference keeps matching the right
                // state after states are reordered. A reference to a missing state never fires.
                if (_stateReference.TryGetStateIndex(out int _) &&
                    _stateReference.CurrentGuid == _spark.CurrentStateGuid)
                {
                    InvokeOutput(Spark, 0);
                }
            }
        }

        private sealed class StateReferenceBinding : IDisposable
        {
            private readonly StateMachineNamed _spark;
            private readonly Behavior _behavior;
            private readonly Param<DynamicEnum> _param;
            private DynamicEnum _dynamicEnum;
            private bool _isRefreshing;

            /// <summary>
            /// Gives Guid.Empty when no DynamicEnum is attached, which TryGetStateIndex treats as
            /// unresolved.
            /// </summary>
            public Guid CurrentGuid => _dynamicEnum?.CurrentGuid ?? Guid.Empty;

            public StateReferenceBinding(
                StateMachineNamed spark,
                Behavior behavior,
                Param<DynamicEnum> param)
            {
                _spark = spark;
                _behavior = behavior;
                _param = param;
                _param.OnValueChanged += OnParamValueChanged;
                _spark.StateOptionsChanged += Refresh;

                // A null param gets a fresh DynamicEnum. An existing value is attached and
                // refreshed at once.
                if (_param.Value == null)
                {
                    _param.Value = new DynamicEnum();
                }
                else
                {
                    Attach(_param.Value);
                }
            }

            public bool TryGetStateIndex(out int index)
            {
                // Succeeds only when the referenced GUID is one of the spark's current state
                // GUIDs.
                return _spark.TryGetStateIndex(CurrentGuid, out index);
            }

            public void Dispose()
            {
                _spark.StateOptionsChanged -= Refresh;
                _param.OnValueChanged -= OnParamValueChanged;

                if (_dynamicEnum != null)
                {
                    _dynamicEnum.CurrentIndexChanged -= Refresh;
                }
            }

            private void OnParamValueChanged(
                (DynamicEnum, DynamicEnum) change)
            {
                // Moves the CurrentIndexChanged subscription onto the param's new DynamicEnum, so
                // the binding tracks whichever object the param now holds.
                Attach(change.Item1);
            }

            private void Attach(DynamicEnum dynamicEnum)
            {
                // Unhooks the previous DynamicEnum first, so a replaced object no longer triggers
                // Refresh.
                if (_dynamicEnum != null)
                {
                    _dynamicEnum.CurrentIndexChanged -= Refresh;
                }

                _dynamicEnum = dynamicEnum;

                if (_dynamicEnum == null)
                {
                    return;
                }

                _dynamicEnum.CurrentIndexChanged += Refresh;
                Refresh();
            }

            private void Refresh()
            {
                // Guard against re-entry: Refresh writes CurrentIndex, which can raise
                // CurrentIndexChanged and call Refresh again.
                if (_isRefreshing || _dynamicEnum == null)
                {
                    return;
                }

                _isRefreshing = true;

                try
                {
                    int index = _dynamicEnum.CurrentIndex;
                    Guid stateGuid = _dynamicEnum.CurrentGuid;
                    // Read before any binding runs, because BindValidState and BindMissingState
                    // overwrite DisplayNames and LastKnownDisplayName.
                    string lastKnownDisplayName = GetLastKnownDisplayName(index);
                    List<Guid> stateMachineGuids = _spark._stateNamesDynamicEnum.OptionGuids;

                    // A reference with no GUID yet is resolved by its index. For example, with
                    // spark GUIDs [A, B] and CurrentIndex 1 it adopts B.
                    if (stateGuid == Guid.Empty)
                    {
                        // When the spark has no states, an empty reference is valid: its options
                        // are cleared and no error is shown.
                        if (stateMachineGuids == null || stateMachineGuids.Count == 0)
                        {
                            _dynamicEnum.OptionGuids = new List<Guid>();
                            ReplaceDisplayNames(Array.Empty<string>());
                            _behavior.SetValidationStatus(
                                BehaviorValidationSeverity.None,
                                string.Empty);
                            return;
                        }

                        if (index >= 0 && index < stateMachineGuids.Count)
                        {
                            stateGuid = stateMachineGuids[index];
                        }
                        else
                        {
                            // An index outside the spark's states gets a brand-new GUID, which
                            // cannot match any state, so the reference is then bound as missing.
                            stateGuid = Guid.NewGuid();
                        }
                    }

                    if (_spark.TryGetStateIndex(stateGuid, out int resolvedIndex))
                    {
                        BindValidState(stateGuid, resolvedIndex);
                    }
                    else
                    {
                        BindMissingState(stateGuid, lastKnownDisplayName);
                    }
                }
                finally
                {
                    _isRefreshing = false;
                }
            }

            /// <summary>
            /// Prefers the stored last-known name, then the display name at the given index, and
            /// falls back to an empty string.
            /// </summary>
            private string GetLastKnownDisplayName(int index)
            {
                if (!string.IsNullOrEmpty(_dynamicEnum.LastKnownDisplayName))
                {
                    return _dynamicEnum.LastKnownDisplayName;
                }

                if (_dynamicEnum.DisplayNames != null &&
                    index >= 0 &&
                    index < _dynamicEnum.DisplayNames.Count)
                {
                    return _dynamicEnum.DisplayNames[index];
                }

                return string.Empty;
            }

            private void BindValidState(Guid stateGuid, int stateIndex)
            {
                // Copies the spark's GUID list into a new list, so later edits on one side do not
                // change the other.
                _dynamicEnum.OptionGuids = new List<Guid>(_spark._stateNamesDynamicEnum.OptionGuids);
                _dynamicEnum.CurrentGuid = stateGuid;
                _dynamicEnum.CurrentIndex = stateIndex;
                ReplaceDisplayNames(_spark._stateNamesListTrait.Value);
                _dynamicEnum.LastKnownDisplayName = _spark._stateNamesListTrait[stateIndex];
                _behavior.SetValidationStatus(BehaviorValidationSeverity.None, string.Empty);
            }

            private void BindMissingState(Guid stateGuid, string lastKnownDisplayName)
            {
                // Adds the unresolved GUID as an extra last option so the dropdown can still show
                // it. For example, with states ["Idle", "Run"] and a lost "Jump", the names become
                // ["Idle", "Run", "Missing state: Jump"], CurrentIndex is 2 and the error reads
                // "State 'Jump' no longer exists."
                var stateGuids = new List<Guid>(_spark._stateNamesDynamicEnum.OptionGuids)
                {
                    stateGuid
                };
                string missingDisplayName = string.IsNullOrEmpty(lastKnownDisplayName)
                    ? "Missing state"
                    : $"Missing state: {lastKnownDisplayName}";
                var displayNames = new List<string>(_spark._stateNamesListTrait.Value)
                {
                    missingDisplayName
                };

                _dynamicEnum.OptionGuids = stateGuids;
                _dynamicEnum.CurrentGuid = stateGuid;
                _dynamicEnum.CurrentIndex = stateGuids.Count - 1;
                ReplaceDisplayNames(displayNames);
                _dynamicEnum.LastKnownDisplayName = lastKnownDisplayName;
                string message = string.IsNullOrEmpty(lastKnownDisplayName)
                    ? "The referenced state no longer exists."
                    : $"State '{lastKnownDisplayName}' no longer exists.";
                _behavior.SetValidationStatus(BehaviorValidationSeverity.Error, message);
            }

            private void ReplaceDisplayNames(IEnumerable<string> displayNames)
            {
                // Fills the existing collection in place, creating it only when null, instead of
                // assigning a new collection.
                _dynamicEnum.DisplayNames ??= new System.Collections.ObjectModel.ObservableCollection<string>();
                _dynamicEnum.DisplayNames.Clear();

                foreach (string displayName in displayNames)
                {
                    _dynamicEnum.DisplayNames.Add(displayName);
                }
            }
        }

        /// <summary>
        /// Undo snapshot of one state-list item: its GUID, whether it was the current state, and
        /// the current state's last-known name when the snapshot was taken.
        /// </summary>
        private sealed class StateNamesUndoState
        {
            public readonly Guid StateGuid;
            public readonly bool WasCurrentState;
            public readonly string LastKnownDisplayName;

            public StateNamesUndoState(
                Guid stateGuid,
                bool wasCurrentState,
                string lastKnownDisplayName)
            {
                StateGuid = stateGuid;
                WasCurrentState = wasCurrentState;
                LastKnownDisplayName = lastKnownDisplayName;
            }
        }

        [Guid("20a56821-48e2-4271-befa-abc729537cf6")]
        [DisplayName("Next State")]
        private class StateNext : Effect
        {
            private readonly StateMachineNamed _spark;

            public StateNext(ISpark spark) : base(spark, 1)
            {
                _spark = spark as StateMachineNamed;
            }

            /// <summary>
            /// Moves forward through the clamped Id setter, so the last state stays current. The
            /// output fires even when the state did not change.
            /// </summary>
            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                _spark.Id++;
                InvokeOutput(invoker, 0);
            }
        }

        [Guid("0a5affc1-3e24-492a-b016-1df23670b2f8")]
        [DisplayName("Go to Named State")]
        private class StateGoto : Effect
        {
            private readonly StateMachineNamed _spark;
            private readonly StateReferenceBinding _stateReference;

            public StateGoto(ISpark spark) : base(spark, 1, new Param<DynamicEnum>(STATE_NAME_PARAM_LABEL))
            {
                _spark = spark as StateMachineNamed;
                _stateReference = new StateReferenceBinding(
                    _spark,
                    this,
                    GetParams()[0] as Param<DynamicEnum>);
            }

            public override void Destroy()
            {
                _stateReference.Dispose();
                base.Destroy();
            }

            /// <summary>
            /// Does nothing, and fires no output, when the referenced state no longer exists.
            /// </summary>
            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                if (_stateReference.TryGetStateIndex(out int stateIndex))
                {
                    _spark.Id = stateIndex;
                    InvokeOutput(invoker, 0);
                }
            }
        }

        [Guid("1d97eb31-8b25-4b62-bda7-ea31d0941784")]
        [DisplayName("Previous State")]
        private class StatePrev : Effect
        {
            private readonly StateMachineNamed _spark;

            public StatePrev(ISpark spark) : base(spark, 1)
            {
                _spark = spark as StateMachineNamed;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Clamped at index 0, so the first state stays current. The output still fires.
                _spark.Id--;
                InvokeOutput(invoker, 0);
            }
        }

        [Guid("86076c1d-9661-4527-9f3c-f61b4648d670")]
        [DisplayName("If State is Named")]
        private class StateIfIs : Effect
        {
            private const int TRUE_OUTPUT_INDEX = 0;
            private const int FALSE_OUTPUT_INDEX = 1;
            private const int OUTPUT_COUNT = 2;

            private readonly StateMachineNamed _spark;
            private readonly StateReferenceBinding _stateReference;

            public StateIfIs(ISpark spark) : base(spark, OUTPUT_COUNT, new Param<DynamicEnum>(STATE_NAME_PARAM_LABEL))
            {
                _spark = spark as StateMachineNamed;
                SetTooltip(TRUE_OUTPUT_INDEX, "True");
                SetTooltip(FALSE_OUTPUT_INDEX, "False");
                _stateReference = new StateReferenceBinding(
                    _spark,
                    this,
                    GetParams()[0] as Param<DynamicEnum>);
            }

            public override void Destroy()
            {
                _stateReference.Dispose();
                base.Destroy();
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // An unresolved reference fires neither the True output nor the False output.
                if (!_stateReference.TryGetStateIndex(out int _))
                {
                    return;
                }

                // Compared by GUID, so the check stays correct after states are reordered.
                int outputIndex = _spark.CurrentStateGuid == _stateReference.CurrentGuid
                    ? TRUE_OUTPUT_INDEX
                    : FALSE_OUTPUT_INDEX;
                InvokeOutput(invoker, outputIndex);
            }
        }

        /// <summary>
        /// Any change to the names list resyncs the GUIDs and current index, then tells every bound
        /// reference to refresh.
        /// </summary>
        private void OnCollectionChanged()
        {
            SynchronizeStateOptions(true);
        }

        /// <summary>
        /// Keeps OptionGuids in the same order as the state names during list edits, so each state
        /// keeps its GUID when others are added, moved or removed. Any event whose numbers don't
        /// fit the current counts falls back to ReconcileStateGuidCount.
        /// </summary>
        private void OnStateNamesCollectionChanged(
            object sender,
            NotifyCollectionChangedEventArgs args)
        {
            _stateNamesDynamicEnum.OptionGuids ??= new List<Guid>();
            List<Guid> stateMachineGuids = _stateNamesDynamicEnum.OptionGuids;

            switch (args.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // By the time this event arrives the names are already inserted, so the GUID
                    // count must equal the new name count minus the added count. For example,
                    // names [A, B] with GUIDs [g1, g2] and one name inserted at 1 gives 3 − 1 = 2,
                    // and a new GUID goes in at 1, making [g1, gN, g2].
                    if (args.NewStartingIndex < 0 ||
                        args.NewItems == null ||
                        stateMachineGuids.Count != _stateNamesListTrait.Count - args.NewItems.Count ||
                        args.NewStartingIndex > stateMachineGuids.Count)
                    {
                        ReconcileStateGuidCount();
                        break;
                    }

                    for (int i = 0; i < args.NewItems.Count; i++)
                    {
                        stateMachineGuids.Insert(args.NewStartingIndex + i, Guid.NewGuid());
                    }
                    break;
                case NotifyCollectionChangedAction.Move:
                    // Only single-item moves are applied; the moved state's GUID travels with it.
                    if (args.OldStartingIndex < 0 ||
                        args.NewStartingIndex < 0 ||
                        args.OldItems?.Count != 1 ||
                        args.OldStartingIndex >= stateMachineGuids.Count ||
                        args.NewStartingIndex >= stateMachineGuids.Count)
                    {
                        ReconcileStateGuidCount();
                        break;
                    }

                    Guid movedGuid = stateMachineGuids[args.OldStartingIndex];
                    stateMachineGuids.RemoveAt(args.OldStartingIndex);
                    stateMachineGuids.Insert(args.NewStartingIndex, movedGuid);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    // Here the GUID count must equal the remaining names plus the removed count.
                    // Every removal uses the same start index because each RemoveAt shifts the
                    // later GUIDs down.
                    if (args.OldStartingIndex < 0 ||
                        args.OldItems == null ||
                        stateMachineGuids.Count != _stateNamesListTrait.Count + args.OldItems.Count ||
                        args.OldStartingIndex + args.OldItems.Count > stateMachineGuids.Count)
                    {
                        ReconcileStateGuidCount();
                        break;
                    }

                    for (int i = 0; i < args.OldItems.Count; i++)
                    {
                        stateMachineGuids.RemoveAt(args.OldStartingIndex);
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // Every GUID is dropped, so ReconcileStateGuidCount assigns fresh ones the
                    // next time it runs, and earlier references to these states become missing.
                    stateMachineGuids.Clear();
                    break;
                case NotifyCollectionChangedAction.Replace:
                    // A replaced name keeps its GUID, so renaming a state keeps references bound
                    // to it.
                    break;
                default:
                    ReconcileStateGuidCount();
                    break;
            }
        }

        private void OnValueChanged(OnValueChangedStruct obj)
        {
            SynchronizeStateOptions(true);
        }

        /// <summary>
        /// Setter for the current-state trait. It swaps in a whole DynamicEnum and then works out
        /// whether the current state changed.
        /// </summary>
        private void SetCurrentStateDynamicEnum(DynamicEnum value)
        {
            List<Guid> previousStateGuids = _stateNamesDynamicEnum?.OptionGuids;
            // Finds the previous current GUID through the cached _id, before the old enum is
            // replaced.
            Guid previousCurrentGuid = previousStateGuids != null && _id >= 0 && _id < previousStateGuids.Count
                ? previousStateGuids[_id]
                : Guid.Empty;
            _stateNamesDynamicEnum = value ?? new DynamicEnum();

            if (_stateNamesDynamicEnum.OptionGuids == null ||
                _stateNamesDynamicEnum.OptionGuids.Count == 0)
            {
                // If the incoming value has no GUIDs, the previous GUIDs are kept, but only when
                // they still match the name count one-to-one, so existing references stay valid.
                if (previousStateGuids?.Count == _stateNamesListTrait.Count)
                {
                    _stateNamesDynamicEnum.OptionGuids = new List<Guid>(previousStateGuids);
                }
            }

            SynchronizeStateOptions(notifyReferences: false);

            // OnStateChange fires only when the current GUID actually differs. StateOptionsChanged
            // always fires, because the option list may have been replaced.
            if (previousCurrentGuid != CurrentStateGuid)
            {
                OnStateChange?.Invoke();
            }

            StateOptionsChanged?.Invoke();
        }

        /// <summary>
        /// Fixes the GUID count, shares the name list as DisplayNames, then picks the current
        /// state. It prefers the current GUID and otherwise uses the stored index, clamped; for
        /// example, index 4 with 3 states becomes 2. No state-change event is raised here.
        /// </summary>
        private void SynchronizeStateOptions(bool notifyReferences)
        {
            ReconcileStateGuidCount();
            _stateNamesDynamicEnum.DisplayNames = _stateNamesListTrait.Value;

            if (_stateNamesListTrait.Count == 0)
            {
                _id = -1;
                _stateNamesDynamicEnum.CurrentGuid = Guid.Empty;
            }
            else if (TryGetStateIndex(_stateNamesDynamicEnum.CurrentGuid, out int currentIndex))
            {
                SetCurrentStateIndex(currentIndex, notifyStateChange: false);
            }
            else
            {
                SetCurrentStateIndex(_stateNamesDynamicEnum.CurrentIndex, notifyStateChange: false);
            }

            if (notifyReferences)
            {
                StateOptionsChanged?.Invoke();
            }
        }

        /// <summary>
        /// Trims extra GUIDs from the end, replaces empty or repeated GUIDs with unique new ones,
        /// then pads to the name count. For example, 3 names with [g1, g1, Empty, g4] become [g1,
        /// n1, n2].
        /// </summary>
        private void ReconcileStateGuidCount()
        {
            _stateNamesDynamicEnum.OptionGuids ??= new List<Guid>();
            List<Guid> stateGuids = _stateNamesDynamicEnum.OptionGuids;

            while (stateGuids.Count > _stateNamesListTrait.Count)
            {
                stateGuids.RemoveAt(stateGuids.Count - 1);
            }

            var usedGuids = new HashSet<Guid>();

            for (int i = 0; i < stateGuids.Count; i++)
            {
                if (stateGuids[i] == Guid.Empty || !usedGuids.Add(stateGuids[i]))
                {
                    stateGuids[i] = CreateUniqueStateGuid(usedGuids);
                }
            }

            while (stateGuids.Count < _stateNamesListTrait.Count)
            {
                stateGuids.Add(CreateUniqueStateGuid(usedGuids));
            }
        }

        private object CaptureStateNamesUndoState(int index)
        {
            ReconcileStateGuidCount();

            // Returns null when the index is outside the list, so nothing is stored for that item.
            if (index < 0 || index >= _stateNamesDynamicEnum.OptionGuids.Count)
            {
                return null;
            }

            Guid stateGuid = _stateNamesDynamicEnum.OptionGuids[index];
            return new StateNamesUndoState(
                stateGuid,
                stateGuid == _stateNamesDynamicEnum.CurrentGuid,
                _stateNamesDynamicEnum.LastKnownDisplayName);
        }

        private void RestoreStateNamesUndoState(int index, object undoState)
        {
            // Ignores snapshots of another type and indexes outside the list.
            if (!(undoState is StateNamesUndoState stateState) ||
                index < 0 ||
                index >= _stateNamesListTrait.Count)
            {
                return;
            }

            ReconcileStateGuidCount();
            List<Guid> stateGuids = _stateNamesDynamicEnum.OptionGuids;
            int existingGuidIndex = stateGuids.IndexOf(stateState.StateGuid);

            // If the saved GUID already sits at another position, it is not written again, which
            // keeps GUIDs unique. The options are only resynced.
            if (existingGuidIndex >= 0 && existingGuidIndex != index)
            {
                SynchronizeStateOptions(true);
                return;
            }

            stateGuids[index] = stateState.StateGuid;

            // Restores the current selection only if the restored item was current when the
            // snapshot was taken.
            if (stateState.WasCurrentState)
            {
                _stateNamesDynamicEnum.CurrentGuid = stateState.StateGuid;
                _stateNamesDynamicEnum.CurrentIndex = index;
                _stateNamesDynamicEnum.LastKnownDisplayName = stateState.LastKnownDisplayName;
            }

            SynchronizeStateOptions(true);
        }

        private int ResolveStateNamesUndoIndex(object undoState)
        {
            // Lets undo find where a snapshot's state sits now by its GUID; returns -1 when the
            // state is gone.
            if (undoState is StateNamesUndoState stateState &&
                TryGetStateIndex(stateState.StateGuid, out int index))
            {
                return index;
            }

            return -1;
        }

        private static Guid CreateUniqueStateGuid(ISet<Guid> usedGuids)
        {
            Guid stateGuid;

            // Loops until the set accepts the GUID, which also records it so later calls in the
            // same pass cannot reuse it.
            do
            {
                stateGuid = Guid.NewGuid();
            }
            while (!usedGuids.Add(stateGuid));

            return stateGuid;
        }

        private static DynamicEnum GetSerializedStateOptions(Spark.Json spark)
        {
            if (spark.Traits == null)
            {
                return null;
            }

            foreach (Elements.Common.TraitJson trait in spark.Traits)
            {
                // Uses the first trait labelled "Current State" and ignores the rest.
                if (trait?.Label == CURRENT_STATE_TRAIT_LABEL)
                {
                    return global::ValdeDor.Common.Utilities.Json.DeserializeValue<DynamicEnum>(trait.Json);
                }
            }

            return null;
        }

        private static IEnumerable<Behavior.Json> GetSerializedBehaviors(Spark.Json spark)
        {
            // Yields causes first, then effects, lazily; a null collection is skipped.
            if (spark.CauseInstances != null)
            {
                foreach (Cause.Json cause in spark.CauseInstances)
                {
                    yield return cause;
                }
            }

            if (spark.EffectInstances == null)
            {
                yield break;
            }

            foreach (Effect.Json effect in spark.EffectInstances)
            {
                yield return effect;
            }
        }

        private static bool IsMissingStateReference(
            DynamicEnum stateOptions,
            DynamicEnum stateReference)
        {
            // A behavior whose param holds no value is not counted as missing.
            if (stateReference == null)
            {
                return false;
            }

            // The state count comes from the display names when present, otherwise from the GUIDs,
            // otherwise 0.
            int stateCount = stateOptions.DisplayNames?.Count ?? stateOptions.OptionGuids?.Count ?? 0;

            // A reference with no GUID is missing only when states exist and its index is outside
            // them. For example, index 5 with 3 states is missing, while any index with 0 states
            // is not.
            if (stateReference.CurrentGuid == Guid.Empty)
            {
                return stateCount > 0 &&
                       (stateReference.CurrentIndex < 0 || stateReference.CurrentIndex >= stateCount);
            }

            if (stateOptions.OptionGuids == null)
            {
                return true;
            }

            int stateIndex = stateOptions.OptionGuids.IndexOf(stateReference.CurrentGuid);

            // A GUID that sits past the name count, in a GUID list longer than the names, also
            // counts as missing.
            return stateIndex < 0 || stateIndex >= stateCount;
        }

        private void SetCurrentStateIndex(int index, bool notifyStateChange)
        {
            // With no states the machine has no current state. A change is reported only if an
            // index or GUID was set before.
            if (_stateNamesListTrait.Count == 0)
            {
                bool stateChanged = _id != -1 ||
                    _stateNamesDynamicEnum.CurrentGuid != Guid.Empty;
                _id = -1;
                _stateNamesDynamicEnum.CurrentGuid = Guid.Empty;

                if (notifyStateChange && stateChanged)
                {
                    OnStateChange?.Invoke();
                }

                return;
            }

            ReconcileStateGuidCount();
            // Any requested index is clamped into the list before use, so -1 becomes 0 and Count
            // becomes Count − 1.
            index = UnityEngine.Mathf.Clamp(index, 0, _stateNamesListTrait.Count - 1);

            Guid stateGuid = _stateNamesDynamicEnum.OptionGuids[index];
            // Counts as a change when either the index or the GUID differs, so a different state
            // moved into the same index still notifies.
            bool changed = _id != index || _stateNamesDynamicEnum.CurrentGuid != stateGuid;
            _id = index;
            _stateNamesDynamicEnum.CurrentGuid = stateGuid;
            _stateNamesDynamicEnum.CurrentIndex = index;
            _stateNamesDynamicEnum.LastKnownDisplayName = _stateNamesListTrait[index];

            if (notifyStateChange && changed)
            {
                OnStateChange?.Invoke();
            }
        }

        private bool TryGetStateIndex(Guid stateGuid, out int index)
        {
            index = -1;

            // The empty GUID never resolves, even though it may appear in the list.
            if (stateGuid == Guid.Empty || _stateNamesDynamicEnum.OptionGuids == null)
            {
                return false;
            }

            index = _stateNamesDynamicEnum.OptionGuids.IndexOf(stateGuid);

            // A GUID found past the name count, in a GUID list longer than the names, is treated
            // as not found.
            return index >= 0 && index < _stateNamesListTrait.Count;
        }
    }
}
