/*
 * Fill pattern types, numbered consecutively from 0 (None) to 18 (Gray0625), so Solid is 1 and
 * Gray125 is 17.
 */
namespace XlsxCrt
{
	public enum xlPatternType
	{
		xPatternTypeNone = 0,
		xPatternTypeSolid,
		xPatternTypeMediumGray,
		xPatternTypeDarkGray,
		xPatternTypeLightGray,
		xPatternTypeDarkHorizontal,
		xPatternTypeDarkVertical,
		xPatternTypeDarkDown,
		xPatternTypeDarkUp,
		xPatternTypeDarkGrid,
		xPatternTypeDarkTrellis,
		xPatternTypeLightHorizontal,
		xPatternTypeLightVertical,
		xPatternTypeLightDown,
		xPatternTypeLightUp,
		xPatternTypeLightGrid,
		xPatternTypeLightTrellis,
		xPatternTypeGray125,
		xPatternTypeGray0625
	}
}
