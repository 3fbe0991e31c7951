/*
 * Holds named values, each wrapped in a TDataWrapper that carries its type id, in an ordered
 * dictionary so keys come back in insertion order. The typed put methods wrap a value with the
 * matching TDataType and store it through put. The typed get methods look the wrapper up through
 * get and hand it to TDataWrapper.valueOf for conversion. Serialization also goes through
 * TDataWrapper: toBinary and toJson wrap the object itself as a TOBJECT value, and newFromBinary
 * and newFromJson read one value back and require it to be a TObject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace taurus.client
{
    /// <summary>
    /// Key-value data; entries keep insertion order, also after del.
    /// </summary>
    public class TObject : ITObject
    {
        /// <summary>
        /// Every entry goes through this map. A later put of the same key replaces the wrapper in
        /// place, so the key keeps its first position in getKeys.
        /// </summary>
        private readonly OrderedDictionary<string, TDataWrapper> _dataHolder = new OrderedDictionary<string, TDataWrapper>();

        public static TObject newInstance()
        {
            return new TObject();
        }

        /// <summary>
        /// Reads one TOBJECT value from the current position; throws if the value is of another type.
        /// </summary>
        public static TObject newFromBinary(ByteArray data)
        {
            // The as cast turns any value that is not a TObject into null, including another
            // ITObject implementation, and the ?? turns that null into the exception.
            return TDataWrapper.readBinary(data).getObject() as TObject ?? throw new InvalidDataException("data is not a TObject");
        }

        /// <summary>
        /// Throws JsonException if the text is not a JSON object.
        /// </summary>
        public static TObject newFromJson(string json)
        {
            // A top-level array, string or number in the text fails the same cast and throws.
            return TDataWrapper.readJson(json).getObject() as TObject ?? throw new JsonException("JSON text is not an object");
        }

        public bool containsKey(String key)
        {
            return _dataHolder.ContainsKey(key);
        }

        public TDataWrapper get(String key)
        {
            // TryGetValue leaves val null for a missing key, so get returns null instead of
            // throwing; isNull tests for that null and the typed getters pass it on to
            // TDataWrapper.valueOf.
            TDataWrapper val;
            _dataHolder.TryGetValue(key, out val);
            return val;
        }

        public bool getBool(String key)
        {
            return TDataWrapper.valueOf<bool>(get(key));
        }

        public byte getByte(String key)
        {
            return TDataWrapper.valueOf<byte>(get(key));
        }

        public byte[] getByteArray(String key)
        {
            return TDataWrapper.valueOf<byte[]>(get(key));
        }

        public double getDouble(String key)
        {
            return TDataWrapper.valueOf<double>(get(key));
        }

        public float getFloat(String key)
        {
            return TDataWrapper.valueOf<float>(get(key));
        }

        public int getInt(String key)
        {
            return TDataWrapper.valueOf<int>(get(key));
        }

        public String[] getKeys()
        {
            // ToArray copies the keys, so a caller may del entries while looping over the result.
            return _dataHolder.Keys.ToArray();
        }

        public long getLong(String key)
        {
            return TDataWrapper.valueOf<long>(get(key));
        }

        public ITArray getTArray(String key)
        {
            return TDataWrapper.valueOf<ITArray>(get(key));
        }

        public ITObject getTObject(String key)
        {
            return TDataWrapper.valueOf<ITObject>(get(key));
        }

        public short getShort(String key)
        {
            return TDataWrapper.valueOf<short>(get(key));
        }

        public String getString(String key)
        {
            return TDataWrapper.valueOf<String>(get(key));
        }

        public String getUtfString(String key)
        {
            // Reads the same STRING entry as getString; both names store and read one type.
            return TDataWrapper.valueOf<String>(get(key));
        }

        /// <summary>
        /// True for a key stored with putNull, and for a missing key.
        /// </summary>
        public bool isNull(String key)
        {
            var val = get(key);
            return val == null || val.getTypeId() == TDataType.NULL;
        }

        public void put(String key, TDataWrapper val)
        {
            // Replaces any entry under the key whatever its type. A null val is stored as given:
            // containsKey is then true while get returns null, which isNull reports as null.
            _dataHolder[key] = val;
        }

        public void putBool(String key, bool val)
        {
            put(key, new TDataWrapper(TDataType.BOOL, val));
        }

        public void putByte(String key, byte val)
        {
            put(key, new TDataWrapper(TDataType.BYTE, val));
        }

        public void putByteArray(String key, byte[] val)
        {
            put(key, new TDataWrapper(TDataType.BYTE_ARRAY, val));
        }

        public void putDouble(String key, double val)
        {
            put(key, new TDataWrapper(TDataType.DOUBLE, val));
        }

        public void putFloat(String key, float val)
        {
            put(key, new TDataWrapper(TDataType.FLOAT, val));
        }

        public void putInt(String key, int val)
        {
            put(key, new TDataWrapper(TDataType.INT, val));
        }

        public void putLong(String key, long val)
        {
            put(key, new TDataWrapper(TDataType.LONG, val));
        }

        public void putNull(String key)
        {
            // A NULL-typed wrapper keeps the key present for containsKey and getKeys, unlike del,
            // which removes it.
            put(key, new TDataWrapper(TDataType.NULL, null));
        }

        public void putTArray(String key, ITArray val)
        {
            put(key, new TDataWrapper(TDataType.TARRAY, val));
        }

        public void putTObject(String key, ITObject val)
        {
            put(key, new TDataWrapper(TDataType.TOBJECT, val));
        }

        public void putShort(String key, short val)
        {
            put(key, new TDataWrapper(TDataType.SHORT, val));
        }

        public void putString(String key, String val)
        {
            put(key, new TDataWrapper(TDataType.STRING, val));
        }

        public void putUtfString(String key, String val)
        {
            // Same STRING type as putString, so nothing in the stored entry tells which of the two
            // wrote it.
            put(key, new TDataWrapper(TDataType.STRING, val));
        }

        public void del(String key)
        {
            // A missing key is ignored; the remaining entries keep their order.
            _dataHolder.Remove(key);
        }

        public int size()
        {
            return _dataHolder.Count;
        }

        public ByteArray toBinary()
        {
            // Wrapping this object as a TOBJECT value lets the same TDataWrapper code write a
            // top-level object as it writes a nested one.
            return new TDataWrapper(TDataType.TOBJECT, this).toBinary();
        }

        public String toJson()
        {
            return new TDataWrapper(TDataType.TOBJECT, this).toJson();
        }
    }
}
