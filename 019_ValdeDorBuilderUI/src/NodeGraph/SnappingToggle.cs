/*
 * Keeps a Toggle and the shared grid's IsSnapOn flag in sync both ways. Turning the toggle writes
 * the flag, and a change to that grid property is written back to the toggle.
 */
using System.ComponentModel;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Builder.UI.NodeGraph {
    [RequireComponent(typeof(Toggle))]
    public class SnappingToggle : UIBehaviour {
        private Toggle toggle;
        protected override void Awake() {
            base.Awake();
            toggle = GetComponent<Toggle>();
            // SetIsOnWithoutNotify keeps onValueChanged from firing, so syncing from the grid
            // doesn't call SetSnapping and write the same value back.
            toggle.SetIsOnWithoutNotify(UIData.Instance.Grid.IsSnapOn);
            toggle.onValueChanged.AddListener(SetSnapping);
            UIData.Instance.Grid.PropertyChanged += UpdateUI;
        }
        protected override void OnDestroy() {
            UIData.Instance.Grid.PropertyChanged -= UpdateUI;
            toggle.onValueChanged.RemoveListener(SetSnapping);
            base.OnDestroy();
        }
        private void SetSnapping(bool value) {
            UIData.Instance.Grid.IsSnapOn = value;
        }
        private void UpdateUI(object sender, PropertyChangedEventArgs e) {
            // Changes to other grid properties leave the toggle alone.
            if (e.PropertyName != nameof(UIGrid.IsSnapOn)) { return; }
            toggle.SetIsOnWithoutNotify(UIData.Instance.Grid.IsSnapOn);
        }
    }
}
