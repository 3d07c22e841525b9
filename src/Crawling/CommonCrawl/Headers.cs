/*
 * Keeps a raw CRLF-separated header block and parses it lazily, on first access to Values, into a
 * case-insensitive dictionary. The first line is stored under the empty key, which StatusLine
 * reads.
 */
using System;
using System.Collections.Generic;

namespace CefSharpShared.Crawling.CommonCrawl
{
    public class Headers
    {
        private readonly Lazy<IReadOnlyDictionary<string, string>> _Values;
        public readonly string Text;

        public IReadOnlyDictionary<string, string> Values => _Values.Value;
        public string StatusLine => Values[""];

        public Headers(string text)
        {
            Text = text;
            _Values = new Lazy<IReadOnlyDictionary<string, string>>(() => CreateDictionary(text));
        }

        private static IReadOnlyDictionary<string, string> CreateDictionary(string text)
        {
            // Empty lines are dropped, so empty text gives no lines and StatusLine becomes "".
            var lines = text.Split(new[] {"\r\n"}, StringSplitOptions.RemoveEmptyEntries);
            var dict = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

            dict[""] = lines.Length > 0 ? lines[0] : "";

            foreach (var line in lines)
            {
                var colon = line.IndexOf(':');
                // A line with no colon, or one starting with a colon, is skipped. Names are split
                // at the first colon, so values may contain colons. A repeated name keeps its last
                // value.
                if (colon > 0)
                {
                    var name = line.Substring(0, colon).Trim();
                    var value = line.Substring(colon + 1).Trim();
                    dict[name] = value;
                }
            }
            return dict;
        }

        public bool TryGetValue(string name, out string value)
        {
            return Values.TryGetValue(name, out value);
        }
    }
}
