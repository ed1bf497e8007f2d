namespace ValdeDor.Common.Utilities.UI.Binding
{
    /// <summary>
    /// An object whose settings are shown as a list of param controls.
    /// </summary>
    public interface ISettings
    {
        IBindableListRO<IBindableParam> Settings { get; }
    }
}
