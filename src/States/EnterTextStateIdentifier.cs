/*
 * Identifies an enter-text step by its element selector and text, with value equality and a
 * matching hash so equal steps collide as hash set members and dictionary keys.
 */
using System;

namespace CefSharpShared.States
{
    public sealed class EnterTextStateIdentifier : StateIdentifier
    {
        private readonly ElementSelector ElementSelector;
        private readonly string Text;

        public EnterTextStateIdentifier(ElementSelector elementSelector, string text) : base(StateIdentifierType.EnterText)
        {
            ElementSelector = elementSelector;
            Text = text;
        }

        /// <summary>
        /// Text is compared ordinally; the selector is compared through its own Equals, so a null
        /// selector on this instance throws.
        /// </summary>
        public bool Equals(EnterTextStateIdentifier other)
        {
            return other != null
                && ElementSelector.Equals(other.ElementSelector)
                && Text == other.Text;
        }

        public override bool Equals(object obj) { return Equals(obj as EnterTextStateIdentifier); }
        /// <summary>
        /// 17/23 multiply-add over Type, selector and text; unchecked lets overflow wrap, and both
        /// fields must be non-null.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + Type.GetHashCode();
                hash = hash * 23 + ElementSelector.GetHashCode();
                hash = hash * 23 + Text.GetHashCode();
                return hash;
            }
        }
        public override string ToString() { return $"EnterText '{Text}' at {ElementSelector}"; }
    }
}
