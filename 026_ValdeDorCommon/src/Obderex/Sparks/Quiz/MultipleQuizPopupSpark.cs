/*
 * Runs a multi-select quiz popup. Ten answer slots, each with a fixed Guid, start hidden, and the
 * Answers Count trait makes the first N of them visible. UpdateAllAnswers gathers the visible
 * answers, records which indices are correct and sends their texts to a Unity component that
 * Initialize adds to the actor. Clicking an option toggles its selection, up to the number of
 * correct answers, and Submit is enabled once the two counts match. Submit scores the selection
 * once as Correct, Wrong or PartiallyCorrect and raises OnQuestionAnswered. Reset clears the
 * answered flag and the selection.
 */
namespace Obderex.Sparks.Quiz
{
    using System;
    using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
    using ValdeDor.Common.Assets.Types.Sparks.Symbols;
    using ValdeDor.Common.Assets.Types.Utilities;
    using ValdeDor.Common.Utilities;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using UnityEngine;
    using Object = UnityEngine.Object;

    public class MultipleQuizPopupSpark : Symbol, IQuizSparkEvents, IQuizSparkReset, IQuizAnswersUpdater
    {
        /// <summary>
        /// Number of answer slots that are created, and the bound of every loop over _answerTraits,
        /// so that list must hold this many entries.
        /// </summary>
        private const int DEFAULT_CORRECT_COUNT = 10;
        /// <summary>
        /// One Guid per slot, read by slot index in InitializeCorrectAnswersTraits, so the list
        /// needs at least DEFAULT_CORRECT_COUNT entries.
        /// </summary>
        private readonly List<string> GUIDS = new List<string> {
            "AC09387F-AF2A-4639-A88F-5AE2BA9236FD",
            "2EC15E79-F28B-46BA-BE41-81ABDA89C643",
            "EF8813AB-F853-47E9-852C-C45DC354A623",
            "0945BA36-EFDB-4015-905B-3BFC72271303",
            "B9FDC720-8A26-4494-B87F-3F61CD6A5F94",
            "7048142F-A1C7-4133-92E4-D907B658050A",
            "8614C880-2867-434C-9B3A-28C0C32F9757",
            "BDCFEC74-279F-4A16-B7C2-E067882DF8BD",
            "A8F8ABF2-A9E7-4666-882B-30D89D4BAF53",
            "6333402C-AD23-4391-8991-75468FDAEAA4",
        };

        private Unity.Component_MultiSelectionQuiz _quizPopupComponent;

        private int _score;
        private bool _answered;
        private bool _revealCorrect;
        private float _timeout;
        private bool _randomizeQuestions;
        private string _question;
        private string _info;
        private string _submitButtonText;
        /// <summary>
        /// _answerTraits holds all ten slots. _answers and _correctAnswers are rebuilt from the
        /// visible slots by UpdateAllAnswers.
        /// </summary>
        List<TraitAnswer> _answerTraits = new List<TraitAnswer>();
        List<Answer> _answers = new List<Answer>();
        /// <summary>
        /// Option indices reported by the component, in click order; used both for the selection
        /// cap and for scoring on submit.
        /// </summary>
        List<int> _selectedAnswers = new List<int>();
        List<int> _correctAnswers = new List<int>();
        /// <summary>
        /// Value kept for the Answers Count trait; any value above zero makes UpdateAllAnswers()
        /// rebuild the options from the slots.
        /// </summary>
        private int _currentAnswersCount =0;

        public event Action<AnswerCorrectness> OnQuestionAnswered;

        public bool ShowInfo { get; private set; }

