// ReSharper disable once CheckNamespace
namespace ValdeDor.Common.Framework.Windowing.Generic
{
    public enum PanelLayoutType
    {
        Contained,
        Expanded,
        Fixed,
        Overlay,
    }
}
