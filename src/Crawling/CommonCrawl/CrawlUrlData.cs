using System;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;

namespace CefSharpShared.Crawling.CommonCrawl
{
    public class CrawlUrlData
    {
        public const string CRAWL_HOST = "page.common";
        public static string DIRECTORY = "https://commoncrawl.s3.amazonaws.com";

        [JsonProperty("filename")] public string FileName { get; set; }
        [JsonProperty("offset")] public long Offset { get; set; }
        [JsonProperty("length")] public long Length { get; set; }
        [JsonProperty("url")] public string Url { get; set; }

        public string CrawlUrl => $@"crawl://{CRAWL_HOST}/{FileName}?o={Offset}&l={Length}&u={Uri.EscapeDataString(Url)}";

        public CrawlUrlData()
        {
        }

        public CrawlUrlData(string fileName, long offset, long length, string url)
        {
            FileName = fileName;
            Offset = offset;
            Length = length;
            Url = url;
        }

        private static CrawlUrlData Parse(string crawlUrl)
        {
            var uri = new Uri(crawlUrl);
            if (uri.Host != CRAWL_HOST)
                throw new Exception("Unknown crawl host.");

            // Drops the leading '/' of the path, leaving the file name as CrawlUrl wrote it.
            var fileName = uri.AbsolutePath.Trim().Substring(1);

            var parts = HttpUtility.ParseQueryString(uri.Query);

            // A missing o or l makes long.Parse(null) throw. TryParse turns that into false.
            var offset = long.Parse(parts["o"]);
            var length = long.Parse(parts["l"]);
            var url = parts["u"];

            return new CrawlUrlData(fileName, offset, length, url);
        }

        /// <summary>
        /// Any exception is reported as false with a null result. This includes a malformed URI, a
        /// different host or bad numbers.
        /// </summary>
        public static bool TryParse(string crawlUrl, out CrawlUrlData result)
        {
            try
            {
                result = Parse(crawlUrl);
                return true;
            }
            catch
            {
                result = null;
                return false;
            }
        }

        private async Task<CommonCrawlPage> DoGetPage()
        {
            using (var client = new HttpClient())
            {
                var from = Offset;
                // HTTP ranges are inclusive, so Offset 100 and Length 50 request bytes 100–149.
                var to = from + Length - 1;

                client.DefaultRequestHeaders.Range = new RangeHeaderValue(from, to);
                var url = $@"{DIRECTORY}/{FileName}";
                var pageData = await client.GetByteArrayAsync(url);

                return new CommonCrawlPage(pageData);
            }
        }

        /// <summary>
        /// Retries on any HttpRequestException with delays of 1000 × attempt ms: 0, 1, 2, 3 and 4
        /// s. The sixth failure (attempt 5) is rethrown.
        /// </summary>
        public async Task<CommonCrawlPage> GetPage(int attempt = 0)
        {
            const int maxAttempts = 5;

            try
            {
                return await DoGetPage();
            }
            catch (HttpRequestException)
            {
                if (attempt < maxAttempts)
                {
                    await Task.Delay(1000 * attempt);
                    return await GetPage(attempt + 1);
                }
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
