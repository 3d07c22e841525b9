/*
 * Turns project proxy settings and a proxy list into proxy assignments for browsers, and rotates
 * through the list on a timer. ProjectSettingsProperty drives both the proxy scope and
 * ProxyDataProperty, which merges the settings' Enabled, RotationInterval and TestURL with the
 * Proxies list. Each change to that data restarts the timer. Each timer run tests the current
 * proxy and passes it to SetProxy, which records it in ProxyMap, calls SetBrowsersProxy and raises
 * ProxyAssigned. A single instance is created through Initialize and must exist before Instance is
 * read.
 */
namespace CefSharpShared
{
    using Utilities;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public class ProxyManager
    {
        /// <summary>
        /// Singleton backing field; SetInstance allows it to be assigned only once.
        /// </summary>
        private static ProxyManager _Instance;

        private readonly DisposableSet Disposables = new DisposableSet();

        private readonly IProperty<IImmutableList<ProxyInfo>> ProxiesProperty;

        private readonly IProperty<ProxyProjectSettings> ProjectSettingsProperty;

        private readonly IPropertySource<ProxyData> ProxyDataProperty;

        private readonly IPropertySource<ProxyScope> ProxyScopeProperty;

        /// <summary>
        /// Rotation position into the proxy list, shared by every timer run.
        /// </summary>
        private readonly ProxyIndex Index = new ProxyIndex();

        /// <summary>
        /// Current proxy per browser id. Id -1 holds the shared entry, which is the only key used
        /// when SplitProxies is false.
        /// </summary>
        private readonly ConcurrentDictionary<int, ProxyInfo> ProxyMap = new ConcurrentDictionary<int, ProxyInfo>();

        private readonly TaskTimer Timer;

        private bool Disposed;

        private ProxyData ProxyData { get { return ProxyDataProperty.Value; } }

        public static ProxyManager Instance { get { return GetInstance(); } private set { SetInstance(value); } }

        public IImmutableList<ProxyInfo> Proxies { get { return ProxiesProperty.Value; } set { ProxiesProperty.Value = value; } }

        public ProxyProjectSettings ProjectSettings { get { return ProjectSettingsProperty.Value; } set { ProjectSettingsProperty.Value = value; } }

        public event EventHandler<ProxyChangedEventArgs> ProxyAssigned;

        /// <summary>
        /// Callback that applies a proxy to the browsers. When it is null, the map is still updated
        /// and ProxyAssigned still fires, but nothing is logged.
        /// </summary>
        public Func<int, ProxyInfo, Task> SetBrowsersProxy { get; set; }

        public IGlobalLogger Log { get; set; }

        public bool SplitProxies { get; }

        private static readonly TimeSpan ProxyTestTimeout = TimeSpan.FromSeconds(30);

        private ProxyManager(bool splitProxies)
        {
            SplitProxies = splitProxies;

            ProxiesProperty = Property.FromValue(default(IImmutableList<ProxyInfo>));

            ProjectSettingsProperty = Property.FromValue(default(ProxyProjectSettings));

            // With no project settings, the scope falls back to Browser, so GetNonBrowserProxy
            // then returns null.
            ProxyScopeProperty = PropertySource.SelectMany(
                ProjectSettingsProperty,
                ps => ps == null ? PropertySource.Return(ProxyScope.Browser) : ps.Scope);

            // Combines the settings' enabled flag, interval and test URL with the proxy list into
            // one ProxyData, using the fixed 30-second test timeout.
            ProxyDataProperty = PropertySource.SelectManyNonNull(
                ProjectSettingsProperty,
                ps => PropertySource.Merge(
                    ps.Enabled,
                    ps.RotationInterval,
                    ps.TestURL,
                    ProxiesProperty,
                    (enabled, interval, testUrl, proxies) => new ProxyData(enabled, interval, testUrl, ProxyTestTimeout, proxies)));

            // Each run tests one proxy and assigns it to the shared id -1 only if the test passes.
            // Disabled settings or an empty list clear the shared proxy instead.
            Timer = new TaskTimer(
                async () =>
                {
                    var proxyData = ProxyData;

                    if (proxyData != null && proxyData.Enabled && proxyData.Proxies != null && proxyData.Proxies.Count > 0)
                    {
                        var proxy = Index.GetItem(proxyData.Proxies);

                        Exception ex = await proxy.TestProxy(proxyData.TestURL, proxyData.TestTimeout);

                        // Advance is called whether the test passed or failed.
                        Index.Advance();

                        if (ex != null)
                        {
                            Log?.GlobalLog(
                                LogType.ERROR,
                                $"Proxy {proxy} failed. {ex.Message}",
                                true);

                            // After a failure the run pauses 2 seconds and schedules itself again,
                            // so the next proxy is tried without waiting for the rotation
                            // interval.
                            await Task.Delay(2000);

                            Timer.RunAgain();
                        }
                        else
                        {
                            await SetProxy(-1, proxy);
                        }
                    }
                    else
                    {
                        await SetProxy(-1, null);
                    }
                });

            Disposables.AddRange(
                ProxyDataProperty.Subscribe(
                    data =>
                    {
                        // The interval is passed only when rotation can change anything. For
                        // example, 3 enabled proxies with interval 60 give Restart(60), while a
                        // single proxy or disabled settings give Restart(0).
                        Timer.Restart(data != null && data.Enabled && data.Proxies != null && data.Proxies.Count > 1 ? data.Interval : 0);
                    }));
        }

        private static void SetInstance(ProxyManager value)
        {
            if (_Instance != null)
            {
                throw new InvalidOperationException("ProxyManager is already initialized.");
            }

            _Instance = value;
        }

        private static ProxyManager GetInstance()
        {
            if (_Instance == null)
            {
                throw new InvalidOperationException("ProxyManager is not yet initialized.");
            }

            return _Instance;
        }

        private void OnProxyAssigned(ProxyChangedEventArgs arg)
        {
            ProxyAssigned?.Invoke(this, arg);
        }

        /// <summary>
        /// Must be called once before Instance is read; a second call throws from SetInstance.
        /// </summary>
        public static ProxyManager Initialize(bool splitProxies)
        {
            var ret = new ProxyManager(splitProxies);

            Instance = ret;

            return ret;
        }

        /// <summary>
        /// When proxies are not split, every browser maps to the shared id -1.
        /// </summary>
        private int ActualBrowserId(int browserId)
        {
            if (!SplitProxies)
            {
                return -1;
            }

            return browserId;
        }

        private ProxyInfo GetProxy(int browserId)
        {
            if (!ProxyMap.TryGetValue(browserId, out var ret))
            {
                return null;
            }

            return ret;
        }

        /// <summary>
        /// Returns null unless the scope is Everything. A null browser looks up the shared id -1.
        /// </summary>
        public ProxyInfo GetNonBrowserProxy(IReadOnlyBrowser browser = null)
        {
            if (ProxyScopeProperty.Value != ProxyScope.Everything)
            {
                return null;
            }

            return GetProxy(ActualBrowserId(browser?.Id ?? -1));
        }

        private async Task SetActualProxy(int browserId, ProxyInfo proxyInfo)
        {
            // The map is written and the callback runs only when the proxy differs from the stored
            // one, using ProxyInfo's default equality.
            if (!EqualityComparer<ProxyInfo>.Default.Equals(GetProxy(browserId), proxyInfo))
            {
                ProxyMap[browserId] = proxyInfo;

                var setProxyAction = SetBrowsersProxy;

                if (setProxyAction != null)
                {
                    await setProxyAction(browserId, proxyInfo);

                    var logMessage = proxyInfo != null
                        ? $"Proxy set to {proxyInfo}."
                        : "Proxy disabled.";

                    if (browserId == -1)
                    {
                        Log?.GlobalLog(
                            LogType.INFO,
                            logMessage,
                            true);
                    }
                    else
                    {
                        Log?.Log(
                            LogType.INFO,
                            browserId,
                            logMessage,
                            false);
                    }
                }
            }

            // Raised even when nothing changed, because RotateProxy waits for this event to
            // complete.
            OnProxyAssigned(new ProxyChangedEventArgs(browserId, proxyInfo));
        }

        /// <summary>
        /// Set the browser's proxy information.
        /// </summary>
        /// <param name="browserId">
        /// Browser ID, 1 or higher, or -1 to set all other browsers.
        /// </param>
        /// <param name="proxyInfo">
        /// The proxy to assign to the browser, or null to clear.
        /// </param>
        /// <returns></returns>
        public async Task SetProxy(int browserId, ProxyInfo proxyInfo)
        {
            await SetActualProxy(ActualBrowserId(browserId), proxyInfo);
        }

        /// <summary>
        /// Forces a timer run and completes with the next ProxyAssigned event for any browser id.
        /// That may come from another SetProxy call, and failing tests keep the timer retrying
        /// until a proxy passes or ct is cancelled.
        /// </summary>
        public async Task<ProxyChangedEventArgs> RotateProxy(CancellationToken ct)
        {
            var tcs = new TaskCompletionSource<ProxyChangedEventArgs>();

            using (ct.Register(() => tcs.TrySetCanceled()))
            {
                EventHandler<ProxyChangedEventArgs> handler = null;

                // The handler removes itself, so the task is completed only once.
                handler = (s, e) =>
                {
                    ProxyAssigned -= handler;
                    tcs.TrySetResult(e);
                };

                ProxyAssigned += handler;

                Timer.RunAgain();

                return await tcs.Task;
            }

        }

        #region IDisposable

        /// <summary>
        /// The Disposed flag makes later calls do nothing; disposing the subscription first stops
        /// further timer restarts.
        /// </summary>
        public void Dispose()
        {
            if (!Disposed)
            {
                Disposed = true;
                Disposables.Dispose();
                Timer.Dispose();
            }
        }

        #endregion
    }
}
