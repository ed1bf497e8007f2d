/*
 * Turns a quiz spark's answer event into one of three outputs, so that other spark logic can react
 * to a correct, wrong or partly correct answer.
 */
namespace Obderex.Sparks.Quiz
{
    using ValdeDor.Common.Assets.Types.Sparks;
    using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
    using ValdeDor.Common.Utilities;

    [Guid("1A053932-5CE3-48DD-A644-625FDB606146")]
    [DisplayName("Question Answered")]
    public class CauseAnswered : Cause
    {
        private readonly IQuizSparkEvents _spark;

        public CauseAnswered(Spark spark) : base(spark, 3)
        {
            _spark = spark as IQuizSparkEvents;

            SetTooltip(0, "Correct");
            SetTooltip(1, "Wrong");
            SetTooltip(2, "Partially correct");

            // A spark that does not implement IQuizSparkEvents gets no subscription, so this cause
            // never fires for it.
            if (_spark != null) _spark.OnQuestionAnswered += OnQuestionAnswered;
        }

        private void OnQuestionAnswered(AnswerCorrectness correct)
        {
            InvokeOutput(Spark, (int)correct);
        }
    }
}
