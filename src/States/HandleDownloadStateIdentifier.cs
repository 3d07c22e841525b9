/*
 * Identifies a download step by selector, script and file name, any of which may be null: equality
 * uses the static object.Equals and string ==, and the hash uses null-propagation.
 */
using System;

namespace CefSharpShared.States
{
    public sealed class HandleDownloadStateIdentifier : StateIdentifier
    {
        private readonly ElementSelector Selector;
        private readonly string Script;
        private readonly string FileName;

        public HandleDownloadStateIdentifier(ElementSelector selector, string script, string fileName) : base(StateIdentifierType.HandleDownload)
        {
            Selector = selector;
            Script = script;
            FileName = fileName;
        }

        public bool Equals(HandleDownloadStateIdentifier other)
        {
            return other != null
                && Equals(Selector, other.Selector)
                && Script == other.Script
                && FileName == other.FileName;
        }

        public override bool Equals(object obj) { return Equals(obj as HandleDownloadStateIdentifier); }
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = ((17 * 23) + Type.GetHashCode()) * 23;
                // A null field makes the sum null, GetValueOrDefault gives 0, and the running
                // value restarts from 0; e.g. a null Selector leaves 0 before Script's hash is
                // added.
                hash = (hash + Selector?.GetHashCode()).GetValueOrDefault() * 23;
                hash = (hash + Script?.GetHashCode()).GetValueOrDefault() * 23;
                return (hash + FileName?.GetHashCode()).GetValueOrDefault();
            }
        }
        /// <summary>
        /// Only the file name appears, so steps differing in selector or script print alike.
        /// </summary>
        public override string ToString() { return "HandleDownload: " + FileName; }
    }
}
