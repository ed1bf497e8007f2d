/*
 * Exposes a 2D position that can be read and set.
 */
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI
{
    public interface IPosition2d
    {
        Vector2 Position { get; set; }
    }
}
