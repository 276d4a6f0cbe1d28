/*
 * Text turn settings with explicit, non-sequential values: 0, 90, 180 and 255.
 */
namespace XlsxCrt
{
	public enum xlPosTurn
	{
		xPosTurnNone = 0,
		xPosTurnVertical = 255,
		xPosTurnLeft90 = 90,
		xPosTurnRight90 = 180
	}
}
