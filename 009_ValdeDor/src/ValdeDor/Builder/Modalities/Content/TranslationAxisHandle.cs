/*
 * Moves along a single axis. StartTransformation snapshots a line from the axis transform's
 * position along its forward direction, plus the start input ray. Each PerformTransformation
 * returns only a translation: the difference between the two points AxisDragHandlePoints finds for
 * the start and current rays.
 */
using UnityEngine;

namespace ValdeDor.Builder.Modalities.Content
{
    public class TranslationAxisHandle : MonoBehaviour, ITransformHandle
    {
        [SerializeField]
        private TransformHandles handles;
        [SerializeField]
        private Octants octants;

        [SerializeField]
        private Transform axis;

        public TransformHandles Handles => handles;
        public Octants Octants => octants;

        private Ray handle;

        private Ray startRay;

        public void StartTransformation(Ray startInput)
        {
            startRay = startInput;

            // The line is captured at start, so moving the axis transform mid-drag doesn't shift
            // it.
            handle = new Ray(axis.position, axis.forward);
        }

        public Transformation PerformTransformation(Ray currentInput)
        {
            var (p1, p2) = TransformHandleUtility.AxisDragHandlePoints(handle, startRay, currentInput);

            var transformation = Transformation.Identity;

            transformation.translation = p2 - p1;

            return transformation;
        }
    }
}
