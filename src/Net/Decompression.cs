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
            var back = 0;
            var buffer = new byte[4 * 1024];

            using(var result = createStream(streamInput, CompressionMode.Decompress))
            {
                int n;
                while ((n = result.Read(buffer, 0, buffer.Length)) != 0)
                {
                    streamInputMemory.Write(buffer, 0, n);
                    back += n;
                }
            }

            byte[] res = new byte[back];
            streamInputMemory.Position = 0;
            streamInputMemory.Read(res, 0, res.Length);

            return res;
        }

        public static byte[] DecompressDeflate(Stream streamInput)
        {
            Func<Stream, CompressionMode, Stream> createStream = (stream, mode) => { return new DeflateStream(stream, mode); };
            return Decompress(streamInput, createStream);
        }

        public static byte[] DecompressGZip(Stream streamInput)
        {
            Func<Stream, CompressionMode, Stream> createStream = (stream, mode) => { return new GZipStream(stream, mode); };
            return Decompress(streamInput, createStream);
        }
    }
}
