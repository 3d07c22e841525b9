/*
 * Identifies a script step by selector, script text and argument, with value equality and a hash
 * over all three plus Type; ToString gives a short single-line label.
 */
using System;

namespace CefSharpShared.States
{
    public sealed class RunScriptStateIdentifier : StateIdentifier
    {
        private readonly ElementSelector ElementSelector;

        public readonly string Script;
        public readonly string Argument;

        public RunScriptStateIdentifier(ElementSelector elementSelector, string script, string argument) : base(StateIdentifierType.RunScript)
        {
            ElementSelector = elementSelector;
            Script = script;
            Argument = argument;
        }

        public bool Equals(RunScriptStateIdentifier other)
        {
            return other != null
                && ElementSelector.Equals(other.ElementSelector)
                && Script == other.Script
                && Argument == other.Argument;
        }

        public override bool Equals(object obj) { return Equals(obj as RunScriptStateIdentifier); }
        /// <summary>
        /// Selector, script and argument must all be non-null for hashing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + Type.GetHashCode();
                hash = hash * 23 + ElementSelector.GetHashCode();
                hash = hash * 23 + Script.GetHashCode();
                hash = hash * 23 + Argument.GetHashCode();
                return hash;
            }
        }
        /// <summary>
        /// A 100-character script yields its first 64 characters plus "…", 65 in all; shorter ones
        /// come back whole, and Script must be non-null.
        /// </summary>
        private string ScriptSection()
        {
            return Script.Length <= 64 ? Script : Script.Substring(0, 64) + "…";
        }
        public override string ToString()
        {
            // Carriage returns, newlines and tabs become spaces after truncation, so the label
            // stays on one line; Argument is not shown.
            return "RunScript " + ScriptSection().Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        }
    }
}
