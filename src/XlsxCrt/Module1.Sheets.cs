/*
 * Edits a workbook's sheet list and each sheet's view, page, print and break settings by changing
 * the XML of the workbook and sheet parts. Sheet-level calls find their sheet through pSheetData,
 * book-level ones through hBook. Adding or deleting a sheet keeps the workbook's position-based
 * attributes in step through MoveSheetIndex. Deleting also drops the sheet's part, its
 * relationship and its local defined names. View settings live on the first sheetView or
 * workbookView, which the setters create on demand, while the getters treat a missing element as
 * the default.
 */
namespace XlsxCrt
{
	using System;
	using System.Globalization;
	using System.Linq;
	using System.Xml.Linq;

	// Sheets: add, delete, name, view, page setup, breaks.
	internal static unsafe partial class Module1
	{
		public static int AddSheet(int hBook, int n, int pos, int type)
		{
			CXlsxBook book = Book(hBook);
			// Indexes at or after pos shift up by one before the sheet is inserted, so a defined
			// name or the active tab keeps pointing at the same sheet; a pos outside the list
			// shifts nothing.
			if (pos >= 0 && pos < book.m_Sheets.Count)
			{
				MoveSheetIndex(book, pos, 1);
			}
			book.AddSheet(pos);
			return 1;
		}

		public static int DeleteSheet(int hBook, int n, int bDelete)
		{
			CXlsxBook book = Book(hBook);
			// A book always keeps at least one sheet; deleting the last one, or an index out of
			// range, returns 0 and changes nothing.
			if (n < 0 || n >= book.m_Sheets.Count || book.m_Sheets.Count == 1)
			{
				return 0;
			}
			CXlsxSheet sheet = book.m_Sheets[n];
			// The relationship id is read before the sheet element is removed, because it locates
			// the workbook relationship to drop.
			string strId = (string)sheet.m_Elem.Attribute(CXlsxSheet.NS_R + "id");
			book.m_Package.GetRels(book.m_strWorkbook, false).Root.Elements().Where(e => (string)e.Attribute("Id") == strId).Remove();
			book.m_Package.Remove(CXlsxPackage.RelsName(sheet.m_strPart));
			book.m_Package.Remove(sheet.m_strPart);
			sheet.m_Elem.Remove();
			sheet.Release();
			book.m_Sheets.RemoveAt(n);
			XElement names = book.m_Workbook.Root.Element(CXlsxSheet.NS + "definedNames");
			if (names != null)
			{
				// Names local to the deleted sheet go before MoveSheetIndex runs; in the reverse
				// order, the names of sheet n+1 would first shift to n and then be removed as
				// well.
				names.Elements(CXlsxSheet.NS + "definedName").Where(e => (int?)e.Attribute("localSheetId") == n).Remove();
				if (!names.HasElements)
				{
					names.Remove();
				}
			}
			// Example: deleting sheet 1 of 3 turns localSheetId 2 into 1 and activeTab 2 into 1;
			// an activeTab of 1 stays 1 and now means the former sheet 2.
			MoveSheetIndex(book, n + 1, -1);
			// The clamp covers an active tab that was the last sheet; SetActiveTab also marks the
			// new active sheet's view as tabSelected.
			SetActiveTab(hBook, Math.Min(GetActiveTab(hBook), book.m_Sheets.Count - 1));
			book.m_bMoved = true;
			return 1;
		}

		// The workbook's sheet indexes (activeTab, firstSheet, localSheetId) from n on move by nDelta.
		static void MoveSheetIndex(CXlsxBook book, int n, int nDelta)
		{
			// Every attribute below the workbook root is matched by local name, so activeTab on
			// workbookView and localSheetId on definedName are both reached; indexes below n stay
			// as they are.
			foreach (XAttribute attr in book.m_Workbook.Root.Descendants().Attributes())
			{
				string strName = attr.Name.LocalName;
				if ((strName == "activeTab" || strName == "firstSheet" || strName == "localSheetId") && (int)attr >= n)
				{
					attr.Value = ((int)attr + nDelta).ToString();
				}
			}
		}

		public static int SetSheetName(CXlsxSheetData* pSheetData, char* psz)
		{
			CXlsxSheet sheet = Sheet(pSheetData);
			string strName = new string(psz);
			// A name needs 1 to 31 characters, none of []:*?/\, and must differ, ignoring case,
			// from every other sheet's name; the sheet itself is skipped, so changing only the
			// case of its own name passes.
			if (strName.Length < 1 || strName.Length > 31 || strName.IndexOfAny("[]:*?/\\".ToCharArray()) >= 0 || sheet.m_Book.m_Sheets.Any(s => s != sheet && string.Equals(s.Name, strName, StringComparison.OrdinalIgnoreCase)))
			{
				return 0;
			}
			sheet.m_Elem.SetAttributeValue("name", strName);
			return 1;
		}