        protected override void Initialize()
        {
            base.Initialize();

            //Add sparks functionality
            this.AddCauseDefinition<CauseAnswered>();
            this.AddEffectDefinition<EffectReset>();

            _question = "QUESTION";
            _info = "INFO";

            TraitAnonymous<string> questionText = new TraitAnonymous<string>("Question Text", OnQuestionTextGet, OnQuestionTextSet, _question);
            TraitAnonymous<string> infoText = new TraitAnonymous<string>("Info Text", OnInfoTextGet, OnInfoTextSet, _info);
            TraitAnonymous<string> hintText = new TraitAnonymous<string>("Hint Text", OnHintTextGet, OnHintTextSet, "HINT");
            TraitAnonymous<string> submitText = new TraitAnonymous<string>("Submit Text", OnSubmitTextGet, OnSubmitTextSet, "SUBMIT");

            _ = new TraitAnonymous<int>("Score", value => { _score = value; }, 0);
           
            // The timeout is also forwarded to the component, which uses it for the transition to
            // the info screen.
            TraitAnonymous<float> timeoutTrait = new TraitAnonymous<float>("Timeout to Info Screen", value =>
            {
                _timeout = value;
                _quizPopupComponent.SetTransitionTime(_timeout);
            }, 0);

            // Turning the info screen on or off also shows or hides its text and timeout traits.
            TraitAnonymous<bool> infoTrait = new TraitAnonymous<bool>("Enable Info", enabled =>
            {
                ShowInfo = enabled;
                infoText.IsVisible = enabled;
                timeoutTrait.IsVisible = enabled;
            }, false);

            //Color traits
            AddTrait(typeof(MultipleQuizPopupSpark), new TraitAnonymous<Color32>("Button Base Color", color =>
            {
                _quizPopupComponent.SetBaseColor(color);
            }, new Color(0.18f, 0.18f, 0.18f, 1f)));

            AddTrait(typeof(MultipleQuizPopupSpark), new TraitAnonymous<Color32>("Button Selected Color", color =>
            {
                _quizPopupComponent.SetSelectedColor(color);
            }, new Color(0f, 0f, 1f, 1f)));

            AddTrait(typeof(MultipleQuizPopupSpark), new TraitAnonymous<Color32>("Button Correct Color", color =>
            {
                _quizPopupComponent.SetCorrectColor(color);
            }, new Color(0f, 1f, 0f, 1f)));

            AddTrait(typeof(MultipleQuizPopupSpark), new TraitAnonymous<Color32>("Button Incorrect Color", color =>
            {
                _quizPopupComponent.SetIncorrectColor(color);
            }, new Color(1f, 0f, 0f, 1f)));

            AddTrait(typeof(MultipleQuizPopupSpark), new TraitAnonymous<Color32>("Button Text Color", color =>
            {
                _quizPopupComponent.SetButtonTextColor(color);
            }, new Color(1f, 1f, 1f, 1f)));

            AddTrait(typeof(MultipleQuizPopupSpark), new TraitAnonymous<Color32>("Text Color", color =>
            {
                _quizPopupComponent.SetTextColor(color);
            }, new Color(1f, 1f, 1f, 1f)));

            AddTrait(typeof(MultipleQuizPopupSpark), questionText);
            AddTrait(typeof(MultipleQuizPopupSpark), hintText);
            AddTrait(typeof(MultipleQuizPopupSpark), submitText);
            AddTrait(typeof(MultipleQuizPopupSpark), new TraitAnonymous<Color32>("Hint Color", color =>
            {
                _quizPopupComponent.SetHintColor(color);
            }, new Color(1f, 1f, 1f, 1f)));

            // The flag is only read when a chapter change completes, not at the moment it is set.
            AddTrait(typeof(MultipleQuizPopupSpark), new TraitAnonymous<bool>("Randomize Answers", value =>
            {
                _randomizeQuestions = value;
            }, true));

            AddTrait(typeof(MultipleQuizPopupSpark), new TraitAnonymous<bool>("Reveal Correct", value =>
            {
                _revealCorrect = value;
            }, true));
           
            // Setting this count shows that many answer slots through EnableAnswers.
            var numberOfAnswersTrait = new TraitAnonymous<int>("Answers Count (Maximum 6 answers available)",OnAnswersCountGet ,OnAnswersCountSet, 0);
            AddTrait(typeof(MultipleQuizPopupSpark), numberOfAnswersTrait);

            // Creates the ten hidden slots that EnableAnswers and UpdateAllAnswers index directly.
            InitializeCorrectAnswersTraits();

            AddTrait(typeof(MultipleQuizPopupSpark), infoTrait);
            AddTrait(typeof(MultipleQuizPopupSpark), infoText);
            AddTrait(typeof(MultipleQuizPopupSpark), timeoutTrait);

            // A component left over from an earlier Initialize is destroyed before a fresh one is
            // added.
            if (_quizPopupComponent != null)
            {
                Object.Destroy(_quizPopupComponent);
            }

            _quizPopupComponent = Actor.AddComponent<Unity.Component_MultiSelectionQuiz>();
            _quizPopupComponent.Initialize(Metadata);
            _quizPopupComponent.OnOptionClicked += HandleOptionClicked;
            _quizPopupComponent.OnSubmitClicked += HandleSubmitClicked;
            // Submit starts disabled. UpdateSubmitButton enables it once the selection is
            // complete.
            _quizPopupComponent.EnableSubmitButton(false);
            // Removing the handler before adding it keeps a repeated Initialize from subscribing
            // twice to the singleton.
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone -= OnChapterLoaded;
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone += OnChapterLoaded;
        }

