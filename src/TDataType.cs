/*
 * One-byte tags naming each value kind the typed containers hold.
 */
namespace taurus.client
{
public enum TDataType : byte
{
	/// <summary>
	/// Numbering starts at 0, so TOBJECT is 11.
	/// </summary>
	NULL,
	BOOL,
	BYTE,
	SHORT,
	INT,
	LONG,
	FLOAT,
	DOUBLE,
	STRING,
	BYTE_ARRAY,
    TARRAY,
    TOBJECT
}
}
