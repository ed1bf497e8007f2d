namespace ValdeDor.Common.Architecture.Behaviors
{
    /// <summary>
    /// Holds no state or members, so every instance is interchangeable.
    /// </summary>
    public sealed class BehaviorExecutionGate
    {
    }
}
