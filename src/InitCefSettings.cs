using CefSharp;

namespace CefSharpShared
{
    public class InitCefSettings
    {
        public bool Incognito { get; set; }
        public bool SplitCache { get; set; }
        
        public bool OverrideChromeVersion { get; set; }

        // Not writable because it has to be passed to the constructor.
        public bool Crawler { get; }
        public int BrowserCreationDelay { get; }

        /// <summary>
        /// Crawler and BrowserCreationDelay can only be set here; the other flags may change after
        /// construction.
        /// </summary>
        public InitCefSettings(bool crawler, int browserCreationDelay)
        {
            Crawler = crawler;
            BrowserCreationDelay = browserCreationDelay;
        }
    }
}
