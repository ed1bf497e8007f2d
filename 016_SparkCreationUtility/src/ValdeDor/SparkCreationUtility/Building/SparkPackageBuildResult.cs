/*
 * Outcome of a Spark package build. The private constructor allows only the two factories: success
 * carries the package path and an empty error message, and failure carries the message and an
 * empty path.
 */
namespace ValdeDor.SparkCreationUtility.Building
{
    public sealed class SparkPackageBuildResult
    {
        public bool IsSuccess { get; }
        public string PackagePath { get; }
        public string ErrorMessage { get; }

        private SparkPackageBuildResult(bool isSuccess, string packagePath, string errorMessage)
        {
            IsSuccess = isSuccess;
            PackagePath = packagePath;
            ErrorMessage = errorMessage;
        }

        public static SparkPackageBuildResult Successful(string packagePath)
        {
            return new SparkPackageBuildResult(true, packagePath, string.Empty);
        }

        public static SparkPackageBuildResult Failed(string errorMessage)
        {
            return new SparkPackageBuildResult(false, string.Empty, errorMessage);
        }
    }
}
