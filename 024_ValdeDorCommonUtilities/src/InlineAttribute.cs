/*
 * Carries no data. Deriving from PropertyAttribute lets Unity editor drawers target fields marked
 * with it.
 */
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    public class InlineAttribute : PropertyAttribute
    {
    }
}
