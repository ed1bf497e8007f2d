namespace ValdeDor.Common.Architecture.Entities
{
    /// <summary>
    /// A behavior with an input; it is also a cause, since it fires its own outputs when done.
    /// </summary>
    public interface IEffect : ICause
    {
        void InvokeInput(ISpark invoker);
    }
}
