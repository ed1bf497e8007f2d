using System;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.SparkCreationUtility.Sections {
    /// <summary>
    /// Base for dialog sections: subscribes to dialog events and hides itself while disabled.
    /// </summary>
    public abstract class SparkCreationUtilitySection : MonoBehaviour {
        [HideInInspector]
        public Action<bool> OnEnabledChanged;
        [HideInInspector]
        public Action OnForceEnabled;
        [SerializeField]
        protected SparkifyDialog _window = null;
        [SerializeField]
        [Tooltip("An optional toggle to show/hide this section")]
        protected Toggle tabToggle;

        protected abstract void OnSparkTypeLoaded(Type typeLoaded);
        protected abstract void OnBatchModeChanged(bool isBatchMode);
        protected abstract SparkCreationUtility.Utilities.SparkBuildResult OnSparkBuild(SparkifyDialog window);
        protected abstract void OnSparkLoaded(ValdeDor.Common.Assets.Types.Sparks.Spark spark);
        protected abstract void OnTemplateLoaded(SparkCreationUtility.Utilities.TemplateMetadata metadata);

        public bool IsTabControlled => tabToggle != null;
        /// <summary>
        /// True when the object is this section, its ancestor or descendant, or the same for its
        /// tab toggle.
        /// </summary>
        public bool IsRepresentedBy(GameObject sectionEntry) {
            if (sectionEntry == null) {
                return false;
            }
            if (sectionEntry == gameObject) {
                return true;
            }
            
            // Check if the object is below this object in the hierarchy that the object at the end of the chain
            // belongs to this unit in some way  
            if (sectionEntry.transform.IsChildOf(transform) || transform.IsChildOf(sectionEntry.transform)) {
                return true;
            }

            // Now check if the object is linked to a section. Sections may describe children as they are organized
            // for maintenance purposes not for organization purposes
            if (tabToggle == null) {
                return false;
            }
            var tabObj = tabToggle.gameObject;

            return sectionEntry == tabObj || sectionEntry.transform.IsChildOf(tabObj.transform) ||
                   tabObj.transform.IsChildOf(sectionEntry.transform);
        }

        private bool _isEnabled = true;
        public bool IsEnabled {
            get => _isEnabled;
            // Setting the same value does nothing, so listeners hear only real changes.
            protected set {
                if (_isEnabled == value)
                    return;

                _isEnabled = value;
                gameObject.SetActive(value && (tabToggle == null || tabToggle.isOn));
                OnEnabledChanged?.Invoke(value);
            }
        }

        protected virtual void Awake() {
            if (_window == null) {
                // Falls back to the parent dialog when none is assigned; the subscriptions below
                // need a dialog.
                _window = GetComponentInParent<SparkifyDialog>();
            }

            // Hook into the events in the dialog so the sections can handle updates for their linked fields
            _window.OnSparkTypeLoaded += OnSparkTypeLoaded;
            _window.OnBuildSpark += window => OnSparkBuild(window);
            _window.OnSparkLoaded += OnSparkLoaded;
            _window.OnTemplateLoaded += OnTemplateLoaded;
            _window.OnBatchModeChanged += OnBatchModeChanged;

            if (tabToggle != null) {
                tabToggle.onValueChanged.AddListener(SetActiveFromTab);
                // A disabled section hides its tab and turns it off, so the tab can't leave a
                // disabled section shown.
                OnEnabledChanged += isEnabled => {
                    tabToggle.gameObject.SetActive(isEnabled);
                    if (tabToggle.isOn && !isEnabled) {
                        tabToggle.isOn = false;
                    }
                };
            }

            // Applies the current batch mode at once, since the change event may already have
            // fired.
            OnBatchModeChanged(_window.IsBatchMode);
        }

        private void SetActiveFromTab(bool isActive) {
            // Deactivating always passes, but a tab can't reopen a section that is disabled.
            if (isActive && !_isEnabled) {
                return;
            }
            
            SetActive(isActive);
        }

        protected virtual void SetActive(bool isActive)
        {
            gameObject.SetActive(isActive);
        }
        
        protected virtual void Enable() {
            IsEnabled = true;
        }

        /// Some systems may not want to be run in batch mode. However, an unselected unit should be able to
        /// enable all sections it requires.
        protected void ForceEnable() {
            OnForceEnabled?.Invoke();
            IsEnabled = true;
        }

        public void Activate() {
            if (tabToggle == null) {
                SetActive(true);
                return;
            }

            if (tabToggle.isOn) {
                SetActive(true);
                return;
            }

            // Switching the tab on activates the section through SetActiveFromTab, keeping tab and
            // section in step.
            tabToggle.isOn = true;
        }

        protected internal virtual void Disable() {
            IsEnabled = false;
        }
    }
}
