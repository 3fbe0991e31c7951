/*
 * Holds a byte buffer that is read through a moving cursor and grown by appending. Multi-byte
 * numbers are stored big-endian on the wire, whatever the host's byte order. Reads take bytes from
 * _position onward and advance it, while writes always append at the end and never move _position,
 * so a buffer can be filled and then read from its start. A string is stored as a two-byte length
 * followed by that many UTF-8 bytes. The whole buffer can be zlib-compressed or decompressed
 * through BestHTTP's Zlib stream, which replaces the array and resets the cursor to 0.
 */
using System;
using System.Text;
using System.IO;

using BestHTTP.Decompression.Zlib;

namespace taurus.client
{
    public class ByteArray
    {
        /// <summary>
        /// This array is never grown in place: each write swaps in a new, larger array, so a
        /// reference taken from bytes before a write does not see the appended data.
        /// </summary>
        private byte[] buffer;
        //position
        private int _position;

        public ByteArray()
        {
            _position = 0;
            buffer = new byte[0];
        }

        public ByteArray(byte[] buf)
        {
            _position = 0;
            buffer = buf;
        }
        /// <summary>
        /// 读取布尔
        /// </summary>
        /// <returns></returns>
        public bool readBool()
        {
            // Only the byte value 1 reads as true; any other value, such as 2 or 255, reads as
            // false.
            return buffer[_position++] == 1;
        }
        /// <summary>
        /// 读取字节
        /// </summary>
        /// <returns></returns>
        public byte readByte()
        {
            return buffer[_position++];
        }
        /// <summary>
        /// 读取字节
        /// </summary>
        /// <param name="count"></param>
        /// <returns></returns>
        public byte[] readBytes(int count)
        {
            var buf = new byte[count];
            // Buffer.BlockCopy throws if fewer than count bytes remain, and it does so before
            // _position is advanced, so a failed read leaves the cursor where it was.
            Buffer.BlockCopy(buffer, _position, buf, 0, count);
            _position += count;
            return buf;
        }
        /// <summary>
        /// 读取8字节数据
        /// </summary>
        /// <returns></returns>
        public double readDouble()
        {
            return BitConverter.ToDouble(reverseOrder(readBytes(8)), 0);
        }
        /// <summary>
        /// 读取4字节
        /// </summary>
        /// <returns></returns>
        public float readFloat()
        {
            return BitConverter.ToSingle(reverseOrder(readBytes(4)), 0);
        }
        /// <summary>
        /// 读取int
        /// </summary>
        /// <returns></returns>
        public int readInt()
        {
            return BitConverter.ToInt32(reverseOrder(readBytes(4)), 0);
        }
        /// <summary>
        /// 读取long数据
        /// </summary>
        /// <returns></returns>
        public long readLong()
        {
            return BitConverter.ToInt64(reverseOrder(readBytes(8)), 0);
        }
        /// <summary>
        /// 读取short
        /// </summary>
        /// <returns></returns>
        public short readShort()
        {
            return BitConverter.ToInt16(reverseOrder(readBytes(2)), 0);
        }
        /// <summary>
        /// 读取ushort
        /// </summary>
        /// <returns></returns>
        public ushort readUShort()
        {
            return BitConverter.ToUInt16(reverseOrder(readBytes(2)), 0);
        }

        /// <summary>
        /// 读取string
        /// </summary>
        /// <returns></returns>
        public string readString()
        {
            var length = this.readUShort();
            // writeString stores 0 for both null and empty strings, so both read back as
            // string.Empty and the cursor moves only past the two length bytes.
            if (length == 0)
            {
                return string.Empty;
            }
            // The length counts UTF-8 bytes, not characters; for example, "é" is stored with
            // length 2.
            var s =  Encoding.UTF8.GetString(buffer, this._position, length);
            _position += length;
            return s;
        }

        /// <summary>
        /// Reverses into a new array only on little-endian hosts, turning BitConverter's native
        /// order into big-endian; on big-endian hosts the input array is returned unchanged.
        /// Example: for writeInt(1), BitConverter gives 01 00 00 00 on a little-endian host and 00
        /// 00 00 01 is appended; readInt reverses those four bytes back before converting.
        /// </summary>
        private byte[] reverseOrder(byte[] dt)
        {
            if (!BitConverter.IsLittleEndian)
                return dt;
            byte[] by = new byte[dt.Length];
            int num = 0;
            for (int i = dt.Length - 1; i >= 0; i--)
            {
                by[num++] = dt[i];
            }
            return by;
        }

