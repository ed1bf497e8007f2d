namespace ValdeDor.Common.Manager.Utilities
{
    /// <summary>
    /// Represents an action that can be performed and undone.
    /// </summary>
    public interface ICommand
    {
        /// <summary>
        /// Performs action.
        /// </summary>
        void Do();

        /// <summary>
        /// Undoes action.
        /// </summary>
        void Undo();
    }
}
