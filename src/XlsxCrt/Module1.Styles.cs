/*
 * Sets cell formatting by copy, change and reuse. For each distinct xf index found on a range's
 * cells, ChangeXf copies that cellXfs entry and applies a change, and StyleIndex then returns the
 * index of an equal entry or appends the copy. ChangeItem does the same one level down for the
 * xf's font, fill or border. StyleKey decides what counts as equal while ignoring the order of
 * attributes and children, so repeated edits reuse entries instead of growing the lists. Alongside
 * these sit palette lookups and conversions, style and merge counts, the default font, row heights
 * and merged ranges.
 */
namespace XlsxCrt
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml.Linq;

	// Styles: default font, style figures, merged cells, palette.
	internal static unsafe partial class Module1
	{
		// CT_Stylesheet's children in schema order; the order the engine keeps in fonts, xfs, borders and patternFills.
		static readonly string[] STYLE_ORDER = { "numFmts", "fonts", "fills", "borders", "cellStyleXfs", "cellXfs", "cellStyles", "dxfs", "tableStyles", "colors", "extLst" };
		/// <summary>
		/// Child orders for a font, an xf, a border and a patternFill, passed to GetChild when a
		/// child is added.
		/// </summary>
		static readonly string[] FONT_ORDER = { "b", "i", "strike", "condense", "extend", "outline", "shadow", "u", "vertAlign", "sz", "color", "name", "family", "charset", "scheme" };
		static readonly string[] XF_ORDER = { "alignment", "protection", "extLst" };
		static readonly string[] BORDER_ORDER = { "left", "right", "top", "bottom", "diagonal", "vertical", "horizontal" };
		static readonly string[] FILL_ORDER = { "fgColor", "bgColor" };

		/// <summary>
		/// These tables map a numeric argument to its attribute value by index, so PATTERNS[1] is
		/// "solid"; ULINES[0] is null and means no underline.
		/// </summary>
		static readonly string[] PATTERNS = { "none", "solid", "mediumGray", "darkGray", "lightGray", "darkHorizontal", "darkVertical", "darkDown", "darkUp", "darkGrid", "darkTrellis", "lightHorizontal", "lightVertical", "lightDown", "lightUp", "lightGrid", "lightTrellis", "gray125", "gray0625" };
		static readonly string[] BORDER_STYLES = { "none", "thin", "medium", "dashed", "dotted", "thick", "double", "hair", "mediumDashed", "dashDot", "mediumDashDot", "dashDotDot", "mediumDashDotDot", "slantDashDot" };
		static readonly string[] HORZ = { "general", "left", "center", "right", "fill", "justify", "centerContinuous", "distributed" };
		static readonly string[] VERT = { "top", "center", "bottom", "justify", "distributed" };
		static readonly string[] ULINES = { null, "single", "double", "singleAccounting", "doubleAccounting" };

		// The default palette (indexedColors) as 0xRRGGBB.
		static readonly uint[] PALETTE =
		{
			0x000000, 0xFFFFFF, 0xFF0000, 0x00FF00, 0x0000FF, 0xFFFF00, 0xFF00FF, 0x00FFFF,
			0x000000, 0xFFFFFF, 0xFF0000, 0x00FF00, 0x0000FF, 0xFFFF00, 0xFF00FF, 0x00FFFF,
			0x800000, 0x008000, 0x000080, 0x808000, 0x800080, 0x008080, 0xC0C0C0, 0x808080,
			0x9999FF, 0x993366, 0xFFFFCC, 0xCCFFFF, 0x660066, 0xFF8080, 0x0066CC, 0xCCCCFF,
			0x000080, 0xFF00FF, 0xFFFF00, 0x00FFFF, 0x800080, 0x800000, 0x008080, 0x0000FF,
			0x00CCFF, 0xCCFFFF, 0xCCFFCC, 0xFFFF99, 0x99CCFF, 0xFF99CC, 0xCC99FF, 0xFFCC99,
			0x3366FF, 0x33CCCC, 0x99CC00, 0xFFCC00, 0xFF9900, 0xFF6600, 0x666699, 0x969696,
			0x003366, 0x339966, 0x003300, 0x333300, 0x993300, 0x993366, 0x333399, 0x333333
		};

		public static int SetDefaultFont(int hBook, char* pszName, double dblPoint)
		{
			// The first font of the fonts list is the one changed; First throws if the list is
			// empty.
			XElement font = StyleList(Book(hBook), "fonts").Elements().First();
			if (pszName != null)
			{
				GetChild(font, "name", FONT_ORDER, true).SetAttributeValue("val", new string(pszName));
				// Dropping scheme keeps the font from being tied to a theme font in place of the
				// name set here.
				font.Elements(CXlsxSheet.NS + "scheme").Remove();
			}
			// A size of 0 leaves the current size.
			if (dblPoint != 0.0)
			{
				GetChild(font, "sz", FONT_ORDER, true).SetAttributeValue("val", dblPoint);
			}
			return 1;
		}

		public static int SetRowHeight(CXlsxSheetData* pSheetData, int y, double dblHeight)
		{
			CXlsxSheet sheet = Sheet(pSheetData);
			// A negative y sets the sheet's default row height; otherwise the row is made where
			// missing and marked customHeight.
			if (y < 0)
			{
				sheet.GetElement("sheetFormatPr", true).SetAttributeValue("defaultRowHeight", dblHeight);
			}
			else
			{
				XElement row = sheet.GetRow(y, true);
				row.SetAttributeValue("ht", dblHeight);
				row.SetAttributeValue("customHeight", 1);
			}
			return 1;
		}

		public static int GetXfCount(int hBook)
		{
			return Book(hBook).XfCount();
		}

		public static int GetNumFmtCount(int hBook)
		{
			XElement numFmts = Book(hBook).m_Styles.Root.Element(CXlsxSheet.NS + "numFmts");
			return (numFmts == null) ? 0 : numFmts.Elements(CXlsxSheet.NS + "numFmt").Count();
		}

		public static int GetFontCount(int hBook)
		{
			return StyleList(Book(hBook), "fonts").Elements(CXlsxSheet.NS + "font").Count();
		}

		public static int GetColXf(CXlsxSheetData* pSheetData, int x)
		{
			XElement cols = Sheet(pSheetData).GetElement("cols", false);
			if (cols != null)
			{
				foreach (XElement col in cols.Elements(CXlsxSheet.NS + "col"))
				{
					// x is zero-based while min and max are one-based, hence x + 1, so x 0 matches
					// a col with min 1. The first range that holds the column wins, and a missing
					// style or cols list gives xf 0.
					if ((int)col.Attribute("min") <= x + 1 && x + 1 <= (int)col.Attribute("max"))
					{
						return (int?)col.Attribute("style") ?? 0;
					}
				}
			}
			return 0;
		}

		public static int GetMergeCount(CXlsxSheetData* pSheetData)
		{
			XElement mergeCells = Sheet(pSheetData).GetElement("mergeCells", false);
			return (mergeCells == null) ? 0 : mergeCells.Elements(CXlsxSheet.NS + "mergeCell").Count();
		}

		// The book's own palette: styles colors/indexedColors, null when none.
		static XElement IndexedColors(CXlsxBook book)
		{
			XElement colors = book.m_Styles.Root.Element(CXlsxSheet.NS + "colors");
			return (colors == null) ? null : colors.Element(CXlsxSheet.NS + "indexedColors");
		}

		public static int GetPaletteCount(int hBook)
		{
			XElement indexedColors = IndexedColors(Book(hBook));
			return (indexedColors == null) ? 0 : indexedColors.Elements(CXlsxSheet.NS + "rgbColor").Count();
		}

		public static CT_rgbColor* GetPaletteColor(int hBook, int i)
		{
			CXlsxBook book = Book(hBook);
			XElement indexedColors = IndexedColors(book);
			// Entries of the book's own palette come first; when it has none at i, the built-in
			// PALETTE is used.
			XElement rgbColor = (indexedColors == null || i < 0) ? null : indexedColors.Elements(CXlsxSheet.NS + "rgbColor").ElementAtOrDefault(i);
			if (rgbColor == null && (i < 0 || i >= PALETTE.Length))
			{
				return null;
			}
			CT_rgbColor* pColor = (CT_rgbColor*)book.Alloc((uint)sizeof(CT_rgbColor));
			// A built-in entry becomes an ARGB string with opaque alpha, so 0xFF0000 gives
			// "FFFF0000". The struct and the string are allocated through the book.
			pColor->strRgb.psz = book.Str((rgbColor != null) ? (string)rgbColor.Attribute("rgb") : "FF" + PALETTE[i].ToString("X6"));
			return pColor;
		}

		public static uint hexToUint(char* psz)
		{
			// Reads the string as base-16 digits; a null pointer gives 0.
			return (psz == null) ? 0 : Convert.ToUInt32(new string(psz), 16);
		}

		public static uint GetPal(int i)
		{
			if (i < 0 || i >= PALETTE.Length)
			{
				return 0;
			}
			uint rgb = PALETTE[i];
			// Swaps red and blue, so 0x0066CC becomes 0xCC6600.
			return ((rgb >> 16) & 0xff) | (rgb & 0xff00) | ((rgb & 0xff) << 16);
		}

		public static int GetFontHeight(int point)
		{
			// Converts points to pixels at 96 per inch, rounded: 11 points gives 14.67 + 0.5, so
			// 15.
			return (int)((point * 96.0) / 72.0 + 0.5);
		}

		// The style store: the list strName of the styleSheet (made in its schema place).
		static XElement StyleList(CXlsxBook book, string strName)
		{
			return GetChild(book.m_Styles.Root, strName, STYLE_ORDER, true);
		}

		// A style item's content regardless of the order of its attributes and children.
		static string StyleKey(XElement elem)
		{
			// Namespace declarations are skipped, attributes are sorted by name and child keys are
			// sorted ordinally. So <font><b/><sz val="11"/></font> and the same children in
			// reverse order give the same key.
			return elem.Name.LocalName + string.Concat(elem.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.ToString()).Select(a => " " + a.Name + "=" + a.Value)) + "{" + string.Concat(elem.Elements().Select(StyleKey).OrderBy(s => s, StringComparer.Ordinal)) + "}";
		}

		// The index of an item equal to elem in the list strName; elem is added when there is none.
		static int StyleIndex(CXlsxBook book, string strName, XElement elem)
		{
			XElement list = StyleList(book, strName);
			string strKey = StyleKey(elem);
			int n = 0;
			// n counts every element, whatever its name, so it stays the element's position in the
			// list.
			foreach (XElement item in list.Elements())
			{
				if (StyleKey(item) == strKey)
				{
					return n;
				}
				n++;
			}
			// With no match, n equals the item count: a list of 3 gets the new item at index 3 and
			// count 4.
			list.Add(elem);
			list.SetAttributeValue("count", n + 1);
			return n;
		}

		// The number of a number format: 0 for General, else the custom numFmt of that code (164 up), added when missing.
		static int NumFmtId(CXlsxBook book, string strCode)
		{
			if (strCode == "General")
			{
				return 0;
			}
			XElement numFmts = StyleList(book, "numFmts");
			XElement numFmt = numFmts.Elements(CXlsxSheet.NS + "numFmt").FirstOrDefault(e => (string)e.Attribute("formatCode") == strCode);
			if (numFmt != null)
			{
				return (int)numFmt.Attribute("numFmtId");
			}
			// New ids start above 163, so the first custom format gets 164; with 164 and 170
			// present, the next is 171.
			int nId = 1 + numFmts.Elements(CXlsxSheet.NS + "numFmt").Select(e => (int)e.Attribute("numFmtId")).Append(163).Max();
			numFmts.Add(new XElement(CXlsxSheet.NS + "numFmt", new XAttribute("numFmtId", nId), new XAttribute("formatCode", strCode)));
			numFmts.SetAttributeValue("count", numFmts.Elements(CXlsxSheet.NS + "numFmt").Count());
			return nId;
		}

		// The cells of a range (made where missing); of whole rows (sx -1) or columns (sy -1), the cells there are.
		static List<XElement> StyleCells(CXlsxSheet sheet, int sx, int sy, int ex, int ey)
		{
			List<XElement> cells = new List<XElement>();
			if (sx == -1 || sy == -1)
			{
				// Whole rows or columns gather only cells already in sheetData, and none is
				// created; with both sx and sy -1, every cell is gathered.
				foreach (XElement c in sheet.SheetData.Elements(CXlsxSheet.NS + "row").Elements(CXlsxSheet.NS + "c"))
				{
					int x, y;
					CXlsxSheet.ParseCell((string)c.Attribute("r"), out x, out y);
					if ((sx == -1 || (x >= sx && x <= ex)) && (sy == -1 || (y >= sy && y <= ey)))
					{
						cells.Add(c);
					}
				}
				return cells;
			}
			for (int y = sy; y <= ey; y++)
			{
				for (int x = sx; x <= ex; x++)
				{
					// An explicit range creates each missing cell so that it can carry the new
					// style.
					cells.Add(sheet.GetCell(y, x, true));
				}
			}
			return cells;
		}

		// Gives each cell of the range a copy of its xf changed by change (found or added in cellXfs).
		static void ChangeXf(CXlsxSheet sheet, int sx, int sy, int ex, int ey, Action<XElement> change)
		{
			CXlsxBook book = sheet.m_Book;
			Dictionary<int, int> xfs = new Dictionary<int, int>();
			foreach (XElement c in StyleCells(sheet, sx, sy, ex, ey))
			{
				// A cell without s uses xf 0.
				int s = (int?)c.Attribute("s") ?? 0;
				int nXf;
				// The cache maps each original xf to its result, so 100 cells sharing one xf cost
				// one copy and one search, and cells with different xfs keep their other
				// differences.
				if (!xfs.TryGetValue(s, out nXf))
				{
					// The XElement copy constructor makes a deep copy, so the cellXfs entry that
					// other cells share stays as it is.
					XElement xf = new XElement(StyleList(book, "cellXfs").Elements().ElementAt(s));
					change(xf);
					nXf = StyleIndex(book, "cellXfs", xf);
					xfs[s] = nXf;
				}
				c.SetAttributeValue("s", nXf);
			}
		}

		// As ChangeXf, changing a copy of the xf's font, fill or border (strList, its id attribute strId).
		static void ChangeItem(CXlsxSheet sheet, int sx, int sy, int ex, int ey, string strList, string strId, string strApply, Action<XElement> change)
		{
			ChangeXf(sheet, sx, sy, ex, ey, delegate(XElement xf)
			{
				// Runs once per distinct xf, through ChangeXf's cache; a missing id attribute
				// means item 0 of the list.
				XElement item = new XElement(StyleList(sheet.m_Book, strList).Elements().ElementAt((int?)xf.Attribute(strId) ?? 0));
				change(item);
				xf.SetAttributeValue(strId, StyleIndex(sheet.m_Book, strList, item));
				xf.SetAttributeValue(strApply, 1);
			});
		}

		// An xf child's attribute (null removes it); the child goes when it has none left.
		static void SetXfChild(XElement xf, string strChild, string strName, object value, string strApply)
		{
			XElement child = GetChild(xf, strChild, XF_ORDER, true);
			child.SetAttributeValue(strName, value);
			// Removing an emptied child keeps the xf equal, by StyleKey, to one that never had
			// that child, so StyleIndex can reuse that entry.
			if (!child.HasAttributes)
			{
				child.Remove();
			}
			xf.SetAttributeValue(strApply, 1);
		}

		static void SetFontFlag(XElement font, string strName, bool b)
		{
			// Every existing copy goes first, so setting leaves exactly one in its FONT_ORDER
			// place and clearing leaves none.
			font.Elements(CXlsxSheet.NS + strName).Remove();
			if (b)
			{
				GetChild(font, strName, FONT_ORDER, true);
			}
		}

		static XElement StyleColor(int clr)
		{
			// Only the low 24 bits count, read as RRGGBB with opaque alpha, so 0x12345678 gives
			// "FF345678".
			return new XElement(CXlsxSheet.NS + "color", new XAttribute("rgb", "FF" + (clr & 0xffffff).ToString("X6")));
		}

		// Changes one property (xlAttr) of every cell of the range; 0 for a value out of range.
		public static int SetCellAttr(CXlsxSheetData* pSheetData, int sx, int sy, int ex, int ey, xlAttr attr, string str, double dbl, int n)
		{
			CXlsxSheet sheet = Sheet(pSheetData);
			switch (attr)
			{
				case xlAttr.xAttrFormat:
					// The format id is found or added once, before the range is walked.
					int nFmt = NumFmtId(sheet.m_Book, str);
					ChangeXf(sheet, sx, sy, ex, ey, xf => { xf.SetAttributeValue("numFmtId", nFmt); xf.SetAttributeValue("applyNumberFormat", 1); });
					break;
				case xlAttr.xAttrFontName:
					ChangeItem(sheet, sx, sy, ex, ey, "fonts", "fontId", "applyFont", font => { GetChild(font, "name", FONT_ORDER, true).SetAttributeValue("val", str); font.Elements(CXlsxSheet.NS + "scheme").Remove(); });
					break;
				case xlAttr.xAttrFontHeight:
					ChangeItem(sheet, sx, sy, ex, ey, "fonts", "fontId", "applyFont", font => GetChild(font, "sz", FONT_ORDER, true).SetAttributeValue("val", dbl));
					break;
				case xlAttr.xAttrFontColorFG:
					// GetChild puts an empty color in its schema slot, and the new color element
					// then takes its place.
					ChangeItem(sheet, sx, sy, ex, ey, "fonts", "fontId", "applyFont", font => GetChild(font, "color", FONT_ORDER, true).ReplaceWith(StyleColor(n)));
					break;
				case xlAttr.xAttrFontStyle:
					// Bold, italic and strike are each set or cleared from their own bit, so a bit
					// left out clears that style.
					ChangeItem(sheet, sx, sy, ex, ey, "fonts", "fontId", "applyFont", font => { SetFontFlag(font, "b", (n & (int)xlFontStyle.xFontStyleBold) != 0); SetFontFlag(font, "i", (n & (int)xlFontStyle.xFontStyleItalic) != 0); SetFontFlag(font, "strike", (n & (int)xlFontStyle.xFontStyleStrike) != 0); });
					break;
				case xlAttr.xAttrFontULine:
					if (n < 0 || n >= ULINES.Length)
					{
						return 0;
					}
					ChangeItem(sheet, sx, sy, ex, ey, "fonts", "fontId", "applyFont", delegate(XElement font)
					{
						SetFontFlag(font, "u", n != 0);
						if (n != 0)
						{
							// SetFontFlag has just added u, so Element finds it.
							font.Element(CXlsxSheet.NS + "u").SetAttributeValue("val", ULINES[n]);
						}
					});
					break;
				case xlAttr.xAttrPattern:
				case xlAttr.xAttrPatternColorFG:
				case xlAttr.xAttrPatternColorBG:
					if (attr == xlAttr.xAttrPattern && (n < 0 || n >= PATTERNS.Length))
					{
						return 0;
					}
					ChangeItem(sheet, sx, sy, ex, ey, "fills", "fillId", "applyFill", delegate(XElement fill)
					{
						XElement patternFill = fill.Element(CXlsxSheet.NS + "patternFill");
						// A fill with no patternFill, such as one holding a gradientFill, loses
						// its content and gets an empty patternFill.
						if (patternFill == null)
						{
							patternFill = new XElement(CXlsxSheet.NS + "patternFill");
							fill.ReplaceNodes(patternFill);
						}
						if (attr == xlAttr.xAttrPattern)
						{
							patternFill.SetAttributeValue("patternType", PATTERNS[n]);
						}
						else
						{
							XElement color = StyleColor(n);
							// The color is built as color, renamed to fgColor or bgColor, and put
							// where GetChild made a placeholder in its FILL_ORDER place.
							color.Name = CXlsxSheet.NS + ((attr == xlAttr.xAttrPatternColorFG) ? "fgColor" : "bgColor");
							GetChild(patternFill, color.Name.LocalName, FILL_ORDER, true).ReplaceWith(color);
						}
					});
					break;
				case xlAttr.xAttrAlignHorz:
					if (n < 0 || n >= HORZ.Length)
					{
						return 0;
					}
					// Index 0, "general", removes the attribute instead of writing the default.
					ChangeXf(sheet, sx, sy, ex, ey, xf => SetXfChild(xf, "alignment", "horizontal", (n == 0) ? null : HORZ[n], "applyAlignment"));
					break;
				case xlAttr.xAttrAlignVert:
					if (n < 0 || n >= VERT.Length)
					{
						return 0;
					}
					// Bottom, the default, is written as no attribute at all.
					ChangeXf(sheet, sx, sy, ex, ey, xf => SetXfChild(xf, "alignment", "vertical", (n == (int)xlPosVert.xPosVertBottom) ? null : VERT[n], "applyAlignment"));
					break;
				case xlAttr.xAttrAlignRot:
					// Angles 0 to 180, or 255, pass; 0 removes the attribute.
					if ((n < 0 || n > 180) && n != 255)
					{
						return 0;
					}
					ChangeXf(sheet, sx, sy, ex, ey, xf => SetXfChild(xf, "alignment", "textRotation", (n == 0) ? null : (object)n, "applyAlignment"));
					break;
				case xlAttr.xAttrOverReturn:
					ChangeXf(sheet, sx, sy, ex, ey, xf => SetXfChild(xf, "alignment", "wrapText", (n == 0) ? null : "1", "applyAlignment"));
					break;
				case xlAttr.xAttrAlignFit:
					ChangeXf(sheet, sx, sy, ex, ey, xf => SetXfChild(xf, "alignment", "shrinkToFit", (n == 0) ? null : "1", "applyAlignment"));
					break;
				case xlAttr.xAttrLocked:
					// Only unlocking writes "0"; locking removes the attribute, as cells are
					// locked by default.
					ChangeXf(sheet, sx, sy, ex, ey, xf => SetXfChild(xf, "protection", "locked", (n == 0) ? "0" : null, "applyProtection"));
					break;
				case xlAttr.xAttrJoint:
					SetJoint(sheet, sx, sy, ex, ey, n);
					break;
				// Attributes not listed here, the border edges among them, return 0.
				default:
					return 0;
			}
			return 1;
		}

		// One border edge (xAttrLineTop .. xAttrLineLeftUp) of every cell of the range; 0 for a style out of range.
		public static int SetBorder(CXlsxSheetData* pSheetData, int sx, int sy, int ex, int ey, xlAttr edge, int nStyle, int clr)
		{
			if (nStyle < 0 || nStyle >= BORDER_STYLES.Length)
			{
				return 0;
			}
			// Every edge other than top, bottom, left and right maps to diagonal.
			string strEdge = (edge == xlAttr.xAttrLineTop) ? "top" : (edge == xlAttr.xAttrLineBottom) ? "bottom" : (edge == xlAttr.xAttrLineLeft) ? "left" : (edge == xlAttr.xAttrLineRight) ? "right" : "diagonal";
			ChangeItem(Sheet(pSheetData), sx, sy, ex, ey, "borders", "borderId", "applyBorder", delegate(XElement border)
			{
				XElement line = GetChild(border, strEdge, BORDER_ORDER, true);
				// The old style and color are cleared first, and style 0 ("none") leaves an empty
				// edge element. Example: nStyle 1 with clr 0xFF0000 gives <top style="thin"><color
				// rgb="FFFF0000"/></top>.
				line.RemoveAll();
				if (nStyle != 0)
				{
					line.SetAttributeValue("style", BORDER_STYLES[nStyle]);
					line.Add(StyleColor(clr));
				}
				if (strEdge == "diagonal")
				{
					// xAttrLineRightUp sets diagonalUp and any other diagonal edge sets
					// diagonalDown; style 0 removes that flag.
					border.SetAttributeValue((edge == xlAttr.xAttrLineRightUp) ? "diagonalUp" : "diagonalDown", (nStyle == 0) ? null : "1");
				}
			});
			return 1;
		}

		// Merges the range (bJoint 1; merged ranges crossing it go), or removes the merged ranges inside it (0).
		static void SetJoint(CXlsxSheet sheet, int sx, int sy, int ex, int ey, int bJoint)
		{
			// WholeRange may rewrite the four bounds before the overlap tests.
			WholeRange(ref sx, ref sy, ref ex, ref ey);
			XElement mergeCells = sheet.GetElement("mergeCells", true);
			// ToList lets merges be removed while the loop runs.
			foreach (XElement mergeCell in mergeCells.Elements(CXlsxSheet.NS + "mergeCell").ToList())
			{
				// A ref without a colon is a single cell, and both of its ends then come from
				// refs[0].
				string[] refs = ((string)mergeCell.Attribute("ref")).Split(':');
				int mx, my, mex, mey;
				CXlsxSheet.ParseCell(refs[0], out mx, out my);
				CXlsxSheet.ParseCell(refs[refs.Length - 1], out mex, out mey);
				// Unmerging drops only merges lying fully inside the range, while merging drops
				// every merge that overlaps it. Example: with A1:B2 present, merging B2:C3 removes
				// A1:B2 first; unmerging A1:C3 would leave a merge of A1:D4.
				if ((bJoint == 0) ? (mx >= sx && mex <= ex && my >= sy && mey <= ey) : (mx <= ex && mex >= sx && my <= ey && mey >= sy))
				{
					mergeCell.Remove();
				}
			}
			// A single cell is never recorded as a merge, so bJoint 1 on one cell only clears the
			// merges that overlap it.
			if (bJoint != 0 && (sx != ex || sy != ey))
			{
				mergeCells.Add(new XElement(CXlsxSheet.NS + "mergeCell", new XAttribute("ref", CXlsxSheet.CellName(sx, sy) + ":" + CXlsxSheet.CellName(ex, ey))));
			}
			mergeCells.SetAttributeValue("count", mergeCells.Elements(CXlsxSheet.NS + "mergeCell").Count());
			if (!mergeCells.HasElements)
			{
				mergeCells.Remove();
			}
		}
	}
}
