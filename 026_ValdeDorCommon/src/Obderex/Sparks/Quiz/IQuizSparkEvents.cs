using System;

namespace Obderex.Sparks.Quiz
{
    /// <summary>
    /// A quiz spark that reports when its question has been answered.
    /// </summary>
    public interface IQuizSparkEvents
    {
        event Action<AnswerCorrectness> OnQuestionAnswered;
    }
}
