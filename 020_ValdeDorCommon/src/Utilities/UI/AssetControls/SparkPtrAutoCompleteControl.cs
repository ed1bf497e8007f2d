/*
 * Edits a SparkPtr parameter through a SparkAutoComplete. A filter is used only when the target is
 * a ParamSync<SparkPtr> wrapping a SparkFilterParam; otherwise every spark is allowed. UpdateUI
 * shows the pointer's GUID, and Poll refreshes it when a target exists. Picks and clears raise
 * UIValueChanged with the converted spark or SparkPtr.Empty. Each such change is bracketed by
 * GetInitialValue before and RecordChange after.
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
    public class SparkPtrAutoCompleteControl : ParamControl<SparkPtr>, IPoll
    {
        [SerializeField] private SparkAutoComplete _sparkAutoComplete;

        private readonly UnityEvent<SparkPtr> _uiValueChanged = new UnityEvent<SparkPtr>();
        private bool _isUpdatingTarget;

        public override UnityEvent<SparkPtr> UIValueChanged => _uiValueChanged;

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
            // The property pattern matches only a ParamSync whose Target is a SparkFilterParam;
            // any other target passes null, which selects the include-all filter.
            _sparkAutoComplete.SetFilter(
                target is ParamSync<SparkPtr> { Target: SparkFilterParam filterParam }
                    ? filterParam.Filter
                    : null);
            base.Bind(target);
        }

        protected override void UpdateUI(object sender, EventArgs args)
        {
            // The guard stops the echo while a pick or clear is being written, and skips a missing
            // or inactive autocomplete.
            if (_isUpdatingTarget || !_sparkAutoComplete || !_sparkAutoComplete.isActiveAndEnabled)
                return;

            // Target must be bound here; Poll checks it before calling.
            var sparkPtr = Target.GetValue<SparkPtr>();
            _sparkAutoComplete.SetSelectedSpark(sparkPtr.Guid);
        }

        public void Poll()
        {
            if (Target != null)
                UpdateUI(this, EventArgs.Empty);
        }

        private void UpdateTarget(Spark spark)
        {
            _isUpdatingTarget = true;
            try
            {
                // GetInitialValue must run before the value event and RecordChange after it, so
                // the change sits between them.
                GetInitialValue();
                _uiValueChanged.Invoke((SparkPtr)spark);
                RecordChange();
            }
            finally
            {
                _isUpdatingTarget = false;
            }
        }

        private void ClearTarget()
        {
            _isUpdatingTarget = true;
            try
            {
                GetInitialValue();
                // A clear sends SparkPtr.Empty rather than a null spark.
                _uiValueChanged.Invoke(SparkPtr.Empty);
                RecordChange();
            }
            finally
            {
                _isUpdatingTarget = false;
            }
        }
    }
}
