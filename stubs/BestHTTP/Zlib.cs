// Stand-in for BestHTTP's zlib code (BestHTTP is not served by any registry): only what
// src/ByteArray.cs calls. The work is handed on to System.IO.Compression.ZLibStream (RFC 1950).
using System;
using System.IO;

using ZLibStream = System.IO.Compression.ZLibStream;

namespace BestHTTP.Decompression.Zlib
{
    public enum CompressionMode
    {
        Compress,
        Decompress
    }

    public enum CompressionLevel
    {
        BestCompression
    }

    public enum ZlibStreamFlavor
    {
        ZLIB
    }

    public class ZlibBaseStream : Stream
    {
        private readonly ZLibStream _stream;

        public ZlibBaseStream(Stream stream, CompressionMode compressionMode, CompressionLevel level, ZlibStreamFlavor flavor, bool leaveOpen)
        {
            // The level and flavor arguments are ignored: this stub always reads and writes the
            // zlib format and compresses at SmallestSize, whereas BestHTTP's ZlibBaseStream writes
            // the flavor it is given and maps the level to its own deflate settings.
            _stream = compressionMode == CompressionMode.Compress
                ? new ZLibStream(stream, System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen)
                : new ZLibStream(stream, System.IO.Compression.CompressionMode.Decompress, leaveOpen);
        }

        /// <summary>
        /// Writes the bytes through the compressing stream and finishes it.
        /// </summary>
        public static void CompressBuffer(byte[] b, Stream compressor)
        {
            using (compressor)
            {
                compressor.Write(b, 0, b.Length);
            }
        }

        /// <summary>
        /// Returns all that the decompressing stream reads.
        /// </summary>
        public static byte[] UncompressBuffer(byte[] compressed, Stream decompressor)
        {
            using (var output = new MemoryStream())
            {
                using (decompressor)
                {
                    decompressor.CopyTo(output);
                }
                return output.ToArray();
            }
        }

        public override bool CanRead { get { return _stream.CanRead; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return _stream.CanWrite; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
            _stream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _stream.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _stream.Write(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _stream.Dispose();
            base.Dispose(disposing);
        }
    }
}
