/*
 * Declares value layouts for the engine's records. A string is a bare pointer to UTF-16 text
 * wrapped in CXlsxString. A list is a table of untyped pointers with a count in CXlsxArray. Nested
 * records refer to each other either by pointer or by embedding by value.
 */
namespace XlsxCrt
{
	using System;

	// The engine's native structs, as the managed face reads them through pointers.
	public unsafe struct CXlsxString
	{
		/// <summary>
		/// Wrapping the single pointer in a struct lets records embed strings by value.
		/// </summary>
		public char* psz;
	}

	public unsafe struct CXlsxArray
	{
		/// <summary>
		/// pData points at nCount slots. Readers cast each slot to whatever record type the owning
		/// field holds.
		/// </summary>
		public void** pData;
		public uint nCount;
	}

	public unsafe struct tagBOOKINFO
	{
		public int hBook;
		public int hSheet;
		public CXlsxSheetData* pSheetDef;
		public int bReadMode;
		public int hBackUp;
		public int context;
		public CXlsxString strFontName;
		public int hDefWidth;
		public int hDefWidth2;
		public double dblDefHeight;
		public int bInitFormulaAnswer;
		public int bFullCalcOnLoad;
		/// <summary>
		/// These fixed buffers hold their text inside the struct rather than behind a pointer, so
		/// the struct's size includes them.
		/// </summary>
		public fixed char szFileName[260];
		public fixed char szPrimeFile[260];
	}

	public struct CXlsxSheetData
	{
		public IntPtr hSheet;
		public CXlsxArray varList;
	}

	public struct CXlsxVarNameDef
	{
		public CXlsxString strName;
		public int nCol;
		public int nRow;
	}

	public struct CT_Xstring
	{
		public CXlsxString strValue;
	}

	public unsafe struct CT_dataValidation
	{
		public CXlsxString strType;
		public CXlsxString strOperator;
		public CXlsxString strAllowBlank;
		public CXlsxString strShowInputMessage;
		public CXlsxString strShowErrorMessage;
		public CXlsxString strErrorTitle;
		public CXlsxString strError;
		public CXlsxString strPromptTitle;
		public CXlsxString strPrompt;
		public CXlsxString strSqref;
		public CT_Xstring* pFormula1;
		public CT_Xstring* pFormula2;
	}

	public struct CXlsxBase
	{
		public CXlsxArray items;
	}

	public struct CT_txBody
	{
		/// <summary>
		/// Records with child items embed CXlsxBase as _base and reach the children through its
		/// items array.
		/// </summary>
		public CXlsxBase _base;
	}

	public struct CT_p
	{
		public CXlsxBase _base;
	}

	public unsafe struct CT_r
	{
		public CXlsxBase _base;
		public CT_Xstring* pText;
	}

	public unsafe struct CXlsxDrawValue
	{
		public char* pText;
		public int nAlcV;
		public int nRot;
		public int nStyle;
		public CXlsxArray paragraphs;
		public CT_txBody* pTxBody;
	}

	public struct CXlsxDrawTxBody_p
	{
		public CXlsxString strAlign;
		/// <summary>
		/// Each paragraph lists its runs in this array, and the runs carry their own text and
		/// formatting.
		/// </summary>
		public CXlsxArray runs;
	}

	public struct CXlsxDrawTxBody_r
	{
		public CXlsxString strText;
		public CXlsxString strFontName;
		public CXlsxString strULine;
		public CXlsxString strColorRGB;
		public int nFontSize;
		public int nItalic;
		public int nBold;
		public int nThemeColor;
		public int nLumMod;
		public int nLumOff;
		public int nShade;
	}

	public struct CT_rgbColor
	{
		public CXlsxString strRgb;
	}

	public struct CColorDefine
	{
		public int type;
		public int themeNo;
		public int aiRGB;
		public int indexed;
		public double valTint;
	}

	public struct CFileIO
	{
		public IntPtr hFile;
	}
}
