/*
 * Contract for the panel a handle works against: snap settings, world-point snapping, a flat
 * rotation axis, and conversion between world and screen points.
 */
using UnityEngine;

namespace ValdeDor.Builder.Modalities.Content
{
    public interface ITransformationPanel
    {
        float SnapAngleDegrees { get; }

        bool IsSnapActive { get; }

        Vector3 SnapWorldPoint(Vector3 worldPoint);

        Vector3 FlatRotationAxis { get; }

        Vector2 WorldToScreenPoint(Vector3 worldPoint);

        Vector3 ScreenToWorldPoint(Vector2 screenPoint);
    }
}
