namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// The platform an asset bundle was built for. The member name is the suffix of the bundle's
    /// file name (see <see cref="AssetBundleUtility.CreateFileName"/>).
    /// </summary>
    public enum BonfireBuildTarget
    {
        NoTarget,
        StandaloneOSX,
        StandaloneWindows64,
        StandaloneLinux64,
        Android,
        iOS,
    }
}
