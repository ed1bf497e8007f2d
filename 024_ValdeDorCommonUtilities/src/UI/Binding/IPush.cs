namespace ValdeDor.Common.Utilities.UI.Binding
{
    /// <summary>
    /// Writes local changes back to whatever this is bound to.
    /// </summary>
    public interface IPush
    {
        void PushChanges();
    }
}
