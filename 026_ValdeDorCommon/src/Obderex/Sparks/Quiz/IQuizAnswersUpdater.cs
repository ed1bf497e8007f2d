namespace Obderex.Sparks.Quiz
{
    /// <summary>
    /// A quiz spark that rebuilds its options when one of its answer traits changes.
    /// </summary>
    public interface IQuizAnswersUpdater
    {
        void UpdateAllAnswers();
    }
}
