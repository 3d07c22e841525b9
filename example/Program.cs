// Plays a browser state on the stand-in browser: Reset(url) -> ClickElement -> TypeText,
// then prints the state and what the browser was asked to do.
// Usage: Example.exe --url=http://example.com/ --click=#go --type=hello
using System;
using System.Threading;
using CefSharpShared;
using CefSharpShared.Hosts;
using CefSharpShared.States;
using CefSharpShared.Utils;
using Utilities;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var arguments = new Arguments(args);
            var url = arguments.GetTyped<string>("url").Else(() => "http://example.com/");
            var selector = new ElementSelector(new ElementsSelector("", arguments.GetTyped<string>("click").Else(() => "#go")), 0);
            var text = arguments.GetTyped<string>("type").Else(() => "hello");

            var browser = new StandInBrowser();
            // The page states that every element asked for exists.
            browser.SetDynamicInject("window.___findElement = function (selector) { return {}; };").Wait();
            var recorder = FullRecordingBrowser.Create(1, browser, null, new InitCefSettings(false, 0), new ScrapingBrowserSettings()).Result;
            var ct = CancellationToken.None;

            var play = StackMonad.Continue(
                States.Reset(recorder, ct, null, url),
                reset => StackMonad.Continue(
                    reset.ThenClickElement(recorder, null, ct, selector),
                    clicked => clicked.ThenTypeText(recorder, null, ct, selector, text, 0)));
            var state = StackMonad.Run(play, null).Value;

            Console.WriteLine("State: " + state.Identity.Stringify());
            Console.WriteLine("Browser log:");
            foreach (var line in browser.Log)
            {
                Console.WriteLine("  " + line);
            }
        }
    }
}