		// The sheet's first sheetView; made when missing and bCreate.
		static XElement GetSheetView(CXlsxSheetData* pSheetData, bool bCreate)
		{
			XElement views = Sheet(pSheetData).GetElement("sheetViews", bCreate);
			if (bCreate && views.Element(CXlsxSheet.NS + "sheetView") == null)
			{
				views.Add(new XElement(CXlsxSheet.NS + "sheetView", new XAttribute("workbookViewId", "0")));
			}
			// With bCreate false, a missing sheetViews gives null rather than an exception.
			return views?.Element(CXlsxSheet.NS + "sheetView");
		}

		// A boolean attribute: null when absent.
		static bool? GetFlag(XElement elem, string strName)
		{
			string str = (string)elem?.Attribute(strName);
			// Only "1" or "true" reads as true; any other present value reads as false.
			return (str == null) ? null : (str == "1" || str == "true");
		}

		public static int GetTabSelected(CXlsxSheetData* pSheetData)
		{
			// A missing view or attribute counts as not selected.
			return (GetFlag(GetSheetView(pSheetData, false), "tabSelected") == true) ? 1 : 0;
		}

		public static int SetTabSelected(CXlsxSheetData* pSheetData, int v)
		{
			// Clearing removes the attribute instead of writing "0".
			GetSheetView(pSheetData, true).SetAttributeValue("tabSelected", (v == 0) ? null : "1");
			return 1;
		}

		// The workbook's first workbookView; made when missing and bCreate.
		static XElement GetBookView(CXlsxBook book, bool bCreate)
		{
			XElement views = GetChild(book.m_Workbook.Root, "bookViews", CXlsxBook.ORDER, bCreate);
			if (bCreate && views.Element(CXlsxSheet.NS + "workbookView") == null)
			{
				views.Add(new XElement(CXlsxSheet.NS + "workbookView"));
			}
			return views?.Element(CXlsxSheet.NS + "workbookView");
		}

		public static int GetActiveTab(int hBook)
		{
			return (int?)GetBookView(Book(hBook), false)?.Attribute("activeTab") ?? 0;
		}

		public static int SetActiveTab(int hBook, int n)
		{
			CXlsxBook book = Book(hBook);
			GetBookView(book, true).SetAttributeValue("activeTab", n);
			return SetTabSelected(book.m_Sheets[n].m_pData, 1);
		}

		public static int SetShowGridLines(CXlsxSheetData* pSheetData, int v)
		{
			// Only hiding writes "0"; showing removes the attribute, as grid lines show by
			// default.
			GetSheetView(pSheetData, true).SetAttributeValue("showGridLines", (v == 0) ? "0" : null);
			return 1;
		}

		public static int SetZoom(CXlsxSheetData* pSheetData, int zoom)
		{
			if (zoom < 10 || zoom > 400)
			{
				return 0;
			}
			GetSheetView(pSheetData, true).SetAttributeValue("zoomScale", zoom);
			return 1;
		}

		public static int GetShowZeros(CXlsxSheetData* pSheetData)
		{
			// Only an explicit false hides zeros; a missing view or attribute counts as showing
			// them.
			return (GetFlag(GetSheetView(pSheetData, false), "showZeros") == false) ? 0 : 1;
		}

		public static int IsSheetProtected(CXlsxSheetData* pSheetData)
		{
			XElement protection = Sheet(pSheetData).GetElement("sheetProtection", false);
			return (GetFlag(protection, "sheet") == true) ? 1 : 0;
		}

		public static int SetPageSetup(CXlsxSheetData* pSheetData, int paper, int scale, int orient, int order)
		{
			// -1 leaves a setting unchanged. The valid ranges are paper 1 to 118, scale 10 to 400,
			// orient 0 portrait or 1 landscape, and order 0 downThenOver or 1 overThenDown. Any
			// value outside these rejects the whole call before anything is written.
			if ((paper != -1 && (paper < 1 || paper > 118)) || (scale != -1 && (scale < 10 || scale > 400)) || orient < -1 || orient > 1 || order < -1 || order > 1)
			{
				return 0;
			}
			XElement setup = Sheet(pSheetData).GetElement("pageSetup", true);
			if (paper != -1)
			{
				setup.SetAttributeValue("paperSize", paper);
			}
			if (scale != -1)
			{
				setup.SetAttributeValue("scale", scale);
			}
			if (order != -1)
			{
				setup.SetAttributeValue("pageOrder", (order == 0) ? "downThenOver" : "overThenDown");
			}
			if (orient != -1)
			{
				setup.SetAttributeValue("orientation", (orient == 0) ? "portrait" : "landscape");
			}
			return 1;
		}

