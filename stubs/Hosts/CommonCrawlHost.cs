// Stand-in for the Common Crawl servers, which can't be reached here: the index server (collinfo.json and each
// archive's CDX API) and the data store that serves the WARC files by byte range. It listens on 127.0.0.1 and
// does the real work on the captures it is given: it writes them as gzip-membered WARC response records,
// answers CDX queries over them, and serves the files' bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Utilities;

namespace CefSharpShared.Hosts
{
    /// <summary>
    /// Serves three things on a loopback port: collinfo.json with one entry per distinct archive id
    /// and name, a CDX index per archive, and one gzip WARC file per archive, which the constructor
    /// builds from the given captures. Each request is answered on a pool thread while the listener
    /// runs, and Dispose closes the listener.
    /// </summary>
    public sealed class Capture
    {
        public string ArchiveId { get; set; }
        public string ArchiveName { get; set; }
        public string Url { get; set; }
        public DateTime Time { get; set; }
        public int Status { get; set; } = 200;
        public string Mime { get; set; } = "text/html";
        public string Body { get; set; } = "";
    }

    public sealed class CommonCrawlHost : IDisposable
    {
        private readonly HttpListener Listener = new HttpListener();
        private readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        private readonly List<Dictionary<string, string>> Index = new List<Dictionary<string, string>>();
        private readonly List<Dictionary<string, string>> Archives = new List<Dictionary<string, string>>();

        // The address of the archive list, for CommonCrawlRequest.ArchivesInfoURL.
        public string ArchivesInfoURL => this.Address + "collinfo.json";

        // The address of the data store, for CrawlUrlData.DIRECTORY.
        public string Directory => this.Address.TrimEnd('/');

        public string Address { get; }

        public CommonCrawlHost(IEnumerable<Capture> captures)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            this.Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();

            foreach (var archive in captures.GroupBy(c => (c.ArchiveId, c.ArchiveName)))
            {
                this.Archives.Add(new Dictionary<string, string>
                {
                    ["id"] = archive.Key.ArchiveId,
                    ["name"] = archive.Key.ArchiveName,
                    ["timegate"] = this.Address + archive.Key.ArchiveId + "/",
                    ["cdx-api"] = this.Address + archive.Key.ArchiveId + "-index",
                });
                this.WriteWarcFile(archive.Key.ArchiveId, archive);
            }

            this.Listener.Prefixes.Add(this.Address);
            this.Listener.Start();
            Task.Run(this.Serve);
        }

        private void WriteWarcFile(string archiveId, IEnumerable<Capture> captures)
        {
            var fileName = $"crawl-data/{archiveId}/segments/0/warc/{archiveId}-00000.warc.gz";
            var file = new MemoryStream();
            foreach (var capture in captures)
            {
                var body = Encoding.UTF8.GetBytes(capture.Body);
                var http = Encoding.UTF8.GetBytes(
                    $"HTTP/1.1 {capture.Status} {(HttpStatusCode)capture.Status}\r\nContent-Type: {capture.Mime}\r\nContent-Length: {body.Length}\r\n\r\n");
                var warc = Encoding.UTF8.GetBytes(
                    "WARC/1.0\r\nWARC-Type: response\r\n"
                    + $"WARC-Date: {capture.Time:yyyy-MM-ddTHH:mm:ssZ}\r\nWARC-Record-ID: <urn:uuid:{Guid.NewGuid()}>\r\n"
                    + $"WARC-Target-URI: {capture.Url}\r\nContent-Type: application/http; msgtype=response\r\n"
                    + $"Content-Length: {http.Length + body.Length}\r\n\r\n");
                var record = warc.Concat(http).Concat(body).Concat(Encoding.ASCII.GetBytes("\r\n\r\n")).ToArray();

                var offset = file.Length;
                using (var gzip = new GZipStream(file, CompressionMode.Compress, leaveOpen: true))
                {
                    gzip.Write(record, 0, record.Length);
                }

                string digest;
                using (var sha1 = SHA1.Create())
                {
                    digest = BitConverter.ToString(sha1.ComputeHash(body)).Replace("-", "");
                }

                this.Index.Add(new Dictionary<string, string>
                {
                    ["urlkey"] = UrlKey(capture.Url),
                    ["timestamp"] = capture.Time.ToString("yyyyMMddHHmmss"),
                    ["url"] = capture.Url,
                    ["mime"] = capture.Mime,
                    ["mime-detected"] = capture.Mime,
                    ["status"] = capture.Status.ToString(),
                    ["digest"] = digest,
                    ["length"] = (file.Length - offset).ToString(),
                    ["offset"] = offset.ToString(),
                    ["filename"] = fileName,
                    ["archive"] = archiveId,
                });
            }

            this.Files[fileName] = file.ToArray();
        }

