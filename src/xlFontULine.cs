/*
 * Underline kinds, numbered 0 for None through 4 for DoubleAccounting.
 */
namespace XlsxCrt
{
	public enum xlFontULine
	{
		xFontULineNone = 0,
		xFontULineSingle,
		xFontULineDouble,
		xFontULineSingleAccounting,
		xFontULineDoubleAccounting
	}
}
