/*
 * Contract for a gizmo handle: StartTransformation receives the first input ray, and
 * PerformTransformation turns each later ray into a Transformation.
 */
using UnityEngine;

namespace ValdeDor.Builder.Modalities.Content
{
    public interface ITransformHandle
    {
        TransformHandles Handles { get; }

        Octants Octants { get; }

        void StartTransformation(Ray startInput);

        Transformation PerformTransformation(Ray currentInput);
    }
}
