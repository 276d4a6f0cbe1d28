/*
 * Horizontal alignments, numbered consecutively from 0 (General) to 7 (Distributed).
 */
namespace XlsxCrt
{
	public enum xlPosHorz
	{
		xPosHorzGeneral = 0,
		xPosHorzLeft,
		xPosHorzCenter,
		xPosHorzRight,
		xPosHorzFill,
		xPosHorzJustify,
		xPosHorzCenterContinuous,
		xPosHorzDistributed
	}
}
