/*
 * Adds a hint text and a submit button to the quiz popup, and colors several options at once for
 * questions with more than one right answer. Initialize resolves its own children before calling
 * the base, because the base ends by calling the virtual Reset, and the override here hides the
 * submit button. Selection state belongs to the caller: SelectOption and DeselectOption only
 * recolor a button by its index.
 */
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Obderex.Sparks.Quiz.Unity
{
    public class Component_MultiSelectionQuiz : Component_QuizPopup
    {
        #region Member Variables
        private const string _hintTextName = "Hint";
        private const string _submitButtonName = "SubmitButton";

        private Button _submitButton;
        private TMP_Text _hintText;
        private TMP_Text _submitText;
        private Color _selectedColor;
        #endregion

        #region Events
        public event Action OnSubmitClicked;
        #endregion

        #region Properties
        public string Hint => _hintText.text;
        public string SubmitButtonText => _submitText.text;
        #endregion

        #region Public Methods
        public override void Initialize(Metadata metadata)
        {
            foreach (KeyValuePair<string, string> pair in metadata.KeyVals)
            {
                switch (pair.Key)
                {
                    case _hintTextName: TryGetChildTransform(pair.Value, out _hintText); break;
                    case _submitButtonName:
                        if (TryGetChildTransform(pair.Value, out _submitButton))
                        {
                            // This label backs SubmitButtonText and SetSubmitButtonText, and is
                            // looked up only when the button itself is found.
                            _submitText = _submitButton.GetCandidateComponentInChildren<TMP_Text>();
                        }
                        break;
                }
            }

            // Returns before base.Initialize, so a missing hint or button also leaves the base
            // fields unset.
            if (_hintText == null)
            {
                Debug.LogError($"Hint Text Object not found!");
                return;
            }

            if (_submitButton == null)
            {
                Debug.LogError($"Submit Button not found!");
                return;
            }

            base.Initialize(metadata);

            // One listener is added per Initialize call, so calling Initialize twice adds a second
            // listener.
            _submitButton.onClick.AddListener(() => { OnSubmitClicked?.Invoke(); });

            // Runs Reset again after the base's own Reset; the submit button starts hidden either
            // way.
            Reset();
        }

        protected override void EndTransition()
        {
            base.EndTransition();
            // Hides submit together with the quiz panel when the info panel appears.
            _submitButton.gameObject.SetActive(false);
        }

        public override void Reset()
        {
            base.Reset();
            _submitButton.gameObject.SetActive(false);
        }

        public void SetHint(string value)
        {
            _hintText.text = value;
        }

        public void SetSubmitButtonText(string value)
        {
            _submitText.text = value;
        }

        public void SetHintColor(Color color)
        {
            _hintText.color = color;
        }

        public void SetSelectedColor(Color color)
        {
            // Until this is called the color is default(Color), which is fully transparent black.
            _selectedColor = color;
        }

        public void SelectOption(int index)
        {
            SetButtonColor(_optionButtons[index], _selectedColor);
        }

        public void DeselectOption(int index)
        {
            SetButtonColor(_optionButtons[index], _baseColor);
        }

        public void HighlightSeveralButtons(List<int> selectedOptions, List<int> correctOptions, bool revealCorrect = true)
        {
            foreach (int selected in selectedOptions)
            {
                // A selected index that appears among the correct ones gets the correct color; any
                // other selected index gets the incorrect color.
                if (correctOptions.FindIndex(x => x == selected) != -1)
                {
                    SetButtonColor(_optionButtons[selected], _correctColor);
                }
                else
                {
                    SetButtonColor(_optionButtons[selected], _incorrectColor);
                }
            }

            // Show correct buttons if not selected
            if (revealCorrect)
            {
                // Except yields the correct indices that were not selected, without repeats:
                // selected [0,2] with correct [2,3] colors 0 incorrect and 2 correct, then reveals
                // 3.
                var reveal = correctOptions.Except(selectedOptions);
                foreach (int correct in reveal)
                {
                    SetButtonColor(_optionButtons[correct], _correctColor);
                }
            }
        }

        public void EnableSubmitButton(bool enable)
        {
            _submitButton.gameObject.SetActive(enable);
        }
        #endregion 
    }
}
