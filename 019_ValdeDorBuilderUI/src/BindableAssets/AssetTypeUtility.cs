/*
 * Converts in both directions between the AssetType enum and the six asset classes it stands for.
 */
using System;

namespace ValdeDor.Builder.UI.BindableAssets
{
    public static class AssetTypeUtility
    {
        /// <summary>
        /// Extension form that maps each enum value to its asset class. Any value outside the six
        /// cases, such as an integer cast to AssetType, throws ArgumentOutOfRangeException.
        /// </summary>
        public static Type GetAssetType(this AssetType a)
        {
            return a switch
            {
                AssetType.Book => typeof(Common.Assets.Types.Books.Book),
                AssetType.Chapter => typeof(Common.Assets.Types.Chapters.Chapter),
                AssetType.Map => typeof(Common.Assets.Types.Maps.Map),
                AssetType.Spark => typeof(Common.Assets.Types.Sparks.Spark),
                AssetType.Cause => typeof(Common.Assets.Types.Sparks.Elements.Common.Cause),
                AssetType.Effect => typeof(Common.Assets.Types.Sparks.Elements.Common.Effect),
                _ => throw new ArgumentOutOfRangeException(nameof(a), a, "The given AssetType enum does not have a valid value.")
            };
        }

        /// <summary>
        /// Reverse lookup by exact type equality. A subclass of Spark, for example, matches none of
        /// the checks and throws ArgumentException. Because the checks can't overlap, their order
        /// does not affect the result.
        /// </summary>
        public static AssetType GetAssetType(Type type)
        {
            if (type == typeof(Common.Assets.Types.Books.Book))
                return AssetType.Book;
            if (type == typeof(Common.Assets.Types.Maps.Map))
                return AssetType.Map;
            if (type == typeof(Common.Assets.Types.Chapters.Chapter))
                return AssetType.Chapter;
            if (type == typeof(Common.Assets.Types.Sparks.Spark))
                return AssetType.Spark;
            if (type == typeof(Common.Assets.Types.Sparks.Elements.Common.Cause))
                return AssetType.Cause;
            if (type == typeof(Common.Assets.Types.Sparks.Elements.Common.Effect))
                return AssetType.Effect;

            throw new ArgumentException(
                "The provided type is not one of Book, Map, Chapter, Spark, Cause, or Effect.");
        }
    }
}
