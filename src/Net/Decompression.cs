/*
 * Inflates a gzip or raw deflate stream into a byte array; both public methods share one read loop
 * and differ only in which System.IO.Compression wrapper they pass in.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace CefSharpShared.Net
{
    public static class Decompression
    {
        private static byte[] Decompress(Stream streamInput, Func<Stream, CompressionMode, Stream> createStream)
        {
            var streamInputMemory = new MemoryStream();
            var length = 0;
            var buffer = new byte[4 * 1024];

            // Disposing the wrapper also disposes streamInput, since it is created without
            // leaveOpen; data is read in 4 KB chunks until Read returns 0.
            using(var result = createStream(streamInput, CompressionMode.Decompress))
            {
                int n;
                while ((n = result.Read(buffer, 0, buffer.Length)) != 0)
                {
                    streamInputMemory.Write(buffer, 0, n);
                    length += n;
                }
            }

            // length equals the bytes written, so res is sized exactly and the rewound
            // MemoryStream fills it in one Read.
            byte[] res = new byte[length];
            streamInputMemory.Position = 0;
            streamInputMemory.Read(res, 0, res.Length);

            return res;
        }

        public static byte[] DecompressDeflate(Stream streamInput)
        {
            return Decompress(streamInput, (stream, mode) => new DeflateStream(stream, mode));
        }

        public static byte[] DecompressGZip(Stream streamInput)
        {
            return Decompress(streamInput, (stream, mode) => new GZipStream(stream, mode));
        }
    }
}
