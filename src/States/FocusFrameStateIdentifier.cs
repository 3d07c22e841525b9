/*
 * Identifies a frame-focus step by its element selector alone; two instances are equal when their
 * selectors are equal, and the hash mixes Type with the selector's hash.
 */
using System;

namespace CefSharpShared.States
{
    public sealed class FocusFrameStateIdentifier : StateIdentifier
    {
        private readonly ElementSelector ElementSelector;

        public FocusFrameStateIdentifier(ElementSelector elementSelector) : base(StateIdentifierType.FocusFrame)
        {
            ElementSelector = elementSelector;
        }

        /// <summary>
        /// A null selector on this instance throws; a null one on the other side is handed to the
        /// selector's Equals.
        /// </summary>
        public bool Equals(FocusFrameStateIdentifier other)
        {
            return other != null
                && ElementSelector.Equals(other.ElementSelector);
        }

        public override bool Equals(object obj) { return Equals(obj as FocusFrameStateIdentifier); }
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + Type.GetHashCode();
                hash = hash * 23 + ElementSelector.GetHashCode();
                return hash;
            }
        }
        public override string ToString() { return $"FocusFrame {ElementSelector}"; }
    }
}
