// Stand-in for the Chromium browser (CefSharp) that the program hands the library as an IScrapingBrowser.
// Chromium is not rebuilt: this browser keeps a log of what it is asked to do, keeps its address, cookies and
// settings, and runs page scripts in a real JavaScript engine (Jint), one fresh engine per loaded page, whose
// global object is `window`. It has one frame and no renderer.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.OffScreen;
using CefSharpShared.Utils;
using Jint;
using Newtonsoft.Json;
using Utilities;

namespace CefSharpShared.Hosts
{
    /// <summary>
    /// Loading a page only sets the address and starts a new Jint engine that holds window.location
    /// and the injected code, unlike Chromium, which fetches and renders the page. Clicks, typing,
    /// key presses and mouse actions are only logged and change nothing on the page. Element lookup
    /// asks the page script's window.___findElement instead of a DOM.
    /// </summary>
    public sealed class StandInBrowser : IScrapingBrowser
    {
        public const long MainFrame = 1;

        private sealed class BitmapContainer : IBitmapContainer
        {
            public Bitmap Bitmap { get; }

            public BitmapContainer(Bitmap bitmap)
            {
                this.Bitmap = bitmap;
            }

            public void Dispose()
            {
                this.Bitmap.Dispose();
            }
        }

        private readonly object Key = new object();
        private readonly List<string> Actions = new List<string>();
        private readonly List<Cookie> Cookies = new List<Cookie>();
        private Engine Page;
        private string InjectedCode = "";
        private bool Frozen;
        private BrowserRuntimeSettings RuntimeSettings = new BrowserRuntimeSettings();
        private ICountable<UrlPattern> BlockList = Countable.Empty<UrlPattern>();

        public event EventHandler<AddressChangedEventArgs> AddressChanged;
        public event EventHandler<OnPaintEventArgs> NewBitmap;
        public event EventHandler<ContextMenuEventArgs> RunMenu;

        public string Address { get; private set; } = "about:blank";
        public int Id { get; private set; }
        public bool IsOffscreen { get; private set; }
        public InitCefSettings InitSettings { get; private set; }

        // What the browser was asked to do, one line each.
        public IReadOnlyList<string> Log
        {
            get
            {
                lock (this.Key)
                {
                    return this.Actions.ToList();
                }
            }
        }

        public StandInBrowser()
        {
            this.Navigate("about:blank");
        }

        private Task Record(string action)
        {
            lock (this.Key)
            {
                this.Actions.Add(action);
            }

            return Task.CompletedTask;
        }

        private void Navigate(string url)
        {
            var page = new Engine();
            page.Execute($"var window = globalThis; window.location = {{ href: {JsonConvert.SerializeObject(url)} }};");
            lock (this.Key)
            {
                page.Execute(this.InjectedCode);
                this.Page = page;
                this.Address = url;
            }

            this.AddressChanged?.Invoke(this, new AddressChangedEventArgs(url));
        }

        public Task Initialize(int id, InitCefSettings initSettings, ScrapingBrowserSettings settings)
        {
            this.Id = id;
            this.InitSettings = initSettings;
            this.IsOffscreen = settings.Offscreen;
            return Task.CompletedTask;
        }

        public async Task Load(string url)
        {
            await this.Record("Load " + url);
            this.Navigate(url);
        }

        public async Task<string> StartLoading(string url)
        {
            await this.Load(url);
            return url;
        }

        public async Task Reset()
        {
            await this.DropCookies("Reset");
            this.Navigate("about:blank");
        }

        public Task StopLoading() => this.Record("StopLoading");

