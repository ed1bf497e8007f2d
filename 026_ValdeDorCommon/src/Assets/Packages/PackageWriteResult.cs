/*
 * Holds the immutable outcome of writing a package: either success with the written path, or
 * failure with a message, the stage that failed and an optional retained backup path. Cleanup
 * warnings can be attached to either kind of result, which yields a new instance. Every string
 * property is normalised from null to empty, so callers can read them without null checks.
 */
namespace ValdeDor.Common.Assets.Packages
{
    public sealed class PackageWriteResult
    {
        public bool IsSuccess { get; }
        public string PackagePath { get; }
        public string ErrorMessage { get; }
        public PackageWriteFailureStage FailureStage { get; }
        public string RecoveryBackupPath { get; }
        public string CleanupWarning { get; }

        /// <summary>
        /// Private, so instances come only from Successful, Failed and WithCleanupWarning.
        /// </summary>
        private PackageWriteResult(
            bool isSuccess,
            string packagePath,
            string errorMessage,
            PackageWriteFailureStage failureStage,
            string recoveryBackupPath,
            string cleanupWarning)
        {
            IsSuccess = isSuccess;
            PackagePath = packagePath ?? string.Empty;
            ErrorMessage = errorMessage ?? string.Empty;
            FailureStage = failureStage;
            RecoveryBackupPath = recoveryBackupPath ?? string.Empty;
            CleanupWarning = cleanupWarning ?? string.Empty;
        }

        public static PackageWriteResult Successful(string packagePath)
        {
            return new PackageWriteResult(
                true,
                packagePath,
                string.Empty,
                PackageWriteFailureStage.None,
                string.Empty,
                string.Empty);
        }

        /// <summary>
        /// The stage defaults to Preparation when the caller gives none.
        /// </summary>
        public static PackageWriteResult Failed(
            string errorMessage,
            PackageWriteFailureStage stage = PackageWriteFailureStage.Preparation,
            string recoveryBackupPath = null)
        {
            // The backup path is folded into the message, so "Write failed." with backup "b.bak"
            // becomes "Write failed. A recovery backup has been retained at 'b.bak'."
            if (!string.IsNullOrEmpty(recoveryBackupPath))
            {
                errorMessage += $" A recovery backup has been retained at '{recoveryBackupPath}'.";
            }

            return new PackageWriteResult(
                false,
                string.Empty,
                errorMessage,
                stage,
                recoveryBackupPath,
                string.Empty);
        }

        /// <summary>
        /// An empty warning returns this same instance; otherwise warnings accumulate, joined by a
        /// newline, so adding "a" and then "b" gives "a\nb".
        /// </summary>
        public PackageWriteResult WithCleanupWarning(string warning)
        {
            if (string.IsNullOrEmpty(warning))
            {
                return this;
            }

            var combinedWarning = string.IsNullOrEmpty(CleanupWarning)
                ? warning
                : CleanupWarning + "\n" + warning;
            return new PackageWriteResult(
                IsSuccess,
                PackagePath,
                ErrorMessage,
                FailureStage,
                RecoveryBackupPath,
                combinedWarning);
        }
    }
}
