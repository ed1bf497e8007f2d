using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI
{
    /// <summary>
    /// A placeable element whose position is saved under its Guid (see <see cref="UIPositions"/>).
    /// </summary>
    public interface IUIElement
    {
        Guid Guid { get; }
        RectTransform RT { get; }
    }
}
