/*
 * Keeps a list of option strings, a CompDropdown widget and a DynamicEnum selection in step,
 * giving each option a Guid so the selection can follow an option by identity. A change to the
 * options trait reaches OnOptionsChanged, which edits the Guid list at the same positions. It then
 * reaches SynchronizeOptions, which repairs the Guids, copies the display names, picks an index,
 * repopulates the widget and selects. A user pick in the widget enters through
 * HandleSelectionChanged, and a chapter change resets the selection to the first option. Selection
 * changes raise the private SelectionChanged event that CauseOnDropdownChanged listens to, while
 * the nested effects edit options through the public methods and the undo hooks keep Guids tied to
 * restored options.
 */
namespace ValdeDor.Common.Assets.Types.Sparks.Symbols.Interactive
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;
    using ValdeDor.Common.Architecture.Entities;
    using ValdeDor.Common.Assets.Types.Chapters;
    using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
    using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
    using ValdeDor.Common.Assets.Types.Utilities;
    using ValdeDor.Common.Utilities;
    using UnityEngine;

    public class DropdownSymbol : Symbol
    {
        /// <summary>
        /// Text of the selected option, or empty when the list is empty; written only by
        /// SelectOption.
        /// </summary>
        public string OptionChosen;
        protected CompDropdown _compDropdown;

        /// <summary>
        /// Returned by reference from the Selected Option trait getter, so it is updated in place
        /// rather than replaced.
        /// </summary>
        private readonly DynamicEnum _selectedOption = new()
        {
            OptionGuids = new List<Guid>(),
        };

        private TraitList<string> _traitOptions;
        /// <summary>
        /// Guid current as of the last SelectOption; compared against to decide whether
        /// SelectionChanged should fire.
        /// </summary>
        private Guid _currentOptionGuid;
        /// <summary>
        /// True while SynchronizeOptions repopulates the widget, so HandleSelectionChanged ignores
        /// option callbacks raised during that time.
        /// </summary>
        private bool _synchronizingOptions;
        /// <summary>
        /// Private, but the nested cause class subscribes to it directly.
        /// </summary>
        private event Action SelectionChanged;

        /// <summary>
        /// These methods only edit the trait list; the Guid list and the widget follow through the
        /// CollectionChanged and ValueChanged handlers.
        /// </summary>
        public void AddOption(string option)
        {
            _traitOptions.Add(option);
        }
        public void RemoveOption(string option)
        {
            _traitOptions.Remove(option);
        }
        public void ClearOptions()
        {
            _traitOptions.Clear();
        }

        protected override void Initialize()
        {
            base.Initialize();

            _traitOptions = new TraitList<string>(label: "Options");
            // The undo hooks let the trait list save and restore an option's Guid and selection
            // state along with its text.
            _traitOptions.CaptureItemUndoState = CaptureOptionUndoState;
            _traitOptions.RestoreItemUndoState = RestoreOptionUndoState;
            _traitOptions.ResolveItemUndoIndex = ResolveOptionUndoIndex;
            _traitOptions.CollectionChanged += OnOptionsChanged;
            _traitOptions.ValueChanged += OnValueChanged;

            _compDropdown = Actor.AddComponent<CompDropdown>();
            // The widget reports user picks by index through OnOptionChanged.
            _compDropdown.OnOptionChanged += HandleSelectionChanged;

            AddTrait(typeof(DropdownSymbol), _traitOptions);
            AddTrait(typeof(DropdownSymbol), new TraitAnonymous<DynamicEnum>(
                label: "Selected Option",
                delGet: () => _selectedOption,
                delSet: SetSelectedOption
            ));

            var fontComps = _compDropdown.FontTextComponents;
            var traitFontSize = new TraitFontSize(this, fontComps);
            // Font size changes are pushed to the widget as well as to the text components it
            // exposes.
            traitFontSize.OnValueChanged += _compDropdown.OnFontSizeChanged;
            AddTrait(typeof(DropdownSymbol), traitFontSize);

            var traitFontSizeAuto = new TraitFontSizeAuto(this, fontComps);
            traitFontSizeAuto.OnValueChanged += _compDropdown.OnFontSizeChanged;
            AddTrait(typeof(DropdownSymbol), traitFontSizeAuto);

            AddEffectDefinition<EffectAddDropdownOption>();
            AddEffectDefinition<EffectRemoveDropdownOption>();
            AddEffectDefinition<EffectClearDropdownOptions>();
            AddCauseDefinition<CauseOnDropdownChanged>();
            // Removed again in DeInitialize so the singleton holds no handler to this symbol
            // afterwards.
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone += HandleChapterChanged;
        }

        private void HandleChapterChanged(object sender, Chapter e)
        {
            // Selects the first option, or none if the list is empty, and raises SelectionChanged
            // when the Guid differs.
            SelectOption(0, true);
        }

        protected override void DeInitialize()
        {
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone -= HandleChapterChanged;
            _traitOptions.CollectionChanged -= OnOptionsChanged;
            _traitOptions.ValueChanged -= OnValueChanged;
            // Guarded so teardown still unsubscribes the base when the component reference is
            // missing.
            if (_compDropdown != null)
            {
                _compDropdown.OnOptionChanged -= HandleSelectionChanged;
            }
            base.DeInitialize();
        }

        /// <summary>
        /// Reacts to a value change of the whole list by re-fitting the Guids and the widget,
        /// without per-item Guid edits.
        /// </summary>
        private void OnValueChanged(ObservableCollection<string> options)
        {
         
            SynchronizeOptions();
        }


        /// <summary>
        /// Mirrors each change at the same index in the Guid list so existing options keep their
        /// Guids; for example, inserting one item at index 1 into [g0, g1] gives [g0, new, g1].
        /// </summary>
        private void OnOptionsChanged(object sender, NotifyCollectionChangedEventArgs changedEventArgs)
        {
            var optionGuids = _selectedOption.OptionGuids;

            switch (changedEventArgs.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    for (int i = 0; i < changedEventArgs.NewItems.Count; i++)
                    {
                        optionGuids.Insert(changedEventArgs.NewStartingIndex + i, Guid.NewGuid());
                    }
                    break;

                // Only one Guid is moved, from OldStartingIndex to NewStartingIndex.
                case NotifyCollectionChangedAction.Move:
                    Debug.Log("Moving");
                    var movedGuid = optionGuids[changedEventArgs.OldStartingIndex];
                    optionGuids.RemoveAt(changedEventArgs.OldStartingIndex);
                    optionGuids.Insert(changedEventArgs.NewStartingIndex, movedGuid);
                    break;

                // Removing repeatedly at the same start index drops the whole removed run, since
                // later entries shift down after each removal.
                case NotifyCollectionChangedAction.Remove:
                    for (int i = 0; i < changedEventArgs.OldItems.Count; i++)
                    {
                        optionGuids.RemoveAt(changedEventArgs.OldStartingIndex);
                    }
                    break;

                case NotifyCollectionChangedAction.Reset:
                    optionGuids.Clear();
                    break;
            }

            // Every action ends in a full sync; Replace has no case, so a replaced option keeps
            // the Guid already at its position.
            SynchronizeOptions();
        }

        /// <summary>
        /// Fits the Guids to the options: trims surplus, appends missing, and replaces empty or
        /// repeated ones, so [g1, g1, Empty] for three options becomes [g1, new, new].
        /// </summary>
        private void SynchronizeOptions(bool notifySelectionChange = true)
        {
            _selectedOption.OptionGuids ??= new List<Guid>();

            var optionGuids = _selectedOption.OptionGuids;

            while (optionGuids.Count > _traitOptions.Count)
            {
                optionGuids.RemoveAt(optionGuids.Count - 1);
            }

            var seenGuids = new HashSet<Guid>();
            for (int i = 0; i < _traitOptions.Count; i++)
            {
                if (i == optionGuids.Count)
                {
                    optionGuids.Add(Guid.NewGuid());
                }

                if (optionGuids[i] == Guid.Empty || !seenGuids.Add(optionGuids[i]))
                {
                    optionGuids[i] = Guid.NewGuid();
                    seenGuids.Add(optionGuids[i]);
                }
            }

            // Display names are rewritten only when they differ in content or order.
            if (!_selectedOption.DisplayNames.SequenceEqual(_traitOptions))
            {
                _selectedOption.DisplayNames.Clear();
                foreach (var option in _traitOptions)
                {
                    _selectedOption.DisplayNames.Add(option);
                }
            }

            // Uses the index TryGetOptionIndex reports for CurrentGuid if it succeeds; otherwise
            // CurrentIndex when no Guid is set, else 0.
            var selectedIndex = _selectedOption.TryGetOptionIndex(_selectedOption.CurrentGuid, out var currentIndex)
                ? currentIndex
                : _selectedOption.CurrentGuid == Guid.Empty
                    ? _selectedOption.CurrentIndex
                    : 0;

            // The flag is set around populate and select and cleared in finally even if either
            // throws, so a later user pick is not ignored.
            _synchronizingOptions = true;
            try
            {
                _compDropdown.PopulateDropdown(_traitOptions.ToArray());
                SelectOption(selectedIndex, notifySelectionChange);
            }
            finally
            {
                _synchronizingOptions = false;
            }
        }

        /// <summary>
        /// Copies an incoming DynamicEnum into the held instance rather than replacing it; null is
        /// ignored, and a null or empty incoming Guid list leaves the existing Guids.
        /// </summary>
        private void SetSelectedOption(DynamicEnum value)
        {
            var previousOptionGuid = _currentOptionGuid;

            if (!ReferenceEquals(value, _selectedOption))
            {
                if (value == null)
                {
                    return;
                }

                if (value.OptionGuids != null && value.OptionGuids.Count > 0)
                {
                    _selectedOption.OptionGuids = new List<Guid>(value.OptionGuids);
                }

                _selectedOption.CurrentIndex = value.CurrentIndex;
                _selectedOption.CurrentGuid = value.CurrentGuid;
                _selectedOption.LastKnownDisplayName = value.LastKnownDisplayName;
            }

            // Synced silently so at most one SelectionChanged is raised below, judged against the
            // Guid held before the call.
            SynchronizeOptions(notifySelectionChange: false);

            if (previousOptionGuid != _selectedOption.CurrentGuid)
            {
                SelectionChanged?.Invoke();
            }
        }

        private void HandleSelectionChanged(int index)
        {
            // Ignores widget callbacks raised during synchronization.
            if (_synchronizingOptions)
            {
                return;
            }

            SelectOption(index, notifySelectionChange: true);
        }

        /// <summary>
        /// Clamps into range: with 3 options an index of 5 becomes 2 and -1 becomes 0; with no
        /// options it becomes -1, which clears the Guid and the display name.
        /// </summary>
        private void SelectOption(int index, bool notifySelectionChange)
        {
            var previousOptionGuid = _currentOptionGuid;

            index = _traitOptions.Count == 0 ? -1 : Mathf.Clamp(index, 0, _traitOptions.Count - 1);

            _selectedOption.CurrentIndex = index;
            if (index < 0)
            {
                _selectedOption.CurrentGuid = Guid.Empty;
                _selectedOption.LastKnownDisplayName = string.Empty;
            }
            OptionChosen = index < 0 ? string.Empty : _traitOptions[index];
            _currentOptionGuid = _selectedOption.CurrentGuid;
            _compDropdown.SelectOption(index, invokeWithoutNotify: true);

            // Raised only when requested and when the Guid differs from the one recorded at the
            // previous selection.
            if (notifySelectionChange && previousOptionGuid != _selectedOption.CurrentGuid)
            {
                SelectionChanged?.Invoke();
            }
        }

        /// <summary>
        /// Records the option's Guid and whether it was the selected one, so undo can restore both
        /// identity and selection.
        /// </summary>
        private object CaptureOptionUndoState(int index)
        {
            var guid = _selectedOption.OptionGuids[index];
            return new OptionUndoState(guid, wasSelected: guid == _selectedOption.CurrentGuid);
        }

        private void RestoreOptionUndoState(int index, object undoState)
        {
            // Ignores states not made by CaptureOptionUndoState and indexes outside the current
            // list.
            if (undoState is not OptionUndoState optionState || index < 0 || index >= _traitOptions.Count)
            {
                return;
            }

            // If that Guid already sits at another position, the restore is skipped so no Guid
            // appears twice.
            if (_selectedOption.TryGetOptionIndex(optionState.Guid, out var currentIndex) && currentIndex != index)
            {
                return;
            }

            _selectedOption.OptionGuids[index] = optionState.Guid;
            if (optionState.WasSelected)
            {
                _selectedOption.CurrentGuid = optionState.Guid;
            }

            // The sync re-derives the selected index from the possibly restored CurrentGuid.
            SynchronizeOptions();
        }

        /// <summary>
        /// Returns the current position of a captured option's Guid, or -1 when the state is
        /// foreign or the Guid is gone.
        /// </summary>
        private int ResolveOptionUndoIndex(object undoState)
        {
            if (undoState is not OptionUndoState optionState ||
                !_selectedOption.TryGetOptionIndex(optionState.Guid, out var currentIndex))
            {
                return -1;
            }

            return currentIndex;
        }

        private sealed class OptionUndoState
        {
            public readonly Guid Guid;
            public readonly bool WasSelected;

            public OptionUndoState(Guid guid, bool wasSelected)
            {
                Guid = guid;
                WasSelected = wasSelected;
            }
        }

        [Guid("cea216c5-6915-45c1-9a1f-734c731e8679")]
        internal class CauseOnDropdownChanged : Cause
        {
            private readonly DropdownSymbol _dropdownSymbol;

            /// <summary>
            /// Binds only to a DropdownSymbol; on any other spark it stays unbound and never fires.
            /// </summary>
            public CauseOnDropdownChanged(Spark spark) : base(spark)
            {
                if (spark is not DropdownSymbol dropdown)
                {
                    return;
                }

                _dropdownSymbol = dropdown;
                _dropdownSymbol.SelectionChanged += Invoke;
            }

            public override void Destroy()
            {
                if (_dropdownSymbol != null)
                {
                    _dropdownSymbol.SelectionChanged -= Invoke;
                }

                base.Destroy();
            }

            private void Invoke()
            {
                // Output 0 fires with the dropdown as the spark.
                InvokeOutput(_dropdownSymbol, 0);
            }
        }

        [Guid("1f72f622-e61e-4662-bcfd-de83dae55cb6")]
        internal class EffectAddDropdownOption : Effect
        {
            internal DropdownSymbol _dropdownSymbol;

            public EffectAddDropdownOption(Spark spark) : base(spark, 1, new Param<string>("Option Name"))
            {
                if (spark is not DropdownSymbol dropdown)
                {
                    return;
                }

                _dropdownSymbol = dropdown;
            }
            /// <summary>
            /// A null or empty name stops the effect, and output 0 is not fired.
            /// </summary>
            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                var optionName = @params[0].GetValue<string>();
                if (string.IsNullOrEmpty(optionName))
                {
                    return;
                }

                _dropdownSymbol.AddOption(optionName);
                InvokeOutput(invoker, 0);
            }
        }

        [Guid("9f530c28-e0f6-4e8d-8274-81dcaf4eb444")]
        internal class EffectRemoveDropdownOption : Effect
        {
            internal DropdownSymbol _dropdownSymbol;

            public EffectRemoveDropdownOption(Spark spark) : base(spark, 1, new Param<string>("Option Name"))
            {
                if (spark is not DropdownSymbol dropdown)
                {
                    return;
                }
                _dropdownSymbol = dropdown;
            }
            /// <summary>
            /// As with adding, a null or empty name stops the effect before any output fires.
            /// </summary>
            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                var optionName = @params[0].GetValue<string>();
                if (string.IsNullOrEmpty(optionName))
                {
                    return;
                }

                _dropdownSymbol.RemoveOption(optionName);
                InvokeOutput(invoker, 0);
            }
        }

        [Guid("b6b61bc1-21c1-4245-a7a5-8a20eb57e515")]
        internal class EffectClearDropdownOptions : Effect
        {
            internal DropdownSymbol _dropdownSymbol;
            public EffectClearDropdownOptions(Spark spark) : base(spark, 1)
            {
                if (spark is not DropdownSymbol dropdown)
                {
                    return;
                }

                _dropdownSymbol = dropdown;

            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Output 0 fires to the invoker after the options are cleared.
                _dropdownSymbol.ClearOptions();
                InvokeOutput(invoker, 0);
            }
        }


        /// <summary>
        /// Rebuilds the list one item at a time, so the clear and each add go through the same
        /// change handlers as the public methods.
        /// </summary>
        protected void SetDropdownOptions(List<string> value)
        {
            _traitOptions.Clear();
            foreach (var item in value)
            {
                _traitOptions.Add(item);
            }
        }

    }
}
