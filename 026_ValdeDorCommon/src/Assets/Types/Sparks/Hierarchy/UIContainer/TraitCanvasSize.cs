/*
 * Vector2 trait always labelled "Canvas Size" whose value lives behind the given getter and
 * setter, with any former names passed on to the base.
 */
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Utilities;
using Newtonsoft.Json;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer
{
    public class TraitCanvasSize : TraitAnonymous<Vector2>, IHaveFixedRatio
    {
        public TraitCanvasSize(DelegateGet delGet, DelegateSet delSet,  string formerName, Vector2 initialValue = default) : base("Canvas Size", delGet, delSet, formerName, initialValue) { }
        public TraitCanvasSize(DelegateGet delGet, DelegateSet delSet, string[] formerNames, Vector2 initialValue = default) : base("Canvas Size", delGet, delSet, formerNames, initialValue) { }

        /// <summary>
        /// Marks the size as one that should keep a fixed aspect ratio, on by default and kept out
        /// of JSON.
        /// </summary>
        [JsonIgnore]
        public bool ShouldMaintainFixedRatio { get; set; } = true;
    }
}
