/*
 * Extends IReadOnlyBrowser with members that act on the browser. These cover loading and stopping
 * pages, writing and clearing cookies, mouse and key input at coordinates or on elements, script
 * evaluation, runtime settings and initialization. They also cover injected code, a frozen flag, a
 * URL-pattern block list, frame focus and download handling. Frames are addressed by the same long
 * frame ids the read-only script methods take.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using CefSharpShared.Utils;
using Utilities;

namespace CefSharpShared
{
    [ServiceContract]
    public interface IScrapingBrowser : IReadOnlyBrowser
    {
        event EventHandler<ContextMenuEventArgs> RunMenu;

        [OperationContract]
        Task SetSelecting(long frameId, bool value);

        [OperationContract]
        Task<String> StartLoading(String url);

        /// <summary>
        /// Unlike ClearCookies, this member has no [OperationContract], so it is not a WCF
        /// operation.
        /// </summary>
        Task ClearAllCookies();
        [OperationContract]
        Task Load(string url);

        [OperationContract]
        Task ClearCookies();

        [OperationContract]
        Task SetCookies(List<Cookie> cookies);

        [OperationContract]
        Task ClickAt(int x, int y, MouseButtonType mouseButton);
        [OperationContract]
        Task MouseDownAt(int x, int y, MouseButtonType mouseButton);
        [OperationContract]
        Task MouseUpAt(int x, int y, MouseButtonType mouseButton);
        [OperationContract]
        Task MouseMoveAt(int x, int y);
        [OperationContract]
        Task ClickElement(long frameId, IndexedSelector selector);
        [OperationContract]
        Task TypeText(long frameId, string text, int delay, CancellationToken ct);
        [OperationContract]
        Task PressKey(long frameId, int key);
        [OperationContract]
        Task Reset();

        [OperationContract]
        Task<JavaScriptResult> EvaluateJavaScript(long frameId, string script, int? timeout = null);
        [OperationContract]
        Task<JavaScriptResult[]> EvaluateJavaScriptOnAllFrames(string script, int? timeout = null);

        [OperationContract]
        Task<BrowserRuntimeSettings> GetRuntimeSettings();
        [OperationContract]
        Task SetRuntimeSettings(BrowserRuntimeSettings value);

        [OperationContract]
        Task Initialize(int id, InitCefSettings initSettings, ScrapingBrowserSettings settings);

        [OperationContract]
        Task SetDynamicInject(string code);

        [OperationContract]
        Task StopLoading();

        [OperationContract]
        Task<bool> GetFrozen();

        [OperationContract]
        Task SetFrozen(bool value);

        Task<long> GetFrameId(long parentFrameId, string path);

        /// <summary>
        /// Setting the block list is a service operation, but GetBlockList below is not.
        /// </summary>
        [OperationContract]
        Task SetBlockList(ICountable<UrlPattern> list);

        ICountable<UrlPattern> GetBlockList();

        /// <summary>
        /// FocusFrame, HandleDownload and GetFrameId are also outside the WCF operations.
        /// </summary>
        Task FocusFrame(long frameId);

        Task<string> HandleDownload(long frameId, string script, string fileName, CancellationToken cancellationToken);
    }
}
