using System;

namespace Obderex.Sparks.Quiz
{
    /// <summary>
    /// One answer slot of a multiple-choice quiz: its text and whether picking it is correct.
    /// </summary>
    [Serializable]
    public struct Answer
    {
        public string AnswerText;
        public bool IsCorrect;
    }
}
