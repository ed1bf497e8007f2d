namespace ValdeDor.Builder.Manager.Event
{
    /// <summary>
    /// Editor events; new entries go at the end, because the values follow their order.
    /// </summary>
    public enum BuilderEventCatalog
    {
        OnDropBrowserMap,
        OnDropBrowserSpark,
        OnDropBrowserPreset,
        OnEnsureBookSaved,
    }
}
