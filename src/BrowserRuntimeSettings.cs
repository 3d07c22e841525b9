using System;

namespace CefSharpShared
{
    public class BrowserRuntimeSettings
    {
        public LoggingInfo LoggingInfo { get; set; }
    }

    public class LoggingInfo
    {
        public bool LoggingEnabled { get; set; }
    }

    /// <summary>
    /// Carries no data; handlers learn only that the event occurred.
    /// </summary>
    public class ContextMenuEventArgs : EventArgs
    {
    }
}
