/*
 * Models a browser whose position is a chain of state identifiers, so that a recorded state is
 * reached by replaying only the actions the browser does not already reflect. A State first
 * replays its predecessor chain, then runs its own action while holding the optional wait handle,
 * and retries on RequiredElementException up to RuntimeSettings.MaxRetries. A MetaState lets a
 * lambda function choose another element whose state is played instead, falling back to its real
 * state. Play is the entry point, and RuntimeSettings, read during state playback, is assigned by
 * EnableRecording. RequiredElementException builds the failure text, optionally saving a
 * screenshot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using TreeLanguage.Core;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using Utilities;

namespace CefSharpShared.States
{
    // Abstracts/simulates an actual browser
    public class RecordingBrowser
    {
        /// <summary>
        /// Identity is the full chain from a state back through its predecessors; PlayInternal
        /// returns a deferred stack action that brings the recorder into that state.
        /// </summary>
        public interface IState
        {
            ILinkedList<StateIdentifier> Identity { get; }
            IStackAction<RecordingBrowser> PlayInternal(RecordingBrowser recorder, CancellationToken cancellationToken, bool stateLogged);
        }

        /// <summary>
        /// Wraps a snapshot of an identity and can only confirm it, not reproduce it: playing fails
        /// unless the recorder already reports that identity. ActionElement builds one from the
        /// current StateIdentity, so it succeeds as long as the browser has not moved since.
        /// </summary>
        public class ActionState : IState
        {
            public ILinkedList<StateIdentifier> Identity { get; private set; }
            public ActionState(ILinkedList<StateIdentifier> identity)
            {
                Identity = identity;
            }

            public IStackAction<RecordingBrowser> PlayInternal(RecordingBrowser recorder, CancellationToken cancellationToken, bool stateLogged)
            {
                if (!recorder.ImplementsState(Identity))
                    return StackMonad.Fail<RecordingBrowser>(new Exception("Cannot return to this state."));


                return StackMonad.Complete(recorder);
            }
        }

        /// <summary>
        /// Identity and ToString come from the real state, while playback may reach that state
        /// through an element chosen by ReturnFunction.
        /// </summary>
        public class MetaState : IState
        {
            readonly IState RealState;
            readonly ILambdaFunction ReturnFunction;

            public ILinkedList<StateIdentifier> Identity { get { return RealState.Identity; } }
            public MetaState(IState realState, ILambdaFunction returnFunction)
            {
                RealState = realState;
                ReturnFunction = returnFunction;
            }

            public IStackAction<RecordingBrowser> PlayInternal(RecordingBrowser recorder, CancellationToken cancellationToken, bool stateLogged)
            {
                // Already in the state, so ReturnFunction is not called at all.
                if (recorder.ImplementsState(Identity))
                    return StackMonad.Complete(recorder);

                // ReturnFunction is applied to an element wrapping the recorder's current state,
                // and its result is cast to a nullable; nil plays RealState, otherwise the value
                // is cast to an element and that element's state is played.
                return StackMonad.Continue(
                    StackMonad.Cast<ILambdaNullable<ILambdaValue>>(
                        ReturnFunction.ApplyToSingle(recorder.ActionElement)),
                    nullable => StackMonad.Do(
                        StackMonad.Continue(
                            nullable.IsNil,
                            isNil =>
                            {
                                if (isNil.Value)
                                    return RealState.PlayInternal(recorder, cancellationToken, stateLogged);
                                var e = StackMonad.Cast<ILambdaElement>(nullable.Value);
                                return StackMonad.Continue(
                                    e,
                                    newElement => newElement.State.PlayInternal(recorder, cancellationToken, stateLogged));
                            }),
                        _ => recorder.StateIdentity = Identity));
            }

            public override string ToString()
            {
                return "Meta [" + States.Stringify(Identity) + "]";
            }
        }

        /// <summary>
        /// Pairs a state with a bitmap captured for it.
        /// </summary>
        public class BitmapCache
        {
            public readonly IState State;
            public readonly Bitmap Bitmap;

            public BitmapCache(IState state, Bitmap bitmap)
            {
                State = state;
                Bitmap = bitmap;
            }
        }

        public class State : IState
        {
            /// <summary>
            /// Runs against the scraping browser; its result is stored in the recorder's
            /// StateResult.
            /// </summary>
            readonly Func<IScrapingBrowser, CancellationToken, Task<object>> Action;

            readonly StateIdentifier ThisIdentifier;
            readonly IMaybe<IState> Previous;
            /// <summary>
            /// Counts how often this instance actually ran its action rather than being skipped;
            /// only used for the reused-state log.
            /// </summary>
            int PlayedCount;

            /// <summary>
            /// The tail is passed as a thunk, so predecessor identities are built on demand; a root
            /// state A gives [A], and a state B whose previous is A gives [B, A].
            /// </summary>
            public ILinkedList<StateIdentifier> Identity
            {
                get
                {
                    return ThisIdentifier.Cons(
                        () => Previous.Select(prev => prev.Identity)
                            .Else(() => LinkedList.Empty<StateIdentifier>())
                        );
                }
            }

            internal State(StateIdentifier thisIdentifier, bool useProxy, IMaybe<IState> previous, Func<IScrapingBrowser, CancellationToken, Task<object>> action)
            {
                ThisIdentifier = thisIdentifier;
                Previous = previous;
                Action = action;
            }

            /// <summary>
            /// Wrapped in Replace so the ImplementsState check runs when the action executes, not
            /// when it is built, which matters for retries made after the identity was changed.
            /// </summary>
            IStackAction<RecordingBrowser> PlayOrRetry(int retries, RecordingBrowser recorder, CancellationToken cancellationToken, bool stateLogged)
            {
                return StackMonad.Replace<RecordingBrowser>(
                    (_, _ctx) =>
                    {
                        if (!recorder.ImplementsState(Identity))
                        {
                            ++PlayedCount;
                            // The second real run logs "State reused 2 times"; setting stateLogged
                            // and passing it to the predecessors stops them logging again for this
                            // play.
                            if (PlayedCount > 1 && !stateLogged && recorder.RuntimeSettings.LogReusedStates)
                            {
                                stateLogged = true;
                                (_ctx.UserContext as IContext)?.Logger?.Log(LogType.SERVER, $"State reused {PlayedCount} times: {this}");
                            }

                            // Predecessors are played first; a state without one starts straight
                            // from the recorder as it is.
                            return StackMonad.Continue(
                                Previous.HasValue
                                ? Previous.Value.PlayInternal(recorder, cancellationToken, stateLogged)
                                : StackMonad.Complete(recorder),
                                prev =>
                                {
                                    // Checked after the predecessors finish, so cancellation stops
                                    // before this action and yields an empty result rather than a
                                    // failure.
                                    if (cancellationToken.IsCancellationRequested)
                                        return StackMonad.Empty<RecordingBrowser>();

                                    // Blocks until the wait handle is free and releases it when
                                    // the block ends, on success, failure and the retry return
                                    // alike.
                                    using (recorder.PrepareForStateChange())
                                    {
                                        try
                                        {
                                            // Perform the action
                                            recorder.StateResult = Action(recorder.Browser, cancellationToken).Result;
                                        }
                                        catch (Exception ex)
                                        {
                                            // The action may have left the page partly changed, so
                                            // the recorder's identity becomes an unknown marker
                                            // instead of staying at the predecessor's identity.
                                            recorder.StateIdentity = LinkedList.Unit(new UnknownStateIdentifier());
                                            var exAgg = ex as AggregateException;
                                            if (exAgg != null)
                                            {
                                                // Flatten merges nested aggregates; only a single
                                                // inner exception is unwrapped, so with several the
                                                // aggregate itself is failed unchanged.
                                                var flat = exAgg.Flatten();
                                                if (flat.InnerExceptions.Count == 1)
                                                {
                                                    ex = flat.InnerExceptions[0];
                                                }
                                            }
                                            var reqElement = ex as RequiredElementException;
                                            if (reqElement != null)
                                            {
                                                // Retries count from zero: with MaxRetries 2,
                                                // failures at 0 and 1 retry (logged as attempt 1 of
                                                // 2 and 2 of 2) and a failure at 2 is final. A
                                                // screenshot is saved only on the final failure.
                                                var shouldRetry = retries < recorder.RuntimeSettings.MaxRetries;
                                                var message = reqElement.ProduceDetailedMessage(recorder.ReadOnlyBrowser, saveScreenshot: !shouldRetry);
                                                if (shouldRetry)
                                                {
                                                    if (cancellationToken.IsCancellationRequested)
                                                        return StackMonad.Empty<RecordingBrowser>();

                                                    (reqElement.Context.Logger)?.Log(LogType.SERVER, $"{message}\r\nRetrying... (attempt {retries + 1} of {recorder.RuntimeSettings.MaxRetries}).");
                                                    // A fresh PlayOrRetry repeats the ImplementsState
                                                    // check, so predecessors are replayed if the
                                                    // recorder no longer reports being in them; the
                                                    // handle is released on return and taken again by
                                                    // the retry.
                                                    return PlayOrRetry(retries + 1, recorder, cancellationToken, stateLogged);
                                                }
                                                else
                                                {
                                                    // The final failure carries the detailed message in
                                                    // a plain Exception; the original exception is not
                                                    // kept.
                                                    ex = new Exception(message);
                                                }
                                            }
                                            return StackMonad.Fail<RecordingBrowser>(ex);
                                        }
                                    }
                                    // Identity is set only after the action succeeded.
                                    recorder.StateIdentity = Identity;
                                    return StackMonad.Complete(recorder);
                                });
                        }
                        else
                        {
                            // We are already in this state, don't do anything.
                            return StackMonad.Complete(recorder);
                        }
                    });
            }

            /// <summary>
            /// Every play starts with zero retries used.
            /// </summary>
            public IStackAction<RecordingBrowser> PlayInternal(RecordingBrowser recorder, CancellationToken cancellationToken, bool stateLogged)
            {
                try
                {
                    return PlayOrRetry(0, recorder, cancellationToken, stateLogged);
                }
                catch (Exception)
                {
                    throw;
                }
            }

            public override string ToString()
            {
                return States.Stringify(Identity);
            }
        }

        /// <summary>
        /// The main browser is frozen while recording, starts from CurrentIdentity, and is never
        /// reset by ResetBrowser.
        /// </summary>
        readonly bool IsMain;
        readonly ProxyServer Proxy;
        readonly Func<IState, ILambdaElement> CreateActionElement;
        /// <summary>
        /// Built afresh on each access, capturing StateIdentity at that moment.
        /// </summary>
        ILambdaElement ActionElement { get { return this.CreateActionElement(new ActionState(this.StateIdentity)); } }

        ProxyServer.Recorder ProxyRecorder;

        /// <summary>
        /// Starts at ResetIdentity until recording sets it.
        /// </summary>
        public ILinkedList<StateIdentifier> StateIdentity { get; set; } = States.ResetIdentity;

        protected readonly IScrapingBrowser Browser;

        /// <summary>
        /// When the parent already implements a requested state, Play returns the parent and does
        /// no replay here.
        /// </summary>
        public RecordingBrowser ParentBrowser { get; set; }
        /// <summary>
        /// When set, each state action must take this AutoResetEvent first, so only one action runs
        /// at a time across recorders sharing it.
        /// </summary>
        public AutoResetEvent ChangesWaitHandle { get; set; }

        public IReadOnlyBrowser ReadOnlyBrowser { get { return Browser; } }

        public object StateResult { get; private set; }
        public StateRuntimeSettings RuntimeSettings { get; private set; }

        public bool ImplementsState(ILinkedList<StateIdentifier> identifier)
        {
            return States.Implements(StateIdentity, identifier);
        }

        /// <summary>
        /// With no handle, a no-op disposable is returned; the handle is captured locally so the
        /// one that was taken is the one set again, even if the property changes meanwhile.
        /// </summary>
        IDisposable PrepareForStateChange()
        {
            if (ChangesWaitHandle == null)
                return ExplicitDisposable.Empty;
            var handle = ChangesWaitHandle;
            handle.WaitOne();
            return ExplicitDisposable.Create(() => handle.Set());
        }

        protected RecordingBrowser(bool isMain, IScrapingBrowser uninitializedScrapingBrowser,Func<IState, ILambdaElement> createActionElement)
        {
            this.IsMain = isMain;
            this.Proxy = new ProxyServer("", 0);
            this.Browser = uninitializedScrapingBrowser;
            this.CreateActionElement = createActionElement;
        }

        public async Task ResetBrowser()
        {
            if (IsMain)
                return;

            await Browser.Reset();
        }

        /// <summary>
        /// Fails if recording is already on; the main browser starts from CurrentIdentity and any
        /// other from ResetIdentity, and browser logging is turned on.
        /// </summary>
        public async Task EnableRecording(StateRuntimeSettings retrySettings)
        {
            if (ProxyRecorder != null)
                throw new InvalidOperationException("Recording already enabled.");

            ClearCurrentState(IsMain ? States.CurrentIdentity : States.ResetIdentity);
            ProxyRecorder = Proxy.CreateRecorder();
            RuntimeSettings = retrySettings;

            if (IsMain)
                await Browser.SetFrozen(true);

            await Browser.SetRuntimeSettings(new BrowserRuntimeSettings()
            {
                LoggingInfo = new LoggingInfo()
                {
                    LoggingEnabled = true
                }
            });
        }
        /// <summary>
        /// Must follow EnableRecording; resets the identity, disposes the proxy recorder, unfreezes
        /// the main browser and turns logging off.
        /// </summary>
        public async Task DisableRecording()
        {
            if (this.ProxyRecorder == null)
                throw new InvalidOperationException("Recording not enabled.");

            ClearCurrentState(States.ResetIdentity);

            ProxyRecorder.Dispose();
            ProxyRecorder = null;

            if (IsMain)
                await Browser.SetFrozen(false);

            await Browser.SetRuntimeSettings(new BrowserRuntimeSettings()
            {
                LoggingInfo = new LoggingInfo()
                {
                    LoggingEnabled = false
                }
            });
        }

        /// <summary>
        /// Overwrites the identity without touching the browser, so later plays compare against
        /// this value.
        /// </summary>
        public void ClearCurrentState(ILinkedList<StateIdentifier> identity)
        {
            StateIdentity = identity;
        }

        /// <summary>
        /// The null check runs at once; everything else is deferred until the returned action runs.
        /// </summary>
        public IStackAction<RecordingBrowser> Play(IState state, CancellationToken cancellationToken)
        {
            if (state == null)
                throw new ArgumentNullException(nameof(state));

            return StackMonad.Replace<RecordingBrowser>(() =>
            {
                if (ParentBrowser != null && ParentBrowser.ImplementsState(state.Identity))
                    return StackMonad.Complete(ParentBrowser);

                // Cancelling stops page loading; the registration is disposed in Finally whether
                // playback completes, fails or is cancelled.
                var canceller = cancellationToken.Register(() =>
                {
                    Browser.StopLoading().Forget();
                });

                return StackMonad.Finally(
                    state.PlayInternal(this, cancellationToken, stateLogged: false),
                    () =>
                    {
                        canceller.Dispose();
                    });
            });
        }
    }

    public class FullRecordingBrowser : RecordingBrowser
    {
        /// <summary>
        /// Exposes the full scraping browser rather than the read-only view.
        /// </summary>
        public IScrapingBrowser ScrapingBrowser { get { return Browser; } }

        protected FullRecordingBrowser(bool isMain, IScrapingBrowser uninitializedScrapingBrowser, Func<IState, ILambdaElement> createElement)
            : base(isMain, uninitializedScrapingBrowser, createElement)
        {
        }

        /// <summary>
        /// The main flag comes from settings.Unfrozen; the browser is initialized after
        /// construction, since the constructor only stores it.
        /// </summary>
        public static async Task<FullRecordingBrowser> Create(int id, IScrapingBrowser uninitializedScrapingBrowser,
            Func<IState, ILambdaElement> createElement,
            InitCefSettings initSettings,
            ScrapingBrowserSettings settings)
        {
            var result = new FullRecordingBrowser(settings.Unfrozen, uninitializedScrapingBrowser, createElement);

            await uninitializedScrapingBrowser.Initialize(id, initSettings, settings);

            return result;
        }
    }

    // Not able to find required element
    // OR
    // Not able to take required action (even after we have found it).
    public class RequiredElementException : Exception
    {
        public readonly IContext Context;
        readonly string Action;
        readonly RecordingBrowser.IState State;
        readonly bool Pluralize;

        /// <summary>
        /// The message is copied from innerException, so a null inner exception cannot be passed.
        /// </summary>
        public RequiredElementException(IContext context, string action, RecordingBrowser.IState state, bool pluralize, Exception innerException)
            : base(innerException.Message, innerException)
        {
            Context = context;
            this.Action = action;
            this.State = state;
            this.Pluralize = pluralize;
        }

        /// <summary>
        /// Returns null when no error data path is configured or no screenshot arrives within five
        /// seconds; otherwise the file is saved under the next available name based on
        /// screenshot.png and its path is returned.
        /// </summary>
        static string SaveErrorScreenshot(IReadOnlyBrowser browser, IContext context)
        {
            if (string.IsNullOrWhiteSpace(context?.Logger?.ErrorDataPath))
                return null;

            var bitmapContainer = browser.ScreenshotOrNull(TimeSpan.FromSeconds(5));
            if (bitmapContainer == null)
                return null;

            using (bitmapContainer)
            {
                var fileName = FileUtils.CreateNextAvailableFile(System.IO.Path.Combine(context.Logger.ErrorDataPath, "screenshot.png"));
                bitmapContainer.Bitmap.Save(fileName);
                return fileName;
            }
        }

        /// <summary>
        /// For action "click" with Pluralize true and a saved file, this gives the "could not find
        /// required elements" line with the state text and screenshot path, followed by a new line
        /// and the inner exception's message.
        /// </summary>
        public string ProduceDetailedMessage(IReadOnlyBrowser browser, bool saveScreenshot)
        {
            var filename = saveScreenshot ? SaveErrorScreenshot(browser, Context) : null;
            var screenshotMessage = filename != null
                ? "\r\nA screenshot has been saved at '" + filename + "'"
                : "";
            var pluralMessage = Pluralize ? "s" : "";

            return $"When attempting to perform '{Action}', could not find required element{pluralMessage} after returning browser to state: {State}{screenshotMessage}"
                + "\r\n"
                + Message;
        }
    }

}
