namespace ValdeDor.Common.Assets.Packages
{
    /// <summary>
    /// Outcome classification for a single .book file load attempt.
    /// </summary>
    public enum BookLoadOutcome
    {
        Complete,
        /// <summary>
        /// Kept separate from Failed so that an unsupported file is not reported as an error.
        /// </summary>
        Unsupported,
        Failed,
        /// <summary>
        /// The ribbon's name for Complete.
        /// </summary>
        Loaded = Complete
    }
}
