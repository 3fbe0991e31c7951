/*
 * Pairs a TDataType with a value and holds the two external forms used by TObject and TArray.
 * writeBinary writes a type byte and then the value, recursing into objects and arrays after a
 * ushort count; readBinary reads the same layout back from the buffer's current position. toJson
 * writes through Utf8JsonWriter with relaxed escaping, and readJson maps a parsed JsonDocument
 * back to typed values, choosing the narrowest integer type that fits. valueOf is where getters
 * turn a stored value into the type they return.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace taurus.client
{
    /// <summary>
    /// One typed value of a TObject or TArray. Also holds the binary and JSON forms of a value,
    /// which TObject and TArray share.
    /// </summary>
    public class TDataWrapper
    {
        private TDataType _typeId;
        /// <summary>
        /// Not checked against _typeId here; writeBinary converts at write time, so a BYTE holding
        /// the int 300 throws OverflowException there.
        /// </summary>
        private object _data;

        public TDataWrapper(TDataType typeId, object data)
        {
            _typeId = typeId;
            _data = data;
        }

        public TDataType getTypeId()
        {
            return _typeId;
        }

        public object getObject()
        {
            return _data;
        }

        /// <summary>
        /// The value as T: default(T) for a missing wrapper or null data, numbers converted
        /// whichever numeric type holds them.
        /// </summary>
        internal static T valueOf<T>(TDataWrapper w)
        {
            // w is null when nothing was found for a key or index; getInt then gives 0 and
            // getString null.
            object data = w == null ? null : w._data;
            if (data == null)
                return default(T);
            // A value already of type T is returned as it is, which covers ITObject, ITArray and
            // byte[].
            if (data is T t)
                return t;
            // Otherwise IConvertible conversion with the invariant culture: an INT 7 read as
            // double gives 7.0, the string "1.5" gives 1.5 in any locale, and a value that can't
            // convert throws InvalidCastException or FormatException.
            return (T)Convert.ChangeType(data, typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes the type byte, then the value, big-endian.
        /// </summary>
        internal void writeBinary(ByteArray buf)
        {
            // A NULL value matches no case below, so it is this single byte.
            buf.writeByte((byte)_typeId);
            switch (_typeId)
            {
                case TDataType.BOOL: buf.writeBool(Convert.ToBoolean(_data)); break;
                case TDataType.BYTE: buf.writeByte(Convert.ToByte(_data)); break;
                case TDataType.SHORT: buf.writeShort(Convert.ToInt16(_data)); break;
                case TDataType.INT: buf.writeInt(Convert.ToInt32(_data)); break;
                case TDataType.LONG: buf.writeLong(Convert.ToInt64(_data)); break;
                case TDataType.FLOAT: buf.writeFloat(Convert.ToSingle(_data)); break;
                case TDataType.DOUBLE: buf.writeDouble(Convert.ToDouble(_data)); break;
                case TDataType.STRING: buf.writeString((string)_data); break;
                case TDataType.BYTE_ARRAY:
                    var bytes = (byte[])_data;
                    // Length-prefixed: the bytes {1,2,3} follow the type byte as 00 00 00 03 01 02
                    // 03.
                    buf.writeInt(bytes.Length);
                    buf.writeBytes(bytes);
                    break;
                case TDataType.TOBJECT:
                    var obj = (ITObject)_data;
                    // Checked, so more than 65535 entries throws OverflowException instead of
                    // writing a wrapped count that readBinary would misread.
                    buf.writeUShort(checked((ushort)obj.size()));
                    foreach (var key in obj.getKeys())
                    {
                        // Each key is followed by its value with that value's own type byte, in
                        // the order getKeys gives.
                        buf.writeString(key);
                        obj.get(key).writeBinary(buf);
                    }
                    break;
                case TDataType.TARRAY:
                    var arr = (ITArray)_data;
                    buf.writeUShort(checked((ushort)arr.size()));
                    for (int i = 0; i < arr.size(); i++)
                        arr.get(i).writeBinary(buf);
                    break;
            }
        }

        /// <summary>
        /// Reads one value written by writeBinary, from the current position.
        /// </summary>
        internal static TDataWrapper readBinary(ByteArray buf)
        {
            // Any byte casts to the enum; values with no case below reach default and throw.
            var type = (TDataType)buf.readByte();
            switch (type)
            {
                case TDataType.NULL: return new TDataWrapper(type, null);
                case TDataType.BOOL: return new TDataWrapper(type, buf.readBool());
                case TDataType.BYTE: return new TDataWrapper(type, buf.readByte());
                case TDataType.SHORT: return new TDataWrapper(type, buf.readShort());
                case TDataType.INT: return new TDataWrapper(type, buf.readInt());
                case TDataType.LONG: return new TDataWrapper(type, buf.readLong());
                case TDataType.FLOAT: return new TDataWrapper(type, buf.readFloat());
                case TDataType.DOUBLE: return new TDataWrapper(type, buf.readDouble());
                case TDataType.STRING: return new TDataWrapper(type, buf.readString());
                // The int length is read first, then that many bytes.
                case TDataType.BYTE_ARRAY: return new TDataWrapper(type, buf.readBytes(buf.readInt()));
                case TDataType.TOBJECT:
                    var obj = TObject.newInstance();
                    // The count is read once and each entry is read recursively, so nested objects
                    // and arrays consume their own bytes.
                    for (int n = buf.readUShort(); n > 0; n--)
                    {
                        var key = buf.readString();
                        obj.put(key, readBinary(buf));
                    }
                    return new TDataWrapper(type, obj);
                case TDataType.TARRAY:
                    var arr = TArray.newInstance();
                    for (int n = buf.readUShort(); n > 0; n--)
                        arr.add(readBinary(buf));
                    return new TDataWrapper(type, arr);
                default:
                    throw new InvalidDataException("unknown data type " + (byte)type);
            }
        }

        internal ByteArray toBinary()
        {
            var buf = new ByteArray();
            writeBinary(buf);
            return buf;
        }

        internal string toJson()
        {
            // The inner using disposes the writer, flushing it, before ms.ToArray runs; without
            // that the JSON would still be in the writer's buffer.
            using (var ms = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                {
                    writeJson(writer);
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        private void writeJson(Utf8JsonWriter writer)
        {
            switch (_typeId)
            {
                case TDataType.NULL: writer.WriteNullValue(); break;
                case TDataType.BOOL: writer.WriteBooleanValue(Convert.ToBoolean(_data)); break;
                case TDataType.BYTE:
                case TDataType.SHORT:
                case TDataType.INT:
                // All integer types are written as 64-bit numbers, so a BYTE 7 reads back through
                // readJson as INT 7.
                case TDataType.LONG: writer.WriteNumberValue(Convert.ToInt64(_data)); break;
                case TDataType.FLOAT: writer.WriteNumberValue(Convert.ToSingle(_data)); break;
                case TDataType.DOUBLE: writer.WriteNumberValue(Convert.ToDouble(_data)); break;
                case TDataType.STRING: writer.WriteStringValue((string)_data); break;
                case TDataType.BYTE_ARRAY:
                    writer.WriteStartArray();
                    // Written as numbers, so the bytes {1,2} become [1,2] and read back as a
                    // TARRAY of two INTs.
                    foreach (var b in (byte[])_data)
                        writer.WriteNumberValue(b);
                    writer.WriteEndArray();
                    break;
                case TDataType.TOBJECT:
                    var obj = (ITObject)_data;
                    writer.WriteStartObject();
                    foreach (var key in obj.getKeys())
                    {
                        writer.WritePropertyName(key);
                        obj.get(key).writeJson(writer);
                    }
                    writer.WriteEndObject();
                    break;
                case TDataType.TARRAY:
                    var arr = (ITArray)_data;
                    writer.WriteStartArray();
                    for (int i = 0; i < arr.size(); i++)
                        arr.get(i).writeJson(writer);
                    writer.WriteEndArray();
                    break;
            }
        }

        /// <summary>
        /// Parses JSON text into a value: whole numbers become INT, or LONG beyond int's range,
        /// other numbers DOUBLE.
        /// </summary>
        internal static TDataWrapper readJson(string json)
        {
            // fromJson finishes before the document is disposed and keeps only the strings,
            // numbers and bools it read.
            using (var doc = JsonDocument.Parse(json))
            {
                return fromJson(doc.RootElement);
            }
        }

        private static TDataWrapper fromJson(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var obj = TObject.newInstance();
                    foreach (var p in e.EnumerateObject())
                        obj.put(p.Name, fromJson(p.Value));
                    return new TDataWrapper(TDataType.TOBJECT, obj);
                case JsonValueKind.Array:
                    var arr = TArray.newInstance();
                    foreach (var item in e.EnumerateArray())
                        arr.add(fromJson(item));
                    return new TDataWrapper(TDataType.TARRAY, arr);
                case JsonValueKind.String:
                    return new TDataWrapper(TDataType.STRING, e.GetString());
                case JsonValueKind.Number:
                    int i;
                    long l;
                    // 42 becomes INT, 3000000000 becomes LONG, and 1.5 becomes DOUBLE.
                    if (e.TryGetInt32(out i))
                        return new TDataWrapper(TDataType.INT, i);
                    if (e.TryGetInt64(out l))
                        return new TDataWrapper(TDataType.LONG, l);
                    return new TDataWrapper(TDataType.DOUBLE, e.GetDouble());
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return new TDataWrapper(TDataType.BOOL, e.GetBoolean());
                default:
                    // JSON null, and any other kind of element, becomes NULL.
                    return new TDataWrapper(TDataType.NULL, null);
            }
        }
    }
}
