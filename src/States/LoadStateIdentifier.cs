/*
 * Identifies a page-load step by its URL; equality is an ordinal string comparison of the URL, and
 * the hash mixes Type with the URL's hash.
 */
using System;

namespace CefSharpShared.States
{
    public sealed class LoadStateIdentifier : StateIdentifier
    {
        private readonly string URL;

        public LoadStateIdentifier(string url) : base(StateIdentifierType.Load)
        {
            URL = url;
        }

        public bool Equals(LoadStateIdentifier other)
        {
            return other != null
                && URL == other.URL;
        }

        public override bool Equals(object obj) { return Equals(obj as LoadStateIdentifier); }
        /// <summary>
        /// Requires a non-null URL, while Equals treats two null URLs as equal.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + Type.GetHashCode();
                hash = hash * 23 + URL.GetHashCode();
                return hash;
            }
        }
        public override string ToString() { return "Load: " + URL; }
    }
}
