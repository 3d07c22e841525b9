/*
 * Defines the identifiers that make up a state's identity, which is a linked list of these
 * identifiers recording how the browser reached that state. Each concrete identifier passes its
 * StateIdentifierType to the base class. Where it overrides equality, it compares its own payload,
 * such as a selector, URL, name, delay, proxy or coordinates, so two identities built from the
 * same steps compare and hash alike. Hashes follow a 17/23 multiply-and-add pattern seeded with
 * the type's hash, so identifiers of different kinds with equal payloads usually hash apart.
 * ChildStateIdentifier embeds a whole parent identity, which lets identities nest inside one
 * another.
 */
using System.Linq;
using Utilities;

namespace CefSharpShared.States
{
    /// <summary>
    /// Identifies a state, i.e. how to get to this state by performing actions.
    /// </summary>
    public abstract class StateIdentifier
    {
        /// <summary>
        /// The kind of step. It is folded into every hash below, and the mouse identifiers' Equals
        /// compares it because several subclasses share one class there.
        /// </summary>
        public readonly StateIdentifierType Type;

        public StateIdentifier(StateIdentifierType type)
        {
            this.Type = type;
        }

        /// <summary>
        /// Shared hash for identifiers with no payload: 17*23 = 391 plus the type's hash, so a type
        /// hashing to h gives 391 + h. Subclasses with a payload repeat this start inline, then
        /// multiply by 23 before adding each field.
        /// </summary>
        protected int TypeHashCode()
        {
            return unchecked(17 * 23) + this.Type.GetHashCode();
        }
    }

    public sealed class ChildStateIdentifier : StateIdentifier
    {
        /// <summary>
        /// The identity this step links to. States.Ancestry follows it, so a child identity also
        /// counts as implementing its parent.
        /// </summary>
        public readonly ILinkedList<StateIdentifier> Parent;

        public ChildStateIdentifier(ILinkedList<StateIdentifier> parent)
            : base(StateIdentifierType.Child)
        {
            // Rejecting null here lets Equals, GetHashCode and ToString enumerate Parent without
            // further checks.
            this.Parent = parent ?? throw new System.ArgumentNullException(nameof(parent));
        }

        public bool Equals(ChildStateIdentifier other)
        {
            // SequenceEqual compares the parent identifiers pairwise with their own Equals, so
            // nested child identifiers are compared recursively. Lists of different lengths are
            // unequal.
            return other != null && this.Parent.SequenceEqual(other.Parent);
        }

        public override bool Equals(object obj)
        {
            // The as cast turns any other identifier kind into null, so a comparison across kinds
            // is false.
            return this.Equals(obj as ChildStateIdentifier);
        }

        public override int GetHashCode()
        {
            // Starts like TypeHashCode (17*23 + type hash), then folds in each parent identifier
            // in list order, so the same identifiers in another order usually hash differently. An
            // empty parent list gives 391 + h for a type hash h.
            var hash = 17;
            hash = (hash * 23) + this.Type.GetHashCode();
            foreach (var parent in this.Parent)
            {
                hash = (hash * 23) + parent.GetHashCode();
            }

            return hash;
        }

        public override string ToString()
        {
            // The parent is printed by Stringify, which reverses list order and joins the steps
            // with arrows.
            return "Child (" + States.Stringify(this.Parent) + ")";
        }
    }

    public sealed class EmptyStateIdentifier : StateIdentifier
    {
        public EmptyStateIdentifier()
            : base(StateIdentifierType.Empty)
        {
        }

        public bool Equals(EmptyStateIdentifier other)
        {
            // Empty identifiers carry no data, so any non-null instance equals any other.
            return other != null;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as EmptyStateIdentifier);
        }

        public override int GetHashCode()
        {
            // Consistent with the equality above: every instance gets the same hash.
            return this.TypeHashCode();
        }

