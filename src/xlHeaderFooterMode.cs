/*
 * Header-footer modes 0 to 3; Both's value of 3 equals FirstPage plus OddEven.
 */
namespace XlsxCrt
{
	public enum xlHeaderFooterMode
	{
		xHeaderFooterModeNormal = 0,
		xHeaderFooterModeFirstPage = 1,
		xHeaderFooterModeOddEven = 2,
		xHeaderFooterModeBoth = 3
	}
}
