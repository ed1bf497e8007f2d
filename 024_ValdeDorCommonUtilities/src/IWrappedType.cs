using System;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Names the type of the value something holds or shows.
    /// </summary>
    public interface IWrappedType
    {
        Type WrappedType { get; }
    }
}
