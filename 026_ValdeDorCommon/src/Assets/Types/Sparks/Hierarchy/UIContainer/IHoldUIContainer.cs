using System;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer
{
    /// <summary>
    /// A spark that holds a UI container (screen space or world space) with other sparks inside.
    /// </summary>
    public interface IHoldUIContainer
    {
        UIContainer Container { get; set; }
        TraitList<string> SparkGuidsContained { get; }
        TraitAnonymous<Vector2> CanvasResolution { get; set; }
        Action<Vector2> OnCanvasSizeChanged { get; set; }

        void OpenCloseUIForEditing(bool active);
    }
}
