/*
 * Immutable outcome of admitting a package, built only through Successful or Failed. A success
 * holds the manifest and leaves the failure fields at None, null or empty. A failure holds no
 * manifest, and its rejection kind is either passed in or derived from the reason. The user-facing
 * message is computed once in the constructor from the rejection kind alone, so two failures with
 * different reasons but the same kind show the same text.
 */
namespace ValdeDor.Common.Assets.Packages
{
    /// <summary>
    /// Outcome of PackageAdmissionService. An admitted package carries its manifest; a refused
    /// one carries the reason, a developer diagnostic, the member or capability at fault and the
    /// kind of rejection shown to the user.
    /// </summary>
    public sealed class PackageAdmissionResult
    {
        public bool IsSuccess { get; }
        public PackageManifest Manifest { get; }
        public PackageAdmissionFailureReason FailureReason { get; }
        public string DeveloperDiagnostic { get; }
        public string UserMessage { get; }
        public string AffectedMember { get; }
        public string Capability { get; }
        public ContentRejectionKind RejectionKind { get; }

        /// <summary>
        /// The constructor is private, so every instance goes through the two factories below and
        /// keeps their combinations of fields.
        /// </summary>
        private PackageAdmissionResult(bool isSuccess, PackageManifest manifest, PackageAdmissionFailureReason reason,
            string diagnostic, string affectedMember, string capability, ContentRejectionKind rejectionKind)
        {
            IsSuccess = isSuccess;
            Manifest = manifest;
            FailureReason = reason;
            // A null diagnostic is stored as empty, so readers never need a null check.
            DeveloperDiagnostic = diagnostic ?? string.Empty;
            AffectedMember = affectedMember;
            Capability = capability;
            RejectionKind = rejectionKind;
            // Example: Failed(FileNotFound, ...) maps to MissingFile and gives "The file could not
            // be found."; a success always gets an empty message.
            UserMessage = isSuccess ? string.Empty : GetUserMessage(rejectionKind);
        }

        public static PackageAdmissionResult Successful(PackageManifest manifest) =>
            new PackageAdmissionResult(true, manifest, PackageAdmissionFailureReason.None, string.Empty, null, null,
                ContentRejectionKind.None);

        /// <summary>
        /// Without a rejection kind, the kind follows from the reason: a missing file, an
        /// unreadable archive, an unknown extension or capability, else invalid content.
        /// </summary>
        public static PackageAdmissionResult Failed(PackageAdmissionFailureReason reason, string diagnostic,
            string affectedMember = null, ContentRejectionKind? rejectionKind = null, string capability = null) =>
            new PackageAdmissionResult(false, null, reason, diagnostic, affectedMember, capability,
                rejectionKind ?? GetRejectionKind(reason));

        /// <summary>
        /// OlderFormat and NewerFormat never come out of this mapping; a caller gets them only by
        /// passing the kind explicitly.
        /// </summary>
        private static ContentRejectionKind GetRejectionKind(PackageAdmissionFailureReason reason) => reason switch
        {
            PackageAdmissionFailureReason.FileNotFound => ContentRejectionKind.MissingFile,
            PackageAdmissionFailureReason.ArchiveUnreadable => ContentRejectionKind.Unreadable,
            PackageAdmissionFailureReason.UnsupportedExtension => ContentRejectionKind.UnsupportedFormat,
            PackageAdmissionFailureReason.UnknownCapability => ContentRejectionKind.UnsupportedFeatures,
            PackageAdmissionFailureReason.OptionalMemberUnsupported => ContentRejectionKind.UnsupportedFeatures,
            _ => ContentRejectionKind.MalformedContent
        };

        /// <summary>
        /// Kinds not listed here, such as None and MalformedContent, fall to the general message,
        /// so a failure given None explicitly also shows it.
        /// </summary>
        private static string GetUserMessage(ContentRejectionKind kind) => kind switch
        {
            ContentRejectionKind.OlderFormat => "This file was saved in an older format that this version cannot open.",
            ContentRejectionKind.NewerFormat => "This file was saved by a newer version and cannot be opened here.",
            ContentRejectionKind.UnsupportedFeatures => "This file requires features that this version does not support.",
            ContentRejectionKind.UnsupportedFormat => "This file uses a format that this version cannot open.",
            ContentRejectionKind.MissingFile => "The file could not be found.",
            ContentRejectionKind.Unreadable => "The file could not be read. It may be damaged or inaccessible.",
            _ => "The file contains missing, conflicting, or incorrectly formatted data."
        };
    }
}
