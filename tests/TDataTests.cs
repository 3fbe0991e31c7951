/*
 * Exercises the TObject and TArray data containers through their binary and JSON forms. A single
 * builder fills an object with one value of each supported kind. A shared checker then verifies
 * what survives both round trips, and the remaining facts compare exact wire bytes, JSON text,
 * defaults for absent keys, how JSON numbers pick a type, and which errors wrong input raises.
 */
using System.IO;
using System.Text.Json;
using Xunit;

namespace taurus.client.tests
{
    public class TDataTests
    {
        /// <summary>
        /// The values sit at edges. A byte of 200 is above the signed range, 1 &lt;&lt; 40 needs
        /// more than 32 bits, and 0.1 has no exact binary form. The string mixes a quote, a
        /// backslash, a newline and non-ASCII text to test escaping.
        /// </summary>
        private static TObject build()
        {
            var inner = TObject.newInstance();
            inner.putString("name", "in");
            // The array holds a long at index 0, a null at index 1, bytes at index 2 and the
            // nested object at index 3. The checker reads them by these indices.
            var arr = TArray.newInstance();
            arr.addLong(-5);
            arr.addNull();
            arr.addByteArray(new ByteArray(new byte[] { 9, 8 }));
            arr.addTObject(inner);

            var obj = TObject.newInstance();
            obj.putBool("bool", true);
            obj.putByte("byte", 200);
            obj.putShort("short", -300);
            obj.putInt("int", -70000);
            obj.putLong("long", 1L << 40);
            obj.putFloat("float", 1.5f);
            obj.putDouble("double", 0.1);
            obj.putString("str", "a\"b\\c\né中");
            obj.putUtfString("utf", "ünï");
            obj.putByteArray("bytes", new byte[] { 0, 255 });
            obj.putNull("null");
            obj.putTArray("arr", arr);
            return obj;
        }

        /// <summary>
        /// Byte arrays are left out here because the binary and JSON tests check them differently.
        /// Binary gives back bytes, while JSON gives back an array of numbers.
        /// </summary>
        private static void assertValues(ITObject obj)
        {
            Assert.True(obj.getBool("bool"));
            Assert.Equal(200, obj.getByte("byte"));
            Assert.Equal(-300, obj.getShort("short"));
            Assert.Equal(-70000, obj.getInt("int"));
            Assert.Equal(1L << 40, obj.getLong("long"));
            Assert.Equal(1.5f, obj.getFloat("float"));
            Assert.Equal(0.1, obj.getDouble("double"));
            Assert.Equal("a\"b\\c\né中", obj.getString("str"));
            Assert.Equal("ünï", obj.getUtfString("utf"));
            Assert.True(obj.containsKey("null") && obj.isNull("null"));
            var arr = obj.getTArray("arr");
            Assert.Equal(-5, arr.getLong(0));
            Assert.True(arr.isNull(1));
            Assert.Equal("in", arr.getTObject(3).getString("name"));
        }

        [Fact]
        public void everyTypeSurvivesBinaryRoundTrip()
        {
            var buf = new ByteArray(new byte[] { 0xFF }); // the value need not start the buffer
            buf.writeBytes(build().toBinary().bytes);
            // Moving past the leading byte makes the reader start mid-buffer. The available-bytes
            // check then proves it consumed exactly the encoded value and no more.
            buf.position = 1;
            var obj = TObject.newFromBinary(buf);

            Assert.Equal(0, buf.bytesAvailable);
            assertValues(obj);
            Assert.Equal(new byte[] { 0, 255 }, obj.getByteArray("bytes"));
            Assert.Equal(new byte[] { 9, 8 }, obj.getTArray("arr").getByteArray(2).bytes);
            Assert.Equal(build().toBinary().bytes, obj.toBinary().bytes); // keys, order and types kept
            var arr = obj.getTArray("arr");
            // The nested array must also decode on its own from its own binary form, not only
            // inside its parent object.
            Assert.Equal(arr.toJson(), TArray.newFromBinary(arr.toBinary()).toJson());
        }

        [Fact]
        public void everyTypeSurvivesJsonRoundTrip()
        {
            var json = build().toJson();
            var obj = TObject.newFromJson(json);

            assertValues(obj);
            Assert.Equal(255, obj.getTArray("bytes").getInt(1)); // byte arrays come back as arrays of numbers
            // Reserializing must give identical text, so key order and number formatting stay
            // stable across parse and print.
            Assert.Equal(json, obj.toJson());
            var arr = obj.getTArray("arr");
            Assert.Equal(arr.toJson(), TArray.newFromJson(arr.toJson()).toJson());
        }

        [Fact]
        public void wireFormsOfSmallValues()
        {
            var obj = TObject.newInstance();
            obj.putInt("a", 1);
            // These expected bytes pin the exact binary layout, so any change to the encoding
            // fails here.
            Assert.Equal(new byte[] { 11, 0, 1, 0, 1, 0x61, 4, 0, 0, 0, 1 }, obj.toBinary().bytes);

            var arr = TArray.newInstance();
            arr.addNull();
            arr.addByteArray(new ByteArray(new byte[] { 7 }));
            Assert.Equal(new byte[] { 10, 0, 2, 0, 9, 0, 0, 0, 1, 7 }, arr.toBinary().bytes);

            obj.putString("s", "é\"\n");
            obj.putByteArray("b", new byte[] { 1, 255 });
            obj.putNull("n");
            // Keys appear in insertion order. The quote and newline are escaped, but é is written
            // as is.
            Assert.Equal("{\"a\":1,\"s\":\"é\\\"\\n\",\"b\":[1,255],\"n\":null}", obj.toJson());
        }

        [Fact]
        public void missingKeyGivesDefaults()
        {
            var obj = TObject.newInstance();
            Assert.False(obj.containsKey("x"));
            // An absent key gives the type's default rather than throwing: zero, false or null.
            Assert.Equal(0, obj.getInt("x"));
            Assert.False(obj.getBool("x"));
            Assert.Null(obj.getString("x"));
            Assert.Null(obj.getTObject("x"));
        }

        [Fact]
        public void jsonNumbersTakeTheirWidthAndReadAsAnyNumber()
        {
            // 3000000000 exceeds the int range and so becomes a LONG. Reads convert between number
            // types, so 2.0 reads back as the int 2.
            var obj = TObject.newFromJson("{\"i\":1,\"l\":3000000000,\"d\":1.5,\"w\":2.0}");
            Assert.Equal(TDataType.INT, obj.get("i").getTypeId());
            Assert.Equal(TDataType.LONG, obj.get("l").getTypeId());
            Assert.Equal(TDataType.DOUBLE, obj.get("d").getTypeId());
            Assert.Equal(2, obj.getInt("w"));
            Assert.Equal(1L, obj.getLong("i"));
        }

        [Fact]
        public void wrongKindOfDataThrows()
        {
            Assert.Throws<JsonException>(() => TObject.newFromJson("[1]"));
            Assert.Throws<JsonException>(() => TArray.newFromJson("{}"));
            // Each reader rejects the other container kind, with JsonException for text and
            // InvalidDataException for binary.
            Assert.Throws<InvalidDataException>(() => TObject.newFromBinary(TArray.newInstance().toBinary()));
            Assert.Throws<InvalidDataException>(() => TArray.newFromBinary(TObject.newInstance().toBinary()));
        }
    }
}
