/*
 * Checks ByteArray's wire encoding byte by byte: numbers are written big-endian and read back from
 * the same buffer, and each string is a two-byte length followed by UTF-8. compress and uncompress
 * must produce zlib data and undo it, and a failed read must leave the position where it was.
 */
using System;
using Xunit;

namespace taurus.client.tests
{
    public class ByteArrayTests
    {
        [Fact]
        public void typedWritesReadBackInBigEndianLayout()
        {
            var buf = new ByteArray();
            buf.writeBool(true);
            buf.writeByte(2);
            buf.writeByte(0xFE);
            buf.writeShort(0x0102);
            buf.writeUShort(0xFFFE);
            buf.writeInt(1);
            buf.writeLong(0x0102030405060708);
            // 1f is IEEE 754 0x3F800000 and 1d is 0x3FF0000000000000, both written high byte
            // first.
            buf.writeFloat(1f);
            buf.writeDouble(1d);
            buf.writeString("hi");
            // é is one char but two UTF-8 bytes, and its prefix 0x00 0x02 shows that the length
            // counts bytes.
            buf.writeString("é");
            buf.writeString("");

            Assert.Equal(new byte[]
            {
                0x01, 0x02, 0xFE,
                0x01, 0x02,
                0xFF, 0xFE,
                0x00, 0x00, 0x00, 0x01,
                0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08,
                0x3F, 0x80, 0x00, 0x00,
                0x3F, 0xF0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x02, 0x68, 0x69,
                0x00, 0x02, 0xC3, 0xA9,
                0x00, 0x00,
            }, buf.bytes);

            Assert.True(buf.readBool());
            Assert.False(buf.readBool()); // only the byte 1 reads as true
            // readByte gives 254 for 0xFE and readUShort gives 65534 for 0xFFFE, so neither
            // sign-extends.
            Assert.Equal(0xFE, buf.readByte());
            Assert.Equal(0x0102, buf.readShort());
            Assert.Equal(0xFFFE, buf.readUShort());
            Assert.Equal(1, buf.readInt());
            Assert.Equal(0x0102030405060708, buf.readLong());
            Assert.Equal(1f, buf.readFloat());
            Assert.Equal(1d, buf.readDouble());
            Assert.Equal("hi", buf.readString());
            Assert.Equal("é", buf.readString());
            Assert.Equal("", buf.readString());
            Assert.Equal(0, buf.bytesAvailable);
        }

        [Fact]
        public void compressGivesZlibThatUncompressTurnsBack()
        {
            var data = new byte[1000];
            // i % 7 repeats a seven-byte pattern, which deflate shrinks well below the 1000 bytes
            // the length assert compares against.
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)(i % 7);
            var buf = new ByteArray((byte[])data.Clone());

            buf.compress();
            // 0x78 is the first byte of a zlib header for deflate with a 32 KB window, so the
            // output is RFC 1950 data and not raw deflate.
            Assert.Equal(0x78, buf.bytes[0]);
            Assert.True(buf.length < data.Length);

            buf.readByte(); // uncompress takes the whole buffer, not what follows position
            buf.uncompress();
            Assert.Equal(data, buf.bytes);
            Assert.Equal(0, buf.position);
        }

        [Fact]
        public void readBytesPastEndThrowsAndKeepsPosition()
        {
            var buf = new ByteArray(new byte[] { 1, 2, 3 });
            buf.readByte();

            // Only two bytes remain after the readByte, so asking for three fails.
            Assert.Throws<ArgumentException>(() => buf.readBytes(3));
            Assert.Equal(1, buf.position);
        }
    }
}
