/*
 * Represents one worksheet as its part's XDocument plus a native CXlsxSheetData block whose hSheet
 * is a GCHandle back to this object, so Module1 can reach the sheet from the block; Release frees
 * both. GetRow and GetCell find or insert rows and cells in sheetData, keeping rows ordered by r
 * and cells by column. The static ColName, CellName and ParseCell convert between 0-based indexes
 * and A1 names.
 */
namespace XlsxCrt
{
	using System;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Xml.Linq;

	// A worksheet of the book: its part's XML, and the native CXlsxSheetData the managed face keeps.
	internal unsafe class CXlsxSheet
	{
		public static readonly XNamespace NS = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
		public static readonly XNamespace NS_R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

		// CT_Worksheet's children in schema order.
		public static readonly string[] ORDER = { "sheetPr", "dimension", "sheetViews", "sheetFormatPr", "cols", "sheetData", "sheetCalcPr", "sheetProtection", "protectedRanges", "scenarios", "autoFilter", "sortState", "dataConsolidate", "customSheetViews", "mergeCells", "phoneticPr", "conditionalFormatting", "dataValidations", "hyperlinks", "printOptions", "pageMargins", "pageSetup", "headerFooter", "rowBreaks", "colBreaks", "customProperties", "cellWatches", "ignoredErrors", "smartTags", "drawing", "legacyDrawing", "legacyDrawingHF", "drawingHF", "picture", "oleObjects", "controls", "webPublishItems", "tableParts", "extLst" };

		public const string EMPTY_XML = "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><dimension ref=\"A1\"/><sheetViews><sheetView workbookViewId=\"0\"/></sheetViews><sheetFormatPr defaultRowHeight=\"15\"/><sheetData/><pageMargins left=\"0.7\" right=\"0.7\" top=\"0.75\" bottom=\"0.75\" header=\"0.3\" footer=\"0.3\"/></worksheet>";

		public CXlsxBook m_Book;
		public XElement m_Elem;
		public string m_strPart;
		public XDocument m_Doc;
		public CXlsxSheetData* m_pData;
		public int m_bChangeRef;

		public CXlsxSheet(CXlsxBook book, XElement elem, string strPart)
		{
			this.m_Book = book;
			this.m_Elem = elem;
			this.m_strPart = strPart;
			this.m_Doc = book.m_Package.GetXml(strPart);
			this.m_pData = (CXlsxSheetData*)Module1.MemAlloc((uint)sizeof(CXlsxSheetData));
			// The handle keeps this object alive until Release frees it.
			this.m_pData->hSheet = GCHandle.ToIntPtr(GCHandle.Alloc(this));
		}

		/// <summary>
		/// Also frees the variable list data. m_pData is set to null, so a second call does
		/// nothing.
		/// </summary>
		public void Release()
		{
			if (this.m_pData != null)
			{
				GCHandle.FromIntPtr(this.m_pData->hSheet).Free();
				Module1.MemFree(this.m_pData->varList.pData);
				Module1.MemFree(this.m_pData);
				this.m_pData = null;
			}
		}

		public string Name
		{
			get { return (string)this.m_Elem.Attribute("name"); }
		}

		public XElement Root
		{
			get { return this.m_Doc.Root; }
		}

		public XElement SheetData
		{
			get { return this.GetElement("sheetData", true); }
		}

		// The child of the worksheet of that name; made in its schema place when bCreate.
		public XElement GetElement(string strName, bool bCreate)
		{
			return Module1.GetChild(this.Root, strName, ORDER, bCreate);
		}

		/// <summary>
		/// Finds row y (r = y + 1) or, with bCreate, inserts it in order. When the last row is
		/// below y the scan is skipped and the new row goes after it, so appending is cheap;
		/// otherwise the scan stops at the first row past y. For example, with rows r=1 and r=5 and
		/// y=2, the new r=3 row goes after r=1.
		/// </summary>
		public XElement GetRow(int y, bool bCreate)
		{
			XElement sheetData = this.SheetData;
			XElement after = sheetData.LastNode as XElement;
			if (after == null || (int)after.Attribute("r") - 1 >= y)
			{
				after = null;
			}
			foreach (XElement row in (after == null) ? sheetData.Elements(NS + "row") : Enumerable.Empty<XElement>())
			{
				int r = (int)row.Attribute("r") - 1;
				if (r == y)
				{
					return row;
				}
				if (r > y)
				{
					break;
				}
				after = row;
			}
			if (!bCreate)
			{
				return null;
			}
			XElement newRow = new XElement(NS + "row", new XAttribute("r", y + 1));
			if (after == null)
			{
				sheetData.AddFirst(newRow);
			}
			else
			{
				after.AddAfterSelf(newRow);
			}
			return newRow;
		}

