/*
 * Exposes the snap grid cell size, the snap angle and whether snapping is on.
 */
using UnityEngine;

namespace ValdeDor.Builder.Modalities.Content
{
    public interface ISnap
    {
        Vector3 SnapCellSize { get; }

        float SnapAngleDegrees { get; }

        bool IsSnapActive { get; }
    }
}
