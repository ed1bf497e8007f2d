namespace Obderex.Sparks.Quiz
{
    /// <summary>
    /// The result of answering a quiz. The values are CauseAnswered's output port indices.
    /// </summary>
    public enum AnswerCorrectness
    {
        Correct = 0,
        Wrong = 1,
        PartiallyCorrect = 2
    }
}
