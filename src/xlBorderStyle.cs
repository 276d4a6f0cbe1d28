/*
 * Border line styles, numbered consecutively from 0 for None through 13 for SlantDashDot.
 */
namespace XlsxCrt
{
	public enum xlBorderStyle
	{
		xBorderStyleNone = 0,
		xBorderStyleThin,
		xBorderStyleMedium,
		xBorderStyleDashed,
		xBorderStyleDotted,
		xBorderStyleThick,
		xBorderStyleDouble,
		xBorderStyleHair,
		xBorderStyleMediumDashed,
		xBorderStyleDashDot,
		xBorderStyleMediumDashDot,
		xBorderStyleDashDotDot,
		xBorderStyleMediumDashDotDot,
		xBorderStyleSlantDashDot
	}
}
