/*
 * Exposes the implementing object's Guid, read-only.
 */
using System;

namespace ValdeDor.Common.Utilities
{
    public interface IGuid
    {
        Guid Guid { get; }
    }
}
