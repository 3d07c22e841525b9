/*
 * Runs StandInBrowser's extraction and selection methods against an injected script that defines
 * the page functions they call. Each function returns a value built from its arguments, so every
 * assertion shows which argument a method passed to which function. The second test checks how
 * failed and empty script results are read.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CefSharpShared.Hosts;
using Xunit;

namespace CefSharpShared.Tests
{
    public class PageScriptTests
    {
        // Stands for the program's page scripts.
        const string PageScripts = @"
            var ___$JSON = JSON;
            window.___hasInjected = true;
            window.___findElement = function (s) {
                return s.css === 'a' ? { href: window.location.href + s.index, title: 'T' + s.index, getAttribute: function (n) { return n + '=' + s.index; } } : null;
            };
            window.___extract = function (name, element) { return name + ':' + element.title; };
            window.___extractCaches = function (list) { return list.map(function (e) { return { text: e }; }); };
            window.document = { querySelectorAll: function (css) { return [css, 'b']; } };
            window.___selection = {
                getElements: function () { return ['e1']; },
                selectKind: function (kind) { return kind.canExpand; },
                clear: function () { window.cleared = true; }
            };
            window.___createKind = function (elements, mode, flexible) { return { elements: elements, mode: mode, flexible: flexible }; };
            window.___clearElementCache = function () { window.cacheCleared = true; };";

        [Fact]
        public async Task ExtractorsRunInThePage()
        {
            var browser = new StandInBrowser();
            // ___findElement resolves only css 'a', and the element's href, title and attribute
            // values all contain the index. The other functions echo their inputs or set window
            // flags that the test reads back.
            await browser.SetDynamicInject(PageScripts);
            await browser.Load("http://a.test/");
            const long frame = StandInBrowser.MainFrame;

            // Index 1 gives title T1, and ___extract prefixes it with the extractor name:
            // 'Title:T1'.
            Assert.Equal("Title:T1", await browser.Extract(frame, new IndexedSelector("a", 1), "Title"));
            // href is the page URL followed by the index, so it depends on the load above.
            Assert.Equal("http://a.test/0", await browser.ExtractProperty(frame, new IndexedSelector("a", 0), "href"));
            Assert.Equal("data-x=2", await browser.ExtractAttribute(frame, new IndexedSelector("a", 2), "data-x"));
            // querySelectorAll gives the css and 'b', and ___extractCaches turns each into an
            // object whose text field becomes one dictionary entry.
            Assert.Equal(
                new[] { new Dictionary<string, string> { ["text"] = "p.item" }, new Dictionary<string, string> { ["text"] = "b" } },
                await browser.ExtractCacheFromCss(frame, "p.item"));
            // The kind text is passed as a script object, and selectKind returns its canExpand. A
            // result of 1 is expected to read as false, so only a real true counts.
            Assert.True(await browser.SelectKind(frame, "{canExpand: true}"));
            Assert.False(await browser.SelectKind(frame, "{canExpand: 1}"));
            // Always is expected to be sent as mode 2, and the selection's elements are passed on
            // unchanged.
            Assert.Equal(
                "{\"elements\":[\"e1\"],\"mode\":2,\"flexible\":true}",
                await browser.CreateKindFromSelection(frame, KindToleranceMode.Always, true));

            // Preparing is expected to call both the selection's clear and the element cache
            // clear, which set the two flags.
            await browser.PrepareToRunInBrowser();
            Assert.Equal(true, (await browser.EvaluateJavaScript(frame, "window.cleared && window.cacheCleared")).Result);
        }

        [Fact]
        public async Task FailedScriptIsReadAsAnError()
        {
            var browser = new StandInBrowser();

            // Nothing is injected here, so the call to an undefined function fails in the page,
            // and the error message names the function.
            var result = ReadOnlyBrowserExtensions.ReadJavaScriptResult(await browser.EvaluateReadOnlyScript(StandInBrowser.MainFrame, "noSuchFunction()"));

            Assert.Contains("noSuchFunction", result.Error.Message);
            // A successful result with no value reads as an empty string. A result that is neither
            // successful nor carries an error gives the default message.
            Assert.Equal("", ReadOnlyBrowserExtensions.ReadJavaScriptResult(new JavaScriptResult { Success = true }).Value);
            Assert.Equal("Unknown JavaScript Error.", ReadOnlyBrowserExtensions.ReadJavaScriptResult(new JavaScriptResult()).Error.Message);
            Assert.Equal("URL", BuiltInExtractorNames.URL.Name());
        }
    }
}
