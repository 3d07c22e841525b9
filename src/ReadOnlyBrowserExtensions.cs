/*
 * Builds JavaScript snippets and evaluates them read-only in one frame of a browser. The snippets
 * call page-side helpers such as window.___findElement, ___extract and ___selection, and read back
 * strings, JSON or booleans. Strings taken from callers are encoded as quoted JavaScript literals,
 * while kind JSON is inserted as it stands.
 */
namespace CefSharpShared
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using System.Web;
    using Utilities;

    public static class ReadOnlyBrowserExtensions
    {
        /// <summary>
        /// Compile-time constant, joined from the asset base URL and the page file name.
        /// </summary>
        public const string HTML_PATH = HTMLAssets.__baseURL + "gatherspace.html";

        /// <summary>
        /// A successful result gives its ToString text, or "" when the result is null. A failure
        /// gives an error carrying the script message, or a default text when the message is null.
        /// </summary>
        public static IErrorMonad<string> ReadJavaScriptResult(JavaScriptResult result)
        {
            return result.Success
                ? ErrorMonad.Unit((result.Result?.ToString() ?? ""))
                : ErrorMonad.Error<string>(new Exception(result.Message ?? "Unknown JavaScript Error."));
        }

        /// <summary>
        /// Enum.GetNames orders names by the members' values.
        /// </summary>
        private static readonly IReadOnlyList<string> ExtractorNames = Enum.GetNames(typeof(BuiltInExtractorNames));

        public static string Name(this BuiltInExtractorNames name)
        {
            // Indexing by the numeric value is correct only when the members are numbered 0, 1, 2
            // and so on without gaps.
            return ExtractorNames[(int)name];
        }

        public static string PassElement(IndexedSelector selector, string functionBody, string elementName = "element")
        {
            // Braces are doubled to emit literal braces. For example, body "return 1;" with
            // selector S yields (function(element){return 1;})(window.___findElement(S)).
            return $"(function({elementName}){{{functionBody}}})(window.___findElement({selector}))";
        }

        private static async Task<object> PassElement(this IReadOnlyBrowser browser, long frame, IndexedSelector selector, string functionBody)
        {
            var result = await browser.EvaluateReadOnlyScript(frame, PassElement(selector, functionBody));

            return result.Result;
        }

        private static async Task<string> PassElementToString(this IReadOnlyBrowser browser, long frame, IndexedSelector selector, string functionBody)
        {
            // Wrapping in String() makes the result a JavaScript string, so a null or undefined
            // value comes back as "null" or "undefined" rather than a null reference.
            var result = await browser.EvaluateReadOnlyScript(frame, $"String({PassElement(selector, functionBody)})");

            return result.Result as string;
        }

        public static Task<string> ExtractGeneratorData(this IReadOnlyBrowser browser, long frame, IndexedSelector selector)
        {
            return browser.PassElementToString(
                frame,
                selector,
                "return window.___generator.getElements(element);");
        }

        public static Task<string> ExtractProperty(this IReadOnlyBrowser browser, long frame, IndexedSelector selector, string propertyName)
        {
            // JavaScriptStringEncode with true adds the surrounding double quotes, so the property
            // name is read with bracket access as an escaped literal.
            return browser.PassElementToString(
                frame,
                selector,
                $"return element[{HttpUtility.JavaScriptStringEncode(propertyName, true)}];");
        }

        public static Task<string> ExtractAttribute(this IReadOnlyBrowser browser, long frame, IndexedSelector selector, string attributeName)
        {
            return browser.PassElementToString(
                frame,
                selector,
                $"return element.getAttribute({HttpUtility.JavaScriptStringEncode(attributeName, true)});");
        }

        public static async Task<string> Extract(this IReadOnlyBrowser browser, long frame, IndexedSelector selector, string gathererName)
        {
            return await browser.PassElementToString(
                frame,
                selector,
                $"return window.___extract({HttpUtility.JavaScriptStringEncode(gathererName, true)}, element);");
        }

        /// <summary>
        /// The script serializes the helper's output with ___$JSON.stringify, and Json.NET turns
        /// that text into a list of string dictionaries.
        /// </summary>
        public static async Task<List<Dictionary<string, string>>> ExtractCacheFromCss(this IReadOnlyBrowser browser, long frame, string cssSelector)
        {
            var script = "___$JSON.stringify(window.___extractCaches("
                       + $"window.document.querySelectorAll({HttpUtility.JavaScriptStringEncode(cssSelector, true)})));";

            var result = await browser.EvaluateReadOnlyScript(frame, script);

            var resultString = result.Result as string;

            return JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(resultString);
        }

        public static async Task<string> AddSelectionToKind(this IReadOnlyBrowser browser, long frame, string kindJson, bool flexibleSelection)
        {
            // kindJson is spliced in as a JavaScript literal. bool.ToString gives "True", so it is
            // lowercased to form a valid JavaScript boolean.
            var result = await browser.EvaluateReadOnlyScript(frame,
                $"___$JSON.stringify(window.___addSelectionToKind({kindJson}, {flexibleSelection.ToString().ToLowerInvariant()}));");
            return result.Result as string;
        }

        public static async Task<string> CreateKindFromSelection(this IReadOnlyBrowser browser, long frame, KindToleranceMode toleranceMode, bool flexibleSelection)
        {
            // The tolerance mode is sent as its integer value.
            var result = await browser.EvaluateReadOnlyScript(frame,
                $@"___$JSON.stringify(window.___createKind(window.___selection.getElements(), {(int)toleranceMode}, {flexibleSelection.ToString().ToLowerInvariant()}));");
            return result.Result as string;
        }

        public static async Task<string> CreateListKindFromSelection(this IReadOnlyBrowser browser, long frame)
        {
            var result = await browser.EvaluateReadOnlyScript(frame,
                $"___$JSON.stringify(window.___createListKind(window.___selection.getElements()));");
            return result.Result as string;
        }

        public static async Task<bool> SelectKind(this IReadOnlyBrowser browser, long frame, string kindJson)
        {
            var result = await browser.EvaluateReadOnlyScript(frame,
                $@"window.___selection.selectKind({kindJson})");
            // Any non-boolean result, including an error, is read as false.
            return result.Result is bool canExpand ? canExpand : false;
        }

        public static async Task SelectExpandedKind(this IReadOnlyBrowser browser, long frame, string kindJson, bool forceSelect)
        {
            await browser.EvaluateReadOnlyScript(frame,
                $@"window.___selection.selectExpandedKind({kindJson}, {forceSelect.ToString().ToLowerInvariant()})");
        }

        public static Task AddToSelection(this IReadOnlyBrowser browser, long frame, IndexedSelector selector)
        {
            // The script's return value is discarded; only completion is awaited.
            return browser.PassElement(
                frame,
                selector,
                "window.___selection.add(element);");
        }

        public static Task SelectCurrentFloors(this IReadOnlyBrowser browser, long frame)
        {
            return browser.EvaluateReadOnlyScript(frame, "window.___selectCurrentFloors()");
        }

        public static Task PrepareToRunInBrowser(this IReadOnlyBrowser browser)
        {
            // Runs in every frame and clears the selection and element cache only where the page
            // helpers are already present.
            return browser.EvaluateReadOnlyScriptOnAllFrames("if (window.___hasInjected) { window.___selection.clear(); window.___clearElementCache(); }");
        }
    }
}
