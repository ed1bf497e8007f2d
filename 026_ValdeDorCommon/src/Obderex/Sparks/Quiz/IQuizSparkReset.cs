namespace Obderex.Sparks.Quiz
{
    /// <summary>
    /// A quiz spark whose question can be answered again.
    /// </summary>
    public interface IQuizSparkReset
    {
        void Reset();
    }
}
