/*
 * Font style bits that can be combined: Normal is 0, and Bold|Italic is 3.
 */
namespace XlsxCrt
{
	[System.Flags]
	public enum xlFontStyle
	{
		xFontStyleNormal = 0,
		xFontStyleItalic = 1,
		xFontStyleBold = 2,
		xFontStyleStrike = 4
	}
}
