/*
 * Holds four edge insets (left, right, bottom, top) with paired corner accessors and total width
 * and height. It is serializable for the Unity inspector and converts to and from RectOffset and
 * Vector4. The Vector4 layout is x=left, y=right, z=top, w=bottom, the same in both directions, so
 * a round trip keeps every value.
 */
using System;
using UnityEngine;
using Unity.Mathematics;

namespace ValdeDor.Common.Utilities
{
    [Serializable]
    public struct Padding
    {
        public float left;
        public float right;
        public float bottom;
        public float top;

        public Padding(float left, float right, float bottom, float top)
        {
            this.left = left;
            this.right = right;
            this.bottom = bottom;
            this.top = top;
        }

        /// <summary>
        /// Sets all four edges to the same value.
        /// </summary>
        public Padding(float value) : this(value, value, value, value) { }
        
        public float2 LeftBottom
        {
            get => new float2(left, bottom);
            set
            {
                left = value.x;
                bottom = value.y;
            }
        }
        public float2 RightBottom
        {
            get => new float2(right, bottom);
            set
            {
                right = value.x;
                bottom = value.y;
            }
        }
        public float2 LeftTop
        {
            get => new float2(left, top);
            set
            {
                left = value.x;
                top = value.y;
            }
        }
        public float2 RightTop
        {
            get => new float2(right, top);
            set
            {
                right = value.x;
                top = value.y;
            }
        }

        /// <summary>
        /// Min and Max are pairs of edge insets, not positions: Min is (left, bottom) and Max is
        /// (right, top).
        /// </summary>
        public float2 Min => LeftBottom;
        public float2 Max => RightTop;

        /// <summary>
        /// Sums opposite edges, so left 2 and right 3 give a width of 5.
        /// </summary>
        public float2 Size => new(left + right, bottom + top);
        public float Width => left + right;
        public float Height => bottom + top;
        
        public override string ToString() => $"left: {left}, right: {right}, bottom: {bottom}, top: {top}";

        /// <summary>
        /// A null RectOffset gives all-zero padding.
        /// </summary>
        public static implicit operator Padding(RectOffset rt) => rt == null ? default : new Padding
        {
            left = rt.left, 
            bottom = rt.bottom,
            right = rt.right, 
            top = rt.top
        };
        
        public static implicit operator Padding(Vector4 v) => new()
        {
            left = v.x,
            right = v.y,
            top = v.z,
            bottom = v.w
        };
        
        public static implicit operator Vector4(Padding v) => new()
        {
            x = v.left,
            y = v.right,
            z = v.top,
            w = v.bottom
        };
        
        /// <summary>
        /// RectOffset takes integers in the order left, right, top, bottom; the casts truncate
        /// toward zero, so 2.9 becomes 2 and -1.5 becomes -1. Each conversion creates a new
        /// RectOffset.
        /// </summary>
        public static implicit operator RectOffset(Padding pad) => new((int)pad.left, (int)pad.right, (int)pad.top, (int)pad.bottom);
    }
}
