namespace ValdeDor.Common.Assets.Packages
{
    /// <summary>
    /// Identifies which phase of a .book write produced a failure.
    /// </summary>
    public enum PackageWriteFailureStage
    {
        /// <summary>
        /// None means no failure occurred.
        /// </summary>
        None,
        Preparation,
        Writing,
        Validation,
        Replacement,
        /// <summary>
        /// Recovery is the phase that follows a failed replacement.
        /// </summary>
        Recovery,
        /// <summary>
        /// The exporters' name for Preparation: staging the files that are then packed.
        /// </summary>
        Staging = Preparation
    }
}
