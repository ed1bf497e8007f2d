/*
 * A parameter control that shows a SparkPtr value as a dropdown: an empty first entry followed by
 * the loaded sparks that pass a filter. Bind takes the filter from a SparkFilterParam wrapped in a
 * ParamSync, or accepts every spark otherwise, and rebuilds before binding. UpdateTarget turns a
 * user pick into a SparkPtr raised through UIValueChanged. UpdateUI maps the bound value back to
 * an option. Poll and spark renames rebuild the options and re-sync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.ParamControls;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace ValdeDor.Common.Utilities.UI.AssetControls
{
    [RequireComponent(typeof(UGUIWrappers.TextDropdown))]
    public class SparkControl : ParamControl<SparkPtr>, IPoll
    {
        private UGUIWrappers.TextDropdown dropdown;
        private readonly UnityEvent<SparkPtr> uiValueChanged = new UnityEvent<SparkPtr>();
        private readonly List<Spark> options = new List<Spark>();
        /// <summary>
        /// Stays null until Bind runs. Rebuild treats null as accepting every spark, so a Poll
        /// before Bind lists all of them.
        /// </summary>
        private Predicate<Spark> filter;

        public override UnityEvent<SparkPtr> UIValueChanged => uiValueChanged;

        protected override void Awake()
        {
            base.Awake();
            dropdown = GetComponent<UGUIWrappers.TextDropdown>();
            dropdown.PropertyChanged += UpdateTarget;
        }
        
        public override void Bind(IBindableParam target)
        {
            if (target is ParamSync<SparkPtr> paramSync && paramSync.Target is SparkFilterParam filterParam)
            {
                filter = filterParam.Filter;
            }
            else
            {
                filter = _ => true;
            }
            
            // Runs before base.Bind so the options already exist when the bound value is first
            // mapped onto them.
            Rebuild();
            base.Bind(target);
        }

        public override void Unbind()
        {
            UnsubscribeFromNameChanges();
            base.Unbind();
        }

        protected override void UpdateUI(object sender, EventArgs args)
        {
            var value = (Spark) Target.GetValue<SparkPtr>();
            
            // Find the index of the spark in the options list
            int index = options.FindIndex(spark => spark == value);
            
            // Update the dropdown value to match the index
            dropdown.SetValueWithoutNotify(index + 1);
        }
        
        private void UpdateTarget(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(UGUIWrappers.TextDropdown.Value)) return;
            // -1 because the first option in the dropdown is empty
            int index = dropdown.Value - 1;

            if (index < 0)
            {
                // The empty entry becomes a pointer with Guid.Empty.
                uiValueChanged.Invoke(new SparkPtr
                {
                    Guid = Guid.Empty
                });
                return;
            }
            
            // Keeps the index within the options. Example: Value 5 with three options gives index
            // 4, which clamps to 2.
            index  = Math.Clamp(index, 0, options.Count - 1);
            var sparkPtr = (SparkPtr)options[index];
            uiValueChanged.Invoke(sparkPtr);
        }

        /// <summary>
        /// Polling rebuilds from the loaded sparks and re-syncs the dropdown to the bound value.
        /// </summary>
        public void Poll()
        {
            Rebuild();
            // UpdateUI reads Target, so the re-sync is skipped while unbound.
            if (Target != null) UpdateUI(this, EventArgs.Empty);
        }

        /// <summary>
        /// Spark PropertyChanged handler; it reacts only to renames.
        /// </summary>
        private void Rebuild(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(Spark.NameInstance)) return;
            Rebuild();
            if (Target != null) UpdateUI(this, EventArgs.Empty);
        }

        private void Rebuild()
        {
            dropdown.TextValues.Clear();
            dropdown.TextValues.Add("");
            
            // Runs before options.Clear so the old sparks lose this handler. Otherwise they would
            // keep triggering rebuilds.
            UnsubscribeFromNameChanges();
            options.Clear();
            foreach (var asset in AssetCache.Instance.LoadedSparks)
            {
                if (filter == null || filter(asset)) options.Add(asset);
            }
            foreach (var asset in options)
            {
                dropdown.TextValues.Add(asset.NameInstance);
                asset.PropertyChanged += Rebuild;
            }
        }
        
        private void UnsubscribeFromNameChanges()
        {
            foreach (var asset in options)
            {
                asset.PropertyChanged -= Rebuild;
            }
        }
    }
}
