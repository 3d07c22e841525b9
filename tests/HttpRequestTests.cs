/*
 * Sends requests through HttpRequest.WebRequest to a local HttpListener server. The server adds
 * one summary line per request to Seen and answers with a fixed UTF-8 text, gzip or deflate
 * compressed when the path asks for it. The tests cover a raw request text with headers and a
 * body, plain URLs with compressed answers, request texts that are refused, and a request sent
 * through a local proxy, plus the cookie container helper. Each test gets its own server, because
 * xUnit builds a new instance per test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using CefSharpShared.Net;
using Xunit;

namespace CefSharpShared.Tests
{
    public class HttpRequestTests
    {
        readonly ConcurrentQueue<string> Seen = new ConcurrentQueue<string>();
        readonly string Address;

        public HttpRequestTests()
        {
            this.Address = LocalServers.Http((context, body) =>
            {
                var request = context.Request;
                // One line holds method, raw URL, user agent, referrer, content type, the X-Custom
                // header and the body, so a single string check covers every field WebRequest
                // sent.
                this.Seen.Enqueue($"{request.HttpMethod} {request.RawUrl} ua={request.UserAgent} ref={request.UrlReferrer} type={request.ContentType} x={request.Headers["X-Custom"]} body={body}");
                var text = Encoding.UTF8.GetBytes("answer é");
                var output = new MemoryStream();
                // The path picks the encoding. /gzip and /deflate wrap the buffer in a compressor,
                // and Content-Encoding is the path without its slash. Any other path sends the
                // bytes as they are.
                var compressed = request.RawUrl == "/gzip" ? new GZipStream(output, CompressionMode.Compress)
                    : request.RawUrl == "/deflate" ? (Stream)new DeflateStream(output, CompressionMode.Compress) : output;
                compressed.Write(text, 0, text.Length);
                // Closing flushes the compressor's last block into output before ToArray. On the
                // plain path this closes output itself, which ToArray can still read.
                compressed.Close();
                if (compressed != output)
                {
                    context.Response.AddHeader("Content-Encoding", request.RawUrl.Substring(1));
                }

                context.Response.ContentType = "text/plain; charset=utf-8";
                var bytes = output.ToArray();
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            });
        }

        [Fact]
        public void RawRequestReachesTheServerAndTheAnswerIsRead()
        {
            // The raw text holds only the request line and headers, with no trailing empty line.
            // The body goes in as the separate byte argument, and Host gives the authority for the
            // relative path.
            var raw = $"POST /path?q=1 HTTP/1.1\r\nHost: {new Uri(this.Address).Authority}\r\nUser-Agent: tester\r\n"
                + "Referer: http://r.test/\r\nContent-Type: text/plain\r\nX-Custom: v";

            var response = HttpRequest.WebRequest(raw, Encoding.UTF8.GetBytes("a=1"), 5000, false, null);

            Assert.Equal("POST /path?q=1 ua=tester ref=http://r.test/ type=text/plain x=v body=a=1", Assert.Single(this.Seen));
            // é takes two bytes in UTF-8, so both checks fail if the answer is read with another
            // encoding.
            Assert.Equal("answer é", response.BodyText);
            Assert.Equal(Encoding.UTF8.GetBytes("answer é"), response.BodyBytes);
            Assert.Equal("text/plain; charset=utf-8", response.Headers["Content-Type"]);
        }

        [Fact]
        public void PlainUrlIsGotAndCompressedAnswersAreDecoded()
        {
            // All three paths are expected to give the same text, so the gzip and deflate answers
            // have to be decoded.
            Assert.Equal("answer é", HttpRequest.WebRequest(this.Address + "plain", null, 5000, false, null).BodyText);
            Assert.Equal("answer é", HttpRequest.WebRequest(this.Address + "gzip", null, 5000, false, null).BodyText);
            Assert.Equal("answer é", HttpRequest.WebRequest(this.Address + "deflate", null, 5000, false, null).BodyText);
            Assert.StartsWith("GET /plain ", this.Seen.ToArray()[0]);
        }

        [Fact]
        public void BadRequestTextIsRefused()
        {
            // A blank text, a request line without a version, and a header line without a colon
            // each throw ArgumentException. A relative path with no Host header fails with its own
            // message. None of these reaches the server, so Seen stays empty.
            Assert.Throws<ArgumentException>(() => HttpRequest.WebRequest(" ", null, 5000, false, null));
            Assert.Throws<ArgumentException>(() => HttpRequest.WebRequest("GET /x", null, 5000, false, null));
            Assert.Throws<ArgumentException>(() => HttpRequest.WebRequest("GET /x HTTP/1.1\nHost 127.0.0.1", null, 5000, false, null));
            var noHost = Assert.ThrowsAny<Exception>(() => HttpRequest.WebRequest("GET /x HTTP/1.1\nAccept: */*", null, 5000, false, null));
            Assert.Equal("Host header is required for relative URLs.", noHost.Message);
            Assert.Empty(this.Seen);
        }

        [Fact]
        public void RequestGoesThroughTheProxyWithItsCookies()
        {
            var proxied = new ConcurrentQueue<string>();

            // The proxy answers with the request line it received. The absolute-form URL in that
            // line shows the request went through the proxy.
            var response = HttpRequest.WebRequest("http://proxied.test/page", null, 5000, false, LocalServers.Proxy(proxied));

            Assert.Equal("GET http://proxied.test/page HTTP/1.1", Assert.Single(proxied));
            Assert.Equal("GET http://proxied.test/page HTTP/1.1", response.BodyText);

            // The container sends sid only for its own domain: a.test gets it and b.test gets an
            // empty header.
            var cookies = HttpRequest.MakeCookieContainer(new[] { new CefSharp.Cookie { Name = "sid", Value = "42", Path = "/", Domain = "a.test" } });
            Assert.Equal("sid=42", cookies.GetCookieHeader(new Uri("http://a.test/x")));
            Assert.Equal("", cookies.GetCookieHeader(new Uri("http://b.test/x")));
        }
    }
}
