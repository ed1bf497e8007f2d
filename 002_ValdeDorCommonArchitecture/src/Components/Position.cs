/*
 * Wraps a Vector3 as a Position component, with implicit conversions both ways so it can be passed
 * wherever a Vector3 is expected, and back.
 */
using UnityEngine;

namespace ValdeDor.Common.Architecture.Components
{
    public struct Position
    {
        public Vector3 value;

        public Position(Vector3 pos)
        {
            value = pos;
        }

        public static implicit operator Vector3(Position pos)
        {
            return pos.value;
        }

        public static implicit operator Position(Vector3 pos)
        {
            return new Position(pos);
        }
    }
}
