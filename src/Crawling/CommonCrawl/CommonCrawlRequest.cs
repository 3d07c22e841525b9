/*
 * Builds and runs Common Crawl index queries. A request holds a year range, a URL, a limit,
 * optional date bounds and filters. GenerateQueryString writes these as a "YYYY-YYYY?" prefix
 * followed by ampersand-joined parameters, and Parse reads that string back into a request. The
 * static GetResults reads the year prefix again and strips it off. It then downloads the
 * collection list, keeps the archives whose year is in range, and queries up to eight of them at
 * once. A 404 counts as no rows, a 503 is retried, and all rows are flattened into one list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Utilities;

namespace CefSharpShared.Crawling.CommonCrawl
{
    public class CommonCrawlRequest
    {
        /// <summary>
        /// Sample request over 2018–2019 for example.com with limit 100. Its two filters compile to
        /// "filter==status:200" and "filter==mime:text%2Fhtml", because Compile escapes the slash.
        /// </summary>
        public static readonly CommonCrawlRequest Default = new CommonCrawlRequest(2018, 2019, "example.com", 100, filters: new[]
        {
            new RequestFilter {Mode = FilterMode.Does, Expression = "200", FieldName = FilterFieldName.Status, Type = FilterType.Equal},
            new RequestFilter {Mode = FilterMode.Does, Expression = "text/html", FieldName = FilterFieldName.Mime, Type = FilterType.Equal}
        });

        /// <summary>
        /// JSON list of index collections, fetched once per static GetResults call.
        /// </summary>
        public static string ArchivesInfoURL = "http://index.commoncrawl.org/collinfo.json";

        /// <summary>
        /// Anchored at the start, so only a leading "2018-2019?" counts. ReadYears reads the two
        /// groups, and GetResults removes the match to get the per-archive query.
        /// </summary>
        public static readonly Regex ArchivesRegex = new Regex(@"^(?<from>\d{4})-(?<to>\d{4})\?", RegexOptions.Compiled);

        public readonly int YearFrom;
        public readonly int YearTo;
        public readonly String URL;
        public readonly int Limit;
        public readonly DateTime? FromDate;
        public readonly DateTime? ToDate;
        public readonly IReadOnlyList<RequestFilter> Filters;

        /// <summary>
        /// Only url is checked for null, and null filters become an empty list. The years, the
        /// limit and the order of the dates are stored unvalidated.
        /// </summary>
        public CommonCrawlRequest(int yearFrom, int yearTo, string url, int limit = 1000, DateTime? fromDate = null, DateTime? toDate = null, IReadOnlyList<RequestFilter> filters = null)
        {
            this.YearFrom = yearFrom;
            this.YearTo = yearTo;
            URL = url ?? throw new ArgumentNullException(nameof(url));
            Limit = limit;
            FromDate = fromDate;
            ToDate = toDate;
            Filters = filters ?? new List<RequestFilter>();
        }

        private string GetArchives()
        {
            // 2018 and 2019 give "2018-2019?". This is a path-like prefix, not a query parameter,
            // and it must keep this shape for ArchivesRegex to find it.
            return $"{YearFrom}-{YearTo}?";
        }

        private string GetDate(DateTime? maybeDateTime)
        {
            // Returns null for a missing date, so GetFrom and GetTo can drop their parameter
            // entirely.
            return maybeDateTime?.ToString("yyyyMMdd");
        }

        private IReadOnlyList<string> GetFilters()
        {
            return Filters.Select(filter =>
            {
                return $"filter={filter.Compile()}";
            }).ToList();
        }

        private string GetURL()
        {
            // Escaping keeps characters such as '&' or '?' in the target URL from splitting the
            // query.
            return $"url={Uri.EscapeDataString(URL)}";
        }

        private string GetLimit()
        {
            return $"limit={Limit}";
        }

        private string GetFrom()
        {
            // Pads to midnight: 2019-03-05 gives "from=20190305000000". GetTo pads the same date
            // to "to=20190305235959", the last second of the day, so both bounds cover whole days.
            var from = GetDate(FromDate);
            if (from == null) return null;
            return $"from={from}000000";
        }

        private string GetTo()
        {
            var to = GetDate(ToDate);
            if (to == null) return null;
            return $"to={to}235959";
        }

        public string GenerateQueryString()
        {
            // Null from/to parts are removed before joining. The Default request therefore yields
            // "2018-2019?url=example.com&limit=100&filter==status:200&filter==mime:text%2Fhtml".
            return GetArchives() + Strings.Join(Enumerables.Units(GetURL(), GetLimit(), GetFrom(), GetTo()).Concat(GetFilters()).Where(f => f != null), "&");
        }

        /// <summary>
        /// The queryString must begin with the year prefix, or ReadYears throws ArgumentException
        /// before any request is sent.
        /// </summary>
        public static async Task<List<CommonCrawlResult>> GetResults(string queryString, IProgressOperation progressOperation)
        {
            using (var client = new HttpClient())
            {
                var (from, to) = ReadYears(queryString);
                var query = ArchivesRegex.Replace(queryString, "");
                // For 2018–2019 this is Range(2018, 2), which gives {2018, 2019}. If to is less
                // than from, the count is negative and Enumerable.Range throws.
                var dates = new HashSet<int>(Enumerable.Range(from, to - from + 1));
                var archivesResponseJson = await client.GetStringAsync(ArchivesInfoURL);
                // Keeps only collections whose Year falls in the requested range. Every kept
                // archive becomes one task below.
                var archives = JsonConvert.DeserializeObject<List<CommonCrawlArchive>>(archivesResponseJson).Where(a => dates.Contains(a.Year)).ToList();
                // Progress is sized to the archive count and advanced once per finished archive.
                var progress = progressOperation.AsTotal(archives.Count);
                // Archive tasks finish concurrently, so progress updates go through this lock one
                // at a time.
                var locker = new object();

                // Caps the number of archive queries in flight at eight.
                using (var semaphore = new SemaphoreSlim(8))
                {
                    // WhenAll faults the whole call if any archive still fails after
                    // GetArchiveResult's retries.
                    var results = await Task.WhenAll(archives.Select(async a =>
                    {
                        try
                        {
                            // Each task waits for a free slot before querying. The finally block
                            // gives the slot back whether the query returns or throws.
                            await semaphore.WaitAsync();
                            var result = await GetArchiveResult(a, query);
                            lock (locker)
                            {
                                progress.Increment();
                            }
                            return result;
                        }
                        finally
                        {
                            semaphore.Release();
                        }
                    }));
                    // Results are concatenated in archive order, each archive's rows kept
                    // together.
                    return results.SelectMany(res => res).ToList();
                }
            }
        }

        /// <summary>
        /// The regex guarantees four digits per group, so int.Parse cannot fail here.
        /// </summary>
        private static (int, int) ReadYears(string queryString)
        {
            var m = ArchivesRegex.Match(queryString);
            if(!m.Success)
                throw new ArgumentException("Query must include archives year range.");
            var from = int.Parse(m.Groups["from"].Value);
            var to = int.Parse(m.Groups["to"].Value);
            return (from, to);
        }


        /// <summary>
        /// A message containing "404" returns an empty list. A message containing "503" retries
        /// after 250 × attempt ms, which gives 0, 250, …, 2250 ms. After the call with attempt 10
        /// fails, the exception is rethrown, so there are at most 11 calls in total. Any other
        /// exception propagates unchanged.
        /// </summary>
        private static async Task<List<CommonCrawlResult>> GetArchiveResult(CommonCrawlArchive archive, string query, int attempt = 0)
        {
            const int maxAttempts = 10;

            try
            {
                return await archive.GetResults(query);
            }
            catch (HttpRequestException ex) when (ex.Message!=null && ex.Message.IndexOf("404")!=-1)
            {
                return new List<CommonCrawlResult>();
            }
            catch (HttpRequestException ex) when (ex.Message != null && ex.Message.IndexOf("503") != -1)
            {
                if (attempt < maxAttempts)
                {
                    await Task.Delay(250 * attempt);
                    return await GetArchiveResult(archive, query, attempt+1);
                }
                
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Generates this request's query string and runs it through the static GetResults.
        /// </summary>
        public async Task<List<CommonCrawlResult>> GetResults(IProgressOperation progressOperation)
        {
            return await GetResults(GenerateQueryString(), progressOperation);
        }

        public static CommonCrawlRequest Parse(string queryString)
        {
            // Appending the string to a dummy host makes "2018-2019" the path and everything after
            // '?' the Uri's Query, which ParseQueryString can then split.
            var uri = new Uri("http://www.nothing.com/"+queryString);
            var queryParams = HttpUtility.ParseQueryString(uri.Query);
            var years = ReadYears(queryString);
            var url = queryParams["url"];
            // A missing limit makes int.Parse(null) throw. A missing url makes the constructor
            // throw ArgumentNullException.
            var limit = int.Parse(queryParams["limit"]);
            // Expects 14 digits, as GetFrom and GetTo write. Regenerating keeps only the date part
            // and re-pads it, so "…235959" round-trips unchanged.
            var fromDate = queryParams["from"] == null ? new DateTime?() : DateTime.ParseExact(queryParams["from"], "yyyyMMddHHmmss", null);
            var toDate = queryParams["to"] == null ? new DateTime?() : DateTime.ParseExact(queryParams["to"], "yyyyMMddHHmmss", null);
            var filters = new List<RequestFilter>();

            // GetValues returns each repeated filter= parameter separately, so every one becomes
            // its own RequestFilter.
            if (queryParams["filter"] != null)
                foreach (var value in queryParams.GetValues("filter"))
                    filters.Add(RequestFilter.Parse(value));

            return new CommonCrawlRequest(years.Item1, years.Item2, url, limit, fromDate, toDate, filters);
        }
    }
}
