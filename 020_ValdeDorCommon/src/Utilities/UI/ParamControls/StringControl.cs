/*
 * Edits a string parameter through a TextMeshPro input field. Each text change is reported, and
 * the start and end of an edit are marked when the field is selected and when editing ends.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.Layout;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
    public class StringControl : ParamControl<string>
    {
        [SerializeField] private TMP_InputField input;
        /// <summary>
        /// The field's own event is exposed, so every keystroke counts as a UI change, not only the
        /// committed text.
        /// </summary>
        public override UnityEvent<string> UIValueChanged => input.onValueChanged;

        protected override void Awake()
        {
            base.Awake();
            input.onSelect.AddListener((_) => GetInitialValue());
            input.onEndEdit.AddListener((_) => RecordChange());
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            input.onSelect.RemoveListener((_) => GetInitialValue());
            input.onEndEdit.RemoveListener((_) => RecordChange());
        }

        public void UpdateUI(string text)
        {
            input.SetTextWithoutNotify(text);
        }

        protected override void UpdateUI(object sender, System.EventArgs args)
        {
            input.SetTextWithoutNotify(Target.GetValue<string>());
        }

        /// <summary>
        /// Adds the parameter's current text to the inherited keywords; when unbound, only the
        /// inherited keywords are returned.
        /// </summary>
        public override IEnumerable<string> GetKeywords()
        {
            foreach (var keyword in base.GetKeywords())
                yield return keyword;

            if (Target == null) yield break;
            yield return Target.GetValue<string>();
        }
    }
}
