/*
 * Binds to the inspector's string control labelled "Instance Name" and sets its input field's
 * character limit from SparkInstanceNameInputPolicy for the current value. The search is deferred
 * to the end of the frame and rescheduled on enable and whenever children change, with at most one
 * pending coroutine. Select, end-edit and target-mutation events update the limit; while the field
 * is focused, a refresh never lowers it. Listeners are removed when the matching control or its
 * field changes, disappears, or the component is disabled.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using ValdeDor.Builder.Manager;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.ParamControls;

namespace ValdeDor.Builder.Modalities.Content
{
    /// <summary>
    /// Keeps the inspector's instance-name field character limit in step with the current instance name.
    /// </summary>
    public class SparkInstanceNameInspectorLimit : MonoBehaviour
    {
        private const string INSTANCE_NAME_TRAIT_LABEL = "Instance Name";

        private TMP_InputField _input;
        private IBindableParam _target;
        private Coroutine _refresh;

        private void OnEnable()
        {
            ScheduleRefresh();
        }

        private void OnDisable()
        {
            if (_refresh != null)
            {
                StopCoroutine(_refresh);
                _refresh = null;
            }

            UnbindInput();
        }

        private void OnTransformChildrenChanged()
        {
            if (isActiveAndEnabled)
            {
                ScheduleRefresh();
            }
        }

        private void ScheduleRefresh()
        {
            // Stopping the pending refresh collapses several child changes in one frame into a
            // single search.
            if (_refresh != null)
            {
                StopCoroutine(_refresh);
            }

            _refresh = StartCoroutine(RefreshAfterControlsBind());
        }

        private IEnumerator RefreshAfterControlsBind()
        {
            yield return new WaitForEndOfFrame();
            // The coroutine is finishing, so its handle is cleared and OnDisable won't stop it.
            _refresh = null;

            foreach (var control in GetComponentsInChildren<StringControl>(true))
            {
                // Controls whose target label differs are skipped; only the first match is used.
                if (control.Target is not { Label: INSTANCE_NAME_TRAIT_LABEL } target)
                {
                    continue;
                }

                var valueInput = control.GetComponentInChildren<TMP_InputField>(true);
                if (valueInput == null)
                {
                    // No instance-name field to manage: fall through to cleanup of any previously bound input.
                    break;
                }

                // Rebinds only when the field or target changed, so repeated refreshes add no
                // duplicate listeners.
                if (_input != valueInput || _target != target)
                {
                    UnbindInput();
                    _input = valueInput;
                    _target = target;
                    _input.onSelect.AddListener(OnSelected);
                    _input.onEndEdit.AddListener(OnEditEnded);
                    _target.Mutated += OnTargetMutated;
                }

                RefreshLimit();
                yield break;
            }

            // Reached when no control matches or the matching one has no input field; any earlier
            // binding is dropped.
            UnbindInput();
        }

        private void OnSelected(string _)
        {
            _input.characterLimit = SparkInstanceNameInputPolicy.GetCharacterLimit(_target.GetValue<string>());
        }

        private void OnEditEnded(string _)
        {
            RefreshLimit();
        }

        private void OnTargetMutated(object sender, System.EventArgs args)
        {
            RefreshLimit();
        }

        private void RefreshLimit()
        {
            if (_input == null || _target == null)
            {
                return;
            }

            var limit = SparkInstanceNameInputPolicy.GetCharacterLimit(_target.GetValue<string>());
            // While focused the limit only grows, so typing isn't cut short as the value changes.
            // Example: focused with limit 20 and a policy result of 16, it stays 20; unfocused it
            // becomes 16.
            _input.characterLimit = _input.isFocused ? Mathf.Max(_input.characterLimit, limit) : limit;
        }

        private void UnbindInput()
        {
            if (_input != null)
            {
                _input.onSelect.RemoveListener(OnSelected);
                _input.onEndEdit.RemoveListener(OnEditEnded);
            }

            if (_target != null)
            {
                _target.Mutated -= OnTargetMutated;
            }

            // Nulling both makes RefreshLimit return early until the next bind.
            _input = null;
            _target = null;
        }
    }
}
