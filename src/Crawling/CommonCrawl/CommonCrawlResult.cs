/*
 * Adds the remaining Common Crawl index row fields to CrawlUrlData, each bound by JsonProperty to
 * its JSON key, so a row deserializes with Json.NET.
 */
using Newtonsoft.Json;

namespace CefSharpShared.Crawling.CommonCrawl
{
    public class CommonCrawlResult : CrawlUrlData
    {
        [JsonProperty("digest")]
        public string Digest { get; set; }
        [JsonProperty("mime")]
        public string Mime { get; set; }
        [JsonProperty("mime-detected")]
        public string MimeDetected { get; set; }
        /// <summary>
        /// The status and timestamp are kept as raw strings, not parsed.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("timestamp")]
        public string Timestamp { get; set; }
        [JsonProperty("urlkey")]
        public string UrlKey { get; set; }
    }
}
