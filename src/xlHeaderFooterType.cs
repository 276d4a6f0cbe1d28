/*
 * Header-footer types: standard 0, first page 1, even page 2.
 */
namespace XlsxCrt
{
	public enum xlHeaderFooterType
	{
		xHeaderFooterUseStandard = 0,
		xHeaderFooterFirstPage = 1,
		xHeaderFooterEvenPage = 2
	}
}
