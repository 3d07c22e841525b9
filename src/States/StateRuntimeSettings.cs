/*
 * An immutable pair of runtime options: the maximum retry count and whether reused states are
 * logged.
 */
namespace CefSharpShared.States
{
    public struct StateRuntimeSettings
    {
        public readonly int MaxRetries;
        public readonly bool LogReusedStates;

        public StateRuntimeSettings(int maxRetries, bool logReusedStates)
        {
            this.MaxRetries = maxRetries;
            this.LogReusedStates = logReusedStates;
        }
    }
}
