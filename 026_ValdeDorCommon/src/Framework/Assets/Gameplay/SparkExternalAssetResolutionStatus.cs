/*
 * Lists the three states an external asset resolution can report.
 */
namespace ValdeDor.Common.Framework.Assets.Gameplay
{
    public enum SparkExternalAssetResolutionStatus
    {
        NotConfigured,
        Resolved,
        ConfigurationError
    }
}
