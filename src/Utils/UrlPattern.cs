using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Utilities;

namespace CefSharpShared.Utils
{
    public class UrlPattern
    {
        /// <summary>
        /// Set for lines starting with "--". In that case the three regexes stay null, and IsMatch
        /// returns before using them.
        /// </summary>
        private readonly bool CommentedOut;

        public readonly string Pattern;

        public readonly Regex SchemeMatch;

        public readonly Regex HostMatch;

        public readonly Regex PathMatch;

        public UrlPattern(string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern))
            {
                throw new ArgumentException("Pattern cannot be null or whitespace.");
            }

            Pattern = pattern.Trim();

            if (!Pattern.StartsWith("--"))
            {
                var schemeIndex = Pattern.IndexOf("://");

                if (schemeIndex < 0) { throw new ArgumentException("Pattern must have a scheme-host separator."); }

                var schemePattern = Pattern.Substring(0, schemeIndex);

                var hostAndPath = Pattern.Substring(schemeIndex + 3);

                var pathIndex = hostAndPath.IndexOf("/");

                // With no path, "/" is appended. For example, "*://b.c" gets host "b.c" and path
                // "/", which matches only the root.
                if (pathIndex < 0)
                {
                    hostAndPath += "/";

                    pathIndex = hostAndPath.IndexOf("/");
                }

                var hostPattern = hostAndPath.Substring(0, pathIndex);

                var pathPattern = hostAndPath.Substring(pathIndex);

                string schemeRegexText = MakeSchemePattern(schemePattern);

                string hostRegexText = MakeHostPattern(hostPattern);

                string pathRegexText = MakePathPattern(pathPattern);

                SchemeMatch = MakeRegex(schemeRegexText);

                HostMatch = MakeRegex(hostRegexText);

                PathMatch = MakeRegex(pathRegexText);
            }
            else
            {
                CommentedOut = true;
            }
        }

        private static Regex MakeRegex(string pattern)
        {
            return new Regex(pattern, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        private static string MakePathPattern(string path)
        {
            // Each escaped "*" becomes ".*". For example, path "/x*" gives ^/x.*$, and any other
            // characters match literally.
            return "^" + Regex.Escape(path).Replace(@"\*", ".*") + "$";
        }

        private static string MakeHostPattern(string host)
        {
            // A bare "*" gives the unanchored ".+", which matches any non-empty host.
            if (host == "*")
            {
                return ".+";
            }

            // For example, "*.b.c" gives ^(.+\.)?b\.c$, which matches both "b.c" and "a.b.c".
            if (host.StartsWith("*."))
            {
                return "^(.+\\.)?" + Regex.Escape(host.Substring(2)) + "$";
            }

            return "^" + Regex.Escape(host) + "$";
        }

        private static string MakeSchemePattern(string scheme)
        {
            switch (scheme)
            {
                // Only these four scheme forms are accepted; "*" covers http and https but not
                // ftp.
                case "*": return "^https?$";
                case "http": return "^http$";
                case "https": return "^https$";
                case "ftp": return "^ftp$";
            }

            throw new ArgumentException("Invalid scheme pattern.");
        }

        public bool IsMatch(Uri uri)
        {
            if (CommentedOut) { return false; }
            if (!SchemeMatch.IsMatch(uri.Scheme)) { return false; }
            if (!HostMatch.IsMatch(uri.Host)) { return false; }
            // The path regex is matched against the path plus query, so "/?q=1" does not match a
            // pattern whose path is "/".
            if (!PathMatch.IsMatch(uri.PathAndQuery)) { return false; }
            return true;
        }

        public bool IsMatch(string url)
        {
            return IsMatch(new Uri(url));
        }

        public static ICountable<UrlPattern> Parse(string lines)
        {
            if (lines == null)
            {
                throw new ArgumentNullException("lines");
            }

            // Blank lines are skipped and carriage returns removed; any invalid line makes the
            // whole call throw.
            return lines
                .Replace("\r", "")
                .Split('\n')
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(line => new UrlPattern(line))
                .ToCountable();
        }

        /// <summary>
        /// Null or blank input gives an empty result, and lines that fail to parse are dropped
        /// instead of thrown.
        /// </summary>
        public static ICountable<UrlPattern> SafeParse(string lines)
        {
            if (string.IsNullOrWhiteSpace(lines))
            {
                return Countable.Empty<UrlPattern>();
            }

            return lines
                .Replace("\r", "")
                .Split('\n')
                .SelectMany(pattern =>
                {
                    if (string.IsNullOrWhiteSpace(pattern)) { return Enumerable.Empty<UrlPattern>(); }

                    try
                    {
                        return Enumerables.Unit(new UrlPattern(pattern));
                    }
                    catch
                    {
                    }

                    return Enumerable.Empty<UrlPattern>();
                })
                .ToCountable();
        }

        /// <summary>
        /// Joins the trimmed pattern texts with newlines, giving text that Parse can read back;
        /// null gives an empty string.
        /// </summary>
        public static string Lines(IEnumerable<UrlPattern> patterns)
        {
            if (patterns == null) { return string.Empty; }

            return patterns.Select(p => p.Pattern).Join(Environment.NewLine);
        }
    }
}