        /// <summary>
        /// 写布尔类型
        /// </summary>
        /// <param name="b"></param>
        public void writeBool(bool b)
        {
            var bs = new byte[1] { b ? (byte)1 : (byte)0 };
            this.writeBytes(bs);
        }
        /// <summary>
        /// 写入字节
        /// </summary>
        /// <param name="b"></param>
        public void writeByte(byte b)
        {
            var bs = new byte[1] { b };
            this.writeBytes(bs);
        }
        public void writeBytes(byte[] data)
        {
            this.writeBytes(data, 0, data.Length);
        }
        public void writeBytes(byte[] data, int ofs, int count)
        {
            // Each append allocates the old length plus count and copies both parts, so building a
            // buffer from n small writes copies the earlier bytes again every time.
            byte[] nb = new byte[count + buffer.Length];
            Buffer.BlockCopy(buffer, 0, nb, 0, buffer.Length);
            Buffer.BlockCopy(data, ofs, nb, buffer.Length, count);
            buffer = nb;
        }
        /// <summary>
        /// 写入8字节
        /// </summary>
        /// <param name="d"></param>
        public void writeDouble(double d)
        {
            byte[] bs = BitConverter.GetBytes(d);
            this.writeBytes(reverseOrder(bs));
        }
        /// <summary>
        /// 写入四字节
        /// </summary>
        /// <param name="f"></param>
        public void writeFloat(float f)
        {
            byte[] bs = BitConverter.GetBytes(f);
            this.writeBytes(reverseOrder(bs));
        }
        /// <summary>
        /// 写入 int
        /// </summary>
        /// <param name="i"></param>
        public void writeInt(int i)
        {
            byte[] bs = BitConverter.GetBytes(i);
            this.writeBytes(reverseOrder(bs));
        }
        /// <summary>
        /// 写入long数据
        /// </summary>
        /// <param name="l"></param>
        public void writeLong(long l)
        {
            byte[] bs = BitConverter.GetBytes(l);
            this.writeBytes(reverseOrder(bs));
        }
        /// <summary>
        /// 写入Short
        /// </summary>
        /// <param name="s"></param>
        public void writeShort(short s)
        {
            byte[] bs = BitConverter.GetBytes(s);
            this.writeBytes(reverseOrder(bs));
        }
        /// <summary>
        /// 写入ushort
        /// </summary>
        /// <param name="us"></param>
        public void writeUShort(ushort us)
        {
            byte[] bs = BitConverter.GetBytes(us);
            this.writeBytes(reverseOrder(bs));
        }

        /// <summary>
        /// 写入 string
        /// </summary>
        /// <param name="str"></param>
        public void writeString(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                writeUShort(0);
                return;
            }
            var byts = Encoding.UTF8.GetBytes(str);
            var len = byts.Length;
            // Convert.ToUInt16 throws OverflowException when the UTF-8 form is longer than 65535
            // bytes, and this happens before anything is appended, so the buffer is left
            // unchanged.
            writeUShort(Convert.ToUInt16(len));
            this.writeBytes(byts);
        }

        /// <summary>
        /// 解压
        /// </summary>
        public void uncompress()
        {
            using (MemoryStream ms = new MemoryStream(buffer))
            { 
                // The stream reads from a MemoryStream over the current buffer, and
                // UncompressBuffer returns a new array that replaces buffer.
                Stream compressor = new ZlibBaseStream(ms,CompressionMode.Decompress, CompressionLevel.BestCompression, ZlibStreamFlavor.ZLIB,true);
                buffer = ZlibBaseStream.UncompressBuffer(buffer, compressor);
            }
            // The cursor is reset because it pointed into the compressed bytes, which have just
            // been replaced.
            _position = 0;
        }

        /// <summary>
        /// 压缩
        /// </summary>
        public void compress()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Stream compressor = new ZlibBaseStream(ms, CompressionMode.Compress, CompressionLevel.BestCompression, ZlibStreamFlavor.ZLIB, true);
                ZlibBaseStream.CompressBuffer(buffer, compressor);
                // ms.ToArray is called inside the using block, while the MemoryStream is still
                // open, and its result becomes the new buffer.
                buffer = ms.ToArray();
            }
            _position = 0;
        }

        public byte[] bytes
        {
            get { return buffer; }
            // Replacing the array does not change _position, so set position as well when the new
            // data should be read from its start.
            set { buffer = value; }
        }
        /// <summary>
        /// 可用长度
        /// </summary>
        public int bytesAvailable
        {
            get 
            {
                // Clamped to 0 when the cursor lies outside the buffer: with length 10, position
                // 12 gives -2 and position -1 gives 11, and both return 0.
                var v = this.buffer.Length - this._position;
                if (v > this.buffer.Length || v<0) v = 0;
                return v;
            }
        }
        /// <summary>
        /// 长度
        /// </summary>
        public int length
        {
            get { return this.buffer.Length; }
        }
        //position
        public int position
        {
            get { return _position; }
            set { _position = value; }
        }
    }
}
