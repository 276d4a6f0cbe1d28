/*
 * Named colors packed as 0xRRGGBB integers, with red in the high byte.
 */
namespace XlsxCrt
{
	public enum xlColor
	{
		xColorBlack = 0x000000,
		xColorWhite = 0xFFFFFF,
		xColorRed = 0xFF0000,
		xColorGreen = 0x00FF00,
		xColorBlue = 0x0000FF,
		xColorYellow = 0xFFFF00,
		xColorMagenta = 0xFF00FF,
		xColorCyan = 0x00FFFF
	}
}
