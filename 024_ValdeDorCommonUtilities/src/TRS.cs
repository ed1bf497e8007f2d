using System;
using Unity.Mathematics;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// A transform's position, rotation (Euler angles in degrees) and scale, in local or world
    /// space depending on how it was read.
    /// </summary>
    [Serializable]
    public struct TRS
    {
        public float3 position;
        public float3 rotation;
        public float3 scale;

        public TRS(float3 position, float3 rotation, float3 scale)
        {
            this.position = position;
            this.rotation = rotation;
            this.scale = scale;
        }

        public static TRS Local(Transform transform) =>
            new TRS(transform.localPosition, transform.localEulerAngles, transform.localScale);

        public static TRS World(Transform transform) =>
            new TRS(transform.position, transform.eulerAngles, transform.lossyScale);

        /// <summary>
        /// Adds each part, so an offset can be laid on top of a rest pose.
        /// </summary>
        public static TRS operator +(TRS a, TRS b) =>
            new TRS(a.position + b.position, a.rotation + b.rotation, a.scale + b.scale);
    }
}