        protected override void DeInitialize()
        {
            // Unsubscribes so that the singleton event stops calling into this spark after
            // teardown.
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone -= OnChapterLoaded;
            base.DeInitialize();
        }

        private void OnAnswersCountSet(int value)
        {
            _currentAnswersCount = value;
            EnableAnswers(value);
        }

        private void EnableAnswers(int value)
        {
            // Example: a value of 3 makes slots 0–2 visible and slots 3–9 hidden; a value of 10 or
            // more shows all ten. Visible slots therefore always form a prefix.
            for(int i = 0; i < DEFAULT_CORRECT_COUNT;i++)
            {
                _answerTraits[i].IsVisible= i < value;
            }
        }

        private int OnAnswersCountGet()
        {
            return _currentAnswersCount;
        }

        private void InitializeCorrectAnswersTraits()
        {
            _answerTraits.Clear();
            for(var index = 0; index < DEFAULT_CORRECT_COUNT; index++)
            {
                // Each slot starts with an empty Answer and the Guid at the same index.
                var answerTrait = new TraitAnswer(this, new Answer(), new System.Guid(GUIDS[index]));
                AddTrait(typeof(MultipleQuizPopupSpark), answerTrait);
                answerTrait.IsVisible = false;
                _answerTraits.Add(answerTrait);
            }
        }


        private void OnChapterLoaded(object sender, ValdeDor.Common.Assets.Types.Chapters.Chapter e)
        {
            if (_randomizeQuestions)
            {
                _quizPopupComponent.RandomizeQuestions();
            }
        }

        private string OnSubmitTextGet()
        {
            return _quizPopupComponent.SubmitButtonText;
        }

        private void OnSubmitTextSet(string text)
        {
            _quizPopupComponent.SetSubmitButtonText(text);
        }

        private string OnInfoTextGet()
        {
            return _quizPopupComponent.Info;
        }

        private void OnInfoTextSet(string text)
        {
            _quizPopupComponent.SetInfoText(text);
            // The text is kept in _info as well as on the component.
            _info = text;
        }
        private string OnHintTextGet()
        {
            return _quizPopupComponent.Hint;
        }

        private void OnHintTextSet(string text)
        {
            _quizPopupComponent.SetHint(text);

        }
        private void HandleSubmitClicked()
        {
            // Submitting is honoured once; later clicks are ignored until Reset clears the flag.
            if (_answered) 
                return;

            _answered = true;

            Debug.Log("Submit clicked");
            // Example: selected {1,3} and correct {1,2} give matches {1}, whose count of 1 is not
            // 2 and not zero, so the result is PartiallyCorrect. With no correct answers, matches
            // is empty and 0 equals 0, so any submit scores as Correct.
            var matches = _selectedAnswers.Select(x => x).Intersect(_correctAnswers).ToList();
            // Buttons are highlighted before the event is raised, with or without revealing the
            // correct ones depending on the trait.
            _quizPopupComponent.HighlightSeveralButtons(_selectedAnswers, _correctAnswers, _revealCorrect);
            if (ShowInfo)
            {
                _quizPopupComponent.BeginTransition();
            }

            if (matches.Count == _correctAnswers.Count)
            {
                Debug.Log("Correct!");
                OnQuestionAnswered?.Invoke(AnswerCorrectness.Correct);
            }
            else if (!matches.Any())
            {
                Debug.Log("Wrong");
                OnQuestionAnswered?.Invoke(AnswerCorrectness.Wrong);
            }
            else
            {
                Debug.Log("Partially correct!");
                OnQuestionAnswered?.Invoke(AnswerCorrectness.PartiallyCorrect);
            }
        }

