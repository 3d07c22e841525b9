/*
 * Tests FullRecordingBrowser's state chains against a StandInBrowser, whose Log keeps one entry
 * per browser call. Recorder first injects a page script, then builds the recorder. Each test
 * builds states through StackMonad (reset, click, type) and runs them with the Context class,
 * which collects log lines and gives the error-data folder. The assertions read the browser's Log,
 * the recorder's current state identity and the context's lines. xUnit makes a new class instance
 * for each test, so every test starts with an empty browser log and context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CefSharpShared.Hosts;
using CefSharpShared.States;
using TreeLanguage.Core;
using TreeLanguage.Core.Runtime;
using Utilities;
using Xunit;
using static CefSharpShared.States.RecordingBrowser;

namespace CefSharpShared.Tests
{
    public class BrowserStatesTests
    {
        // The test plays the TreeLanguage runtime: it hands in the context, its logger, functions and elements.
        sealed class Context : IContext, ILogger
        {
            /// <summary>
            /// Every Log call from the code under test is added here, and the retry test counts and
            /// searches these lines.
            /// </summary>
            public readonly List<string> Lines = new List<string>();
            public ILogger Logger => this;
            public string ErrorDataPath { get; set; }
            public void Log(LogType type, string message) => this.Lines.Add(message);
        }

        sealed class Element : ILambdaElement
        {
            public IState State { get; set; }
        }

        /// <summary>
        /// A one-argument function that records its argument in Given and returns itself as the
        /// nullable result. IsNil and Value then read Returned, so leaving Returned null makes the
        /// result read as nil.
        /// </summary>
        sealed class Nullable : ILambdaNullable<ILambdaValue>, ILambdaFunction
        {
            public ILambdaValue Given;
            public ILambdaValue Returned;
            public IStackAction<LambdaBoolean> IsNil => StackMonad.Complete(new LambdaBoolean(this.Returned == null));
            public IStackAction<ILambdaValue> Value => StackMonad.Complete(this.Returned);

            public IStackAction<ILambdaValue> ApplyToSingle(ILambdaValue argument)
            {
                this.Given = argument;
                return StackMonad.Complete<ILambdaValue>(this);
            }
        }

        /// <summary>
        /// Only the selectors '#go' and 'input' resolve to an element. Any other css, such as
        /// '#missing', gets null, which the retry test relies on.
        /// </summary>
        const string Page = "window.___findElement = function (s) { return s.css === '#go' || s.css === 'input' ? {} : null; };";
        static readonly CancellationToken Ct = CancellationToken.None;
        readonly StandInBrowser Browser = new StandInBrowser();
        readonly Context Ctx = new Context();

        /// <summary>
        /// The dynamic inject is set before Create, so the element lookup script is in place for
        /// the new recorder. The 3 becomes the browser id, which the last test reads back from
        /// Browser.Id, and main is passed on as Unfrozen.
        /// </summary>
        async Task<FullRecordingBrowser> Recorder(bool main = false)
        {
            await this.Browser.SetDynamicInject(Page);
            return await FullRecordingBrowser.Create(3, this.Browser, state => new Element { State = state }, new InitCefSettings(false, 0), new ScrapingBrowserSettings { Unfrozen = main });
        }

        static ElementSelector Selector(string css)
        {
            return new ElementSelector(new ElementsSelector("", css), 0);
        }

        /// <summary>
        /// Chains three steps with StackMonad.Continue, each continuing from the state the step
        /// before returned. The reset carries one 'sid' cookie and the start URL, the click targets
        /// index 0 of the given css, and 'hello' is typed into the first 'input'.
        /// </summary>
        IStackAction<State> ResetClickType(RecordingBrowser recorder, string click)
        {
            var cookies = new List<CefSharp.Cookie> { new CefSharp.Cookie { Name = "sid", Value = "1", Domain = "a.test", Path = "/" } };
            return StackMonad.Continue(
                States.States.Reset(recorder, Ct, cookies, "http://a.test/"),
                reset => StackMonad.Continue(
                    reset.ThenClickElement(recorder, this.Ctx, Ct, Selector(click)),
                    clicked => clicked.ThenTypeText(recorder, this.Ctx, Ct, Selector("input"), "hello", 0)));
        }

        [Fact]
        public async Task ChainIsReplayedOnceAndCountsAsItsParent()
        {
            var recorder = await this.Recorder();

            // Running the chain is expected to give five browser calls. The reset alone logs three
            // (reset, set cookie, load), then the click and the typed text log one each.
            var state = StackMonad.Run(this.ResetClickType(recorder, "#go"), this.Ctx).Value;

            Assert.Equal(
                new[] { "Reset", "SetCookies sid", "Load http://a.test/", "Click {css: \"#go\", index: 0}", "TypeText 1 hello" },
                this.Browser.Log);
            Assert.Equal(state.Identity, recorder.StateIdentity);
            Assert.Equal("UrlReset: http://a.test/ -> Click: #go[0] -> TypeText 'hello' at input[0]", state.ToString());

            // The recorder already holds this state's identity, and playing the state again is
            // expected to add no browser calls, so the count stays at 5.
            StackMonad.Run(state.Play(recorder, Ct), this.Ctx);
            Assert.Equal(5, this.Browser.Log.Count);

            // With a custom parent set, the recorder reports that it implements that parent, yet
            // the state is still not a reset. Only giving it the reset identity as its parent
            // makes IsReset true.
            var parent = LinkedList.Unit<StateIdentifier>(new CustomStateIdentifier("signed in"));
            StackMonad.Run(state.ThenSetParent(parent, recorder, Ct), this.Ctx);
            Assert.True(recorder.ImplementsState(parent));
            Assert.False(state.IsReset());
            Assert.True(StackMonad.Run(state.ThenSetParent(States.States.ResetIdentity, recorder, Ct), this.Ctx).Value.IsReset());
        }

        [Fact]
        public async Task MissingElementIsRetriedThenFailsWithAScreenshot()
        {
            var recorder = await this.Recorder();
            await recorder.EnableRecording(new StateRuntimeSettings(maxRetries: 2, logReusedStates: true));
            // A new folder under the temp path, so the screenshot check can expect exactly one
            // file in it.
            this.Ctx.ErrorDataPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            // With maxRetries 2, the click on '#missing' is tried three times in all. The test
            // expects two 'Retrying' lines, the last one 'attempt 2 of 2', a reuse line for the
            // reset state, and three loads of the start URL, one per try.
            var error = Assert.ThrowsAny<Exception>(() => StackMonad.Run(this.ResetClickType(recorder, "#missing"), this.Ctx));

            Assert.StartsWith("When attempting to perform 'Click', could not find required element after returning browser to state: UrlReset: http://a.test/", error.Message);
            Assert.Contains("No element matches #missing[0].", error.Message);
            var screenshot = Directory.GetFiles(this.Ctx.ErrorDataPath).Single();
            Assert.Contains($"A screenshot has been saved at '{screenshot}'", error.Message);
            Assert.Equal(2, this.Ctx.Lines.Count(l => l.Contains("Retrying... (attempt ")));
            Assert.Contains(this.Ctx.Lines, l => l.EndsWith("Retrying... (attempt 2 of 2)."));
            Assert.Contains(this.Ctx.Lines, l => l.StartsWith("State reused 2 times: "));
            Assert.Equal(3, this.Browser.Log.Count(l => l == "Load http://a.test/"));
        }

        [Fact]
        public async Task MetaStatePlaysTheRealStateOrTheGivenElementsState()
        {
            var recorder = await this.Recorder();
            var function = new Nullable();

            // Returned is still null, so the function gives nil and the meta state plays its real
            // state, a plain load. The function is expected to have been called with an element
            // whose state has the reset identity.
            StackMonad.Run(States.States.MetaState(States.States.JustLoad("http://real.test/"), function).Play(recorder, Ct), this.Ctx);
            Assert.Equal(States.States.ResetIdentity, ((Element)function.Given).State.Identity);

            // Once the function returns an element, that element's state is played instead of the
            // real one. The log shows given.test and never other.test, while the recorder still
            // takes the meta state's identity.
            function.Returned = new Element { State = States.States.JustLoad("http://given.test/") };
            var meta = States.States.MetaState(States.States.JustLoad("http://other.test/"), function);
            StackMonad.Run(meta.Play(recorder, Ct), this.Ctx);

            Assert.Equal(new[] { "Load http://real.test/", "Load http://given.test/" }, this.Browser.Log);
            Assert.Equal(meta.Identity, recorder.StateIdentity);
        }

        [Fact]
        public async Task RecordingFreezesTheMainBrowserAndTurnsLoggingOn()
        {
            // main: true is passed as Unfrozen. Enabling recording is expected to freeze the
            // browser and turn its logging on, and disabling to undo both. A second enable, or a
            // second disable, in a row throws InvalidOperationException.
            var recorder = await this.Recorder(main: true);
            Assert.Equal(3, this.Browser.Id);

            await recorder.EnableRecording(new StateRuntimeSettings(0, false));
            Assert.True(await this.Browser.GetFrozen());
            Assert.True((await this.Browser.GetRuntimeSettings()).LoggingInfo.LoggingEnabled);
            Assert.True(recorder.ImplementsState(States.States.CurrentIdentity));
            await Assert.ThrowsAsync<InvalidOperationException>(() => recorder.EnableRecording(new StateRuntimeSettings(0, false)));

            await recorder.DisableRecording();
            Assert.False(await this.Browser.GetFrozen());
            Assert.False((await this.Browser.GetRuntimeSettings()).LoggingInfo.LoggingEnabled);
            await Assert.ThrowsAsync<InvalidOperationException>(() => recorder.DisableRecording());

            // ResetBrowser on this recorder leaves the log empty. A recorder on a new browser with
            // default settings logs exactly one Reset.
            await recorder.ResetBrowser();
            Assert.Empty(this.Browser.Log);
            var other = new StandInBrowser();
            await (await FullRecordingBrowser.Create(4, other, null, new InitCefSettings(false, 0), new ScrapingBrowserSettings())).ResetBrowser();
            Assert.Equal(new[] { "Reset" }, other.Log);
        }
    }
}
