namespace ValdeDor.Common.Architecture.Entities
{
    /// <summary>
    /// How a behavior's validation status is shown; Blocking also stops publishing.
    /// </summary>
    public enum BehaviorValidationSeverity
    {
        None,
        Valid,
        Info,
        Warning,
        Error,
        Blocking
    }
}
