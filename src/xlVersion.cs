/*
 * Target versions; NewBook writes AppVersion 14.0300 for xVersion2010 and 12.0000 otherwise.
 */
namespace XlsxCrt
{
	public enum xlVersion
	{
		xVersion2007 = 0,
		xVersion2010
	}
}
