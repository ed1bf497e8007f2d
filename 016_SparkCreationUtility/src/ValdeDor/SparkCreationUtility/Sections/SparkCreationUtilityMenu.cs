/*
 * Shows or hides the tab of a group of sections, and shows or hides the group's panel as that tab
 * is switched. Awake subscribes to every contained section. When a section is disabled and no
 * contained section is still enabled, the tab is hidden and switched off. Any other enable change
 * shows the tab again, and a forced enable switches the tab on.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.SparkCreationUtility.Sections {
    public class SparkCreationUtilityMenu : MonoBehaviour {
        [SerializeField]
        private Toggle tabToggle;
        [SerializeField]
        protected internal List<SparkCreationUtilitySection> ContainedSections;

        public void SetActive(bool isActive) {
            gameObject.SetActive(isActive);
        }

        private void Awake() {
            // The tab's on/off value drives this menu's own active state directly.
            tabToggle.onValueChanged.AddListener(gameObject.SetActive);

            foreach (var section in ContainedSections) {
                section.OnEnabledChanged += CheckIfAllMenuDisabled;
                section.OnForceEnabled += () => { tabToggle.isOn = true; };
            }
        }

        private void CheckIfAllMenuDisabled(bool isSectionEnabled) {
            if (!isSectionEnabled) {
                var allSectionsDisabled = ContainedSections.All(x => !x.IsEnabled);

                if (allSectionsDisabled) {
                    SetTabEnabled(false);
                    return;
                }
            }

            // Reached when a section is enabled, or when one is disabled while another stays
            // enabled.
            SetTabEnabled(true);
            
        }

        private void SetTabEnabled(bool isEnabled) {
            tabToggle.gameObject.SetActive(isEnabled);

            // A hidden tab that was on is switched off, and the group may then turn on another
            // toggle if it does not allow every toggle to be off.
            if (!isEnabled && tabToggle.isOn) {
                tabToggle.isOn = false;
                if (tabToggle.group != null) {
                    tabToggle.group.EnsureValidState();
                }
            }
        }
    }
}
