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
            var request = CommonCrawlRequest.Default;

            var read = CommonCrawlRequest.Parse(request.GenerateQueryString());

            Assert.Equal((2018, 2019, "example.com", 100), (read.YearFrom, read.YearTo, read.URL, read.Limit));
            Assert.Equal(
                request.Filters.Select(f => f.Compile()),
                read.Filters.Select(f => f.Compile()));
        }
    }
}
