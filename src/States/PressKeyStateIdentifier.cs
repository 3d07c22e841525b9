/*
 * Identifies a key-press step by element selector and integer key code, with value equality and a
 * hash built from Type, selector and key.
 */
using System;

namespace CefSharpShared.States
{
    public sealed class PressKeyStateIdentifier : StateIdentifier
    {
        private readonly ElementSelector ElementSelector;
        private readonly int Key;

        public PressKeyStateIdentifier(ElementSelector elementSelector, int key) : base(StateIdentifierType.PressKey)
        {
            ElementSelector = elementSelector;
            Key = key;
        }

        /// <summary>
        /// The key is compared as a plain integer; a null selector on this instance throws.
        /// </summary>
        public bool Equals(PressKeyStateIdentifier other)
        {
            return other != null
                && ElementSelector.Equals(other.ElementSelector)
                && Key == other.Key;
        }

        public override bool Equals(object obj) { return Equals(obj as PressKeyStateIdentifier); }
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + Type.GetHashCode();
                hash = hash * 23 + ElementSelector.GetHashCode();
                hash = hash * 23 + Key.GetHashCode();
                return hash;
            }
        }
        /// <summary>
        /// The key prints as its number, e.g. key 13 gives "PressKey '13' at " followed by the
        /// selector.
        /// </summary>
        public override string ToString() { return $"PressKey '{Key}' at {ElementSelector}"; }
    }
}
