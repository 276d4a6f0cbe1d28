/*
 * Two box types with explicit values: Box 0 and Ltc 1.
 */
namespace XlsxCrt
{
	public enum xlBoxType
	{
		xBoxTypeBox = 0,
		xBoxTypeLtc = 1
	}
}
