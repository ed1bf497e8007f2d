/*
 * A plain x, y and z float triple that converts implicitly to and from Vector3, so stored data can
 * hold it in place of one.
 */
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data
{
    [System.Serializable]
    public struct Vector3Data
    {
        public static implicit operator Vector3(Vector3Data v) { return new Vector3(v.x, v.y, v.z); }
        public static implicit operator Vector3Data(Vector3 v) { return new Vector3Data() { x = v.x, y = v.y, z = v.z }; }

        public float x;
        public float y;
        public float z;
    }
}
