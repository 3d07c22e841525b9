/*
 * Splits a downloaded archive record into WARC headers, HTTP headers and content. Parse checks for
 * a leading "WARC/". If present, the text is read as a WARC header block, a blank line, an HTTP
 * header block, a blank line and the body. Otherwise it is read as an ARC record, whose first
 * space-separated line is rewritten as WARC-style headers. HttpStatus parses the HTTP status line
 * and falls back to a 404.
 */
using Utilities;
using System;
using System.Text;

namespace CefSharpShared.Crawling.CommonCrawl
{
    public class Warc
    {
        public static readonly Warc Default = new Warc("", "", "<html><head><title></title></head><body></body></html>");

        public Headers WarcHeaders;
        public Headers HttpHeaders;
        public string Content;
        /// <summary>
        /// Falls back to NotFound when the HTTP block is empty or its first line isn't a status
        /// line. Default, for instance, reports 404.
        /// </summary>
        public HttpStatusLine HttpStatus => HttpStatusLine.TryParse(HttpHeaders.StatusLine, out var result) ? result : HttpStatusLine.NotFound;

        public Warc(string warcHeaders, string httpHeaders, string content)
        {
            this.WarcHeaders = new Headers(warcHeaders);
            this.HttpHeaders = new Headers(httpHeaders);
            this.Content = content;
        }

        /// <summary>
        /// Splits at the first occurrence only. If the delimiter is absent, IndexOf is -1 and
        /// Substring throws ArgumentOutOfRangeException.
        /// </summary>
        private static (string, string) ReadTo(string input, string delimiter)
        {
            var index = input.IndexOf(delimiter);
            var first = input.Substring(0, index);
            var rest = input.Substring(index + delimiter.Length);
            return (first, rest);
        }

        private static (string, string) ReadToBlankLine(string input)
        {
            return ReadTo(input, "\r\n\r\n");
        }

        private static Warc ParseWarc(string text)
        {
            // The first blank line ends the WARC headers and the second ends the HTTP headers.
            // Later blank lines stay inside the content.
            var res0 = ReadToBlankLine(text);
            var res1 = ReadToBlankLine(res0.Item2);
            var warcHeaders = res0.Item1;
            var httpHeaders = res1.Item1;
            var content = res1.Item2;
            return new Warc(warcHeaders, httpHeaders, content);
        }

        private static Warc ParseArc(string text)
        {
            // The ARC line ends at the first bare LF. Its fields are URI, IP address, 14-digit
            // date, content type and length; extra fields are ignored.
            var res0 = ReadTo(text, "\n");
            var arcLine = res0.Item1;
            var parts = arcLine.Split(' ');

            if (parts.Length < 5)
                throw new ArgumentException($"Cannot parse ARC line: {arcLine}");

            var warcHeadersSb = new StringBuilder();

            warcHeadersSb.Append("WARC/1.0\r\n");
            warcHeadersSb.Append("WARC-Target-URI: " + parts[0] + "\r\n");
            warcHeadersSb.Append("WARC-IP-Address: " + parts[1] + "\r\n");
            // "20190305120000" becomes "2019-03-05T12:00:00Z".
            warcHeadersSb.Append("WARC-Date: " + DateTime.ParseExact(parts[2], "yyyyMMddHHmmss", null).ToString("yyyy-MM-ddTHH:mm:ssZ") + "\r\n");
            warcHeadersSb.Append("Content-Type: " + parts[3] + "\r\n");
            warcHeadersSb.Append("Content-Length: " + parts[4]);

            var res1 = ReadToBlankLine(res0.Item2);
            var warcHeaders = warcHeadersSb.ToString();
            var httpHeaders = res1.Item1;
            var content = res1.Item2;

            return new Warc(warcHeaders, httpHeaders, content);
        }

        public static Warc Parse(string text)
        {
            // The check ignores leading whitespace and letter case, but the untrimmed text is what
            // gets parsed.
            return text.TrimStart().StartsWith("WARC/", StringComparison.OrdinalIgnoreCase) ? ParseWarc(text) : ParseArc(text);
        }
    }
}
