/*
 * Keeps a hinge's reference rotation stable across disable and enable. The first enable records
 * the rotation. Later enables briefly restore it, reassign the joint axis, and then put back the
 * current rotation.
 */
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Entities
{
    public class HingeJointPositionSaver : MonoBehaviour
    {
        public Quaternion? InitialRotation;
        private HingeJoint _joint;
        
        private void Awake()
        {
            _joint = GetComponent<HingeJoint>();
        }

        private void OnEnable()
        {
            if (InitialRotation == null)
            {
                InitialRotation = transform.rotation;
            }
            else
            {
                var currentRotation = transform.rotation;
                transform.rotation = InitialRotation.Value;
                _joint.axis = _joint.axis;
                transform.rotation = currentRotation;
            }   
        }
    }
}
