/*
 * Holds the pass or fail result of a build with its error message. Successful is a property that
 * builds a new instance on each read and leaves ErrorMessage null.
 */
namespace ValdeDor.SparkCreationUtility.Utilities
{
    public class SparkBuildResult
    {
        public bool IsSuccess;
        public string ErrorMessage;

        public static SparkBuildResult Successful => new SparkBuildResult { IsSuccess = true };

        public static SparkBuildResult Failed(string errorMessage) =>
            new SparkBuildResult { IsSuccess = false, ErrorMessage = errorMessage };
    }
}
