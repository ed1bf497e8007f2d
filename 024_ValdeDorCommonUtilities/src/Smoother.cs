using System;
using System.Collections;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    public class Smoother
    {
        public float Current { get; private set; }
        public bool IsSmoothing { get; private set; }

        private float target;
        public float Target => target;

        private float smoothTime;

        private float velocity;

        public void Init(float current, float target, float smoothTime)
        {
            Current = current;
            this.target = target;
            this.smoothTime = smoothTime;
            // Velocity is reset so that momentum from an earlier target does not carry over.
            velocity = 0;
        }

        public float Smooth()
        {
            // SmoothDamp uses Time.deltaTime internally, so this should be called once per frame.
            Current = Mathf.SmoothDamp(Current, target, ref velocity, smoothTime);
            return Current;
        }

        public float SmoothAngle()
        {
            Current = Mathf.SmoothDampAngle(Current, target, ref velocity, smoothTime);
            return Current;
        }

        /// <summary>
        /// Updates the current value until it is close to the target value.
        /// The update rate is smoothTime.
        /// Useful to smoothing changes from scroll or other external changes.
        /// </summary>
        public IEnumerator SmoothEnumerator(Action<float> assignCurrentValueToTarget, float delta)
        {
            IsSmoothing = true;

            while (OutsideDelta(Current, target, delta))
            {
                assignCurrentValueToTarget(Smooth());
                yield return null;
            }

            // Snaps to the exact target once within delta, so the last value is never a near miss.
            assignCurrentValueToTarget(target);
            IsSmoothing = false;
        }

        /// <summary>
        /// Updates the current value until it is close to the target value.
        /// The update rate is smoothTime.
        /// Useful to smoothing changes from scroll or other external changes.
        /// </summary>
        public IEnumerator SmoothAngleEnumerator(Action<float> assignCurrentValueToTarget, float delta)
        {
            IsSmoothing = true;

            // The wrapped difference is used, not the plain one, so 359 versus 1 counts as close,
            // matching the short way SmoothDampAngle moves.
            while (Mathf.Abs(Mathf.DeltaAngle(Current, target)) > delta)
            {
                assignCurrentValueToTarget(SmoothAngle());
                yield return null;
            }

            assignCurrentValueToTarget(target);
            IsSmoothing = false;
        }

        private static bool OutsideDelta(float a, float b, float delta)
        {
            return Mathf.Abs(a - b) > delta;
        }
    }
}
