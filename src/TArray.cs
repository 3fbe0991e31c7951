/*
 * Holds an ordered list of typed values: each add method wraps its value in a TDataWrapper of the
 * matching type, and each getter reads it back through TDataWrapper.valueOf, which turns null data
 * into the default and converts between numeric types. Binary and JSON, in both directions, go
 * through TDataWrapper with this array wrapped as a TARRAY value, so the formats are defined in
 * one place. newFromBinary and newFromJson parse a whole value and throw when it is not an array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace taurus.client
{
    /// <summary>
    /// Positional data; getters on a bad index throw as List does.
    /// </summary>
    public class TArray : ITArray
    {
        /// <summary>
        /// Entries stay in insertion order; an index is a position in this list.
        /// </summary>
        private readonly List<TDataWrapper> _dataHolder = new List<TDataWrapper>();

        public static TArray newInstance()
        {
            return new TArray();
        }

        /// <summary>
        /// Reads one TARRAY value from the current position; throws if the value is of another type.
        /// </summary>
        public static TArray newFromBinary(ByteArray data)
        {
            // Reads from the buffer's current position and moves it past the value; a buffer
            // holding a TOBJECT is read whole before the throw.
            return TDataWrapper.readBinary(data).getObject() as TArray ?? throw new InvalidDataException("data is not a TArray");
        }

        /// <summary>
        /// Throws JsonException if the text is not a JSON array.
        /// </summary>
        public static TArray newFromJson(string json)
        {
            return TDataWrapper.readJson(json).getObject() as TArray ?? throw new JsonException("JSON text is not an array");
        }

        public void add(TDataWrapper val)
        {
            _dataHolder.Add(val);
        }

        public void addBool(bool val)
        {
            add(new TDataWrapper(TDataType.BOOL, val));
        }

        public void addByte(byte val)
        {
            add(new TDataWrapper(TDataType.BYTE, val));
        }

        public void addByteArray(ByteArray val)
        {
            // Stores val.bytes, not the ByteArray; getByteArray wraps the stored bytes in a new
            // ByteArray.
            add(new TDataWrapper(TDataType.BYTE_ARRAY, val.bytes));
        }

        public void addDouble(Double val)
        {
            add(new TDataWrapper(TDataType.DOUBLE, val));
        }

        public void addFloat(float val)
        {
            add(new TDataWrapper(TDataType.FLOAT, val));
        }

        public void addInt(int val)
        {
            add(new TDataWrapper(TDataType.INT, val));
        }

        public void addLong(long val)
        {
            add(new TDataWrapper(TDataType.LONG, val));
        }

        public void addNull()
        {
            add(new TDataWrapper(TDataType.NULL, null));
        }

        public void addTArray(ITArray val)
        {
            add(new TDataWrapper(TDataType.TARRAY, val));
        }

        public void addTObject(ITObject val)
        {
            add(new TDataWrapper(TDataType.TOBJECT, val));
        }

        public void addShort(short val)
        {
            add(new TDataWrapper(TDataType.SHORT, val));
        }

        public void addString(String val)
        {
            add(new TDataWrapper(TDataType.STRING, val));
        }

        public void addUtfString(String val)
        {
            // Same STRING type as addString, so either string getter reads it.
            add(new TDataWrapper(TDataType.STRING, val));
        }

        public bool getBool(int index)
        {
            // A NULL entry reads as false, since valueOf returns the default for null data.
            return TDataWrapper.valueOf<bool>(get(index));
        }

        public byte getByte(int index)
        {
            return TDataWrapper.valueOf<byte>(get(index));
        }

        public ByteArray getByteArray(int index)
        {
            return new ByteArray(TDataWrapper.valueOf<byte[]>(get(index)));
        }

        public double getDouble(int index)
        {
            return TDataWrapper.valueOf<double>(get(index));
        }

        public TDataWrapper get(int index)
        {
            return _dataHolder[index];
        }

        public float getFloat(int index)
        {
            return TDataWrapper.valueOf<float>(get(index));
        }

        public int getInt(int index)
        {
            // A value added with addShort(5) reads as 5 here; a DOUBLE 2.7 is converted to 3, and
            // a LONG outside int's range throws OverflowException.
            return TDataWrapper.valueOf<int>(get(index));
        }

        public long getLong(int index)
        {
            return TDataWrapper.valueOf<long>(get(index));
        }

        public ITArray getTArray(int index)
        {
            return TDataWrapper.valueOf<ITArray>(get(index));
        }

        public ITObject getTObject(int index)
        {
            return TDataWrapper.valueOf<ITObject>(get(index));
        }

        public short getShort(int index)
        {
            return TDataWrapper.valueOf<short>(get(index));
        }

        public String getString(int index)
        {
            // A non-string entry is converted with the invariant culture, so an INT 7 reads as
            // "7"; a NULL entry gives null.
            return TDataWrapper.valueOf<String>(get(index));
        }

        public String getUtfString(int index)
        {
            return TDataWrapper.valueOf<String>(get(index));
        }

        public bool isNull(int index)
        {
            // True only for an entry added with addNull or read as NULL; a bad index throws like
            // the getters.
            return get(index).getTypeId() == TDataType.NULL;
        }

        public void del(int index)
        {
            // Later entries shift down one place, so their indexes change.
            _dataHolder.RemoveAt(index);
        }

        public int size()
        {
            return _dataHolder.Count;
        }

        public ByteArray toBinary()
        {
            // More than 65535 entries makes writeBinary's checked count throw OverflowException.
            return new TDataWrapper(TDataType.TARRAY, this).toBinary();
        }

        public String toJson()
        {
            // Byte arrays come out as JSON arrays of numbers, so newFromJson reads them back as
            // TARRAY of INT.
            return new TDataWrapper(TDataType.TARRAY, this).toJson();
        }
    }
}
