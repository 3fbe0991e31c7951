/*
 * Declares a list of typed values addressed by integer index. Values go in through one add method
 * per type and come back by position through the matching get method. Nested ITArray and ITObject
 * values allow tree-shaped data. The whole list can be written out as a ByteArray or a JSON
 * string.
 */
using System;

namespace taurus.client
{
/// <summary>
/// 连表数据结构接口
/// </summary>
public interface ITArray
{
	void add(TDataWrapper val);
	void addBool(bool val);
	void addByte(byte val);
	void addByteArray(ByteArray val);
	void addDouble(Double val);
	void addFloat(float val);
	void addInt(int val);
	void addLong(long val);
	/// <summary>
	/// A null entry still takes an index; isNull tests that position.
	/// </summary>
	void addNull();
	void addTArray(ITArray val);
	void addTObject(ITObject val);
	void addShort(short val);
	void addString(String val);
	void addUtfString(String val);

	bool getBool(int index);
	byte getByte(int index);
	ByteArray getByteArray(int index);
	double getDouble(int index);
	/// <summary>
	/// Untyped counterpart of add, returning the wrapped value at the index.
	/// </summary>
	TDataWrapper get(int index);
	float getFloat(int index);
	int getInt(int index);
	long getLong(int index);
	ITArray getTArray(int index);
	ITObject getTObject(int index);
	short getShort(int index);
	String getString(int index);
	String getUtfString(int index);

	bool isNull(int index);
	void del(int index);

	int size();

	/// <summary>
	/// toBinary and toJson are the two ways to serialise the list.
	/// </summary>
	ByteArray toBinary();
	String toJson();
}
}
