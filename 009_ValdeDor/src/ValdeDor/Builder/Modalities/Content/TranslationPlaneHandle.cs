/*
 * Moves within a plane through the axis transform's position, with its forward direction as the
 * normal, both captured at StartTransformation. The translation is the offset between where the
 * current and start input rays meet that plane.
 */
using UnityEngine;

namespace ValdeDor.Builder.Modalities.Content
{
    public class TranslationPlaneHandle : MonoBehaviour, ITransformHandle
    {
        [SerializeField]
        private TransformHandles handles;
        [SerializeField]
        private Octants octants;

        [SerializeField]
        private Transform axis;

        private Ray handle;

        private Ray startRay;

        public TransformHandles Handles => handles;
        public Octants Octants => octants;

        public void StartTransformation(Ray startInput)
        {
            startRay = startInput;

            handle = new Ray(axis.position, axis.forward);
        }

        public Transformation PerformTransformation(Ray currentInput)
        {
            var plane = new Plane(handle.direction, handle.origin);

            var transformation = Transformation.Identity;

            // When TryRaycast reports failure, the translation is zero, so the selection stays at
            // its start instead of jumping.
            transformation.translation = TransformHandleUtility.TryRaycast(plane, startRay, currentInput, out var p1, out var p2) ? p2 - p1 : Vector3.zero;

            return transformation;
        }
    }
}