        public override string ToString()
        {
            return "Empty";
        }
    }

    /// <summary>
    /// Overrides neither Equals nor GetHashCode, so two instances are equal only when they are the
    /// same object.
    /// </summary>
    public sealed class UnknownStateIdentifier : StateIdentifier
    {
        public UnknownStateIdentifier()
            : base(StateIdentifierType.Unknown)
        {
        }

        public override string ToString()
        {
            return "Unknown";
        }
    }

    public sealed class CurrentStateIdentifier : StateIdentifier
    {
        public CurrentStateIdentifier()
            : base(StateIdentifierType.Current)
        {
        }

        public bool Equals(CurrentStateIdentifier other)
        {
            // As with Empty, equality depends only on the kind.
            return other != null;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as CurrentStateIdentifier);
        }

        public override int GetHashCode()
        {
            return this.TypeHashCode();
        }

        public override string ToString()
        {
            return "Current";
        }
    }

    public sealed class FullResetStateIdentifier : StateIdentifier
    {
        public FullResetStateIdentifier()
            : base(StateIdentifierType.FullReset)
        {
        }

        public bool Equals(FullResetStateIdentifier other)
        {
            // Any two FullReset identifiers are equal, which is what lets States.IsReset match a
            // one-element list holding any FullReset instance against ResetIdentity.
            return other != null;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as FullResetStateIdentifier);
        }

        public override int GetHashCode()
        {
            return this.TypeHashCode();
        }

        public override string ToString()
        {
            return "FullReset";
        }
    }

    public sealed class FindElementStateIdentifier : StateIdentifier
    {
        private readonly ElementSelector elementSelector;

        public FindElementStateIdentifier(ElementSelector elementSelector)
            : base(StateIdentifierType.FindElement)
        {
            this.elementSelector = elementSelector;
        }

        public bool Equals(FindElementStateIdentifier other)
        {
            // Delegates to ElementSelector's Equals, so two find steps match only when their
            // selectors compare equal.
            return other != null
                && this.elementSelector.Equals(other.elementSelector);
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as FindElementStateIdentifier);
        }

        public override int GetHashCode()
        {
            // Hash = (391 + type hash) * 23 + selector hash. For example, a type hash of 4 and a
            // selector hash of 10 give 395 * 23 + 10 = 9095.
            return (
                ((unchecked(17 * 23) + this.Type.GetHashCode()) * 23)
                + this.elementSelector.GetHashCode());
        }

        public override string ToString()
        {
            return string.Format("FindElement: {0}", this.elementSelector);
        }
    }

    public sealed class SetProxyStateIdentifier : StateIdentifier
    {
        private readonly ProxyInfo Proxy;

        public SetProxyStateIdentifier(ProxyInfo proxy)
            : base(StateIdentifierType.SetProxy)
        {
            this.Proxy = proxy;
        }

        public bool Equals(SetProxyStateIdentifier other)
        {
            // The default comparer treats two null proxies as equal and a null and a non-null
            // proxy as unequal, so identifiers with no proxy compare equal.
            return other != null
                && System.Collections.Generic.EqualityComparer<ProxyInfo>.Default.Equals(this.Proxy, other.Proxy);
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as SetProxyStateIdentifier);
        }

        public override int GetHashCode()
        {
            // If Proxy is null, the lifted int? sum is null and the ?? yields 0. Otherwise the
            // result is (391 + type hash) * 23 + proxy hash.
            return (
                ((unchecked(17 * 23) + this.Type.GetHashCode()) * 23)
                + this.Proxy?.GetHashCode()) ?? 0;
        }

        public override string ToString()
        {
            return string.Format("SetProxy: {0}", this.Proxy);
        }
    }

    public sealed class ClearAllCookiesStateIdentifier : StateIdentifier
    {
        public ClearAllCookiesStateIdentifier()
            : base(StateIdentifierType.ClearAllCookies)
        {
        }

        public bool Equals(ClearAllCookiesStateIdentifier other)
        {
            return other != null;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as ClearAllCookiesStateIdentifier);
        }

        public override int GetHashCode()
        {
            return this.TypeHashCode();
        }

        public override string ToString()
        {
            return "ClearAllCookies";
        }
    }

    public sealed class UrlResetStateIdentifier : StateIdentifier
    {
        private readonly string URL;

        public UrlResetStateIdentifier(string url)
            : base(StateIdentifierType.UrlReset)
        {
            this.URL = url;
        }

        public bool Equals(UrlResetStateIdentifier other)
        {
            // String == is an ordinal comparison, so URLs differing only in letter case are
            // separate steps. Two null URLs count as equal.
            return other != null
                && this.URL == other.URL;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as UrlResetStateIdentifier);
        }

        public override int GetHashCode()
        {
            // Combines the type hash with the URL's string hash using the same multiplier of 23.
            return (
                ((unchecked(17 * 23) + this.Type.GetHashCode()) * 23)
                + this.URL.GetHashCode());
        }

        public override string ToString()
        {
            return "UrlReset: " + this.URL;
        }
    }

    public sealed class CustomStateIdentifier : StateIdentifier
    {
        private readonly string Name;

        public CustomStateIdentifier(string name)
            : base(StateIdentifierType.Custom)
        {
            this.Name = name;
        }

        public bool Equals(CustomStateIdentifier other)
        {
            // Ordinal name comparison, so differently cased names are distinct steps.
            return other != null
                && this.Name == other.Name;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as CustomStateIdentifier);
        }

        public override int GetHashCode()
        {
            return (
                ((unchecked(17 * 23) + this.Type.GetHashCode()) * 23)
                + this.Name.GetHashCode());
        }

        public override string ToString()
        {
            // Printed in single quotes, unlike the built-in kinds, which print a fixed word or a
            // labelled payload.
            return "'" + this.Name + "'";
        }
    }

    public sealed class DelayStateIdentifier : StateIdentifier
    {
        private readonly int Delay;

        public DelayStateIdentifier(int delay)
            : base(StateIdentifierType.Delay)
        {
            this.Delay = delay;
        }

        public bool Equals(DelayStateIdentifier other)
        {
            // Compared by exact count, so delays of 500 and 501 are separate steps.
            return other != null
                && this.Delay == other.Delay;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as DelayStateIdentifier);
        }

        public override int GetHashCode()
        {
            // An int's hash is the value itself, so a delay of 500 adds exactly 500 after the
            // multiply.
            return (
                ((unchecked(17 * 23) + this.Type.GetHashCode()) * 23)
                + this.Delay.GetHashCode());
        }

        public override string ToString()
        {
            return string.Format("Delay: {0}", this.Delay);
        }
    }

    public sealed class ClickElementStateIdentifier : StateIdentifier
    {
        private readonly ElementSelector elementSelector;
        /// <summary>
        /// Part of equality and the hash but not of ToString, so two clicks differing only here
        /// print alike yet are distinct steps.
        /// </summary>
        private readonly bool canWait;

        public ClickElementStateIdentifier(ElementSelector elementSelector, bool canWait)
            : base(StateIdentifierType.ClickElement)
        {
            this.elementSelector = elementSelector;
            this.canWait = canWait;
        }

        public bool Equals(ClickElementStateIdentifier other)
        {
            return other != null
                && this.elementSelector.Equals(other.elementSelector)
                && this.canWait == other.canWait;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as ClickElementStateIdentifier);
        }

        public override int GetHashCode()
        {
            // Three-field chain: ((391 + type hash) * 23 + selector hash) * 23 + canWait hash.
            return (
                (((unchecked(17 * 23) + this.Type.GetHashCode()) * 23)
                + this.elementSelector.GetHashCode()) * 23)
                + this.canWait.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("Click: {0}", this.elementSelector);
        }
    }

    /// <summary>
    /// Shared base for pointer steps at fixed coordinates. The concrete kind lives only in Type,
    /// which is why Equals compares it.
    /// </summary>
    public abstract class MouseAtStateIdentifier : StateIdentifier
    {
        protected readonly int X;
        protected readonly int Y;

        protected MouseAtStateIdentifier(StateIdentifierType id, int x, int y)
            : base(id)
        {
            this.X = x;
            this.Y = y;
        }

        public bool Equals(MouseAtStateIdentifier other)
        {
            // Type must match because MouseMoveAt and the button subclasses all reach this
            // comparison. Without the check, a move and a mouse-down at the same point would be
            // equal.
            return other != null
                && this.Type == other.Type
                && this.X == other.X
                && this.Y == other.Y;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as MouseAtStateIdentifier);
        }

        public override int GetHashCode()
        {
            // Coordinates are added directly. With type hash h, X = 10 and Y = 20, the hash is
            // ((391 + h) * 23 + 10) * 23 + 20.
            return ((
                ((unchecked(17 * 23) + this.Type.GetHashCode()) * 23)
                + this.X) * 23)
                + this.Y;
        }

        public override string ToString()
        {
            // Type prints as its enum name, so a ClickAt at 5, 7 reads as the kind name followed
            // by ": 5, 7".
            return string.Format("{0}: {1}, {2}", this.Type, this.X, this.Y);
        }
    }

    public class MouseButtonAtStateIdentifier : MouseAtStateIdentifier
    {
        /// <summary>
        /// Not included in the inherited GetHashCode, so steps that differ only by button share a
        /// hash while Equals still tells them apart.
        /// </summary>
        protected readonly CefSharp.MouseButtonType MouseButton;

        public MouseButtonAtStateIdentifier(StateIdentifierType id, int x, int y, CefSharp.MouseButtonType mouseButton)
            : base(id, x, y)
        {
            this.MouseButton = mouseButton;
        }

        public bool Equals(MouseButtonAtStateIdentifier other)
        {
            return other != null
                && this.Type == other.Type
                && this.X == other.X
                && this.Y == other.Y
                && this.MouseButton == other.MouseButton;
        }

        public override bool Equals(object obj)
        {
            // Casting to this class means a MouseMoveAt argument, which has no button, never
            // equals a button step.
            return this.Equals(obj as MouseButtonAtStateIdentifier);
        }

        public override string ToString()
        {
            return string.Format("{0} ({1}): {2}, {3}", this.Type, this.MouseButton, this.X, this.Y);
        }
    }

    public sealed class ClickAtStateIdentifier : MouseButtonAtStateIdentifier
    {
        public ClickAtStateIdentifier(int x, int y, CefSharp.MouseButtonType mouseButton)
            : base(StateIdentifierType.ClickAt, x, y, mouseButton)
        {
        }
    }

    public sealed class MouseMoveAtStateIdentifier : MouseAtStateIdentifier
    {
        public MouseMoveAtStateIdentifier(int x, int y)
            : base(StateIdentifierType.MouseMoveAt, x, y)
        {
        }
    }

    public sealed class MouseDownAtStateIdentifier : MouseButtonAtStateIdentifier
    {
        public MouseDownAtStateIdentifier(int x, int y, CefSharp.MouseButtonType mouseButton)
            : base(StateIdentifierType.MouseDownAt, x, y, mouseButton)
        {
        }
    }

    public sealed class MouseUpAtStateIdentifier : MouseButtonAtStateIdentifier
    {
        public MouseUpAtStateIdentifier(int x, int y, CefSharp.MouseButtonType mouseButton)
            : base(StateIdentifierType.MouseUpAt, x, y, mouseButton)
        {
        }
    }
}
