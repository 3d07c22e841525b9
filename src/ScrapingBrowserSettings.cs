/*
 * Per-browser options, all false or null by default except ServiceId.
 */
namespace CefSharpShared
{
    using System.Collections.Generic;

    public class ScrapingBrowserSettings
    {
        public bool Offscreen { get; set; } = false;

        public bool IgnoreCertificateErrors { get; set; } = false;

        public int ServiceId { get; set; }

        public bool Unfrozen { get; set; } = false;

        public IReadOnlyDictionary<string, object> JsObjects { get; set; } = null;
    }
}
