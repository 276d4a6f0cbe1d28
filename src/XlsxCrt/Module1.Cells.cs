namespace XlsxCrt
{
	using System;
	using System.Xml.Linq;

	// Cells: values, formulas, variable names and shared strings.
	internal static unsafe partial class Module1
	{
		public static int m_nVarInsertMode;

		// The keyword that marks variable names in the books opened after it is set.
		public static string m_strKeyWord = "**";

		// Finds the variable names of a sheet as its book loads.
		public static void ScanVarNames(CXlsxSheet sheet)
		{
			foreach (XElement c in sheet.SheetData.Elements(CXlsxSheet.NS + "row").Elements(CXlsxSheet.NS + "c"))
			{
				string t = (string)c.Attribute("t");
				if (t != "s" && t != "inlineStr")
				{
					continue;
				}
				string str = sheet.GetCellText(c) ?? "";
				int x, y;
				CXlsxSheet.ParseCell((string)c.Attribute("r"), out x, out y);
				// A name is the keyword followed by letters, digits or '_', and the stored name
				// includes the keyword. With "**", the text "***x y" gives "**x": the match at 0
				// has no name character after it, so the search moves one char on.
				for (int i = str.IndexOf(m_strKeyWord, StringComparison.Ordinal); i >= 0; i = str.IndexOf(m_strKeyWord, i + 1, StringComparison.Ordinal))
				{
					int n = i + m_strKeyWord.Length;
					while (n < str.Length && (char.IsLetterOrDigit(str[n]) || str[n] == '_'))
					{
						n++;
					}
					if (n > i + m_strKeyWord.Length)
					{
						CXlsxVarNameDef* pVar = (CXlsxVarNameDef*)sheet.m_Book.Alloc((uint)sizeof(CXlsxVarNameDef));
						pVar->strName.psz = sheet.m_Book.Str(str.Substring(i, n - i));
						pVar->nCol = x;
						pVar->nRow = y;
						ArrayAdd(&sheet.m_pData->varList, pVar);
						// The search resumes after the name, so a keyword inside it is not matched
						// again.
						i = n - 1;
					}
				}
			}
		}

		// The cell of the first variable of that name; false when the sheet has none.
		public static bool FindVarName(CXlsxSheetData* pSheet, string strName, out int x, out int y)
		{
			x = -1;
			y = -1;
			for (uint i = 0; pSheet != null && i < pSheet->varList.nCount; i++)
			{
				CXlsxVarNameDef* pVar = (CXlsxVarNameDef*)pSheet->varList.pData[i];
				if (new string(pVar->strName.psz) == strName)
				{
					x = pVar->nCol;
					y = pVar->nRow;
					return true;
				}
			}
			return false;
		}

		// Writes to every cell of the range (sx -1: whole rows, sy -1: whole columns): t the cell type (null for a number,
		// "s" a shared string given as its text), strValue the value (null: none), strFormula the formula (null: none);
		// attr >= 0 the style. 0 when the book has no such style.
		public static int SetCells(CXlsxSheetData* pSheet, int sx, int sy, int ex, int ey, string t, string strValue, string strFormula, int attr)
		{
			CXlsxSheet sheet = Sheet(pSheet);
			CXlsxBook book = sheet.m_Book;
			// The style is checked before any cell is touched, so a bad index changes nothing.
			if (attr >= book.XfCount())
			{
				return 0;
			}
			WholeRange(ref sx, ref sy, ref ex, ref ey);
			for (int y = sy; y <= ey; y++)
			{
				for (int x = sx; x <= ex; x++)
				{
					XElement c = sheet.GetCell(y, x, true);
					string strType = t;
					string strV = strValue;
					// Text mode applies only to values. A write with a formula sets the cell as
					// given.
					if (m_nVarInsertMode == (int)xlVarInsertMode.xVarInsertModeText && strFormula == null)
					{
						string strText = VarText(sheet, c, x, y, strValue);
						if (strText != null)
						{
							strType = "s";
							strV = strText;
						}
					}
					// A formula that goes leaves the calcChain stale.
					if (c.Element(CXlsxSheet.NS + "f") != null)
					{
						book.m_bMoved = true;
					}
					// The old value, formula, inline string and type are removed, so no earlier
					// content survives the rewrite.
					c.RemoveNodes();
					c.Attributes("t").Remove();
					if (attr >= 0)
					{
						c.SetAttributeValue("s", attr);
					}
					if (strType == "s")
					{
						// Empty shared text is written as no value, and the cell keeps only its
						// style.
						if (strV.Length == 0)
						{
							continue;
						}
						strV = book.AddString(strV).ToString();
					}
					if (strType != null)
					{
						c.SetAttributeValue("t", strType);
					}
					if (strFormula != null)
					{
						c.Add(new XElement(CXlsxSheet.NS + "f", strFormula));
					}
					if (strV != null)
					{
						c.Add(new XElement(CXlsxSheet.NS + "v", strV));
					}
				}
			}
			return 1;
		}

		// Text mode: the cell's text with the first variable name of the cell it still holds replaced by strValue; null when none.
		static string VarText(CXlsxSheet sheet, XElement c, int x, int y, string strValue)
		{
			string str = sheet.GetCellText(c) ?? "";
			for (uint i = 0; i < sheet.m_pData->varList.nCount; i++)
			{
				CXlsxVarNameDef* pVar = (CXlsxVarNameDef*)sheet.m_pData->varList.pData[i];
				string strName = new string(pVar->strName.psz);
				int n = str.IndexOf(strName, StringComparison.Ordinal);
				// Only a name recorded at this cell counts, and only while the cell text still
				// holds it. The first occurrence is the one replaced.
				if (pVar->nCol == x && pVar->nRow == y && n >= 0)
				{
					return str.Substring(0, n) + strValue + str.Substring(n + strName.Length);
				}
			}
			return null;
		}

		public static int SetKeyWord(char* psz)
		{
			m_strKeyWord = new string(psz);
			return 1;
		}

		public static int GetSharedStringCount(int hBook)
		{
			return Book(hBook).m_Strings.Count;
		}

		public static char* GetSharedString(int hBook, int i)
		{
			CXlsxBook book = Book(hBook);
			// An out-of-range i gives null. Otherwise the text stays valid until the book is
			// released.
			return book.Str(book.GetString(i));
		}
	}
}
