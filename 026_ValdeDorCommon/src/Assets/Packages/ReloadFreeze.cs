using System;
using UnityEngine;

namespace ValdeDor.Common.Assets.Packages
{
    internal enum ReloadFreezeReason
    {
        ChapterReload,
        ChapterChange
    }

    /// <summary>
    /// Freezes game time while a chapter is being changed or reloaded, so nothing moves, falls or
    /// times out against a half-switched chapter. Freezes nest: time resumes at its previous
    /// scale when the last one is released. The reason only names the switch; both freeze the same.
    /// </summary>
    internal static class ReloadFreeze
    {
        private static int _count;
        private static float _timeScale;

        internal static IDisposable Acquire(ReloadFreezeReason reason)
        {
            if (_count++ == 0)
            {
                _timeScale = Time.timeScale;
                Time.timeScale = 0f;
            }
            return new Lease();
        }

        private sealed class Lease : IDisposable
        {
            private bool _released;

            /// <summary>
            /// Releasing twice does nothing.
            /// </summary>
            public void Dispose()
            {
                if (_released)
                    return;
                _released = true;
                if (--_count == 0)
                    Time.timeScale = _timeScale;
            }
        }
    }
}
