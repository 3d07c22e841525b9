/*
 * Parses lines such as "HTTP/1.1 404 Not Found" into protocol, numeric code and reason text.
 * TryParse returns false on a mismatch, while Parse throws ArgumentException. FullText rebuilds
 * the line from the three parts, and NotFound is a ready 404 that Warc falls back to.
 */
using System;
using System.Text.RegularExpressions;

namespace CefSharpShared.Crawling.CommonCrawl
{
    public class HttpStatusLine
    {
        /// <summary>
        /// "HTTP/1.1 404 Not Found" gives "HTTP/1.1", 404 and "Not Found". The reason text needs at
        /// least one character, so "HTTP/1.1 200" does not match.
        /// </summary>
        private static readonly Regex StatusRegex = new Regex(@"(?<protocol>[^ ]+) (?<code>\d+) (?<text>.+)", RegexOptions.Compiled);
        public readonly string Protocol;
        public readonly int StatusCode;
        public readonly string StatusText;
        public string FullText => $"{Protocol} {StatusCode} {StatusText}";

        public HttpStatusLine(string protocol, int statusCode, string statusText)
        {
            this.Protocol = protocol;
            this.StatusCode = statusCode;
            this.StatusText = statusText;
        }

        public static bool TryParse(string line, out HttpStatusLine result)
        {
            var match = StatusRegex.Match(line);
            if (match.Success)
            {
                result = new HttpStatusLine(match.Groups["protocol"].Value, int.Parse(match.Groups["code"].Value), match.Groups["text"].Value);
                return true;
            }

            result = null;
            return false;
        }

        public static HttpStatusLine Parse(string line)
        {
            return (TryParse(line, out var result)) ? result : throw new ArgumentException("Could not parse status line.");
        }

        /// <summary>
        /// Static initializers run in textual order, so StatusRegex exists before this Parse call.
        /// Moving this field above StatusRegex would make Parse hit a null regex.
        /// </summary>
        public static HttpStatusLine NotFound = Parse("HTTP/1.1 404 Not Found");
    }
}
