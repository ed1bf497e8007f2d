namespace ValdeDor.Common.Manager.Utilities
{
    /// <summary>
    /// Catalog of events that can be broadcast by <see cref="UtilityEventManager"/> instances.
    /// </summary>    
    public enum UtilityEventCatalog
    {
        /// <summary>
        /// An undo-able action was performed.
        /// </summary>
        Undo,

        /// <summary>
        /// An undone action was re-performed.
        /// </summary>
        Redo,

        /// <summary>
        /// The undo stack was empty when an undo-able action was attempted.
        /// </summary>
        UndoStackEmpty,

        /// <summary>
        /// The redo stack was empty when a re-do action was attempted.
        /// </summary>
        RedoStackEmpty,

        /// <summary>
        /// Data was popped off the clipboard.
        /// </summary>
        Cut,

        /// <summary>
        /// Data was pushed onto the clipboard.
        /// </summary>
        Copy,

        /// <summary>
        /// A paste-able object was duplicated.
        /// </summary>
        Paste,

        /// <summary>
        /// The most recently duplicated object was retrieved.
        /// </summary>
        PastedValues,

        /// <summary>
        /// The clipboard capacity was changed.
        /// </summary>
        ClipboardPopulated,

        /// <summary>
        /// The sensitivity of mouse movement was changed.
        /// </summary>
        MouseSensitivityChanged,

        /// <summary>
        /// The unsaved changes flag was updated.
        /// </summary>
        UnsavedChangesChanged
    }
}
