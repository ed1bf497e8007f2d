/*
 * Runs a single-choice quiz popup on the actor. Traits set the question, options, correct answer,
 * colours, info screen and timeout, and pass their values to a Unity component that Initialize
 * creates. The first click on an option is judged against the correct-answer trait's current
 * index. The component then highlights the clicked and correct buttons and may start the info
 * transition, and OnQuestionAnswered reports Correct or Wrong. Reset clears the answered flag so
 * that a new click is accepted.
 */
namespace Obderex.Sparks.Quiz
{
    using ValdeDor.Common.Assets.Types.Sparks.Symbols;
    using System;
    using System.Linq;
    using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
    using ValdeDor.Common.Utilities;
    using ValdeDor.Common.Assets.Types.Chapters;
    using ValdeDor.Common.Assets.Types.Utilities;
    using UnityEngine;
    using Object = UnityEngine.Object;

    public class QuizPopupSpark : Symbol, IQuizSparkEvents, IQuizSparkReset
    {
        /// <summary>
        /// Created in Initialize and replaced there on each call.
        /// </summary>
        private Unity.Component_QuizPopup _quizPopupComponent;

        private TraitList<string> _options;
        private TraitCorrectAnswer _correctAnswer;

        private int _score;
        /// <summary>
        /// Set by the first click; later clicks are ignored until Reset.
        /// </summary>
        private bool _answered;
        private float _timeout;
        private bool _randomizeQuestions;
        private string _question;
        private string _info;

        public event Action<AnswerCorrectness> OnQuestionAnswered;

        public bool ShowInfo { get; private set; }

        protected override void Initialize()
        {

            base.Initialize();

            //Add sparks functionality
            this.AddCauseDefinition<CauseAnswered>();
            this.AddEffectDefinition<EffectReset>();

            TraitAnonymous<string> questionText = new TraitAnonymous<string>("Question Text", OnQuestionTextGet, OnQuestionTextSet, "QUESTION");
            _question = "QUESTION";
            _info = "INFO";

            _options = new TraitList<string>("Options");
            // Editing the option list pushes the new strings straight into the popup buttons.
            _options.ValueChanged += OnOptionsUpdated;

            TraitAnonymous<string> infoText = new TraitAnonymous<string>("Info Text", OnInfoTextGet, OnInfoTextSet, "INFO");

            // The correct-answer trait is built over the options trait, so its CurrentIndex refers
            // to a position in that list.
            _correctAnswer = new TraitCorrectAnswer(this, _options, null);

            TraitAnonymous<int> scoreTrait = new TraitAnonymous<int>("Score", value => { _score = value;
            }, 0);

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
            AddTrait(typeof(QuizPopupSpark), new TraitAnonymous<Color32>("Button Base Color", color =>
            {
                _quizPopupComponent.SetBaseColor(color);
            }, new Color(0.18f, 0.18f, 0.18f, 1f)));

            AddTrait(typeof(QuizPopupSpark), new TraitAnonymous<Color32>("Button Correct Color", color =>
            {
                _quizPopupComponent.SetCorrectColor(color);
            }, new Color(0f, 1f, 0f, 1f)));

            AddTrait(typeof(QuizPopupSpark), new TraitAnonymous<Color32>("Button Incorrect Color", color =>
            {
                _quizPopupComponent.SetIncorrectColor(color);
            }, new Color(1f, 0f, 0f, 1f)));

            AddTrait(typeof(QuizPopupSpark), new TraitAnonymous<Color32>("Button Text Color", color =>
            {
                _quizPopupComponent.SetButtonTextColor(color);
            }, new Color(1f, 1f, 1f, 1f)));

            AddTrait(typeof(QuizPopupSpark), new TraitAnonymous<Color32>("Text Color", color =>
            {
                _quizPopupComponent.SetTextColor(color);
            }, new Color(1f, 1f, 1f, 1f)));

            AddTrait(typeof(QuizPopupSpark), questionText);

            AddTrait(typeof(QuizPopupSpark), new TraitAnonymous<bool>("Randomize Questions", value =>
            {
                _randomizeQuestions = value;
            }, true));

            AddTrait(typeof(QuizPopupSpark), _options);
            AddTrait(typeof(QuizPopupSpark), _correctAnswer);
            AddTrait(typeof(QuizPopupSpark), infoTrait);
            AddTrait(typeof(QuizPopupSpark), infoText);
            AddTrait(typeof(QuizPopupSpark), timeoutTrait);

            // A component left over from an earlier Initialize is destroyed before a fresh one is
            // added.
            if (_quizPopupComponent != null)
            {
                Object.Destroy(_quizPopupComponent);
            }

            _quizPopupComponent = Actor.AddComponent<Unity.Component_QuizPopup>();
            _quizPopupComponent.Initialize(Metadata);
            _quizPopupComponent.OnOptionClicked += HandleOptionClicked;
            // Options already present in the trait are sent to the new component.
            _quizPopupComponent.UpdateOptions(_options.ToList());
            // Removing the handler before adding it keeps a repeated Initialize from subscribing
            // twice.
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

        private void OnChapterLoaded(object sender, Chapter e)
        {
            // The order of options is shuffled by the component, and only after a chapter change
            // completes.
            if (_randomizeQuestions)
            {
                _quizPopupComponent.RandomizeQuestions();
            }
        }

        private string OnInfoTextGet()
        {
            return _quizPopupComponent.Info;
        }

        private void OnInfoTextSet(string text)
        {
            _quizPopupComponent.SetInfoText(text);
            _info = text;
        }

        private void HandleOptionClicked(int optionIndex)
        {
            if (_answered)
                return;

            _answered = true;
            // Example: if the correct index is 2, clicking option 2 gives Correct and clicking any
            // other option gives Wrong.
            var correct = optionIndex == _correctAnswer.Value.CurrentIndex;

            if (correct)
            {
                Debug.Log("Correct!");
            }
            else
            {
                Debug.Log("Wrong!");
            }

            _quizPopupComponent.HighlightButtons(optionIndex, _correctAnswer.Value.CurrentIndex);

            if (ShowInfo)
                _quizPopupComponent.BeginTransition();

            // Raised after highlighting, so listeners see the popup already showing the result.
            OnQuestionAnswered?.Invoke(correct ? AnswerCorrectness.Correct : AnswerCorrectness.Wrong);
        }

        private void OnOptionsUpdated(System.Collections.ObjectModel.ObservableCollection<string> options)
        {
            _quizPopupComponent.UpdateOptions(options.ToList());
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
            _answered = false;
            // The component resets its own visuals; this spark holds no selection beyond the flag.
            _quizPopupComponent.Reset();
        }
    }
}
