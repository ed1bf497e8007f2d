using System;

namespace Obderex.Sparks.Quiz
{
    /// <summary>
    /// An option's text and whether it is a correct answer.
    /// </summary>
    [Serializable]
    public struct CorrectAnswer
    {
        public string AnswerText;
        public bool IsCorrect;
    }
}
