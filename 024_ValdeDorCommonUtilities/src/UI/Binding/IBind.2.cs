namespace ValdeDor.Common.Utilities.UI.Binding
{
    /// <summary>
    /// Bind replaces any earlier target; Unbind releases it, leaving Target null.
    /// </summary>
    public interface IBind<T> : IBind
    {
        T Target { get; }
        void Bind(T target);
    }
}
