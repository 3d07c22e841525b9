namespace CefSharpShared
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Threading;
    using Utilities;

    /// <summary>
    /// Each setting is an observable property; ProxyManager merges them into a ProxyData snapshot.
    /// </summary>
    public class ProxyProjectSettings
    {
        public IProperty<bool> Enabled { get; } = Property.FromValue(false);

        /// <summary>
        /// Milliseconds between two proxy rotations.
        /// </summary>
        public IProperty<int> RotationInterval { get; } = Property.FromValue(0);

        public IProperty<string> TestURL { get; } = Property.FromValue(default(string));

        public IProperty<ProxyScope> Scope { get; } = Property.FromValue(ProxyScope.Browser);
    }

    /// <summary>
    /// Immutable snapshot, rebuilt whenever any input changes.
    /// </summary>
    public class ProxyData
    {
        public bool Enabled { get; }
        public int Interval { get; }
        public string TestURL { get; }
        public TimeSpan TestTimeout { get; }
        public IImmutableList<ProxyInfo> Proxies { get; }

        public ProxyData(bool enabled, int interval, string testUrl, TimeSpan testTimeout, IImmutableList<ProxyInfo> proxies)
        {
            Enabled = enabled;
            Interval = interval;
            TestURL = testUrl;
            TestTimeout = testTimeout;
            Proxies = proxies;
        }
    }

    public class ProxyIndex
    {
        private int Index;

        public T GetItem<T>(IReadOnlyList<T> list)
        {
            // The uint cast keeps the position non-negative after Index wraps past int.MaxValue.
            // The list must be non-empty, as modulo by zero throws. Index 5 with 3 items gives
            // item 2.
            return list[(int)((uint)Volatile.Read(ref Index) % (uint)list.Count)];
        }

        public void Advance()
        {
            Interlocked.Increment(ref Index);
        }
    }

    public class ProxyChangedEventArgs : EventArgs
    {
        /// <summary>
        /// -1 stands for the shared slot used by all browsers.
        /// </summary>
        public int BrowserId { get; }
        public ProxyInfo Proxy { get; }

        public ProxyChangedEventArgs(int browserId, ProxyInfo proxy)
        {
            BrowserId = browserId;
            Proxy = proxy;
        }
    }
}
