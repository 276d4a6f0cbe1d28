/*
 * Names the cell attributes, numbered consecutively from 0: format, font, pattern, alignment,
 * joining, locking and the six border lines.
 */
namespace XlsxCrt
{
	public enum xlAttr
	{
		xAttrFormat = 0,
		xAttrFontName,
		xAttrFontHeight,
		xAttrFontColorFG,
		xAttrFontStyle,
		xAttrFontULine,
		xAttrPattern,
		xAttrPatternColorFG,
		xAttrPatternColorBG,
		xAttrAlignHorz,
		xAttrAlignVert,
		xAttrAlignRot,
		xAttrOverReturn,
		xAttrAlignFit,
		xAttrJoint,
		xAttrLocked,
		xAttrLineTop,
		xAttrLineBottom,
		xAttrLineLeft,
		xAttrLineRight,
		xAttrLineRightUp,
		xAttrLineLeftUp
	}
}
