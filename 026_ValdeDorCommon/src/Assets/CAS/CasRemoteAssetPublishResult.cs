namespace ValdeDor.Common.Assets.CAS
{
    /// <summary>
    /// Result returned after verifying or publishing a CAS artifact to the Obderex Platform CAS service.
    /// </summary>
    public readonly struct CasRemoteAssetPublishResult
    {
        /// <summary>
        /// Creates a successful publish/verification result.
        /// </summary>
        public static CasRemoteAssetPublishResult Success(string message, string location, bool alreadyExists)
        {
            return new CasRemoteAssetPublishResult(true, message, location, alreadyExists);
        }

        /// <summary>
        /// Creates a failed publish/verification result.
        /// </summary>
        public static CasRemoteAssetPublishResult Fail(string message)
        {
            // Failures always carry an empty location and AlreadyExists false.
            return new CasRemoteAssetPublishResult(false, message, string.Empty, false);
        }

        private CasRemoteAssetPublishResult(bool isValid, string message, string location, bool alreadyExists)
        {
            // IsValid is true only through Success, meaning the artifact exists after the
            // operation.
            IsValid = isValid;
            Message = message;
            Location = location;
            // True when the HEAD found the blob or the upload returned 409.
            AlreadyExists = alreadyExists;
        }

        /// <summary>
        /// Gets a value indicating whether the CAS artifact exists after the operation.
        /// </summary>
        public bool IsValid { get; }

        /// <summary>
        /// Gets a message suitable for displaying or logging.
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// Gets the relative CAS storage location of the artifact, when available.
        /// </summary>
        public string Location { get; }

        /// <summary>
        /// Gets a value indicating whether the artifact already existed in CAS.
        /// </summary>
        public bool AlreadyExists { get; }
    }
}
