/*
 * Lists the three modes GetPrimaryAssetLoadMode can report for a primary asset.
 */
namespace ValdeDor.Common.Assets.CAS.Internal
{
    public enum PrimaryAssetLoadMode
    {
        CasOnly,
        LegacyOnly,
        ConfigurationError
    }
}
