namespace ValdeDor.Common.Architecture.Entities
{
    /// <summary>
    /// An effect that only steers the flow (toggle, random, delay, ...).
    /// </summary>
    public interface IModifier : IEffect
    {
    }
}
