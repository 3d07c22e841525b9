/*
 * Describes one crawl archive read from a JSON index listing (id, name, timegate and CDX API
 * address) and queries that archive's CDX endpoint for capture records. The static GetResults
 * sends one GET and turns each non-empty line of the JSON-lines reply into a CommonCrawlResult;
 * the instance overload only supplies CdxApi. Year and IsWARC are recomputed from Id and Name on
 * every read.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading.Tasks;

namespace CefSharpShared.Crawling.CommonCrawl
{
    public class CommonCrawlArchive
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("timegate")]
        public string Timegate { get; set; }

        [JsonProperty("cdx-api")]
        public string CdxApi { get; set; }

        public int Year { get { return GetYear(); } }

        /// <summary>
        /// Word boundaries mean "WARC" does not match, so a name containing "WARC" counts as WARC
        /// while one containing "ARC" as a separate word does not; a null Name gives false.
        /// </summary>
        public bool IsWARC { get { return Name != null && !ArcRegex.IsMatch(Name); } }

        private static readonly Regex ArcRegex = new Regex(@"\bARC\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Accepts only a standalone four-digit token from 2000 to 2099, e.g. "CC-MAIN-2019-04"
        /// yields 2019.
        /// </summary>
        private static readonly Regex YearRegex = new Regex(@"\b(?<year>20\d{2})\b", RegexOptions.Compiled);

        private int GetYear()
        {
            Match yearMatch = YearRegex.Match(this.Id);
            // Reading Year throws when Id holds no such token, and a null Id makes Match throw.
            if (!yearMatch.Success)
            {
                throw new Exception("Could not find year on archive Id.");
            }
            return int.Parse(yearMatch.Groups["year"].Value);
        }

        public static async Task<List<CommonCrawlResult>> GetResults(string apiUrl, string queryString)
        {
            using (HttpClient client = new HttpClient())
            {
                // apiUrl must carry no query string of its own, since "?output=json&" is appended
                // and queryString follows unescaped.
                var url = apiUrl + "?output=json&" + queryString;

                string result = await client.GetStringAsync(url);
                string[] lines = result.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                return lines.Select(line => JsonConvert.DeserializeObject<CommonCrawlResult>(line)).ToList();
            }
        }

        public Task<List<CommonCrawlResult>> GetResults(string queryString)
        {
            return GetResults(this.CdxApi, queryString);
        }
    }
}