        private void HandleOptionClicked(int optionIndex)
        {
            // Selections are frozen after submit.
            if (_answered)
                return;

           
            // Clicking a selected option deselects it. This check comes before the cap, so a
            // selected option can be cleared even when the cap is reached.
            if (_selectedAnswers.FindIndex(x => x == optionIndex) != -1)
            { 
                _selectedAnswers.Remove(optionIndex);
                _quizPopupComponent.DeselectOption(optionIndex);
                UpdateSubmitButton();
                return;
            }

            // Example: with two correct answers and two options already selected, a third click is
            // ignored. With no correct answers there is no cap.
            if (_selectedAnswers.Count >= _correctAnswers.Count && _correctAnswers.Count > 0)
                return;

            _selectedAnswers.Add(optionIndex);
            _quizPopupComponent.SelectOption(optionIndex);
            UpdateSubmitButton();
        }

        private void UpdateSubmitButton()
        {
            // Enabled when exactly as many options are selected as are correct, or whenever no
            // answer is marked correct.
            _quizPopupComponent.EnableSubmitButton(_selectedAnswers.Count == _correctAnswers.Count || _correctAnswers.Count == 0);
        }

        private string OnQuestionTextGet()
        {
            return _quizPopupComponent.Question;
        }

        private void OnQuestionTextSet(string question)
        {
            _quizPopupComponent.SetQuestion(question);
            _question = question;
        }


        public void Reset()
        {
            // The correct set and the options stay as they are; only the answer state and the
            // selection are cleared.
            _answered = false;
            _selectedAnswers.Clear();
            _quizPopupComponent.Reset();
        }

        public void UpdateAllAnswers()
        {
            // With no visible slots, the option data is cleared and the popup gets an empty list.
            if (_currentAnswersCount > 0)
            {
                // Takes the texts of all ten slots, visible or not, so that index i in the
                // overload lines up with slot i.
                var sorted_answertraits = _answerTraits.ConvertAll(a => a.Value.AnswerText);
                var tag = new ObservableCollection<string>(sorted_answertraits);
                UpdateAllAnswers(tag);
                return;
            }
            
            _answers.Clear();
            _correctAnswers.Clear();
            _quizPopupComponent.UpdateOptions(new List<string>());
         
        }
        public void UpdateAllAnswers(ObservableCollection<string> answers)
        {
            _answers.Clear();
            _correctAnswers.Clear();
            for (int i = 0; i < DEFAULT_CORRECT_COUNT; i++)
            {   
                // Hidden slots are skipped and contribute neither options nor correct indices.
                if(_answerTraits[i].IsVisible)
                {
                    var answer = _answerTraits[i].Value;
                    // A non-empty text at position i replaces the slot's answer text; a missing or
                    // empty entry keeps the existing text.
                    if (answers.Count>i)
                    {
                        if (!string.IsNullOrEmpty(answers[i]))
                            answer.AnswerText = answers[i];
                    }
                    // Writing back keeps the slot trait's stored value in step with the merged
                    // text.
                    _answerTraits[i].SetData(answer);
                    _answers.Add(answer);
                    if (_answerTraits[i].Value.IsCorrect)
                    {
                        // The slot index is stored. Because visible slots form a prefix, it equals
                        // the option's position in _answers and on the component.
                        _correctAnswers.Add(i);
                    }
                }
            }

            // The popup receives the texts in slot order, which is the order that _correctAnswers
            // indices refer to.
            _quizPopupComponent.UpdateOptions(_answers.ConvertAll(a=>a.AnswerText));
        }
    }

}
