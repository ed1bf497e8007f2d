// ReSharper disable once CheckNamespace
namespace ValdeDor.Common.Framework.Windowing.Generic
{
    public enum SplitDirection
    {
        Left,
        Right,
        Top,
        Bottom
    }
}
