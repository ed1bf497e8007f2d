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
        /// The undo stack changed.
        /// <para>Payload Type(StackUpdatedPayload): whether it is empty and its latest action name.</para>
        /// </summary>
        UndoStackEmpty,

        /// <summary>
        /// The redo stack changed.
        /// <para>Payload Type(StackUpdatedPayload): whether it is empty and its latest action name.</para>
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
        /// Pasted sparks were spawned.
        /// <para>Payload Type(List&lt;Spark&gt;): the sparks created by the paste.</para>
        /// </summary>
        GlueElements,

        /// <summary>
        /// The clipboard was filled or emptied.
        /// <para>Payload Type(bool): true while the clipboard holds sparks.</para>
        /// </summary>
        CLIPBOARD_SPARK_ADDED,

        /// <summary>
        /// The sensitivity of mouse movement was changed.
        /// </summary>
        SettingsMouseSensitivityUpdated,

        /// <summary>
        /// The unsaved changes flag was updated.
        /// </summary>
        UndoManagerUnsavedChangesState
    }
}
