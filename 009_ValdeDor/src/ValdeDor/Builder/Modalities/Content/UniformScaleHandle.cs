/*
 * Turns a drag into a uniform scale multiplier. StartTransformation builds a line through origin
 * along the view-space right-plus-up diagonal of the start ray. It also sets a drag distance of
 * ten origin-scaled units. PerformTransformation projects the drag onto that line and maps it to a
 * multiplier applied to all axes.
 */
using UnityEngine;

namespace ValdeDor.Builder.Modalities.Content
{
    public class UniformScaleHandle : MonoBehaviour, ITransformHandle
    {
        [SerializeField]
        private TransformHandles handles;
        [SerializeField]
        private Octants octants;

        [Tooltip("Optional. Specify the camera whose up vector should be used. If null, then Camera.main will be used. If Camera.main can't be found, then the world up vector will be used.")]
        [SerializeField]
        private Camera cam;

        [SerializeField]
        private Transform origin;

        public TransformHandles Handles => handles;
        public Octants Octants => octants;

        private const float SCALE_DRAG_GRIP_WIDTHS = 10f;

        private const float MIN_SCALE_MULTIPLIER = 0.01f;

        private float _dragDistance;

        private Ray handle;
        private Ray startRay;

        public void StartTransformation(Ray startInput)
        {
            startRay = startInput;

            // The origin's world length for one local x unit, times ten; Epsilon keeps the later
            // division off zero.
            _dragDistance = Mathf.Max(origin.TransformVector(Vector3.right).magnitude * SCALE_DRAG_GRIP_WIDTHS, Mathf.Epsilon);

            var up = GetUpVector();
            // Right-plus-up in the frame looking along the start ray; Ray normalizes the
            // direction.
            var direction = Quaternion.LookRotation(startRay.direction, up) * new Vector3(1, 1, 0);

            handle = new Ray(origin.position, direction);
        }

        public Transformation PerformTransformation(Ray currentInput)
        {
            var (p1, p2) = TransformHandleUtility.AxisDragHandlePoints(handle, startRay, currentInput);

            var offset = Vector3.Dot(handle.direction, p2 - p1);
            // Example: drag distance 2 and offset 1 give 1.5; a non-finite result becomes 1.
            var multiplier = TransformHandleUtility.ReplaceNonFinite(1.0f + offset / _dragDistance, replacement: 1);
            // An offset of -2 with distance 2 gives 0, which is raised to 0.01 so the scale never
            // collapses or flips.
            multiplier = Mathf.Max(multiplier, MIN_SCALE_MULTIPLIER);

            var transformation = Transformation.Identity;

            transformation.scale = Vector3.one * multiplier;

            return transformation;
        }

        public void SetCamera(Camera camera)
        {
            cam = camera;
        }

        private Vector3 GetUpVector()
        {
            // Unity's bool check treats a destroyed camera as missing; Camera.main is cached into
            // cam, and world up is the last fallback.
            if (!cam)
            {
                cam = Camera.main;
            }
            if (!cam)
            {
                return Vector3.up;
            }

            return cam.transform.up;
        }
    }
}
