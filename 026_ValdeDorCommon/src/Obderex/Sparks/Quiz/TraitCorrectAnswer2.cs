/*
 * Holds a DynamicEnum of option labels, with a Guid passed in and the labels filled both at
 * construction and on every change to the options list. The nested TestSpark symbol registers an
 * "Answers Count" trait and ten correct-answer traits that start hidden. Setting the count shows
 * that many of them from the start of the list and hides the rest.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace Obderex.Sparks.Quiz
{
    public class TraitCorrectAnswer2 : TraitAnonymous<DynamicEnum>
	{
	    public class TestSpark : Symbol
        {
			/// <summary>
			/// EnableAnswers walks exactly this many entries, so _answers must hold ten entries by
			/// the time the count is first set.
			/// </summary>
			const int DEFAULT_CORRECT_COUNT = 10;
			List<TraitCorrectAnswerStruct> _answers = new List<TraitCorrectAnswerStruct>();
			int _currentAnswersCount;
			

			protected override void Initialize()
			{
				base.Initialize();

				TraitAnonymous<int> _answersCountTrait = new TraitAnonymous<int>("Answers Count",
                    OnAnswersCountGet, OnAnswersCountSet, 0);

                AddTrait(typeof(TestSpark), _answersCountTrait);

				// Fills _answers with ten hidden traits; this must finish before any count is set.
				InitializeCorrectAnswersTraits();
			}

			void OnAnswersCountSet(int value)
			{
                EnableAnswers(value);
                _currentAnswersCount = value;
            }

			void EnableAnswers(int value) 
			{
				Debug.Log($"EnableAnswers {value}");
				for (int i = 0; i < DEFAULT_CORRECT_COUNT; i++)
				{
					// A count of 3 shows indices 0 to 2 and hides 3 to 9; a count of 10 or more
					// shows all of them, and zero or a negative count hides all.
					_answers[i].IsVisible = i < value;
					Debug.Log($"EnableAnswers i {i} isVisible {_answers[i].IsVisible}");
				}
			}

			int OnAnswersCountGet()
			{
                return _currentAnswersCount;
			}

			void InitializeCorrectAnswersTraits()
			{
                for (int i = 0; i < DEFAULT_CORRECT_COUNT; i++)
				{
					TraitCorrectAnswerStruct trait = new TraitCorrectAnswerStruct(this, new CorrectAnswer());
                    AddTrait(typeof(TestSpark), trait);
                    trait.IsVisible = false;
					_answers.Add(trait);
				}
            }

			void OnOptionsUpdated(ObservableCollection<string> options)
            {
                //show only traits visible
				foreach (var answer in _answers)
				{
					// Everything is hidden first so that slots beyond the new option count stay
					// hidden.
					answer.IsVisible = false;
				}

                for (int i = 0; i < options.Count; i++)
				{
					// Each shown slot gets that option's text and starts out marked as not
					// correct.
					_answers[i].SetData(new CorrectAnswer() { AnswerText = options[i], IsCorrect = false });
                    _answers[i].IsVisible = true;
				}
            }
		}
        
		#region Members Variables
		const string TRAIT_NAME = "Correct Answer";

		private readonly Spark _spark;

		private TraitList<string> _options;

		private Guid _guid;

		#endregion


		#region Constructor
		public TraitCorrectAnswer2(Spark spark, TraitList<string> options, Guid guid, DynamicEnum val = null)
		   : base(TRAIT_NAME, val)
		{
			Debug.Log($"Setting Up TraitCorrectAnswer");

			_spark = spark;
			_value = new DynamicEnum();
			_options = options;
			_guid = guid;
			_options.OnCollectionChanged += OnOptionsUpdated;
			// Fills the labels immediately so they match the options present at construction, not
			// only after the first change.
			OnOptionsUpdated();
		}

		#endregion

		#region Public Methods
		private void OnOptionsUpdated()
		{
			if(_value?.DisplayNames == null)
			{
                Debug.LogWarning($"Can't update options");
                return;
            }


            Debug.Log($"Trying to update options display");
			_value.DisplayNames.Clear();
			for (int i = 0; i < _options.Count; i++)
			{
				_value.DisplayNames.Add($"Option:{i + 1}");
			}
		}
		#endregion

		#region Properties
		public override Guid Guid => _guid;

        #endregion

        #region Traits

        protected override DynamicEnum OnGet()
		{
			return _value;
		}

        protected override void OnSet(DynamicEnum value)
		{
			_value = value;
        }


		#endregion
	}
}
