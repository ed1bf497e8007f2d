using System;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// A subscription between a source and something kept in step with it. Bind attaches it to a
    /// source; Dispose detaches it again.
    /// </summary>
    public interface IBond : IDisposable
    {
        void Bind(object source);
    }
}
