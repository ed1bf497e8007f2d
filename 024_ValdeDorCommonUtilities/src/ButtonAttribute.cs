/*
 * Attribute holding a method name, passed to the constructor and exposed read-only.
 */
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    public class ButtonAttribute : PropertyAttribute
    {
        public string MethodName { get; }

        public ButtonAttribute(string methodName)
        {
            MethodName = methodName;
        }
    }
}
