using System;

namespace ValdeDor.Common.Assets.Packages
{
    /// <summary>
    /// The admission reasons, plus None for a file refused after admission (its preview, copy or
    /// load failed).
    /// </summary>
    public enum PackageRejectionReason
    {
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

    /// <summary>
    /// One file of a batch (import, chapter import) that was not taken, for
    /// PackageRejectionReporter.Report.
    /// </summary>
    public sealed class PackageRejection
    {
        public string FilePath { get; }
        public PackageRejectionReason FailureReason { get; }
        public string Diagnostic { get; }
        public ContentRejectionKind RejectionKind { get; }

        public PackageRejection(string filePath, PackageAdmissionResult admission)
        {
            FilePath = filePath;
            // The two enums share their names, so the reason carries over by name.
            FailureReason = Enum.TryParse(admission.FailureReason.ToString(), out PackageRejectionReason reason)
                ? reason
                : PackageRejectionReason.None;
            Diagnostic = admission.DeveloperDiagnostic;
            RejectionKind = admission.RejectionKind;
        }

        public PackageRejection(string filePath, string diagnostic)
        {
            FilePath = filePath;
            FailureReason = PackageRejectionReason.None;
            Diagnostic = diagnostic ?? string.Empty;
            RejectionKind = ContentRejectionKind.None;
        }
    }
}
