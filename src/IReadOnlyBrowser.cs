/*
 * Service contract for a browser that can be observed and queried. Callers can follow address
 * changes and paint events, evaluate scripts in one frame or in all frames, take or save
 * screenshots, read cookies, find elements, download files and wait on promises. IScrapingBrowser
 * extends it with members that act on the page.
 */
using Utilities;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.OffScreen;

namespace CefSharpShared
{
    /// <summary>
    /// Only members marked [OperationContract] are WCF operations. The events, properties,
    /// screenshots, element lookups, promises and ShowDevTools are outside the service contract.
    /// </summary>
    [ServiceContract]
    public interface IReadOnlyBrowser : IThreadLogger
    {
        event EventHandler<AddressChangedEventArgs> AddressChanged;
        event EventHandler<OnPaintEventArgs> NewBitmap;
        string Address { get; }

        int Id { get; }

        bool IsOffscreen { get; }

        [OperationContract]
        Task<JavaScriptResult> EvaluateReadOnlyScript(long frameId, string script, int? timeout = null);
        [OperationContract]
        Task<JavaScriptResult[]> EvaluateReadOnlyScriptOnAllFrames(string script, int? timeout = null);
        IBitmapContainer ScreenshotOrNull(TimeSpan timeout);
        string SaveScreenshot(string fileName, TimeSpan timeout);

        [OperationContract]
        Task<List<Cookie>> GetCookies();

        [OperationContract]
        Task<List<Cookie>> GetCookies(string url);

        Task<ElementsInfo> FindElements(ElementsSelector elementsSelector, CancellationToken ct);

        Task<ElementInfo> FindElement(ElementSelector elementSelector, CancellationToken ct);

        Task ClearElementCache();

        [OperationContract]
        Task<string> Download(string url, string fileName, bool overwrite, CancellationToken cancellationToken);

        IPromise CreatePromise();

        Task<IErrorMonad<string>> WaitForPromise(int promiseId, long frameId, long windowId, CancellationToken ct);

        Task ShowDevTools();
    }
}
