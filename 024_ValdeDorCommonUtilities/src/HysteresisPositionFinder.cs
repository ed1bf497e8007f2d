/*
 * Smooths a target transform's position and rotation by averaging the samples gathered on recent
 * physics steps. Each FixedUpdate trims both queues and then enqueues a held position and the raw
 * rotation. The held position moves only when the target leaves a dead zone around it.
 * SmoothedPosition averages the queued positions and falls back to the live target position when
 * the queue is empty. SmoothedRotation blends the queued rotations by incremental slerp.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{

    public class HysteresisPositionFinder : MonoBehaviour
    {
        [SerializeField] Transform _target;
        [SerializeField] int _count = 25;
        public int SmoothingFactor
        {
            get { return this._count; }
            set { this._count = value; }
        }

        Queue<Vector3> _hysteresisPosition = new Queue<Vector3>();
        Queue<Quaternion> _hysteresisRotation = new Queue<Quaternion>();
        Vector3 _lastPosition;
        public float DeadZoneSize { get; set; } = 0.5f;
        public Transform Target 
        { 
            set { _target = value; } 
        }
        public Vector3 PositionOffset { get; set; }
        public Vector3 SmoothedPosition
        {
            get
            {
                var avgPosition = Vector3.zero;
                if (_hysteresisPosition.Count == 0)
                {
                    return GetTargetPosition();
                }
                foreach (var pos in _hysteresisPosition)
                {
                    avgPosition += pos;
                }
                return avgPosition / _hysteresisPosition.Count;
            }
        }

        public Vector3 SmoothedRotation
        {
            get
            {
                var count = 0f;
                var avgRotation = Quaternion.identity;
                foreach (var rot in _hysteresisRotation)
                {
                    // A weight of 1/n makes each slerp step a running mean. The identity start is
                    // fully replaced by the first rotation at weight 1, and the second rotation
                    // gets 1/2, the third 1/3.
                    avgRotation = Quaternion.Slerp(avgRotation, rot, 1f / ++count);
                }
                return avgRotation.eulerAngles;
            }
        }


        public Vector3 HeadPositionOffset { get; set; }

        void FixedUpdate()
        {
            if (_target == null)
            {
                return;
            }
            // Trimming runs before enqueueing, so each queue holds up to _count + 1 samples after
            // a step; with 25, the average covers 26.
            while (_hysteresisPosition.Count > _count)
            {
                _hysteresisPosition.Dequeue();
            }
            while (_hysteresisRotation.Count > _count)
            {
                _hysteresisRotation.Dequeue();
            }

            // A held position of exactly zero counts as unset and is replaced by the target
            // position on every step.
            if (_lastPosition == default
                || Vector3.Distance(GetTargetPosition(), _lastPosition) > DeadZoneSize)
            {
                _lastPosition = GetTargetPosition();
            }
            _hysteresisPosition.Enqueue(_lastPosition);
            _hysteresisRotation.Enqueue(_target.transform.rotation);
        }

        public Vector3 GetTargetPosition()
        {
            return _target.transform.position + PositionOffset + HeadPositionOffset;
        }

        public void ClearQueue()
        {
            _hysteresisPosition.Clear();
            _hysteresisRotation.Clear();
        }
    }

}
