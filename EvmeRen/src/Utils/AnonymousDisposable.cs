/*
 * Wraps an action as an IDisposable; Interlocked.Exchange swaps the action out for null, so it
 * runs at most once and IsDisposed then reads true.
 */
using System;
using System.Threading;

namespace EvmeRen.Utils
{
    class AnonymousDisposable : IDisposable
    {
        private volatile Action _dispose;

        public AnonymousDisposable(Action dispose)
        {
            _dispose = dispose;
        }

        public bool IsDisposed => _dispose == null;

        public void Dispose()
        {
            Interlocked.Exchange(ref _dispose, null)?.Invoke();
        }
    }
}
