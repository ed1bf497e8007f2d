namespace ValdeDor.Common.Utilities.UI.Binding
{
    /// <summary>
    /// Pulls the current state from whatever this is bound to.
    /// </summary>
    public interface IPoll
    {
        void Poll();
    }
}
