/*
 * Checks that a CommonCrawlRequest written as a query string reads back through Parse to the same
 * request, and that malformed filters or queries throw ArgumentException. The query starts with
 * the year range before '?', followed by url and limit. Optional from and to timestamps come next,
 * then one filter parameter per filter.
 */
using System;
using System.Linq;
using CefSharpShared.Crawling.CommonCrawl;
using Xunit;

namespace CefSharpShared.Tests
{
    public class CommonCrawlQueryTests
    {
        [Fact]
        public void DefaultQueryStringReadsBackTheSameRequest()
        {
            // Filters are compared through Compile, the text each one writes into the query.
            var request = CommonCrawlRequest.Default;

            var read = CommonCrawlRequest.Parse(request.GenerateQueryString());

            Assert.Equal((2018, 2019, "example.com", 100), (read.YearFrom, read.YearTo, read.URL, read.Limit));
            Assert.Equal(
                request.Filters.Select(f => f.Compile()),
                read.Filters.Select(f => f.Compile()));
        }

        [Fact]
        public void DatesAndFiltersOfEachModeReadBack()
        {
            var request = new CommonCrawlRequest(2017, 2019, "example.com/a b", 5, new DateTime(2018, 3, 4), new DateTime(2019, 5, 6), new[]
            {
                new RequestFilter(FilterFieldName.Url, FilterMode.DoesNot, FilterType.Match, "fo+"),
                new RequestFilter(FilterFieldName.Status, FilterMode.Does, FilterType.Equal, "200"),
                new RequestFilter(FilterFieldName.Mime, FilterMode.Does, FilterType.Contain, "html"),
                new RequestFilter(FilterFieldName.UrlKey, FilterMode.DoesNot, FilterType.Contain, "com,example)/"),
            });

            var query = request.GenerateQueryString();
            var read = CommonCrawlRequest.Parse(query);

            // The filter prefix encodes mode and type: '!' for DoesNot, '~' for Match, '=' for
            // Equal and nothing for Contain. Values are percent-encoded, so '+' becomes %2B and
            // the URL's space becomes %20. The from date starts at midnight, and the to date is
            // widened to the last second of its day.
            Assert.Equal(
                "2017-2019?url=example.com%2Fa%20b&limit=5&from=20180304000000&to=20190506235959"
                + "&filter=!~url:fo%2B&filter==status:200&filter=mime:html&filter=!urlkey:com%2Cexample%29%2F",
                query);
            Assert.Equal(new DateTime(2018, 3, 4), read.FromDate);
            Assert.Equal(new DateTime(2019, 5, 6, 23, 59, 59), read.ToDate);
            Assert.Equal("example.com/a b", read.URL);
            Assert.Equal(
                request.Filters.Select(f => (f.FieldName, f.Mode, f.Type, f.Expression)),
                read.Filters.Select(f => (f.FieldName, f.Mode, f.Type, f.Expression)));
        }

        [Fact]
        public void FilterWithoutFieldOrEmptyIsRejected()
        {
            // A filter must name a field before its value and cannot be blank. A query without the
            // leading year range is rejected too.
            Assert.Throws<ArgumentException>(() => RequestFilter.Parse("=status"));
            Assert.Throws<ArgumentException>(() => RequestFilter.Parse(" "));
            Assert.Throws<ArgumentException>(() => CommonCrawlRequest.Parse("url=example.com&limit=1"));
        }
    }
}
