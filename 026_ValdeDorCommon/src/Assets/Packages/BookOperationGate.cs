/*
 * Allows at most one book operation at a time in the process, while code already inside an
 * operation on the same async flow can enter again without error. Enter claims the busy flag with
 * a compare-exchange and marks the flow as owner. The returned lease releases both when disposed.
 * A nested lease releases nothing.
 */
using System;
using System.Threading;

namespace ValdeDor.Common.Assets.Packages
{
    public static class BookOperationGate
    {
        private static readonly AsyncLocal<bool> _owner = new AsyncLocal<bool>();
        private static int _busy;

        public static bool IsBusy => Volatile.Read(ref _busy) != 0;

        public static IDisposable Enter()
        {
            if (_owner.Value)
                return new Lease(false);
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
                throw new InvalidOperationException("Another book operation is already in progress.");
            _owner.Value = true;
            return new Lease(true);
        }

        private sealed class Lease : IDisposable
        {
            private bool _owns;
            internal Lease(bool owns) { _owns = owns; }
            public void Dispose()
            {
                if (!_owns)
                    return;
                _owns = false;
                _owner.Value = false;
                Interlocked.Exchange(ref _busy, 0);
            }
        }
    }
}
