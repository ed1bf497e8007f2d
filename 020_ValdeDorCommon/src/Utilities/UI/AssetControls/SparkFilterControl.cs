/*
 * Edits a SparkFilterParam through a SparkAutoComplete. Bind and Poll push the param's Filter into
 * the autocomplete, and UpdateUI shows the param's GUID. When the user picks or clears a spark,
 * the param is updated with TrySetValue. UIValueChanged is raised only when that call returns
 * true. _isUpdatingTarget keeps UpdateUI from writing back into the autocomplete while the target
 * is being changed.
 */
using System;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Utilities.UI.AssetControls;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.ParamControls;
using UnityEngine;
using UnityEngine.Events;

namespace ValdeDor.Common.Utilities.UI.AssetControls
{
    public class SparkFilterControl : ParamControl<SparkFilterParam>, IPoll
    {
        [SerializeField] private SparkAutoComplete _sparkAutoComplete;

        private readonly UnityEvent<SparkFilterParam> _uiValueChanged = new UnityEvent<SparkFilterParam>();
        private bool _isUpdatingTarget;

        public override UnityEvent<SparkFilterParam> UIValueChanged => _uiValueChanged;

        /// <summary>
        /// This is null when no target is bound.
        /// </summary>
        private SparkFilterParam FilterParam => Target?.GetValue<SparkFilterParam>();

        protected override void Awake()
        {
            base.Awake();
            _sparkAutoComplete.OnSparkSelected += UpdateTarget;
            _sparkAutoComplete.OnSparkCleared += ClearTarget;
        }

        protected override void OnDestroy()
        {
            _sparkAutoComplete.OnSparkSelected -= UpdateTarget;
            _sparkAutoComplete.OnSparkCleared -= ClearTarget;
            base.OnDestroy();
        }

        public override void Bind(IBindableParam target)
        {
            var filterParam = target?.GetValue<SparkFilterParam>();
            // The filter is applied before base.Bind; a null param gives the include-all filter.
            _sparkAutoComplete.SetFilter(filterParam?.Filter);
            base.Bind(target);
        }

        protected override void UpdateUI(object sender, EventArgs args)
        {
            // Skips updates made while this control writes the target, and skips a missing or
            // inactive autocomplete.
            if (_isUpdatingTarget || !_sparkAutoComplete || !_sparkAutoComplete.isActiveAndEnabled)
                return;

            var filterParam = FilterParam;
            // With no param, Guid.Empty is passed to the autocomplete.
            var guid = filterParam == null ? Guid.Empty : filterParam.Value.Guid;
            _sparkAutoComplete.SetSelectedSpark(guid);
        }

        public void Poll()
        {
            var filterParam = FilterParam;
            if (filterParam == null)
                return;

            // Polling reapplies the filter each time, but SetFilter returns early for an equal
            // delegate, so the options rebuild only when the filter changes.
            _sparkAutoComplete.SetFilter(filterParam.Filter);
            UpdateUI(this, EventArgs.Empty);
        }

        private void UpdateTarget(Spark spark)
        {
            var filterParam = FilterParam;
            if (filterParam == null)
                return;

            _isUpdatingTarget = true;
            try
            {
                // A rejected value raises no event.
                if (filterParam.TrySetValue(spark))
                    _uiValueChanged.Invoke(filterParam);
            }
            finally
            {
                _isUpdatingTarget = false;
            }
        }

        private void ClearTarget()
        {
            var filterParam = FilterParam;
            if (filterParam == null)
                return;

            _isUpdatingTarget = true;
            try
            {
                // The cast selects the Spark overload of TrySetValue.
                if (filterParam.TrySetValue((Spark)null))
                    _uiValueChanged.Invoke(filterParam);
            }
            finally
            {
                _isUpdatingTarget = false;
            }
        }
    }
}
