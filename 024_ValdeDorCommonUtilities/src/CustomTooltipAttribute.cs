using System;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// The tooltip a param control shows for a type when the param itself has none.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomTooltipAttribute : Attribute
    {
        public string Tooltip { get; }

        public CustomTooltipAttribute(string tooltip)
        {
            Tooltip = tooltip;
        }
    }
}
