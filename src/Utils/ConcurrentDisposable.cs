/*
 * Wraps an action so that it runs at most once, even when Dispose is called from several threads
 * at the same time.
 */
namespace CefSharpShared.Utils
{
    using System;

    public class ConcurrentDisposable : IDisposable
    {
        public bool Disposed { get; private set; }

        private readonly object Key = new object();

        private readonly Action DoDispose;

        public ConcurrentDisposable(Action doDispose)
        {
            DoDispose = doDispose;
        }

        public void Dispose()
        {
            bool performDispose = false;

            // Only the first caller to get past the lock sees Disposed as false. The action runs
            // outside the lock, and later callers return at once, even while it is still running.
            lock(Key)
            {
                if (!Disposed)
                {
                    Disposed = true;
                    performDispose = true;
                }
            }

            if (performDispose)
            {
                DoDispose();
            }
        }
    }
}
