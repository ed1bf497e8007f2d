/*
 * Moves a Transform's local position, Euler rotation and scale toward a target TRS with Unity's
 * per-axis SmoothDamp. Init stores the transform, target, smooth time and per-axis tolerances, and
 * zeroes the three velocity vectors. It must run before the SmoothEnumerator coroutine, which
 * steps every axis once per frame until all parts are within tolerance, then snaps to the target
 * exactly. IsSmoothing is true from the coroutine's first step until it finishes.
 */
using System.Collections;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Moves a transform's local position, rotation and scale towards a target over about
    /// smoothTime seconds, like <see cref="Smoother"/> does for one value.
    /// </summary>
    public class SmootherTransform
    {
        /// <summary>
        /// If the coroutine is stopped before it finishes, this stays true.
        /// </summary>
        public bool IsSmoothing { get; private set; }

        private Transform transform;
        private TRS target;
        /// <summary>
        /// Per-axis tolerances: units for position and scale, degrees for rotation.
        /// </summary>
        private TRS deltas;
        private float smoothTime;

        /// <summary>
        /// SmoothDamp updates these through ref on every frame, so they carry speed between frames.
        /// </summary>
        private Vector3 positionVelocity;
        private Vector3 rotationVelocity;
        private Vector3 scaleVelocity;

        public void Init(Transform transform, TRS target, float smoothTime, TRS deltas)
        {
            this.transform = transform;
            this.target = target;
            this.smoothTime = smoothTime;
            this.deltas = deltas;
            // Velocity is reset so that momentum from an earlier target does not carry over.
            positionVelocity = Vector3.zero;
            rotationVelocity = Vector3.zero;
            scaleVelocity = Vector3.zero;
        }

        /// <summary>
        /// Steps once per frame until every part is within its delta of the target, then snaps to
        /// the target exactly. Stops early if the transform is destroyed.
        /// </summary>
        public IEnumerator SmoothEnumerator()
        {
            IsSmoothing = true;

            // Unity's bool test on Transform is false once it is destroyed, which ends the loop.
            while (transform && !IsWithinDeltas())
            {
                transform.localPosition = SmoothDamp(transform.localPosition, target.position, ref positionVelocity);
                var euler = transform.localEulerAngles;
                Vector3 targetEuler = target.rotation;
                // SmoothDampAngle takes the short way around, so 350 to 10 turns 20 degrees, not
                // 340.
                euler.x = Mathf.SmoothDampAngle(euler.x, targetEuler.x, ref rotationVelocity.x, smoothTime);
                euler.y = Mathf.SmoothDampAngle(euler.y, targetEuler.y, ref rotationVelocity.y, smoothTime);
                euler.z = Mathf.SmoothDampAngle(euler.z, targetEuler.z, ref rotationVelocity.z, smoothTime);
                transform.localEulerAngles = euler;
                transform.localScale = SmoothDamp(transform.localScale, target.scale, ref scaleVelocity);
                yield return null;
            }

            // The loop only gets within the deltas, so the target is set exactly here.
            if (transform)
            {
                transform.localPosition = target.position;
                transform.localEulerAngles = target.rotation;
                transform.localScale = target.scale;
            }
            IsSmoothing = false;
        }

        /// <summary>
        /// Each component uses its own velocity component, so the three axes do not affect each
        /// other.
        /// </summary>
        private Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 velocity)
        {
            current.x = Mathf.SmoothDamp(current.x, target.x, ref velocity.x, smoothTime);
            current.y = Mathf.SmoothDamp(current.y, target.y, ref velocity.y, smoothTime);
            current.z = Mathf.SmoothDamp(current.z, target.z, ref velocity.z, smoothTime);
            return current;
        }

        private bool IsWithinDeltas()
        {
            Vector3 position = transform.localPosition - (Vector3)target.position;
            Vector3 scale = transform.localScale - (Vector3)target.scale;
            Vector3 euler = transform.localEulerAngles;
            Vector3 targetEuler = target.rotation;
            // DeltaAngle gives the signed shortest difference, so 359 against 1 counts as 2
            // degrees even when the Euler readback wraps.
            Vector3 rotation = new Vector3(
                Mathf.DeltaAngle(euler.x, targetEuler.x),
                Mathf.DeltaAngle(euler.y, targetEuler.y),
                Mathf.DeltaAngle(euler.z, targetEuler.z));

            return Within(position, deltas.position) && Within(rotation, deltas.rotation) && Within(scale, deltas.scale);
        }

        /// <summary>
        /// For example, a difference of (0.02, -0.01, 0) against 0.05 on each axis passes, because
        /// absolute values are compared with &lt;=.
        /// </summary>
        private static bool Within(Vector3 difference, Vector3 delta) =>
            Mathf.Abs(difference.x) <= delta.x && Mathf.Abs(difference.y) <= delta.y && Mathf.Abs(difference.z) <= delta.z;
    }
}
