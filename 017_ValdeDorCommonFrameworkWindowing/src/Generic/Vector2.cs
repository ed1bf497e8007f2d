// ReSharper disable CompareOfFloatsByEqualityOperator
using UnityEngine.Serialization;

namespace ValdeDor.Common.Framework.Windowing.Generic
{
    /// <summary>
    /// Plain two-float vector that converts implicitly to and from Unity's Vector2, so the layout
    /// code can pass either type.
    /// </summary>
    public struct Vector2
    {
        public static Vector2 zero = new Vector2(0f, 0f);
        public static Vector2 one = new Vector2(1f, 1f);
        public float x;
        public float y;
        
        public Vector2(float x, float y) {
            this.x = x;this.y = y;
        }
        
        public static implicit operator UnityEngine.Vector2(Vector2 v)
        {
            return new UnityEngine.Vector2(v.x, v.y);
        }

        public static implicit operator Vector2(UnityEngine.Vector2 v)
        {
            return new Vector2(v.x, v.y);
        }
        
        public static Vector2 operator +(Vector2 v, Vector2 v2)
        {
            return new Vector2(v.x + v2.x, v.y + v2.y);
        }
        
        public static Vector2 operator -(Vector2 v, Vector2 v2)
        {
            return new Vector2(v.x - v2.x, v.y - v2.y);
        }
        
        /// <summary>
        /// Scales both components; SetRegionBoundary uses Vector2.one * SplitRatio to get (ratio,
        /// ratio).
        /// </summary>
        public static Vector2 operator *(Vector2 v, float scalar)
        {
            return new Vector2(v.x * scalar, v.y * scalar);
        }
        public override string ToString()
        {
            return $"({x},{y})";
        }
        
        /// <summary>
        /// Component-wise minimum compared as doubles: Min((1,5),(3,2)) gives (1,2).
        /// </summary>
        public static Vector2 Min(Vector2 lhs, Vector2 rhs) => new Vector2((double) lhs.x < (double) rhs.x ? lhs.x : rhs.x, (double) lhs.y < (double) rhs.y ? lhs.y : rhs.y);
		
        /// <summary>
        /// Component-wise maximum: Max((1,5),(3,2)) gives (3,5).
        /// </summary>
        public static Vector2 Max(Vector2 lhs, Vector2 rhs) => new Vector2((double) lhs.x > (double) rhs.x ? lhs.x : rhs.x, (double) lhs.y > (double) rhs.y ? lhs.y : rhs.y);
    }
}
