/*
 * How a variable's value is written: cell mode replaces the cell, and text mode puts the value
 * into the cell's existing text.
 */
namespace XlsxCrt
{
	public enum xlVarInsertMode
	{
		xVarInsertModeCell = 0,
		xVarInsertModeText = 1
	}
}
