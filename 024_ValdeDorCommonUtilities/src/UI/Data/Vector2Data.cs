/*
 * A plain x and y float pair that converts implicitly to and from Vector2, so stored data can hold
 * it in place of one.
 */
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data
{
    [System.Serializable]
    public struct Vector2Data
    {
        public static implicit operator Vector2(Vector2Data v) { return new Vector2(v.x, v.y); }
        public static implicit operator Vector2Data(Vector2 v) { return new Vector2Data() { x = v.x, y = v.y }; }

        public float x;
        public float y;
    }
}
