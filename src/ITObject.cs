/*
 * Declares a map from string keys to typed values, the keyed counterpart of ITArray. Typed put
 * methods store a value under a key, and the matching typed get methods read it back. containsKey,
 * isNull, del and size manage entries. getKeys lists the keys so callers can iterate. The map
 * serialises to a ByteArray or to JSON.
 */
using System;

namespace taurus.client
{
/// <summary>
/// 键值对数据结构接口
/// </summary>
public interface ITObject
{
	bool containsKey(String key);

	bool getBool(String key);
	byte getByte(String key);
    /// <summary>
    /// Unlike ITArray, byte arrays here are plain byte[] rather than ByteArray.
    /// </summary>
    byte[] getByteArray(String key);
	TDataWrapper get(String key);
	double getDouble(String key);
	float getFloat(String key);
	int getInt(String key);
	String[] getKeys();
	long getLong(String key);
	ITArray getTArray(String key);
	ITObject getTObject(String key);
	short getShort(String key);
	String getString(String key);
	String getUtfString(String key);

	bool isNull(String key);

	void put(String key, TDataWrapper val);
	void putBool(String key, bool val);
	void putByte(String key, byte val);
    void putByteArray(String key, byte[] val);
	void putDouble(String key, double val);
	void putFloat(String key, float val);
	void putInt(String key, int val);
	void putLong(String key, long val);
	/// <summary>
	/// Stores an explicit null under the key, which isNull reports.
	/// </summary>
	void putNull(String key);
	void putTArray(String key, ITArray val);
	void putTObject(String key, ITObject val);
	void putShort(String key, short val);
	void putString(String key, String val);
	void putUtfString(String key, String val);

	void del(String key);

	int size();

	/// <summary>
	/// 将ITObject对象转二进制数组
	/// </summary>
	ByteArray toBinary();

	/// <summary>
	/// 将ITObject对象转Json字符串
	/// </summary>
	String toJson();
}
}
