/*
 * Runs CommonCrawlRequest.GetResults against a CommonCrawlHost that serves nine captures across
 * four archives. The constructor points the archive info URL and the crawl directory at that host.
 * The captures differ in archive, date, status, MIME type and URL. The tests show which ones the
 * default filters, years and dates keep, that the limit applies per archive, and that a result's
 * crawl URL fetches that capture's record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CefSharpShared.Crawling.CommonCrawl;
using CefSharpShared.Hosts;
using Xunit;

namespace CefSharpShared.Tests
{
    public class CommonCrawlServerTests
    {
        /// <summary>
        /// Records each reported percentage, and the first test checks that the largest one reaches
        /// 100.
        /// </summary>
        sealed class Progress : IProgressOperation
        {
            public readonly List<int> Percentages = new List<int>();

            public void SetPercentage(int percentage)
            {
                lock (this.Percentages)
                {
                    this.Percentages.Add(percentage);
                }
            }

            public void Dispose()
            {
            }
        }

        static Capture Page(string archive, string url, DateTime time, int status = 200, string mime = "text/html")
        {
            // Each body names its URL and day, so the fetch test can tell which capture's record
            // came back.
            return new Capture { ArchiveId = archive, ArchiveName = archive + " Index", Url = url, Time = time, Status = status, Mime = mime, Body = $"<p>{url} {time:yyyyMMdd}</p>" };
        }

        static readonly CommonCrawlHost Host = new CommonCrawlHost(new[]
        {
            Page("CC-MAIN-2017-04", "http://example.com/", new DateTime(2018, 3, 1)),
            Page("CC-MAIN-2018-05", "http://example.com/", new DateTime(2018, 1, 20)),
            Page("CC-MAIN-2018-05", "http://example.com/", new DateTime(2018, 1, 21), status: 404),
            Page("CC-MAIN-2018-05", "http://example.com/", new DateTime(2018, 1, 22), mime: "image/png"),
            Page("CC-MAIN-2018-05", "http://other.com/", new DateTime(2018, 1, 23)),
            Page("CC-MAIN-2019-09", "http://example.com/", new DateTime(2019, 2, 20)),
            Page("CC-MAIN-2019-09", "http://example.com/", new DateTime(2019, 2, 25)),
            Page("CC-MAIN-2019-09", "http://example.com/", new DateTime(2019, 10, 1)),
            Page("CC-MAIN-2019-35", "http://other.com/", new DateTime(2019, 8, 20)),
        });

        public CommonCrawlServerTests()
        {
            // These are statics shared by every request, so each test instance sets them to the
            // same host before it runs.
            CommonCrawlRequest.ArchivesInfoURL = Host.ArchivesInfoURL;
            CrawlUrlData.DIRECTORY = Host.Directory;
        }

        static CommonCrawlRequest Request(int limit)
        {
            // The years and the dates both bound the search. The capture in the archive named for
            // an earlier year, and the one after the to date, are expected to be left out even
            // though they match the filters.
            return new CommonCrawlRequest(2018, 2019, "example.com", limit, new DateTime(2018, 1, 1), new DateTime(2019, 6, 30), CommonCrawlRequest.Default.Filters);
        }

        [Fact]
        public async Task QueryKeepsTheMatchingCapturesOfTheRequestedYears()
        {
            var progress = new Progress();

            var results = await Request(100).GetResults(progress);

            // The 404, the PNG and the other.com captures are expected to be dropped. That leaves
            // three, each inside both the archive years and the date range.
            Assert.Equal(
                new[] { "20180120000000", "20190220000000", "20190225000000" },
                results.Select(r => r.Timestamp).OrderBy(t => t));
            Assert.All(results, r => Assert.Equal(("200", "text/html", "http://example.com/"), (r.Status, r.Mime, r.Url)));
            Assert.Equal(100, progress.Percentages.Max());
        }

        [Fact]
        public async Task LimitCapsEachArchiveAndAnArchiveWithoutMatchAddsNothing()
        {
            // With limit 1, each archive gives at most one result. CC-MAIN-2018-05 and
            // CC-MAIN-2019-09 give one each, and CC-MAIN-2019-35, which holds only other.com,
            // gives none.
            var results = await Request(1).GetResults(new Progress());

            Assert.Equal(
                new[] { "CC-MAIN-2018-05", "CC-MAIN-2019-09" },
                results.Select(r => r.FileName.Split('/')[1]).OrderBy(a => a));
        }

        [Fact]
        public async Task CaptureIsFetchedFromItsCrawlUrl()
        {
            // The result's CrawlUrl parses back into location data, and GetPage reads that record
            // from the host. The expected body ends with the CRLF pair that closes a WARC record.
            var result = (await Request(100).GetResults(new Progress())).Single(r => r.Timestamp == "20190225000000");
            Assert.True(CrawlUrlData.TryParse(result.CrawlUrl, out var data));

            var warc = (await data.GetPage()).Warc;

            Assert.Equal("http://example.com/", warc.WarcHeaders.Values["WARC-Target-URI"]);
            Assert.Equal(200, warc.HttpStatus.StatusCode);
            Assert.Equal("<p>http://example.com/ 20190225</p>\r\n\r\n", warc.Content);
        }
    }
}
