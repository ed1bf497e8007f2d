/*
 * Lets the user pick a Datum for a DatumPtr parameter from a TextDropdown that lists every Datum
 * among the loaded sparks after one blank entry. Dropdown index 0 means no datum, and index n+1 is
 * the nth Datum in LoadedDatums order; FindIndex and GetDatum walk that same order to translate
 * both ways. A name change on any loaded Datum rebuilds the labels through a PropertyChanged
 * subscription. Bind creates that subscription, Unbind removes it, and Poll renews it around a
 * rebuild.
 */
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.ParamControls;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using UnityEngine;
using UnityEngine.Events;

namespace ValdeDor.Common.Utilities.UI.AssetControls
{
    [RequireComponent(typeof(TextDropdown))]
    public class DatumControl : ParamControl<DatumPtr>, IPoll
    {
        private readonly UnityEvent<DatumPtr> uiValueChanged = new UnityEvent<DatumPtr>();
        public override UnityEvent<DatumPtr> UIValueChanged => uiValueChanged;

        private TextDropdown dropdown;

        /// <summary>
        /// Holds sparks of every kind; LoadedDatums filters it down to Datum instances.
        /// </summary>
        private IReadOnlyList<Spark> LoadedSparks => Singleton<StateManager>.Instance.Assets.LoadedSparks;

        protected override void Awake()
        {
            base.Awake();
            dropdown = GetComponent<TextDropdown>();
            // Subscribed in Awake rather than in Bind, so dropdown selections raise UIValueChanged
            // whether or not a target is bound.
            dropdown.PropertyChanged += UpdateTarget;
        }

        public override void Bind(IBindableParam target)
        {
            RebuildNamesList();
            base.Bind(target);
            // Without a target the label falls back to the Datum type name; otherwise the target's
            // Label is passed as the name.
            string toBeCreatedType = target == null ? nameof(Datum) : target.Label;
            if (displayNameComponent)
            {
                displayNameComponent.text = DisplayNameUtility.GetDisplayName(typeof(Datum), toBeCreatedType);
            }
            SubscribeToNameChanges();
        }

        public override IEnumerable<string> GetKeywords()
        {
            yield return DisplayNameUtility.GetDisplayName(typeof(Datum));
            yield return nameof(Datum);

            foreach (string keyword in base.GetKeywords())
            {
                yield return keyword;
            }
        }

        public override void Unbind()
        {
            UnsubscribeFromNameChanges();
            base.Unbind();
        }

        protected override void UpdateUI(object sender, EventArgs args)
        {
            Datum value = Target.GetValue<DatumPtr>();
            int index = FindIndex(value);
            // The +1 skips the blank entry. Example: the third datum (index 2) selects entry 3,
            // and a value that is not loaded gives -1 + 1 = 0, the blank entry.
            dropdown.SetValueWithoutNotify(index + 1);
        }

        private void UpdateTarget(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(UGUIWrappers.TextDropdown.Value))
            {
                return;
            }

            // Reverses the offset: entry 0 becomes -1 and clears the parameter, and entry 3
            // becomes datum index 2.
            int index = dropdown.Value - 1;
            if (index < 0)
            {
                // A pointer with an empty Guid is how this control writes "no datum".
                uiValueChanged.Invoke(new DatumPtr { Guid = Guid.Empty });
                return;
            }

            Datum value = GetDatum(index);
            uiValueChanged.Invoke(value);
        }
        
        public void Poll()
        {
            // Removing and then re-adding the handlers on the current datums keeps each datum at
            // one handler instead of gaining another on every poll.
            UnsubscribeFromNameChanges();
            RebuildNamesList();
            // Without a target the labels are still refreshed, but nothing is reselected or
            // subscribed.
            if (Target != null)
            {
                UpdateUI(this, EventArgs.Empty);
                SubscribeToNameChanges();
            }
        }

        private void RebuildNamesList(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(Spark.NameInstance))
            {
                // We only rebuild when the name changes
                return;
            }

            RebuildNamesList();
        }

        private void RebuildNamesList()
        {
            dropdown.TextValues.Clear();
            // The empty string at index 0 is the "no datum" entry that the ±1 offsets above
            // account for.
            dropdown.TextValues.Add("");
            foreach (Datum datum in LoadedDatums())
            {
                dropdown.TextValues.Add(datum.NameInstance);
            }
        }

        private void SubscribeToNameChanges()
        {
            foreach (Datum datum in LoadedDatums())
            {
                datum.PropertyChanged += RebuildNamesList;
            }
        }

        private void UnsubscribeFromNameChanges()
        {
            foreach (Datum datum in LoadedDatums())
            {
                datum.PropertyChanged -= RebuildNamesList;
            }
        }

        private IEnumerable<Datum> LoadedDatums()
        {
            foreach (Spark spark in LoadedSparks)
            {
                if (spark is Datum datum)
                {
                    yield return datum;
                }
            }
        }

        /// <summary>
        /// Counts positions among datums only, not among all sparks, so the result lines up with
        /// the dropdown entries after the blank one; -1 means not loaded.
        /// </summary>
        private int FindIndex(Datum value)
        {
            int index = 0;
            foreach (Datum datum in LoadedDatums())
            {
                if (datum == value)
                {
                    return index;
                }

                index++;
            }

            return -1;
        }

        /// <summary>
        /// Returns null when the index runs past the last loaded datum.
        /// </summary>
        private Datum GetDatum(int index)
        {
            int currentIndex = 0;
            foreach (Datum datum in LoadedDatums())
            {
                if (currentIndex == index)
                {
                    return datum;
                }

                currentIndex++;
            }

            return null;
        }
    }
}
