/*
 * Wraps one gzip-compressed WARC record and exposes its UTF-8 text and parsed Warc, each computed
 * on first access and then cached by Lazy. Reading Warc forces WarcText first, so decompression
 * errors surface from either property rather than from the constructor.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace CefSharpShared.Crawling.CommonCrawl
{
    public class CommonCrawlPage
    {
        private readonly Lazy<string> _Text;
        private readonly Lazy<Warc> _Warc;

        public readonly byte[] Bytes;

        public string WarcText { get { return _Text.Value; } }
        public Warc Warc { get { return _Warc.Value; } }

        public CommonCrawlPage(byte[] bytes)
        {
            Bytes = bytes;
            _Text = new Lazy<string>( () => GetText(bytes) );
            _Warc = new Lazy<Warc>(() => CefSharpShared.Crawling.CommonCrawl.Warc.Parse(WarcText));
        }

        private static string GetText(byte[] bytes)
        {
            return Encoding.UTF8.GetString(Decompress(bytes));
        }

        /// <summary>
        /// The whole record is inflated into memory, and the using blocks dispose both memory
        /// streams and the GZip stream.
        /// </summary>
        private static byte[] Decompress(byte[] data)
        {
            using (MemoryStream input = new MemoryStream(data))
            using (GZipStream gZip = new GZipStream(input, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                gZip.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
