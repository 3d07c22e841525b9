/*
 * Builds and chains browser states. Each helper pairs a StateIdentifier with an async browser
 * action, links it to a previous state, and hands the resulting State to the RecordingBrowser to
 * play, returning an IStackAction over the outcome. A state's identity is a linked list of
 * identifiers, and ChildStateIdentifier entries let Ancestry and Implements treat an identity as
 * also being its parent's. The helpers that return a bare State (Current, the cookie-only Reset,
 * JustLoad) build root states without playing them, while Create and every Then helper play at
 * once through the recorder. Element-based steps locate their target through FindElement, which
 * turns any lookup failure into RequiredElementException.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TreeLanguage.Core;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using Utilities;

namespace CefSharpShared.States
{
    using static RecordingBrowser;

    public static class States
    {
        /// <summary>
        /// One-step identities that Implements compares against. Because all FullReset identifiers
        /// are equal, IsReset holds for any identity whose ancestry contains a list holding only a
        /// FullReset step.
        /// </summary>
        public static readonly ILinkedList<StateIdentifier> ResetIdentity = LinkedList.Unit((StateIdentifier)new FullResetStateIdentifier());
        public static readonly ILinkedList<StateIdentifier> CurrentIdentity = LinkedList.Unit((StateIdentifier)new CurrentStateIdentifier());

        public static ILinkedList<ILinkedList<StateIdentifier>> Ancestry(this ILinkedList<StateIdentifier> identifiers)
        {
            // Lazily yields this identity, then, only if its head is a ChildStateIdentifier, the
            // ancestry of that child's parent; any other head, or an empty list, ends the
            // sequence. For example, [Child(P)] with P = [Child(Q)] yields [Child(P)], then P,
            // then Q, and stops after Q unless Q's head is also a child. Only the head is
            // inspected, so a child identifier deeper in the list is not followed.
            return LinkedList.Cons(identifiers, () => identifiers.Read(
                (h, t) => h is ChildStateIdentifier c
                    ? c.Parent.Ancestry()
                    : LinkedList.Empty<ILinkedList<StateIdentifier>>(),
                () => LinkedList.Empty<ILinkedList<StateIdentifier>>()));
        }

        public static bool Implements(this ILinkedList<StateIdentifier> identity, ILinkedList<StateIdentifier> requiredIdentity)
        {
            // Requires an exact sequence match against some ancestor, so a prefix or suffix match
            // is not enough. For example, a two-step list ending in FullReset does not implement
            // ResetIdentity by itself.
            foreach (var id in identity.Ancestry())
            {
                if (id.SequenceEqual(requiredIdentity))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool IsReset(this IState state)
        {
            return state.Identity.Implements(ResetIdentity);
        }

        public static string Stringify(this ILinkedList<StateIdentifier> identity)
        {
            // Reverses list order before joining, so the head is printed last, after all earlier
            // steps separated by " -> ".
            return Strings.Join(identity.Reverse().Select(id => id.ToString()), " -> ");
        }

        public static RecordingBrowser.IState MetaState(this IState realState, TreeLanguage.Core.Runtime.ILambdaFunction returnFunction)
        {
            return new RecordingBrowser.MetaState(realState, returnFunction);
        }

        public static State Current()
        {
            return new State(
                new CurrentStateIdentifier(),
                /* useProxy */ false,
                Maybe.Nothing<IState>(),
                (IScrapingBrowser browser, CancellationToken _ct) =>
                {
                    // Root state for whatever the browser already shows. Its action throws, so
                    // replaying a chain rooted here fails with this message rather than rebuilding
                    // the page.
                    throw new Exception("The page has changed and the browser cannot return to its original state.");
                });
        }

        public static State Reset(List<CefSharp.Cookie> cookies = null)
        {
            // Returned without being played, with no previous state and no proxy. Its action
            // resets the browser and then restores the given cookies.
            return new State(
                new FullResetStateIdentifier(),
                /* useProxy */ false,
                Maybe.Nothing<IState>(),
                async (IScrapingBrowser browser, CancellationToken _ct) =>
                {
                    await browser.Reset();

                    // A null or empty cookie list skips SetCookies, leaving the browser with
                    // whatever Reset leaves behind.
                    if (cookies != null && cookies.Count > 0)
                    {
                        await browser.SetCookies(cookies);
                    }

                    return null;
                });
        }

        public static IStackAction<State> Reset(RecordingBrowser recorder, CancellationToken ct, List<CefSharp.Cookie> cookies, string url)
        {
            // Unlike the cookie-only overload, this one is played at once through Create, uses the
            // proxy, and is identified by its URL, so resets to different pages are separate
            // states.
            return Create(
                new UrlResetStateIdentifier(url),
                recorder,
                ct,
                /* useProxy */ true,
                Maybe.Nothing<IState>(),
                async (IScrapingBrowser browser, CancellationToken _ct) =>
                {
                    // The reset runs before the cookies are set so that it does not wipe them.
                    await browser.Reset();

                    if (cookies != null && cookies.Count > 0)
                    {
                        await browser.SetCookies(cookies);
                    }

                    // A cancellation that arrives during the reset or the cookie setup skips the
                    // page load; the reset and cookies still stand.
                    if (!_ct.IsCancellationRequested)
                    {
                        await browser.Load(url);
                    }
                });
        }

        public static IStackAction<State> Load(RecordingBrowser recorder, CancellationToken ct, string url)
        {
            return Create(
                new LoadStateIdentifier(url),
                recorder,
                ct,
                /* useProxy */ true,
                Maybe.Nothing<IState>(),
                async (IScrapingBrowser browser, CancellationToken _ct) =>
                {
                    await browser.Load(url);
                });
        }

        public static IStackAction<(State, T)> Create<T>(
            StateIdentifier identifier,
            RecordingBrowser recorder,
            CancellationToken ct,
            bool useProxy,
            IMaybe<IState> previous,
            Func<IScrapingBrowser, CancellationToken, Task<T>> action)
        {
            var state = new State(
                identifier,
                useProxy,
                previous,
                async (IScrapingBrowser _sb, CancellationToken _ct) => await action(_sb, _ct));

            // Plays the state through the recorder, then pairs the same State instance with the
            // recorder's StateResult cast to T. A result that cannot be cast to T makes this
            // Select throw.
            return Play(state, recorder, ct).Select(b => (state, (T)b.StateResult));
        }

        public static IStackAction<State> Create(
            StateIdentifier identifier,
            RecordingBrowser recorder,
            CancellationToken ct,
            bool useProxy,
            IMaybe<IState> previous,
            Func<IScrapingBrowser, CancellationToken, Task> action)
        {
            // Adapts an action with no value to the generic overload by returning null, then drops
            // that null from the pair.
            return Create<object>(
                identifier,
                recorder,
                ct,
                useProxy,
                previous,
                async (IScrapingBrowser _browser, CancellationToken _ct) =>
                {
                    await action(_browser, _ct);
                    return null;
                }).Select(pair => pair.Item1);
        }

        public static IStackAction<(State, T)> Then<T>(this IState state, StateIdentifier identifier, RecordingBrowser recorder, CancellationToken ct, Func<IScrapingBrowser, CancellationToken, Task<T>> action)
        {
            // Chains onto state as the previous state, with the proxy enabled.
            return Create(identifier, recorder, ct, /* useProxy */ true, Maybe.Just(state), action);
        }

        public static IStackAction<State> Then(this IState state, StateIdentifier identifier, RecordingBrowser recorder, CancellationToken ct, Func<IScrapingBrowser, CancellationToken, Task> action)
        {
            return Create(identifier, recorder, ct, /* useProxy */ true, Maybe.Just(state), action);
        }

        public static IStackAction<RecordingBrowser> Play(this IState state, RecordingBrowser recorder, CancellationToken cancellationToken)
        {
            // The recorder decides how the state is played; this overload only forwards the call.
            return recorder.Play(state, cancellationToken);
        }

        public static IStackAction<State> ThenNameState(this IState state, RecordingBrowser recorder, CancellationToken ct, string name)
        {
            // Adds a named no-op step: the browser is untouched, but the identity gains a
            // CustomStateIdentifier.
            return Then(state, new CustomStateIdentifier(name), recorder, ct, (b, t) => Task.CompletedTask);
        }

        public static IStackAction<State> ThenSetParent(this IState state, ILinkedList<StateIdentifier> parent, RecordingBrowser recorder, CancellationToken ct)
        {
            // Appends a no-op ChildStateIdentifier that points at parent, so the new identity
            // Implements parent through Ancestry. Proxy use is off for this step.
            return Create(
                new ChildStateIdentifier(parent),
                recorder,
                ct,
                /* useProxy */ false,
                Maybe.Just(state),
                (browser, _ct) => Task.FromResult(false))
                .Select(p => p.Item1);
        }

        public static IStackAction<State> ThenClearAllCookies(this IState state, RecordingBrowser recorder, CancellationToken ct)
        {
            return Then(state, new ClearAllCookiesStateIdentifier(), recorder, ct, async (IScrapingBrowser browser, CancellationToken _ct) =>
            {
                await browser.ClearAllCookies();
            });
        }

        public static IStackAction<State> ThenWaitForBrowser(this IState state, RecordingBrowser recorder, CancellationToken ct, int delay)
        {
            return Then(state, new DelayStateIdentifier(delay), recorder, ct, async (IScrapingBrowser browser, CancellationToken _ct) =>
            {
                // If the wait is cancelled, the step ends quietly without clearing the element
                // cache. Otherwise the browser's element cache is cleared once the full delay has
                // passed.
                try
                {
                    await Task.Delay(delay, _ct);
                }
                catch (TaskCanceledException)
                {
                    return;
                }

                await browser.ClearElementCache();
            });
        }

        /// <summary>
        /// Returns the information about the first element that matches the selector. Throws an error if no element was found.
        /// </summary>
        /// <param name="browser">The scraper.</param>
        /// <param name="elementSelector">The element selector.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <exception cref="RequiredElementException">
        /// Thrown when an element was not found.
        /// </exception>
        /// <returns>A selected element.</returns>
        public static async Task<ElementInfo> FindElement(string action, IState state, IReadOnlyBrowser browser, IContext context, ElementSelector elementSelector, CancellationToken ct)
        {
            // Any failure, including a cancellation, is rethrown as RequiredElementException
            // carrying the action name, state and context, with pluralize false and the original
            // exception passed along.
            try
            {
                return await browser.FindElement(elementSelector, ct);
            }
            catch (Exception e)
            {
                throw new RequiredElementException(
                    context,
                    action,
                    state,
                    pluralize: false,
                    e);
            }
        }

        /// <summary>
        /// Returns all elements that match the selector. Throws an error if no element was found.
        /// </summary>
        /// <param name="action">The name of the action that triggered this. This is only used in an exception when no element was found.</param>
        /// <param name="state">The state that this is running in. This is only used in an exception when no element was found.</param>
        /// <param name="browser">The browser.</param>
        /// <param name="context">The context that this element is inside. This is only used in an exception when no element was found.</param>
        /// <param name="elementSelector">The element selector.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <exception cref="RequiredElementException">
        /// Thrown when no element was found.
        /// </exception>
        /// <returns>At least one matching element.</returns>
        public static async Task<ElementsInfo> FindElements(string action, IState state, IReadOnlyBrowser browser, IContext context, ElementsSelector elementsSelector, CancellationToken ct)
        {
            // Same wrapping as FindElement but with pluralize set to true, for a selector expected
            // to match several elements.
            try
            {
                return await browser.FindElements(elementsSelector, ct);
            }
            catch (Exception e)
            {
                throw new RequiredElementException(
                    context,
                    action,
                    state,
                    pluralize: true,
                    e);
            }
        }

        public static IStackAction<State> ThenClickElement(this IState state, RecordingBrowser recorder, IContext context, CancellationToken ct, ElementSelector selector, bool canWait = true)
        {
            return Then(state, new ClickElementStateIdentifier(selector, canWait), recorder, ct, async (IScrapingBrowser browser, CancellationToken _ct) =>
            {
                // The element is looked up when the step plays, so a missing element fails the
                // step with RequiredElementException. Here canWait only affects the identifier.
                var el = await FindElement("Click", state, browser, context, selector, _ct);
                await browser.ClickElement(el.Frame, el.Indexed);
            });
        }

        public static IStackAction<State> ThenClickAt(this IState state, RecordingBrowser recorder, IContext context, CancellationToken ct, int x, int y, CefSharp.MouseButtonType mouseButton)
        {
            // Coordinate steps skip element lookup and act directly at the given position with the
            // chosen button.
            return Then(state, new ClickAtStateIdentifier(x, y, mouseButton), recorder, ct, async (IScrapingBrowser browser, CancellationToken _ct) =>
            {
                await browser.ClickAt(x, y, mouseButton);
            });
        }

        public static IStackAction<State> ThenMouseMoveAt(this IState state, RecordingBrowser recorder, IContext context, CancellationToken ct, int x, int y)
        {
            return Then(state, new MouseMoveAtStateIdentifier(x, y), recorder, ct, async (IScrapingBrowser browser, CancellationToken _ct) =>
            {
                await browser.MouseMoveAt(x, y);
            });
        }

        public static IStackAction<State> ThenMouseDownAt(this IState state, RecordingBrowser recorder, IContext context, CancellationToken ct, int x, int y, CefSharp.MouseButtonType mouseButton)
        {
            return Then(state, new MouseDownAtStateIdentifier(x, y, mouseButton), recorder, ct, async (IScrapingBrowser browser, CancellationToken _ct) =>
            {
                await browser.MouseDownAt(x, y, mouseButton);
            });
        }

        public static IStackAction<State> ThenMouseUpAt(this IState state, RecordingBrowser recorder, IContext context, CancellationToken ct, int x, int y, CefSharp.MouseButtonType mouseButton)
        {
            return Then(state, new MouseUpAtStateIdentifier(x, y, mouseButton), recorder, ct, async (IScrapingBrowser browser, CancellationToken _ct) =>
            {
                await browser.MouseUpAt(x, y, mouseButton);
            });
        }

        public static IStackAction<State> ThenFindElement(this IState state, RecordingBrowser recorder, IContext context, CancellationToken ct, ElementSelector selector)
        {
            return Then(state, new FindElementStateIdentifier(selector), recorder, ct, async (IScrapingBrowser browser, CancellationToken _ct) =>
            {
                // The found element is discarded; the step only requires that the selector matches
                // when played.
                await FindElement("FindElement", state, browser, context, selector, _ct);
            });
        }

        public static IStackAction<State> ThenTypeText(this IState state, RecordingBrowser recorder, IContext context, CancellationToken ct, ElementSelector frame, string text, int delay)
        {
            return Then(state, new TypeTextStateIdentifier(frame, text), recorder, ct, async (IScrapingBrowser browser, CancellationToken _ct) =>
            {
                // Only the found element's Frame is used, so the text is sent to that frame rather
                // than to a specific element.
                var info = await FindElement("TypeText", state, browser, context, frame, _ct);
                await browser.TypeText(info.Frame, text, delay, _ct);
            });
        }

        public static IStackAction<State> ThenPressKey(this IState state, RecordingBrowser recorder, IContext context, CancellationToken ct, ElementSelector frame, int key)
        {
            return Then(state, new PressKeyStateIdentifier(frame, key), recorder, ct, async (IScrapingBrowser browser, CancellationToken _ct) =>
            {
                var info = await FindElement("PressKey", state, browser, context, frame, _ct);
                await browser.PressKey(info.Frame, key);
            });
        }

        public static IStackAction<State> ThenFocusFrame(this IState state, RecordingBrowser recorder, IContext context, CancellationToken ct, ElementSelector frame)
        {
            return Then(state, new FocusFrameStateIdentifier(frame), recorder, ct, async (IScrapingBrowser browser, CancellationToken _ct) =>
            {
                // Like TypeText and PressKey, it locates the selector first and then acts on the
                // frame containing the match.
                var info = await FindElement("FocusFrame", state, browser, context, frame, _ct);
                await browser.FocusFrame(info.Frame);
            });
        }

        public static IStackAction<State> ThenDoQuietly(this IState state, RecordingBrowser recorder, CancellationToken ct, bool canWait, Action<CancellationToken> action)
        {
            // Runs a synchronous action under an EmptyStateIdentifier without the proxy. Because
            // all Empty identifiers are equal, such steps are told apart in an identity only by
            // their position.
            return Create(new EmptyStateIdentifier(), recorder, ct,
                /* useProxy */ false,
                Maybe.Just(state),
                new Func<IScrapingBrowser, CancellationToken, Task>((browser, _ct) =>
                {
                    // The action runs to completion on the calling thread before the
                    // already-completed task is returned.
                    action(_ct);
                    return Task.FromResult(Utilities.Void.Instance);
                }));
        }

        public static IStackAction<State> ThenSetProxy(this IState state, RecordingBrowser recorder, CancellationToken ct, ProxyInfo proxy)
        {
            return Then(state, new SetProxyStateIdentifier(proxy), recorder, ct, async (IScrapingBrowser browser, CancellationToken _ct) =>
            {
                // The proxy is applied through the shared ProxyManager instance, keyed by this
                // browser's Id.
                await ProxyManager.Instance.SetProxy(browser.Id, proxy);
            });
        }

        public static State JustLoad(string url)
        {
            // Returns an unplayed root state with no proxy. Its identifier prefixes the URL with
            // ">", whereas Load passes the bare URL.
            return new State(
                new LoadStateIdentifier(">" + url),
                /* useProxy */ false,
                Maybe.Nothing<State>(),
                async (IScrapingBrowser sb, CancellationToken ct) =>
                {
                    await sb.Load(url);
                    return Task.FromResult(Utilities.Void.Instance);
                });
        }
    }
}
