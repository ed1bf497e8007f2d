/*
 * A Container that CreateNewWindow builds with a name and bounds, then places its Unity object
 * under parent, and then assigns Bounds again after the reparenting.
 */
using ValdeDor.Common.Framework.Windowing.Generic;
using UnityEngine;
using static ValdeDor.Common.Framework.Windowing.Utilities.WindowingUtilities;
using Bounds = ValdeDor.Common.Framework.Windowing.Generic.Bounds;

// ReSharper disable once CheckNamespace
namespace ValdeDor.Common.Framework.Windowing.Elements
{
    public class Window : Container
    {
        public static Window CreateNewWindow(string windowName, Bounds b, Transform parent)
        {
            var window = new Window(windowName, b);
            window.Instance.Self.transform.SetParent(parent);
            window.Bounds = b;

            return window;
        }

        public Window()
        {
        }

        private Window(string name, Bounds b) : base(name, b)
        {
        }
    }
}