		public static int SetPageMargins(CXlsxSheetData* pSheetData, double l, double r, double t, double b, double h, double f)
		{
			double[] values = { l, r, t, b, h, f };
			// Any negative margin other than -1 rejects the call before any margin is written.
			if (values.Any(v => v < 0 && v != -1.0))
			{
				return 0;
			}
			XElement margins = Sheet(pSheetData).GetElement("pageMargins", true);
			string[] names = { "left", "right", "top", "bottom", "header", "footer" };
			double[] defaults = { 0.7, 0.7, 0.75, 0.75, 0.3, 0.3 };
			for (int i = 0; i < 6; i++)
			{
				// -1 keeps a margin that is already present and fills a missing one with its
				// default. Example: (-1, -1, 1.0, -1, -1, -1) on a sheet without margins gives
				// left 0.7, right 0.7, top 1.0, bottom 0.75, header 0.3, footer 0.3; the invariant
				// culture keeps "." as the decimal mark.
				if (values[i] != -1.0 || margins.Attribute(names[i]) == null)
				{
					margins.SetAttributeValue(names[i], ((values[i] == -1.0) ? defaults[i] : values[i]).ToString(CultureInfo.InvariantCulture));
				}
			}
			return 1;
		}

		public static int SetPrintCenter(CXlsxSheetData* pSheetData, int c)
		{
			if (c < 1 || c > 4)
			{
				return 0;
			}
			XElement options = Sheet(pSheetData).GetElement("printOptions", true);
			// c is 1 for horizontal, 2 for vertical, 3 for both and 4 for neither; a direction
			// that is not set has its attribute removed.
			options.SetAttributeValue("horizontalCentered", (c == 1 || c == 3) ? "1" : null);
			options.SetAttributeValue("verticalCentered", (c == 2 || c == 3) ? "1" : null);
			return 1;
		}

		public static int SetHeaderFooterMode(CXlsxSheetData* pSheetData, int mode)
		{
			XElement hf = Sheet(pSheetData).GetElement("headerFooter", true);
			// Bit 0 asks for a separate first-page header and footer, bit 1 for separate odd and
			// even ones; mode 3 sets both and 0 clears both.
			hf.SetAttributeValue("differentFirst", ((mode & 1) != 0) ? "1" : null);
			hf.SetAttributeValue("differentOddEven", ((mode & 2) != 0) ? "1" : null);
			return 1;
		}

		public static int SetRowBreak(CXlsxSheetData* pSheetData, int y, int bRemove)
		{
			// A row break spans up to MAX_COL, and a column break spans up to MAX_ROW.
			return SetBreak(Sheet(pSheetData), "rowBreaks", y, MAX_COL, bRemove);
		}

		public static int SetColBreak(CXlsxSheetData* pSheetData, int x, int bRemove)
		{
			return SetBreak(Sheet(pSheetData), "colBreaks", x, MAX_ROW, bRemove);
		}

		// Adds or removes the manual break n of rowBreaks or colBreaks, kept in order of id.
		static int SetBreak(CXlsxSheet sheet, string strName, int n, int nMax, int bRemove)
		{
			if (n <= 0)
			{
				return 0;
			}
			// Removing never creates the list; with no list there is nothing to remove, and the
			// call succeeds.
			XElement breaks = sheet.GetElement(strName, bRemove == 0);
			if (breaks == null)
			{
				return 1;
			}
			// The list is kept ascending by id, so the first id at or above n is either n itself
			// or the place to insert before. Example: with ids 5 and 10, adding 7 finds 10 and
			// goes before it, adding 12 finds none and is appended, and adding 10 changes nothing.
			XElement brk = breaks.Elements(CXlsxSheet.NS + "brk").FirstOrDefault(e => (int)e.Attribute("id") >= n);
			if (bRemove != 0)
			{
				if (brk != null && (int)brk.Attribute("id") == n)
				{
					brk.Remove();
				}
			}
			else if (brk == null || (int)brk.Attribute("id") != n)
			{
				// At most 1026 breaks are kept; adding past that returns 0.
				if (breaks.Elements(CXlsxSheet.NS + "brk").Count() >= 1026)
				{
					return 0;
				}
				XElement newBrk = new XElement(CXlsxSheet.NS + "brk", new XAttribute("id", n), new XAttribute("max", nMax), new XAttribute("man", "1"));
				if (brk == null)
				{
					breaks.Add(newBrk);
				}
				else
				{
					brk.AddBeforeSelf(newBrk);
				}
			}
			int nCount = breaks.Elements(CXlsxSheet.NS + "brk").Count();
			// An emptied list is removed rather than left with count 0; otherwise count and
			// manualBreakCount both take the number of brk children.
			if (nCount == 0)
			{
				breaks.Remove();
				return 1;
			}
			breaks.SetAttributeValue("count", nCount);
			breaks.SetAttributeValue("manualBreakCount", nCount);
			return 1;
		}

		static int BreakCount(CXlsxSheetData* pSheetData, string strName)
		{
			XElement breaks = Sheet(pSheetData).GetElement(strName, false);
			// A missing list counts as no breaks.
			return (breaks == null) ? 0 : breaks.Elements(CXlsxSheet.NS + "brk").Count();
		}

		public static int GetColBreakCount(CXlsxSheetData* pSheetData)
		{
			return BreakCount(pSheetData, "colBreaks");
		}

		public static int GetRowBreakCount(CXlsxSheetData* pSheetData)
		{
			return BreakCount(pSheetData, "rowBreaks");
		}
	}
}
