/*
 * Tests for four utilities: command-line argument parsing, URL pattern matching and list parsing,
 * string protection round trips, and a disposable whose action must run only once under concurrent
 * Dispose calls. Each test is self-contained.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CefSharpShared.Utils;
using Xunit;

namespace CefSharpShared.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void ArgumentsOfEachForm()
        {
            // Flags may start with "-", "--" or "/". A value comes from the next token or after
            // ":" or "=". A flag followed by another flag, or at the end, reads as "true". For
            // "/d", the quotes are stripped but the dashes and colon inside stay.
            var args = new Arguments(new[] { "-a", "b", "--c", "/d:\"x-:-y\"", "/e=f", "-n", "5", "-g" });

            Assert.Equal(new[] { "b", "true", "x-:-y", "f", "true" }, new[] { args["a"], args["c"], args["d"], args["e"], args["g"] });
            // The out-parameter form reports success; the other form returns a nullable value. A
            // missing key gives no value rather than an exception.
            Assert.True(args.GetTyped<int>("n", out var n));
            Assert.Equal(5, n);
            Assert.Equal(5, args.GetTyped<int>("n").Value);
            Assert.False(args.GetTyped<int>("missing").HasValue);
            Assert.True(args.GetBoolean("c"));
            Assert.False(args.GetBoolean("missing"));
        }

        [Fact]
        public void UrlPatternMatchesSchemeHostAndPath()
        {
            // The "*." host matches subdomains and the bare domain, but not a host that merely
            // ends in the text. The scheme must match exactly, and the path "*" also takes a query
            // string.
            var sub = new UrlPattern("https://*.example.com/ads/*");
            Assert.True(sub.IsMatch("https://www.example.com/ads/x?y=1"));
            Assert.True(sub.IsMatch("https://example.com/ads/"));
            Assert.False(sub.IsMatch("http://www.example.com/ads/x"));
            Assert.False(sub.IsMatch("https://badexample.com/ads/x"));
            Assert.False(sub.IsMatch("https://example.com/other"));

            // A "*" scheme accepts http and https but not ftp.
            var any = new UrlPattern("*://*/track");
            Assert.True(any.IsMatch("http://a.test/track"));
            Assert.True(any.IsMatch("https://b.test/track"));
            Assert.False(any.IsMatch("ftp://b.test/track"));

            var exact = new UrlPattern("http://example.com");
            // With no path, the host compares case-insensitively and only the root path "/"
            // matches.
            Assert.True(exact.IsMatch("http://EXAMPLE.com/"));
            Assert.False(exact.IsMatch("http://example.com/x"));

            // A line starting with "-- " becomes a pattern that matches nothing.
            Assert.False(new UrlPattern("-- http://example.com/").IsMatch("http://example.com/"));
        }

        [Fact]
        public void UrlPatternListsParseAndJoin()
        {
            const string lines = "http://a.test/*\r\n\r\nnot a pattern\nmailto://b.test/";

            // Parse throws on the invalid lines. SafeParse drops the blank, the invalid and the
            // mailto line, keeping only the first one. A null input gives an empty list.
            Assert.Throws<ArgumentException>(() => UrlPattern.Parse(lines));
            var safe = UrlPattern.SafeParse(lines);
            Assert.Equal(1, safe.Count);
            Assert.Equal(0, UrlPattern.SafeParse(null).Count);
            var parsed = UrlPattern.Parse("http://a.test/*\n-- off");
            // Lines joins with Environment.NewLine whatever the input line endings were, and keeps
            // the "-- off" line.
            Assert.Equal("http://a.test/*" + Environment.NewLine + "-- off", UrlPattern.Lines(parsed));
        }

        [Fact]
        public void StringsAreProtected()
        {
            // The encrypted text must differ from the input, and decrypting must restore it
            // exactly.
            var encrypted = Security.EncryptString("secret text");

            Assert.NotEqual("secret text", encrypted);
            Assert.Equal("secret text", Security.DecryptString(encrypted));
            Assert.Equal("pass word", Security.ToInsecureString(Security.ToSecureString("pass word")));
        }

        [Fact]
        public void ConcurrentDisposableRunsOnce()
        {
            var runs = 0;
            var disposable = new ConcurrentDisposable(() => Interlocked.Increment(ref runs));

            // 32 parallel Dispose calls race on one instance. The Interlocked counter proves the
            // action ran once, and Disposed is true afterwards.
            Parallel.For(0, 32, _ => disposable.Dispose());

            Assert.Equal(1, runs);
            Assert.True(disposable.Disposed);
        }
    }
}
