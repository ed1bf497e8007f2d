namespace ValdeDor.Common.Assets.CAS.SparkCreationUtility.Internal
{
    /// <summary>
    /// Result of normalizing a source asset to its on-disk/upload form.
    /// </summary>
    public sealed class NormalizedAsset
    {
        /// <summary>
        /// Values are stored as passed, with no validation or copying.
        /// </summary>
        public NormalizedAsset(byte[] bytes, string mediaType, string fileExtension)
        {
            Bytes = bytes;
            MediaType = mediaType;
            FileExtension = fileExtension;
        }

        public byte[] Bytes { get; }
        public string MediaType { get; }
        /// <summary>
        /// Includes the leading dot, as in ".png".
        /// </summary>
        public string FileExtension { get; }
    }
}
