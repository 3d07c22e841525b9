/*
 * Sends HTTP requests through HttpWebRequest and returns the decoded body, headers and charset in
 * a WebResponseWrapper. The five-argument WebRequest takes either a bare URL, sent as GET, or raw
 * request text, which RawWebRequest parses into method, absolute URL and a header dictionary. Both
 * paths end in the seven-argument WebRequest: CreateWebRequest opens the request and sets cache,
 * timeout, proxy and headers, Send writes any body and gets the response, and GetResponseBytes
 * inflates gzip or deflate bodies. MakeCookieContainer separately turns CefSharp cookies into a
 * CookieContainer.
 */
using CefSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Text.RegularExpressions;

namespace CefSharpShared.Net
{
    public class HttpRequest
    {
        private static readonly Regex GzipRegex = new Regex(@"\bgzip\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex DeflateRegex = new Regex(@"\bdeflate\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Only these exact uppercase tokens mark input as raw request text; "PUT /x HTTP/1.1" or
        /// "get /x HTTP/1.1" is taken as a URL instead.
        /// </summary>
        private static readonly HashSet<string> RequestMethods = new HashSet<string> { "GET", "HEAD", "POST", "OPTIONS" };

        /// <summary>
        /// Only name, value, path and domain are copied, so expiry, secure and HttpOnly settings of
        /// the CefSharp cookies are not carried over.
        /// </summary>
        public static CookieContainer MakeCookieContainer(IEnumerable<global::CefSharp.Cookie> cefSharpCookies)
        {
            CookieContainer cookieContainer = new CookieContainer();
            foreach (global::CefSharp.Cookie cookie in cefSharpCookies)
            {
                cookieContainer.Add(new System.Net.Cookie(cookie.Name, cookie.Value, cookie.Path, cookie.Domain));
            }
            return cookieContainer;
        }

        /// <summary>
        /// Non-HTTP schemes get their WebRequest back with none of these settings. If building the
        /// proxy throws, the exception is dropped and the request goes out without that proxy
        /// assigned.
        /// </summary>
        private static System.Net.WebRequest CreateWebRequest(string url, ProxyInfo proxy)
        {
            WebRequest webRequest = System.Net.WebRequest.Create(url);
            if (webRequest is HttpWebRequest httpWebRequest)
            {
                httpWebRequest.Credentials = CredentialCache.DefaultCredentials;
                httpWebRequest.Accept = "*/*";

                if (proxy != null)
                {
                    try
                    {
                        // Manually setting the proxy for this request instead of using the static WebRequest.DefaultWebProxy
                        httpWebRequest.ConnectionGroupName = proxy.ToString();
                        httpWebRequest.Proxy = proxy.ToWebProxy();
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            return webRequest;
        }

        /// <summary>
        /// A null or empty Url throws before any request object exists; Method is assigned as
        /// given, without checks.
        /// </summary>
        private static System.Net.WebRequest Open(string Method, string Url, ProxyInfo proxy)
        {
            if (Url == "" || Url == null)
            {
                throw new ArgumentNullException("URL must be specified");
            }

            WebRequest webRequest = CreateWebRequest(Url, proxy);
            webRequest.Method = Method;

            return webRequest;
        }

        /// <summary>
        /// The name is lowercased, trimmed and " - " turned into "-", so "Content - Type" selects
        /// the content-type case. Headers that HttpWebRequest exposes as properties go to those
        /// properties, since writing them through Headers throws; Date, Host and Range are refused.
        /// Every failure, these refusals included, comes out wrapped with the cause as
        /// InnerException.
        /// </summary>
        private static void SetRequestHeader(HttpWebRequest httpWebRequest, string headerName, string headerValue)
        {
            try
            {
                switch (headerName.ToLowerInvariant().Trim().Replace(" - ", "-"))
                {
                    // Accept - this is the MIME types that are acceptable for the response (not accept encoding)
                    case "accept":
                        httpWebRequest.Accept = headerValue;
                        break;

                    // Keep-alive - do not set is in the headers
                    // The KeepAlive property indicates whether to make a persistent connection to the Internet resource. 
                    // If greater performance is required, set the value of the KeepAlive property to true to make a persistent connection. 
                    // After the initial connection, subsequent requests that connect to the same server are more efficient than creating a new connection
                    case "connection":
                        // Any value other than "keep-alive", e.g. "close", turns persistent
                        // connections off.
                        httpWebRequest.KeepAlive = String.Equals(headerValue.Trim(), "keep-alive", StringComparison.OrdinalIgnoreCase);
                        break;

                    // Content-Length
                    case "content-length":
                        // A non-numeric or out-of-int-range value throws here and is wrapped
                        // below; CreateWebRequest later overwrites this when a body is given.
                        httpWebRequest.ContentLength = Convert.ToInt32(headerValue);
                        break;

                    // Content-Type
                    case "content-type":
                        httpWebRequest.ContentType = headerValue;
                        break;

                    // Expect
                    case "expect":
                        httpWebRequest.Expect = headerValue;
                        break;

                    // Date - Don't set this, .NET doesn't let you but example code may include it
                    case "date":
                        throw new Exception("The " + headerName + " header is set by the system");

                    // Host - Don't set this, it is the server that the request is sent to
                    case "host":
                        throw new Exception("The " + headerName + " header is set by the system");
                    case "range":
                        throw new Exception("The " + headerName + " header is set with AddRange");

                    case "referer":
                        httpWebRequest.Referer = headerValue;
                        break;

                    // Transfer-Encoding
                    case "transfer-encoding":
                        httpWebRequest.TransferEncoding = headerValue;
                        break;

                    // User-Agent
                    case "user-agent":
                        httpWebRequest.UserAgent = headerValue;
                        break;
                    default:
                        // The original, unnormalized name is used for every header not matched
                        // above.
                        httpWebRequest.Headers[headerName] = headerValue;
                        break;
                }
            }
            catch (Exception exception)
            {
                throw new Exception("Error occurred while setting request headers", exception);
            }
        }

        /// <summary>
        /// A null or empty body writes nothing; otherwise the body is copied one byte at a time and
        /// the stream closed before GetResponse. GetResponse throws WebException for error statuses
        /// such as 404, so those never become a wrapper.
        /// </summary>
        private static HttpWebResponse Send(WebRequest httpWebRequest, byte[] body)
        {
            if (body != null && body.Length > 0)
            {
                using (Stream requestStream = httpWebRequest.GetRequestStream())
                {
                    foreach (byte b in body)
                    {
                        requestStream.WriteByte(b);
                    }
                }
            }

            return (HttpWebResponse)httpWebRequest.GetResponse();
        }

        private static string GetFullURL(string requestUri, IReadOnlyDictionary<string, string> headers)
        {
            if (!requestUri.StartsWith("/") && Uri.TryCreate(requestUri, UriKind.Absolute, out var requestUriObj))
            {
                return requestUriObj.ToString();
            }
            if (!headers.TryGetValue("host", out var host))
            {
                throw new Exception("Host header is required for relative URLs.");
            }
            return $"http://{host}{requestUri}";
        }

        /// <summary>
        /// Lines are split on "\n" with "\r" removed and blank lines dropped, so the raw text
        /// carries only the request line and headers and any body must come in the body array. The
        /// request line needs exactly three space-separated tokens, e.g. "GET /a HTTP/1.1"; the
        /// version token is ignored.
        /// </summary>
        private static WebResponseWrapper RawWebRequest(string rawRequest, byte[] body, int timeout, bool useCache, ProxyInfo proxy)
        {
            if (string.IsNullOrWhiteSpace(rawRequest))
            {
                throw new ArgumentException("Request cannot be empty.");
            }
            var rawHeaders = rawRequest.Trim().Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Replace("\r", ""))
                .ToList();
            if (rawHeaders.Count == 0)
            {
                throw new ArgumentException("Request cannot be empty.");
            }
            var requestLine = rawHeaders[0].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (requestLine.Length != 3)
            {
                throw new ArgumentException("Missing request line section.");
            }
            var method = requestLine[0];
            var requestUri = requestLine[1];
            // HTTP header lines follow the same syntax as HTTP messages (Section 4).
            var headers = rawHeaders.Skip(1).Select(head =>
            {
                int sep = head.IndexOf(':');
                if (sep == -1)
                {
                    throw new ArgumentException("Invalid header format.");
                }
                return (key: head.Substring(0, sep).Trim(), value: head.Substring(sep + 1).Trim());
            }).ToDictionary(h => h.key, h => h.value, StringComparer.OrdinalIgnoreCase);
            var url = GetFullURL(requestUri, headers);
            // Host is removed only after the URL is built, and Date and Range go too, because
            // SetRequestHeader rejects all three.
            headers.Remove("host");
            headers.Remove("date");
            headers.Remove("range");
            return WebRequest(url, method, headers, body, timeout, useCache, proxy);
        }

        /// <summary>
        /// The token before the first space decides the path; URL input is sent as GET with no
        /// headers, and the body argument is not passed on.
        /// </summary>
        public static WebResponseWrapper WebRequest(string rawOrUrl, byte[] body, int timeout, bool useCache, ProxyInfo proxy)
        {
            if (string.IsNullOrWhiteSpace(rawOrUrl))
            {
                throw new ArgumentException("Request cannot be empty.");
            }
            var rawOrUrlTrim = rawOrUrl.Trim();
            var firstSpace = rawOrUrlTrim.IndexOf(' ');
            if (firstSpace != -1 && RequestMethods.Contains(rawOrUrlTrim.Substring(0, firstSpace)))
            {
                return RawWebRequest(rawOrUrlTrim, body, timeout, useCache, proxy);
            }
            return WebRequest(rawOrUrlTrim, "GET", null, null, timeout, useCache, proxy);
        }

        private static byte[] GetResponseBytes(HttpWebRequest webRequest, HttpWebResponse webResponse)
        {
            using (Stream stream = webResponse.GetResponseStream())
            {
                // Only a Content-Encoding of exactly "gzip" or "deflate", after trimming and
                // lowercasing, is inflated; a value such as "gzip, br", or none, returns the bytes
                // as received.
                string contentEncoding = webResponse.Headers[HttpResponseHeader.ContentEncoding];
                if (contentEncoding != null)
                {
                    contentEncoding = contentEncoding.Trim().ToLowerInvariant();
                    if (contentEncoding == "gzip")
                    {
                        return Decompression.DecompressGZip(stream);
                    }
                    if (contentEncoding == "deflate")
                    {
                        return Decompression.DecompressDeflate(stream);
                    }
                }
                using (MemoryStream memStream = new MemoryStream())
                {
                    stream.CopyTo(memStream);
                    return memStream.ToArray();
                }
            }
        }

        public static WebResponseWrapper WebRequest(string url, string method, Dictionary<string, string> headers, byte[] body, int timeout, bool useCache, ProxyInfo proxy)
        {
            try
            {
                HttpWebRequest webRequest = CreateWebRequest(url, method, headers, body, timeout, useCache, proxy);
                // The response is disposed once the body is read into memory, so the wrapper holds
                // no open connection.
                using (HttpWebResponse webResponse = Send(webRequest, body))
                {
                    byte[] bytes = GetResponseBytes(webRequest, webResponse);
                    // Stays Encoding.Default when the response's charset is missing or unknown to
                    // GetEncoding.
                    Encoding headerEncoding = Encoding.Default;
                    try
                    {
                        headerEncoding = Encoding.GetEncoding(webResponse.CharacterSet);
                    }
                    catch
                    {

                    }
                    return new WebResponseWrapper(bytes, webResponse.Headers, headerEncoding);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Cache policy is set only when useCache is true, and the timeout is in milliseconds.
        /// Headers are applied in dictionary order, then a non-null body sets ContentLength to its
        /// length, overriding any Content-Length header; an empty array gives 0. A non-HTTP URL
        /// passes Open but throws here.
        /// </summary>
        public static HttpWebRequest CreateWebRequest(string url, string method, Dictionary<string, string> headers, byte[] body, int timeout, bool useCache, ProxyInfo proxy)
        {
            var request = Open(method, url, proxy);
            if (useCache)
            {
                request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.Default);
            }
            request.Timeout = timeout;

            var httpWebRequest = request as HttpWebRequest;
            if (httpWebRequest == null)
            {
                throw new Exception("Invalid HTTP request.");
            }
            if (headers != null)
            {
                foreach (var key in headers.Keys)
                {
                    SetRequestHeader(httpWebRequest, key, headers[key]);
                }
            }
            if (body != null)
            {
                httpWebRequest.ContentLength = body.Length;
            }
            return httpWebRequest;
        }
    }
}
