/*
 * Wraps a Quaternion as a Rotation component with implicit conversions both ways; identity is
 * built by converting Quaternion.identity through the Quaternion-to-Rotation operator.
 */
using UnityEngine;

namespace ValdeDor.Common.Architecture.Components
{
    public struct Rotation
    {
        public Quaternion value;

        public static Rotation identity => Quaternion.identity;

        public Rotation(Quaternion rot)
        {
            value = rot;
        }

        public static implicit operator Quaternion(Rotation rot)
        {
            return rot.value;
        }

        public static implicit operator Rotation(Quaternion rot)
        {
            return new Rotation(rot);
        }
    }
}
