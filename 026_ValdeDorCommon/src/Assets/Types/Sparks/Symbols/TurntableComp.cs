/*
 * Spins its object every frame, scaled by frame time: around axis at speed degrees per second, or,
 * when angle is set, by angle × speed per second as Euler angles.
 */
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Symbols
{
    public class TurntableComp : MonoBehaviour
    {
        public Vector3 axis = Vector3.up;
        public float speed = 30;
        public Vector3? angle;

        private void Update()
        {
            if(angle != null)
            {
                // For example, angle (0, 1, 0) with speed 30 turns the object 30 degrees per
                // second about Y.
                Vector3 value = angle.Value * (speed * Time.deltaTime);
                transform.Rotate(value);
            }
            else
            {
                transform.Rotate(axis, speed*Time.deltaTime);
            }
        }
    }
}