        // The canonical form (SURT) under which the index keys a URL: "com,example)/path".
        private static string UrlKey(string url)
        {
            var uri = new Uri(url.Contains("://") ? url : "http://" + url);
            var labels = uri.Host.ToLowerInvariant().Split('.').Reverse().ToList();
            if (labels.Count > 2 && labels[labels.Count - 1] == "www")
            {
                labels.RemoveAt(labels.Count - 1);
            }

            // The query string is only lowercased here, while the SURT form used by the Common
            // Crawl index also sorts query arguments, so the same arguments given in another order
            // find no capture in this stub.
            return string.Join(",", labels) + ")" + uri.PathAndQuery.ToLowerInvariant();
        }

        private static bool Matches(Dictionary<string, string> entry, string filter)
        {
            var m = Regex.Match(filter, @"^(?<not>!)?(?<type>[=~])?(?<field>[^:]+):(?<expr>.*)$");
            if (!m.Success || !entry.TryGetValue(m.Groups["field"].Value, out var value))
            {
                return false;
            }

            var expr = m.Groups["expr"].Value;
            var type = m.Groups["type"].Value;
            var match = type == "=" ? value == expr : type == "~" ? Regex.IsMatch(value, expr) : value.Contains(expr);
            return match != m.Groups["not"].Success;
        }

        private IEnumerable<Dictionary<string, string>> Query(string archiveId, System.Collections.Specialized.NameValueCollection query)
        {
            // Only an exact urlkey match is served, unlike the Common Crawl index server, which
            // also takes matchType and paging parameters. Output-format parameters are ignored,
            // and the answer is always JSON lines.
            var key = UrlKey(query["url"]);
            var limit = query["limit"] == null ? int.MaxValue : int.Parse(query["limit"]);
            var filters = query.GetValues("filter") ?? new string[0];

            return this.Index
                .Where(e => e["archive"] == archiveId && e["urlkey"] == key)
                .Where(e => query["from"] == null || string.CompareOrdinal(e["timestamp"], query["from"]) >= 0)
                .Where(e => query["to"] == null || string.CompareOrdinal(e["timestamp"], query["to"]) <= 0)
                .Where(e => filters.All(f => Matches(e, f)))
                .Take(limit)
                .Select(e => e.Where(p => p.Key != "archive").ToDictionary(p => p.Key, p => p.Value))
                .ToList();
        }

        private async Task Serve()
        {
            while (this.Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await this.Listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                Task.Run(() => this.Answer(context)).Forget();
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath.TrimStart('/');
            byte[] answer = null;
            var status = 200;

            if (path == "collinfo.json")
            {
                answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this.Archives));
            }
            else if (path.EndsWith("-index"))
            {
                var lines = this.Query(path.Substring(0, path.Length - "-index".Length), context.Request.QueryString)
                    .Select(e => JsonConvert.SerializeObject(e) + "\n")
                    .ToList();
                status = lines.Count == 0 ? 404 : 200;
                answer = Encoding.UTF8.GetBytes(lines.Count == 0 ? "No Captures found" : string.Concat(lines));
            }
            else if (this.Files.TryGetValue(path, out var file))
            {
                // Only a single closed range such as bytes=0-99 is honoured. Any other Range
                // header gets the whole file with status 200, unlike a standard HTTP server, which
                // also answers open-ended forms such as bytes=100- with 206.
                var range = Regex.Match(context.Request.Headers["Range"] ?? "", @"^bytes=(\d+)-(\d+)$");
                answer = file;
                if (range.Success)
                {
                    var from = int.Parse(range.Groups[1].Value);
                    var to = Math.Min(int.Parse(range.Groups[2].Value), file.Length - 1);
                    answer = file.Skip(from).Take(to - from + 1).ToArray();
                    status = 206;
                }
            }
            else
            {
                status = 404;
                answer = new byte[0];
            }

            context.Response.StatusCode = status;
            context.Response.ContentLength64 = answer.Length;
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            this.Listener.Close();
        }
    }
}
