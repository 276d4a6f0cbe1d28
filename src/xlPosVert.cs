/*
 * Vertical alignments, numbered 0 (Top) through 4 (Distributed).
 */
namespace XlsxCrt
{
	public enum xlPosVert
	{
		xPosVertTop = 0,
		xPosVertCenter,
		xPosVertBottom,
		xPosVertJustify,
		xPosVertDistributed
	}
}
