/*
 * Defines a reroute point, a positioned canvas node with its own Guid. It also defines
 * RerouteRoute, which records that one source output reaching one target effect passes through a
 * list of such points, stored by Guid.
 */
using System;
using System.Collections.Generic;
using ValdeDor.Builder.UI.BindableAssets;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using UnityEngine;


namespace ValdeDor.Builder.UI
{
    [Serializable]
    public sealed class RerouteUI : IGuid, IChild<ChapterUI>, IChild<SubGraph>, IMatchable, IPosition2d
    {
        public Vector2 Position { get; set; }
        public ChapterUI Chapter { get; set; }
        public SubGraph SubGraph { get; set; }
        public Guid Guid { get; set; } = Guid.NewGuid();

        ChapterUI IChild<ChapterUI>.Parent { get => Chapter; set => Chapter = value; }
        SubGraph IChild<SubGraph>.Parent { get => SubGraph; set => SubGraph = value; }

        /// <summary>
        /// Every reroute gives the same fixed keyword, so a search for it finds them all.
        /// </summary>
        public IEnumerable<string> GetKeywords()
        {
            yield return "Reroute";
        }

        /// <summary>
        /// The copy keeps this reroute's Guid and parents.
        /// </summary>
        public RerouteUI ShallowCopy()
        {
            return MemberwiseClone() as RerouteUI;
        }
    }

    [Serializable]
    public sealed class RerouteRoute
    {
        public Guid SourceGuid;
        public int SourceOutputIndex;
        public AssetType SourceAssetType;
        public Guid TargetEffectGuid;
        public List<Guid> RerouteGuids = new();

        /// <summary>
        /// Compares only the four route keys, so two routes through different reroute points still
        /// match.
        /// </summary>
        public bool Matches(Guid sourceGuid, int sourceOutputIndex, AssetType sourceAssetType, Guid targetEffectGuid)
        {
            return SourceGuid == sourceGuid
                && SourceOutputIndex == sourceOutputIndex
                && SourceAssetType == sourceAssetType
                && TargetEffectGuid == targetEffectGuid;
        }

        /// <summary>
        /// Copies the list, so editing RerouteGuids on the copy leaves this route's list untouched.
        /// </summary>
        public RerouteRoute ShallowCopy()
        {
            return new RerouteRoute
            {
                SourceGuid = SourceGuid,
                SourceOutputIndex = SourceOutputIndex,
                SourceAssetType = SourceAssetType,
                TargetEffectGuid = TargetEffectGuid,
                RerouteGuids = new List<Guid>(RerouteGuids)
            };
        }
    }
}
