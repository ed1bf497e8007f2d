using ValdeDor.Common.Assets.Types;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Builder.UI.BindableAssets
{
    public interface IAsset : IGuid, ILabel
    {
        AssetType AssetType { get; }
    }

    /// <summary>
    /// Enumeration of the asset types UI can handle.
    /// </summary>
    [System.Flags]
    public enum AssetType
    {
        None = 0,
        Book = 1 << 0, // Should only be used for books
        Chapter = 1 << 1, // Should only be used for chapters
        Map = 1 << 2, // Should only be used for maps
        Spark = 1 << 3,
        Cause = 1 << 4,
        Effect = 1 << 5,
        Behavior = Cause | Effect,
        CommonAsset = 1 << 6, // Step plan graph nodes
        BehaviorNodeAssets = Behavior | CommonAsset,
    }
}
