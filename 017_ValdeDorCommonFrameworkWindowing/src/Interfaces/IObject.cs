/*
 * IContainable is what a Container holds: bounds, a parent container with a reparenting method,
 * and size enforcement, plus IResizable's resize notice and resizable flag.
 */
using ValdeDor.Common.Framework.Windowing.Elements;
using ValdeDor.Common.Framework.Windowing.Generic;

// ReSharper disable once CheckNamespace
namespace ValdeDor.Common.Framework.Windowing.Interfaces
{
    public interface IContainable : IResizable
    {
        Bounds Bounds { get; set; }
        Container ContainedIn { get; set; }
        void ChangeParentContainer(Container container);
        void EnforceSizeRequirements();
    }
    
    public interface IResizable
    {
        void OnResize();
        bool IsResizable { get; }
    }
}
