namespace ValdeDor.Common.Assets.Packages
{
    /// <summary>
    /// How a refused book, subgraph or package is described to the user; the reporters word their
    /// dialogs and group their lists by it, and any kind they do not list reads as invalid data.
    /// </summary>
    public enum ContentRejectionKind
    {
        None,
        OlderFormat,
        NewerFormat,
        UnsupportedFeatures,
        UnsupportedFormat,
        MissingFile,
        Unreadable,
        MalformedContent,

        // The schema checks name these kinds after what they test. They are the same kinds as
        // the ones the reporters and BookFileLoader map, so a newer schema reads as a newer format.
        NewerSchema = NewerFormat,
        UnsupportedOlderSchema = OlderFormat,
        UnsupportedPackageFormat = UnsupportedFormat,
        SubgraphReadFailed = Unreadable
    }
}
