namespace ValdeDor.Common.Assets.Packages
{
    /// <summary>
    /// Why PackageAdmissionService refused a package. The member names double as support codes:
    /// PackageRejectionReporter looks them up by name, so a rename must be made there as well.
    /// </summary>
    public enum PackageAdmissionFailureReason
    {
        /// <summary>
        /// None is the reason of an admitted package.
        /// </summary>
        None,
        FileNotFound,
        UnsupportedExtension,
        ArchiveUnreadable,
        MissingManifest,
        InvalidManifestLocation,
        DuplicateManifest,
        MalformedManifest,
        FormatMismatch,
        UnsupportedSchema,
        UnsupportedMinimumReader,
        InvalidMemberPath,
        DuplicateMember,
        ForbiddenMember,
        MissingRequiredMember,
        UndeclaredMember,
        OptionalMemberUnsupported,
        InvalidCapability,
        UnknownCapability,
        MissingCapability,
        InvalidCapabilityData
    }
}
