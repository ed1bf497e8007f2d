namespace ValdeDor.Common.Utilities.UI.Binding
{
    /// <summary>
    /// The enabled state, also exposed as a param so controls can follow its Mutated event.
    /// </summary>
    public interface INotifyEnabled : IEnabled
    {
        IBindableParam<bool> EnabledParam { get; }
    }
}