        public Task SetDynamicInject(string code)
        {
            lock (this.Key)
            {
                this.InjectedCode = code ?? "";
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The frame id and timeout are ignored, unlike CefSharp. Every script runs under the lock
        /// in the single engine of the current page, with no time limit.
        /// </summary>
        public Task<JavaScriptResult> EvaluateJavaScript(long frameId, string script, int? timeout = null)
        {
            lock (this.Key)
            {
                try
                {
                    return Task.FromResult(new JavaScriptResult { Success = true, Result = this.Page.Evaluate(script).ToObject() });
                }
                catch (Exception e)
                {
                    return Task.FromResult(new JavaScriptResult { Success = false, Message = e.Message });
                }
            }
        }

        public async Task<JavaScriptResult[]> EvaluateJavaScriptOnAllFrames(string script, int? timeout = null)
        {
            return new[] { await this.EvaluateJavaScript(MainFrame, script, timeout) };
        }

        public Task<JavaScriptResult> EvaluateReadOnlyScript(long frameId, string script, int? timeout = null)
        {
            return this.EvaluateJavaScript(frameId, script, timeout);
        }

        public Task<JavaScriptResult[]> EvaluateReadOnlyScriptOnAllFrames(string script, int? timeout = null)
        {
            return this.EvaluateJavaScriptOnAllFrames(script, timeout);
        }

        private async Task<bool> Exists(IndexedSelector selector)
        {
            // An element exists only if the page code defines window.___findElement and it returns
            // non-null for this selector. Without that function the evaluation fails, so every
            // lookup reports that nothing was found.
            var found = await this.EvaluateJavaScript(MainFrame, $"window.___findElement({selector})");
            return found.Success && found.Result != null;
        }

        public async Task<ElementInfo> FindElement(ElementSelector elementSelector, CancellationToken ct)
        {
            var indexed = new IndexedSelector(elementSelector.Elements.Css, elementSelector.Index);
            if (!await this.Exists(indexed))
            {
                throw new InvalidOperationException($"No element matches {elementSelector}.");
            }

            return new ElementInfo(MainFrame, indexed);
        }

        public async Task<ElementsInfo> FindElements(ElementsSelector elementsSelector, CancellationToken ct)
        {
            var found = new List<IndexedSelector>();
            while (await this.Exists(new IndexedSelector(elementsSelector.Css, found.Count)))
            {
                found.Add(new IndexedSelector(elementsSelector.Css, found.Count));
            }

            if (found.Count == 0)
            {
                throw new InvalidOperationException($"No element matches {elementsSelector}.");
            }

            return new ElementsInfo(MainFrame, found);
        }

        public Task ClearElementCache() => this.Record("ClearElementCache");

        public Task ClickElement(long frameId, IndexedSelector selector) => this.Record($"Click {selector}");

        public Task ClickAt(int x, int y, MouseButtonType mouseButton) => this.Record($"ClickAt {x},{y} {mouseButton}");

        public Task MouseDownAt(int x, int y, MouseButtonType mouseButton) => this.Record($"MouseDownAt {x},{y} {mouseButton}");

        public Task MouseUpAt(int x, int y, MouseButtonType mouseButton) => this.Record($"MouseUpAt {x},{y} {mouseButton}");

        public Task MouseMoveAt(int x, int y) => this.Record($"MouseMoveAt {x},{y}");

        public Task TypeText(long frameId, string text, int delay, CancellationToken ct) => this.Record($"TypeText {frameId} {text}");

        public Task PressKey(long frameId, int key) => this.Record($"PressKey {frameId} {key}");

        public Task FocusFrame(long frameId) => this.Record($"FocusFrame {frameId}");

        public Task SetCookies(List<Cookie> cookies)
        {
            lock (this.Key)
            {
                this.Cookies.RemoveAll(c => cookies.Any(n => n.Name == c.Name && n.Domain == c.Domain && n.Path == c.Path));
                this.Cookies.AddRange(cookies);
            }

            return this.Record("SetCookies " + string.Join(",", cookies.Select(c => c.Name)));
        }

        public Task<List<Cookie>> GetCookies()
        {
            lock (this.Key)
            {
                return Task.FromResult(this.Cookies.ToList());
            }
        }

        public async Task<List<Cookie>> GetCookies(string url)
        {
            var host = new Uri(url).Host;
            return (await this.GetCookies())
                .Where(c => string.IsNullOrEmpty(c.Domain) || ("." + host).EndsWith("." + c.Domain.TrimStart('.'), StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        private Task DropCookies(string action)
        {
            lock (this.Key)
            {
                this.Cookies.Clear();
            }

            return this.Record(action);
        }

        public Task ClearCookies() => this.DropCookies("ClearCookies");

        public Task ClearAllCookies() => this.DropCookies("ClearAllCookies");

        public Task<bool> GetFrozen() => Task.FromResult(this.Frozen);

        public Task SetFrozen(bool value)
        {
            this.Frozen = value;
            return Task.CompletedTask;
        }

        public Task<BrowserRuntimeSettings> GetRuntimeSettings() => Task.FromResult(this.RuntimeSettings);

        public Task SetRuntimeSettings(BrowserRuntimeSettings value)
        {
            this.RuntimeSettings = value;
            return Task.CompletedTask;
        }

        public Task SetBlockList(ICountable<UrlPattern> list)
        {
            this.BlockList = list;
            return Task.CompletedTask;
        }

        public ICountable<UrlPattern> GetBlockList() => this.BlockList;

        // The stand-in has no renderer: the screenshot is a blank page.
        public IBitmapContainer ScreenshotOrNull(TimeSpan timeout) => new BitmapContainer(new Bitmap(64, 48));

        public string SaveScreenshot(string fileName, TimeSpan timeout) => throw new NotSupportedException();

        public Task SetSelecting(long frameId, bool value) => throw new NotSupportedException();

        public Task<long> GetFrameId(long parentFrameId, string path) => throw new NotSupportedException();

        public Task<string> Download(string url, string fileName, bool overwrite, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<string> HandleDownload(long frameId, string script, string fileName, CancellationToken cancellationToken) => throw new NotSupportedException();

        public IPromise CreatePromise() => throw new NotSupportedException();

        public Task<IErrorMonad<string>> WaitForPromise(int promiseId, long frameId, long windowId, CancellationToken ct) => throw new NotSupportedException();

        public Task ShowDevTools() => throw new NotSupportedException();
    }
}
