/*
 * Drives ProxyManager through one ordered sequence, and a second Initialize throws. The sequence
 * covers the first assignment of a tested proxy, rotation between two live proxies, skipping a
 * dead one, and a browser proxy set from a state. It ends with the scope rules for requests made
 * outside the browser and with disabling. Live proxies come from LocalServers.Proxy, which answers
 * the test URL itself, and the dead one points at a free port with no listener. The manager
 * reports through Logger and the SetBrowsersProxy callback, and the assertions read both.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CefSharpShared.Hosts;
using CefSharpShared.States;
using Utilities;
using Xunit;

namespace CefSharpShared.Tests
{
    public class ProxyRotationTests
    {
        sealed class Logger : IGlobalLogger
        {
            public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
            public void GlobalLog(LogType type, string message, bool important) => this.Lines.Enqueue($"{type} {message}");
            public void Log(LogType type, int browserId, string message, bool important) => this.Lines.Enqueue($"{type} {browserId}: {message}");
        }

        /// <summary>
        /// Completes when the manager announces the given proxy for browser id -1, and unsubscribes
        /// at that point. object.Equals accepts null, so waiting for null catches the disabling
        /// event. Each call comes before the change it waits for, so the event cannot be missed.
        /// </summary>
        static Task<ProxyChangedEventArgs> Assigned(ProxyManager manager, ProxyInfo proxy)
        {
            var assigned = new TaskCompletionSource<ProxyChangedEventArgs>();
            EventHandler<ProxyChangedEventArgs> handler = null;
            handler = (s, e) =>
            {
                if (e.BrowserId == -1 && Equals(e.Proxy, proxy))
                {
                    manager.ProxyAssigned -= handler;
                    assigned.TrySetResult(e);
                }
            };
            manager.ProxyAssigned += handler;
            return assigned.Task;
        }

        // ProxyManager is one per process: its cases run in order on one instance.
        [Fact]
        public async Task ProxiesAreTestedAssignedRotatedAndSkipped()
        {
            var manager = ProxyManager.Initialize(splitProxies: true);
            Assert.Throws<InvalidOperationException>(() => ProxyManager.Initialize(true));
            var log = new Logger();
            var set = new ConcurrentQueue<string>();
            manager.Log = log;
            // Records each change as 'id proxy'. A null proxy prints as nothing after the space.
            manager.SetBrowsersProxy = (id, proxy) =>
            {
                set.Enqueue($"{id} {proxy}");
                return Task.CompletedTask;
            };
            var proxied = new ConcurrentQueue<string>();
            var first = LocalServers.Proxy(proxied);
            var second = LocalServers.Proxy(proxied);
            var dead = new ProxyInfo("127.0.0.1", LocalServers.FreePort());
            var settings = new ProxyProjectSettings();
            settings.Enabled.Value = true;
            settings.TestURL.Value = "http://proxied.test/";
            // The interval is ten minutes, long enough that only the explicit RotateProxy calls
            // should move the proxy during the test.
            settings.RotationInterval.Value = 600000;
            settings.Scope.Value = ProxyScope.Everything;
            manager.ProjectSettings = settings;

            var assigned = Assigned(manager, first);
            manager.Proxies = ImmutableList.Create(first);
            await assigned;
            Assert.Equal(new[] { $"-1 {first}" }, set);
            Assert.Contains($"INFO Proxy set to {first}.", log.Lines);
            // The manager is expected to have tested the proxy by fetching the test URL through
            // it.
            Assert.Contains("GET http://proxied.test/ HTTP/1.1", proxied);

            // Each run tests the next proxy: rotating goes from one to the other, and a dead one is never assigned.
            manager.Proxies = ImmutableList.Create(first, second);
            // Rotation may start on either proxy, so up to four calls are allowed to reach second,
            // and from there the calls are expected to alternate.
            for (var i = 0; i < 4 && (await manager.RotateProxy(CancellationToken.None)).Proxy != second; i++)
            {
            }

            Assert.Equal(first, (await manager.RotateProxy(CancellationToken.None)).Proxy);
            Assert.Equal(second, (await manager.RotateProxy(CancellationToken.None)).Proxy);

            manager.Proxies = ImmutableList.Create(second, dead);
            // Until the dead proxy's test logs its error, every rotation is expected to keep
            // second. Up to three rounds leave time for that test.
            for (var i = 0; i < 3 && !log.Lines.Any(l => l.StartsWith($"ERROR Proxy {dead} failed.")); i++)
            {
                Assert.Equal(second, (await manager.RotateProxy(CancellationToken.None)).Proxy);
            }

            Assert.Contains(log.Lines, l => l.StartsWith($"ERROR Proxy {dead} failed."));
            Assert.Equal(second, manager.GetNonBrowserProxy());

            var browser = new StandInBrowser();
            var recorder = await FullRecordingBrowser.Create(5, browser, null, new InitCefSettings(false, 0), new ScrapingBrowserSettings());
            // The state chain sets a proxy for browser 5 only. The proxy for requests made without
            // a browser stays second.
            StackMonad.Run(
                StackMonad.Continue(
                    States.States.Reset(recorder, CancellationToken.None, null, "http://a.test/"),
                    reset => reset.ThenSetProxy(recorder, CancellationToken.None, first)),
                null);
            Assert.Equal($"5 {first}", set.Last());
            Assert.Contains($"INFO 5: Proxy set to {first}.", log.Lines);
            Assert.Equal(first, manager.GetNonBrowserProxy(browser));
            Assert.Equal(second, manager.GetNonBrowserProxy());
            // With the scope narrowed to Browser, requests made outside the browser get no proxy,
            // so the result is null.
            settings.Scope.Value = ProxyScope.Browser;
            Assert.Null(manager.GetNonBrowserProxy(browser));

            assigned = Assigned(manager, null);
            // Disabling sends id -1 with no proxy to the callback and logs that the proxy is
            // disabled.
            settings.Enabled.Value = false;
            await assigned;
            Assert.Equal("-1 ", set.Last());
            Assert.Contains("INFO Proxy disabled.", log.Lines);
        }
    }
}
