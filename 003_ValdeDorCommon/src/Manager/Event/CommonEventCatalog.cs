using ValdeDor.Common.Manager.Utilities;

namespace ValdeDor.Common.Manager.Event
{
    /// <summary>
    /// Unity stores enum fields as integers, so inserting or reordering members shifts values saved
    /// in scenes and prefabs; add new members at the end. Listeners are keyed by the boxed value,
    /// so these never collide with members of other catalogs that share a number. LayoutEventCaller
    /// also accepts digit strings, which then depend on this order.
    /// </summary>
    public enum CommonEventCatalog
    {
        /// <summary>
        /// Informs that a book has loaded from the stash
        /// <para>Payload Type(NG.Core.Hierarchy<IAdventure>): Placeholder</para>
        /// </summary>
        OnBookLoadedChange,
        
        /// <summary>
        /// Informs that you would like to load the selected book from the stash
        /// <para>Payload Type(NG.Core.Hierarchy<IAdventure>): Contains the resource container of the book file that should be loaded.</para>
        /// </summary>
        OnBookSelectedChange,

        /// <summary>
        /// Informs that chapters has loaded from the selected book from the stash.
        /// <para> Payload Type(IEnumerable<IChapter>): Contains a list of all the chapters loaded from the book that was loaded from the stash.</para>
        /// </summary>
        OnChaptersLoadedChange,

        /// <summary>
        /// Informs that selected chapter has changed and the loading is done.
        /// <para> Payload Type(int): Contains the index of the selected chapter.</para>
        /// </summary>
        OnChapterSelectedChangeDone,

        /// <summary>
        /// Informs that you would like to change the chapter. The end of this process is marked by <seealso cref="OnChapterSelectedChangeDone"/>
        /// <para>Payload Type(string): Contains the name of the file to load without any extension.</para>
        /// </summary>
        OnChapterSelectedChangeStart,

        /// <summary>
        /// Informs that the map has changed from the file within the chapter
        /// <para> Payload Type(Placeholder): </para>
        /// </summary>
        MapLoaded,

        /// <summary>
        /// Informs that the player has loaded
        /// <para> Payload Type(Placeholder): </para>
        /// </summary>
        OnPlayerLoadedChange,

        /// <summary>
        /// Informs that you would like to load the selected player from the stash
        /// <para> Payload Type(NG.Core.Hierarchy<IPlayer>): Contains the resource container of the player file that should be loaded.</para>
        /// </summary>
        OnPlayerSelectedChange,

        /// <summary>
        /// Informs that sparks has loaded from the stash
        /// <para> Payload Type(Placeholder): </para>
        /// </summary>
        SparksLoaded,

        /// <summary>
        /// Informs that the selected sparks have changed
        /// <para> Payload Type(ObservableCollection<Spark>): The selected sparks.</para>
        /// </summary>
        OnSelectionChanged,


        /// <summary>
        ///   Informs about the change in GameState
        ///   <para>Payload Type( VALDEDOR.Common.Scripts.Manager.Game.GameState): Contains the current game state.</para>
        /// </summary>
        OnCurrentStateChange,
        
        /// <summary>
        /// Toggles the physics on and off globally on objects that have the Smart Physics attached
        /// Payload: bool
        /// </summary>
        TogglePhysics,
        
        /// <summary>
        /// Freeze or thaw the player's position
        /// <para> Payload Type(bool): </para>
        /// </summary>
        FreezePlayer,
        
        /// <summary>
        /// Informs that the C camera scheme has changed.
        /// </summary>
        ChangeCameraScheme,
        
        /// <summary>
        /// Moves the player to their spawn point on the current level and resets their attributes.
        /// </summary>
        ResetPlayer,
        
        // Layout Events
        ResetLayout,
        /// <summary>
        /// LayoutEventCaller raises members like these by name, ignoring case and always with a
        /// null payload. Renaming one breaks any UI binding that still passes the old string, and
        /// nothing is logged. These listeners must accept a null payload.
        /// </summary>
        SaveLayout,
        OpenLayoutDialog,
        OnReloadLayoutComplete,
        
        /// <summary>
        /// Raised when the active book should be persisted to disk. Subscribed by
        /// listeners that own or can capture dirty editor-side state and write it
        /// back through the journey/book hierarchy. RibbonMenuLeft performs the save.
        /// <para>Payload Type(BookSaveRequest or Action): the callbacks to run once saved or canceled.</para>
        /// </summary>
        BookSaveRequested,

        /// <summary>
        /// Raised after a new asset file has been created and the project tree has
        /// been refreshed. Subscribers (e.g. the Asset Browser) can re-arm any
        /// pending inline-rename intent for the freshly-generated file.
        /// <para>Payload Type(string): Full path of the newly-created file.</para>
        /// </summary>
        FileCreated,

        /// <summary>
        /// Raised by MapExplorer when its focus changes.
        /// <para>Payload Type(bool): true when the movement help should be shown (no focus).</para>
        /// </summary>
        MoveHelpNotification
    }
}
