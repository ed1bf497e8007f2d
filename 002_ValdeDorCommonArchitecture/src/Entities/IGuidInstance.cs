using System;

namespace ValdeDor.Common.Architecture.Entities
{
    /// <summary>
    /// Tells apart the identity of one placed instance from the identity of the file it came from.
    /// </summary>
    public interface IGuidInstance
    {
        Guid GuidInstance { get; }
        Guid GuidFile { get; }
    }
}
