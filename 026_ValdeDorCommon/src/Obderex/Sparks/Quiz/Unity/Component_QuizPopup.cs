/*
 * Drives a quiz popup whose parts are child objects found from metadata paths: a question text, an
 * option button template, a quiz panel, and an info panel with its text. UpdateOptions clones the
 * template to match the number of answers, each clone reports its index through OnOptionClicked,
 * and callers then color buttons with the highlight methods. BeginTransition starts a countdown in
 * Update that ends by swapping the quiz panel for the info panel, and Reset shows the quiz panel
 * again and cancels the countdown. Initialize must succeed before the other methods that touch the
 * found children are used.
 */
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Utilities;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Obderex.Sparks.Quiz.Unity
{
    public class Component_QuizPopup : MonoBehaviour
    {
        #region Members variables
        private const string _quizObjectName = "Quiz";
        private const string _quizQuestionTextName = "QuestionText";
        private const string _optionTemplateObjectName = "OptionTemplate";
        private const string _infoObjectName = "Info";
        private const string _infoTextName = "InfoText";

        private RectTransform _quizObject;
        private RectTransform _infoObject;
        private TMP_Text _infoText;
        private TMP_Text _questionText;
        private Button _optionTemplate;

        private float _transitionTime;

        /// <summary>
        /// Clones of the template kept in creation order; a button's position in this list is the
        /// index its click reports.
        /// </summary>
        protected List<Button> _optionButtons = new List<Button>();
        protected Color _baseColor;
        protected Color _correctColor;
        protected Color _incorrectColor;

        /// <summary>
        /// Seconds left before EndTransition; it counts down only while _transitioning is true.
        /// </summary>
        private float _transitionTimer;
        private bool _transitioning;
        private bool _transitionEnabled;
        #endregion

        #region Events
        public Action<int> OnOptionClicked;
        #endregion

        #region Properties
        public string Question => _questionText.text;
        public string Info => _infoText.text;
        #endregion

        #region Public Methods
        public void SetBaseColor(Color color)
        {
            _baseColor = color;
            // Recolors the existing buttons now; buttons created later get the color in
            // UpdateOptions.
            ApplyBaseColor();
        }

        public void SetCorrectColor(Color color)
        {
            _correctColor = color;
        }

        public void SetIncorrectColor(Color color)
        {
            _incorrectColor = color;
        }

        public void SetTextColor(Color32 color)
        {
            _questionText.color = color;
            _infoText.color = color;
        }

        public void SetButtonTextColor(Color32 color)
        {
            foreach (Button button in _optionButtons)
            {
                // NOTE: Assuming the button cotains only the option text
                button.GetCandidateComponentInChildren<TMP_Text>().color = color;
            }
        }

        public void SetQuestion(string question)
        {
            _questionText.text = question;
        }

        public void SetTransitionTime(float time)
        {
            _transitionTime = time;
        }

        public virtual void Initialize(Metadata metadata)
        {
            // Each metadata key names a part and its value is the child path passed to
            // transform.Find; unknown keys are ignored, and a repeated key overwrites the earlier
            // result, even with null.
            foreach (KeyValuePair<string, string> pair in metadata.KeyVals)
            {
                switch (pair.Key)
                {
                    case _quizQuestionTextName:
                        TryGetChildTransform(pair.Value, out _questionText);
                        break;
                    case _optionTemplateObjectName:
                        TryGetChildTransform(pair.Value, out _optionTemplate);
                        break;
                    case _quizObjectName:
                        TryGetChildTransform(pair.Value, out _quizObject);
                        break;
                    case _infoObjectName:
                        TryGetChildTransform(pair.Value, out _infoObject);
                        break;
                    case _infoTextName:
                        TryGetChildTransform(pair.Value, out _infoText);
                        break;
                }
            }

            // Each part is required; at the first missing one the error is logged and Reset is
            // skipped, leaving the popup uninitialized.
            if (_quizObject == null)
            {
                Debug.LogError($"Quiz Object not found!");
                return;
            }

            if (_infoObject == null)
            {
                Debug.LogError($"Info Object not found!");
                return;
            }

            if (_infoText == null)
            {
                Debug.LogError($"Info Text not found!");
                return;
            }

            if (_questionText == null)
            {
                Debug.LogError($"Question text not found");
                return;
            }

            if (_optionTemplate == null)
            {
                Debug.LogError($"Option button template not found!");
                return;
            }

            Reset();
        }

        public virtual void Reset()
        {
            // Both panels are hidden first and only the quiz panel is shown again, so the info
            // panel ends hidden.
            _quizObject.gameObject.SetActive(false);
            _infoObject.gameObject.SetActive(false);

            ApplyBaseColor();
            _quizObject.gameObject.SetActive(true);

            // Rearms the timer and stops any running transition, so a Reset during a countdown
            // prevents EndTransition.
            _transitionTimer = _transitionTime;
            _transitioning = false;
        }

        private void ApplyBaseColor()
        {
            foreach (Button button in _optionButtons)
            {
                button.GetComponent<Image>().color = _baseColor;
            }
        }

        public void UpdateOptions(List<string> options)
        {
            // A positive delta means buttons must be added and a negative one means some must go:
            // with 3 buttons and 5 options the delta is 2, and with 5 buttons and 2 options it is
            // -3.
            int optionsDelta = options.Count - _optionButtons.Count;

            // Less options
            if (optionsDelta < 0)
            {
                // Removes from the end so the remaining buttons keep the indices their click
                // listeners captured.
                for (int i = 0; i < Math.Abs(optionsDelta); ++i)
                {
                    int lastOption = _optionButtons.Count - 1;
                    Destroy(_optionButtons[lastOption].gameObject);
                    _optionButtons.RemoveAt(lastOption);
                }
            }

            // More options
            for (int i = 0; i < optionsDelta; ++i)
            {
                // Declared inside the loop so each listener captures its own value; with 3
                // existing buttons, the two new ones report 3 and 4.
                int optionIndex = _optionButtons.Count;

                // The clone goes under the template's parent and is activated explicitly, since
                // Instantiate copies the template's active state.
                Button button = Instantiate(_optionTemplate, _optionTemplate.transform.parent);
                SetButtonColor(button, _baseColor);
                button.gameObject.SetActive(true);

                button.onClick.AddListener(() => { OnOptionClicked?.Invoke(optionIndex); });

                _optionButtons.Add(button);
            }

            // Update options
            for (int i = 0; i < options.Count; ++i)
            {
                // Every label is rewritten, so buttons kept from earlier calls show the new text.
                _optionButtons[i].GetCandidateComponentInChildren<TMP_Text>().text = options[i];
            }
        }

        public void HighlightButtons(int selected, int correct)
        {
            // The chosen button gets the correct color when it matches and the incorrect color
            // otherwise; on a miss the correct button is then colored as well, revealing the right
            // answer.
            _optionButtons[selected].GetComponent<Image>().color = selected == correct ?
                _correctColor : _incorrectColor;

            if (selected != correct)
            {
                SetButtonColor(_optionButtons[correct], _correctColor);
            }
        }

        public void BeginTransition()
        {
            _transitioning = true;
            // Restarting sets the full duration again, even when a transition is already running.
            _transitionTimer = _transitionTime;
        }

        protected virtual void EndTransition()
        {
            _transitioning = false;
            _quizObject.gameObject.SetActive(false);
            _infoObject.gameObject.SetActive(true);
        }

        public void SetInfoText(string text)
        {
            _infoText.text = text;
        }

        protected bool TryGetChildTransform<T>(string key, out T child)
        {
            // Find takes a name or a slash-separated path below this transform, not a search of
            // the whole scene.
            Transform childTransform = transform.Find(key);
            if (childTransform == null)
            {
                child = default;
                return false;
            }
            child = childTransform.GetComponent<T>();

            // Also false when the child exists but has no component of type T.
            return child != null;
        }

        #endregion

        #region Unity API
        private void Update()
        {
            if (!_transitioning) return;
            _transitionTimer -= Time.deltaTime;

            // EndTransition clears _transitioning, so it fires once per BeginTransition; with a
            // transition time of 2 it runs on the first frame after about two seconds have passed.
            if (_transitionTimer <= 0.0f)
            {
                EndTransition();
            }
        }
        #endregion

        #region Utils
        protected void SetButtonColor(Button button, Color color)
        {
            button.GetComponent<Image>().color = color;
        }

        public void RandomizeQuestions()
        {
            if (_optionButtons == null) return;

            // Starts as 0 to n-1 and is shuffled into a random order of button indices.
            var sss = new List<int>();
            for (int i = 0; i < _optionButtons.Count; i++)
            {
                sss.Add(i);
            }

            ShuffleList(sss);

            for (int i = 0; i < sss.Count; i++)
            {
                int optionIndex = sss[i];
                if (optionIndex < 0 || optionIndex >= _optionButtons.Count) continue;

                Button currentButton = _optionButtons[sss[i]];
                if (currentButton != null)
                {
                    // Only the on-screen order changes; _optionButtons and each button's reported
                    // index stay as they were, so clicks still map to the original option order.
                    // The sibling indices also count the template, which shares the buttons'
                    // parent.
                    currentButton.transform.SetSiblingIndex(i);
                }
            }
        }

        /// <summary>
        /// Fisher–Yates shuffle with a fresh System.Random on each call. For a list of three, the
        /// first pass swaps index 2 with a random index from 0 to 2, the second swaps index 1 with
        /// 0 or 1, and the loop stops at n = 1.
        /// </summary>
        void ShuffleList<T>(List<T> list)
        {
            System.Random rng = new System.Random();
            int n = list.Count;
            while (n > 1)
            {
                n--;
                int k = rng.Next(n + 1);
                T value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }
        #endregion
    }
}
