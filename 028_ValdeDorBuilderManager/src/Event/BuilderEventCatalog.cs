/*
 * Enumerates builder event identifiers as plain enum values, numbered from zero in declaration
 * order.
 */
namespace ValdeDor.Builder.Manager.Event
{
    public enum BuilderEventCatalog
    {
        MapDrop,
        SparkDrop,
        PresetDrop,
        BookEnsureSaveRequested,
        DropEntityForPlacing,
        DropMapForPlacing,
        HUD_CanvasDrop,
        OnDropBrowserObject,
    }
}
