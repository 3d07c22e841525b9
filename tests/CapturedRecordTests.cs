/*
 * Checks the Common Crawl record readers. Warc.Parse is tried on a WARC response record and on a
 * record that starts with a one-line ARC header. The tests also cover the fallback status for an
 * unreadable status line, CommonCrawlPage on gzip-compressed bytes, and CrawlUrlData read back
 * from its own crawl URL. The WARC text has two CRLF header blocks, each ended by an empty line,
 * followed by the body.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using CefSharpShared.Crawling.CommonCrawl;
using Xunit;

namespace CefSharpShared.Tests
{
    public class CapturedRecordTests
    {
        const string WarcRecord = "WARC/1.0\r\nWARC-Type: response\r\nWARC-Target-URI: http://example.com/\r\n\r\n"
            + "HTTP/1.1 200 OK\r\nContent-Type: text/html\r\n\r\n<html>hi</html>";

        [Fact]
        public void WarcRecordIsRead()
        {
            var warc = Warc.Parse(WarcRecord);

            // Header lookups are expected to ignore case: the WARC header is asked for in lower
            // case and the HTTP header in upper case.
            Assert.Equal("http://example.com/", warc.WarcHeaders.Values["warc-target-uri"]);
            Assert.True(warc.HttpHeaders.TryGetValue("CONTENT-TYPE", out var type));
            Assert.Equal("text/html", type);
            Assert.Equal(200, warc.HttpStatus.StatusCode);
            Assert.Equal("OK", warc.HttpStatus.StatusText);
            Assert.Equal("<html>hi</html>", warc.Content);
        }

        [Fact]
        public void ArcRecordBecomesWarcHeaders()
        {
            // The ARC line holds URL, IP, a 14-digit timestamp, MIME type and length, separated by
            // spaces. The test expects these mapped onto WARC header names, with the timestamp
            // rewritten in ISO form ending in Z.
            var warc = Warc.Parse("http://example.com/a 192.0.2.1 20180102030405 text/html 42\n"
                + "HTTP/1.0 404 Not Found\r\nServer: test\r\n\r\nbody");

            Assert.Equal("http://example.com/a", warc.WarcHeaders.Values["WARC-Target-URI"]);
            Assert.Equal("2018-01-02T03:04:05Z", warc.WarcHeaders.Values["WARC-Date"]);
            Assert.Equal("42", warc.WarcHeaders.Values["Content-Length"]);
            Assert.Equal(404, warc.HttpStatus.StatusCode);
            Assert.Equal("test", warc.HttpHeaders.Values["server"]);
            Assert.Equal("body", warc.Content);
        }

        [Fact]
        public void BadStatusLineGivesNotFound()
        {
            // A status line without a numeric code fails TryParse. A record whose HTTP part has no
            // valid status line gets the shared NotFound instance, checked by reference.
            Assert.False(HttpStatusLine.TryParse("HTTP/1.1 OK", out _));
            Assert.Same(HttpStatusLine.NotFound, Warc.Parse("WARC/1.0\r\n\r\ngarbage\r\n\r\n").HttpStatus);
        }

        [Fact]
        public void PageIsReadFromGzipBytes()
        {
            var output = new MemoryStream();
            // Disposing the GZipStream writes its final block into the MemoryStream before
            // ToArray, and ToArray still works after the MemoryStream is closed.
            using (var gzip = new GZipStream(output, CompressionMode.Compress))
            {
                var bytes = Encoding.UTF8.GetBytes(WarcRecord);
                gzip.Write(bytes, 0, bytes.Length);
            }

            var page = new CommonCrawlPage(output.ToArray());

            Assert.Equal(WarcRecord, page.WarcText);
            Assert.Equal("<html>hi</html>", page.Warc.Content);
        }

        [Fact]
        public void CrawlUrlReadsBackAndOtherHostsAreRefused()
        {
            // The page URL contains '?' and '&', so the round trip checks that these survive
            // inside the crawl URL's own query. A crawl URL for any other host is refused and sets
            // read to null.
            var data = new CrawlUrlData("crawl-data/CC-MAIN-2018-05/a.warc.gz", 123, 456, "http://example.com/a?b=c&d=e");

            Assert.True(CrawlUrlData.TryParse(data.CrawlUrl, out var read));
            Assert.Equal(
                (data.FileName, data.Offset, data.Length, data.Url),
                (read.FileName, read.Offset, read.Length, read.Url));
            Assert.False(CrawlUrlData.TryParse("crawl://other.host/a.warc.gz?o=1&l=2&u=x", out read));
            Assert.Null(read);
        }
    }
}