		/// <summary>
		/// Searches the row's cells by column in the same way, parsing each r. A new cell's r comes
		/// from CellName, so x 2, y 4 gives "C5".
		/// </summary>
		public XElement GetCell(int y, int x, bool bCreate)
		{
			XElement row = this.GetRow(y, bCreate);
			if (row == null)
			{
				return null;
			}
			int lx, ly;
			XElement after = row.LastNode as XElement;
			if (after == null || !ParseCell((string)after.Attribute("r"), out lx, out ly) || lx >= x)
			{
				after = null;
			}
			foreach (XElement c in (after == null) ? row.Elements(NS + "c") : Enumerable.Empty<XElement>())
			{
				int cx, cy;
				ParseCell((string)c.Attribute("r"), out cx, out cy);
				if (cx == x)
				{
					return c;
				}
				if (cx > x)
				{
					break;
				}
				after = c;
			}
			if (!bCreate)
			{
				return null;
			}
			XElement cell = new XElement(NS + "c", new XAttribute("r", CellName(x, y)));
			if (after == null)
			{
				row.AddFirst(cell);
			}
			else
			{
				after.AddAfterSelf(cell);
			}
			return cell;
		}

		/// <summary>
		/// Bijective base 26: 0 gives A, 25 gives Z, 26 gives AA, 701 gives ZZ and 702 gives AAA.
		/// </summary>
		public static string ColName(int x)
		{
			string str = "";
			for (x++; x > 0; x = (x - 1) / 26)
			{
				str = (char)('A' + (x - 1) % 26) + str;
			}
			return str;
		}

		public static string CellName(int x, int y)
		{
			return ColName(x) + (y + 1);
		}

		// "B3" (with or without '$') to 0-based column and row; false when it is no cell address.
		public static bool ParseCell(string str, out int x, out int y)
		{
			int i = 0;
			x = -1;
			y = -1;
			if (str == null)
			{
				return false;
			}
			str = str.Replace("$", "");
			int col = 0;
			while (i < str.Length && char.IsAsciiLetter(str[i]))
			{
				col = col * 26 + (char.ToUpperInvariant(str[i]) - 'A' + 1);
				i++;
				// Stops at once past 16384, which also keeps col from overflowing on long letter
				// runs.
				if (col > 16384)
				{
					return false;
				}
			}
			int row;
			// Requires letters then digits only, with the row from 1 to 1048576. The digit check
			// refuses forms such as "A+1" or "A 1" that int.TryParse alone would accept. "$b$3"
			// gives x 1, y 2.
			if (i == 0 || i == str.Length || !int.TryParse(str.Substring(i), out row) || !char.IsAsciiDigit(str[i]) || row < 1 || row > 1048576)
			{
				return false;
			}
			x = col - 1;
			y = row - 1;
			return true;
		}

		// The cell's text: a shared string, an inline string or the value as written.
		public string GetCellText(XElement c)
		{
			string t = (string)c.Attribute("t");
			if (t == "s")
			{
				// An index outside m_Strings gives null through GetString.
				return this.m_Book.GetString((int)c.Element(NS + "v"));
			}
			if (t == "inlineStr")
			{
				XElement isElem = c.Element(NS + "is");
				return (isElem == null) ? null : string.Concat(isElem.Descendants(NS + "t").Select(e => e.Value));
			}
			XElement v = c.Element(NS + "v");
			return (v == null) ? null : v.Value;
		}

		// <dimension> from the cells the sheet holds.
		public void UpdateDimension()
		{
			XElement dim = this.GetElement("dimension", false);
			// A sheet without <dimension> gets none added.
			if (dim == null)
			{
				return;
			}
			// Takes the bounding box of the cell references that parse: an empty sheet gives "A1",
			// a single cell gives its name such as "B2", and otherwise a range such as "A1:D9".
			int sx = int.MaxValue, sy = int.MaxValue, ex = -1, ey = -1;
			foreach (XElement c in this.SheetData.Elements(NS + "row").Elements(NS + "c"))
			{
				int x, y;
				if (ParseCell((string)c.Attribute("r"), out x, out y))
				{
					sx = Math.Min(sx, x);
					sy = Math.Min(sy, y);
					ex = Math.Max(ex, x);
					ey = Math.Max(ey, y);
				}
			}
			string strRef = (ex < 0) ? "A1" : ((sx == ex && sy == ey) ? CellName(sx, sy) : CellName(sx, sy) + ":" + CellName(ex, ey));
			// Written only when it differs, so an unchanged reference leaves the XML as it is.
			if ((string)dim.Attribute("ref") != strRef)
			{
				dim.SetAttributeValue("ref", strRef);
			}
		}
	}
}
