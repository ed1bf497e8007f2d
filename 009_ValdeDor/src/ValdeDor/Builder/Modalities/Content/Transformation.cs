/*
 * A value snapshot of world translation and rotation, local scale and rect size; applying Identity
 * through ApplyTransformation returns each spark to its start.
 */
using UnityEngine;

namespace ValdeDor.Builder.Modalities.Content
{
    public struct Transformation
    {
        public Quaternion rotation;
        public Vector3 translation;
        public Vector3 scale;
        public Vector2 size;
        public static Transformation Identity => new Transformation
        {
            rotation = Quaternion.identity, translation = default, scale = Vector3.one, size = Vector2.one
        };
    }
}
