/*
 * Exposes an Answer as a named trait whose Guid is supplied per instance. Assigning through the
 * trait stores the value and asks the owning spark to refresh all answers, while SetData stores it
 * without that refresh.
 */
using System;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;

namespace Obderex.Sparks.Quiz
{
    public class TraitAnswer : Trait<Answer>
	{
		#region Members Variables
		const string TRAIT_NAME = "Answer";
		private IQuizAnswersUpdater _spark;
		private Guid _guid;
		#endregion

		#region Constructor
		public TraitAnswer(Spark spark, Answer answer, Guid guid)
		   : base(TRAIT_NAME, new Answer())
		{
			// A direct cast, so a spark that does not implement IQuizAnswersUpdater throws here.
			_spark = (IQuizAnswersUpdater)spark;
			_guid = guid;
		}

		#endregion

		#region Properties
		public override Guid Guid => _guid;

		#endregion

		#region Traits

		protected override Answer OnGet()
		{
			return _value;
		}

        protected override void OnSet(Answer value)
		{
			_value = value;
			_spark?.UpdateAllAnswers();
		}

		public void SetData(Answer answer)
		{
			_value = answer;
		}

		#endregion
	}
}
