namespace XlsxCrt
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text.RegularExpressions;
	using System.Xml.Linq;

	// Rows and columns: delete, clear, insert, copy, paste; table rows.
	// Lines are rows (axis 1) or columns (axis 0); a cell's coordinates are v[0] column, v[1] row.
	internal static unsafe partial class Module1
	{
		/// <summary>
		/// Last zero-based column and row indexes, 16383 and 1048575. A line moved past them is
		/// dropped, and a range end past them is clamped to them.
		/// </summary>
		public const int MAX_COL = 0x3fff;
		public const int MAX_ROW = 0xfffff;

		// A formula's string literals and bracketed parts (kept as they are), and its references with their sheet names.
		static readonly Regex m_RefToken = new Regex(@"(""[^""]*"")|(\[[^\]]*\])|(?<![\w.$'!:\]])(?:('(?:[^']|'')+'|[^\W\d][\w.]*)!)?(\$?[A-Z]{1,3}\$?\d+(?::\$?[A-Z]{1,3}\$?\d+)?|\$?[A-Z]{1,3}:\$?[A-Z]{1,3}|\$?\d+:\$?\d+)(?![\w(!])");
		/// <summary>
		/// Group 1 is the '$' before the letters, 2 the column letters, 3 the '$' before the digits
		/// and 4 the row digits. In "$3" the '$' lands in group 1 because there are no letters.
		/// </summary>
		static readonly Regex m_RefPart = new Regex(@"^(\$?)([A-Z]*)(\$?)(\d*)$");

		// The copy buffer: the axis, first line and count copied, the cells, the row or col elements of the lines, the merged ranges inside them.
		static int m_nCopyAxis;
		static int m_nCopyPos;
		static int m_nCopyCount;
		static List<XElement> m_CopyCells;
		static XElement[] m_CopyLines;
		static List<string> m_CopyMerges;

		public static int DeleteRows(CXlsxSheetData* pSheetData, int y, int n, int bDelete)
		{
			// Nonzero shifts the later lines back over the deleted ones. Zero only empties the
			// lines and leaves every other cell where it is.
			if (bDelete != 0)
			{
				LinesMove(Sheet(pSheetData), 1, y, -n, 0, int.MaxValue);
			}
			else
			{
				LinesClear(Sheet(pSheetData), 1, y, n);
			}
			return 1;
		}

		public static int InsertRows(CXlsxSheetData* pSheetData, int y, int n)
		{
			LinesMove(Sheet(pSheetData), 1, y, n, 0, int.MaxValue);
			return 1;
		}

		public static int CopyRows(CXlsxSheetData* pSheetData, int y, int n)
		{
			return LinesCopy(Sheet(pSheetData), 1, y, n);
		}

		public static int PasteRows(CXlsxSheetData* pSheetData, int y)
		{
			return LinesPaste(Sheet(pSheetData), 1, y);
		}

		public static int DeleteColumns(CXlsxSheetData* pSheetData, int x, int n, int bDelete)
		{
			if (bDelete != 0)
			{
				LinesMove(Sheet(pSheetData), 0, x, -n, 0, int.MaxValue);
			}
			else
			{
				LinesClear(Sheet(pSheetData), 0, x, n);
			}
			return 1;
		}

		public static int InsertColumns(CXlsxSheetData* pSheetData, int x, int n)
		{
			LinesMove(Sheet(pSheetData), 0, x, n, 0, int.MaxValue);
			return 1;
		}

		public static int CopyColumns(CXlsxSheetData* pSheetData, int x, int n)
		{
			return LinesCopy(Sheet(pSheetData), 0, x, n);
		}

		public static int PasteColumns(CXlsxSheetData* pSheetData, int x)
		{
			return LinesPaste(Sheet(pSheetData), 0, x);
		}

		public static int InsertTableRows(CXlsxSheetData* pSheetData, int y, int n)
		{
			return TableRowsMove(Sheet(pSheetData), y, n);
		}

		public static int DeleteTableRows(CXlsxSheetData* pSheetData, int y, int n)
		{
			return TableRowsMove(Sheet(pSheetData), y, -n);
		}

		public static int GetChangeRefSheetAddress(CXlsxSheetData* pSheetData)
		{
			return Sheet(pSheetData).m_bChangeRef;
		}

		public static int SetChangeRefSheetAddress(CXlsxSheetData* pSheetData, int v)
		{
			Sheet(pSheetData).m_bChangeRef = v;
			return 1;
		}

		// Moves the span a..b of an axis for n lines inserted (n > 0) or -n lines deleted (n < 0) at p; false when all of it is deleted.
		static bool LineShift(ref int a, ref int b, int p, int n)
		{
			if (n >= 0)
			{
				// On insertion a line at p itself moves, so lines inserted at a span's first line
				// push the whole span on rather than widening it.
				a += (a >= p) ? n : 0;
				b += (b >= p) ? n : 0;
				return true;
			}
			// Deletion removes lines p..p-n-1. An end past them moves back by -n, a start inside
			// them moves to p and an end inside them to p-1. Example: span 2..6 with n = -3 at p =
			// 4 deletes 4..6 and gives 2..3; span 4..5 gives 4..3, so false.
			a = (a >= p - n) ? a + n : ((a >= p) ? p : a);
			b = (b >= p - n) ? b + n : ((b >= p) ? p - 1 : b);
			return a <= b;
		}

		// "B3", "$A$1:B5", "A:C" or "3:5" to the column and row of its two ends (v[0], v[1], v[2], v[3]; -1 where absent) and their '$'.
		static int[] RefParse(string strRef, bool[] abs)
		{
			string[] parts = strRef.Split(':');
			int[] v = new int[4];
			for (int i = 0; i < 4; i += 2)
			{
				// A single cell has no ':', so both ends read the same part and v[2], v[3] repeat
				// v[0], v[1].
				Match m = m_RefPart.Match(parts[(i == 0) ? 0 : parts.Length - 1]);
				int x = 0;
				foreach (char ch in m.Groups[2].Value)
				{
					// The letters count in base 26 with A as 1, so "AB" is 1*26+2 = 28, which is
					// column 27 zero-based. No letters gives -1.
					x = x * 26 + (ch - 'A' + 1);
				}
				v[i] = x - 1;
				// No digits, as in "A:C", gives row -1.
				v[i + 1] = (m.Groups[4].Length == 0) ? -1 : int.Parse(m.Groups[4].Value) - 1;
				abs[i] = m.Groups[1].Length > 0 && x > 0;
				// With no letters, a '$' in group 1 belongs to the row. The column is absolute
				// only when it has letters.
				abs[i + 1] = m.Groups[3].Length > 0 || (m.Groups[1].Length > 0 && x == 0);
			}
			return v;
		}

		static string RefText(int[] v, bool[] abs, bool bRange)
		{
			string str = "";
			for (int i = 0; i < (bRange ? 4 : 2); i += 2)
			{
				str += (i == 0) ? "" : ":";
				// A part below zero is left out, which rebuilds the "A:C" and "3:5" forms.
				if (v[i] >= 0)
				{
					str += (abs[i] ? "$" : "") + CXlsxSheet.ColName(v[i]);
				}
				if (v[i + 1] >= 0)
				{
					str += (abs[i + 1] ? "$" : "") + (v[i + 1] + 1);
				}
			}
			return str;
		}

		// The reference after lines of axis k move as LineShift does, when its span on the other axis lies in w1..w2; null when it is deleted.
		static string RefMove(string strRef, int k, int p, int n, int w1, int w2)
		{
			bool[] abs = new bool[4];
			int[] v = RefParse(strRef, abs);
			int o = 1 - k;
			// The reference stays unchanged when it has no extent on axis k, as with a
			// whole-column range while rows move, or when its span on the other axis leaves
			// w1..w2. A missing other-axis part counts as 0..int.MaxValue, so whole lines move
			// only with a full-width w1..w2.
			if (v[k] < 0 || Math.Max(v[o], 0) < w1 || ((v[o] < 0) ? int.MaxValue : v[2 + o]) > w2)
			{
				return strRef;
			}
			// Deleted, or its start pushed past the last line, becomes #REF! through FormulaRefs.
			if (!LineShift(ref v[k], ref v[2 + k], p, n) || v[k] > ((k == 0) ? MAX_COL : MAX_ROW))
			{
				return null;
			}
			// An end pushed past the sheet is clamped to the last line.
			v[2 + k] = Math.Min(v[2 + k], (k == 0) ? MAX_COL : MAX_ROW);
			return RefText(v, abs, strRef.Contains(':'));
		}

		// The reference of a cell copied dx columns and dy rows away: its relative parts move; null when it leaves the sheet.
		static string RefCopy(string strRef, int dx, int dy)
		{
			bool[] abs = new bool[4];
			int[] v = RefParse(strRef, abs);
			for (int i = 0; i < 4; i++)
			{
				// Parts with '$' stay put, so copying "$B3" two columns right and one down gives
				// "$B4".
				if (v[i] >= 0 && !abs[i])
				{
					v[i] += (i % 2 == 0) ? dx : dy;
					if (v[i] < 0 || v[i] > ((i % 2 == 0) ? MAX_COL : MAX_ROW))
					{
						return null;
					}
				}
			}
			return RefText(v, abs, strRef.Contains(':'));
		}

		// The formula with each reference replaced by fn(its sheet name or null, reference); null from fn gives #REF!.
		static string FormulaRefs(string strFormula, Func<string, string, string> fn)
		{
			// The lookahead that bars a following '(' keeps function names such as LOG10( from
			// being read as references.
			return m_RefToken.Replace(strFormula, m =>
			{
				// A string literal or bracketed part matches group 1 or 2 only and is returned as
				// written, so "A1" inside quotes never moves.
				if (!m.Groups[4].Success)
				{
					return m.Value;
				}
				string strSheet = m.Groups[3].Success ? m.Groups[3].Value : null;
				// A quoted name loses its quotes and '' becomes ', so fn sees the name as
				// LinesTarget compares it.
				if (strSheet != null && strSheet[0] == '\'')
				{
					strSheet = strSheet.Substring(1, strSheet.Length - 2).Replace("''", "'");
				}
				// The sheet prefix is kept as written; only the reference text after it is
				// replaced.
				return m.Value.Substring(0, m.Value.Length - m.Groups[4].Length) + (fn(strSheet, m.Groups[4].Value) ?? "#REF!");
			});
		}

		// Gives each cell of a shared formula its own formula, so cells can move apart.
		static void FormulaUnshare(CXlsxSheet sheet)
		{
			List<XElement> shared = sheet.SheetData.Descendants(CXlsxSheet.NS + "f").Where(f => (string)f.Attribute("t") == "shared").ToList();
			Dictionary<string, XElement> masters = new Dictionary<string, XElement>();
			// The master of a group is the shared f with text. The others are empty and point to
			// it only by si.
			foreach (XElement f in shared.Where(f => f.Value != ""))
			{
				masters[(string)f.Attribute("si")] = f;
			}
			foreach (XElement f in shared)
			{
				int mx, my, x, y;
				XElement master = masters[(string)f.Attribute("si")];
				CXlsxSheet.ParseCell((string)master.Parent.Attribute("r"), out mx, out my);
				CXlsxSheet.ParseCell((string)f.Parent.Attribute("r"), out x, out y);
				// Each cell, the master too, takes the master's formula with its relative parts
				// moved by the cell's offset from the master.
				f.Value = FormulaRefs(master.Value, (s, r) => RefCopy(r, x - mx, y - my));
				// Dropping t, si and ref while keeping aca leaves a plain formula; the master no
				// longer spans the group.
				f.Attributes().Where(a => a.Name != "aca").Remove();
			}
		}

		static IEnumerable<XDocument> TableParts(CXlsxSheet sheet)
		{
			XElement parts = sheet.GetElement("tableParts", false);
			CXlsxPackage package = sheet.m_Book.m_Package;
			return (parts == null) ? Enumerable.Empty<XDocument>() : parts.Elements(CXlsxSheet.NS + "tablePart").Select(e => package.GetXml(package.GetRelTarget(sheet.m_strPart, (string)e.Attribute(CXlsxSheet.NS_R + "id"))));
		}

		// Moves the ref attribute of each element as RefMove does; bRemove: an element whose range is deleted or shrinks to one cell goes.
		static void RangesMove(IEnumerable<XElement> elems, bool bRemove, int k, int p, int n, int w1, int w2)
		{
			// ToList first, since elements are removed while being walked.
			foreach (XElement e in elems.Where(e => e != null && e.Attribute("ref") != null).ToList())
			{
				string str = RefMove((string)e.Attribute("ref"), k, p, n, w1, w2);
				string[] parts = (str == null) ? null : str.Split(':');
				// A reference without ':' splits into one part, so with bRemove a single-cell ref
				// counts as shrunk and goes.
				if (bRemove && (str == null || parts[0] == parts[parts.Length - 1]))
				{
					e.Remove();
				}
				else if (str != null)
				{
					e.SetAttributeValue("ref", str);
				}
			}
		}

		static void MergesCount(CXlsxSheet sheet)
		{
			XElement merges = sheet.GetElement("mergeCells", false);
			// An empty mergeCells goes entirely; otherwise count follows the remaining mergeCell
			// elements.
			if (merges != null && !merges.HasElements)
			{
				merges.Remove();
			}
			else if (merges != null)
			{
				merges.SetAttributeValue("count", merges.Elements().Count());
			}
		}

		// Inserts (n > 0) or deletes (n < 0) lines of axis k at p, for the cells whose other coordinate lies in w1..w2;
		// the cells, row or column properties, merged ranges, tables, autoFilter, variable names and references move with them.
		static void LinesMove(CXlsxSheet sheet, int k, int p, int n, int w1, int w2)
		{
			XNamespace NS = CXlsxSheet.NS;
			// Only a full-width row move renumbers row elements. A column move, or a row move
			// limited to w1..w2, moves cells one by one.
			bool bRows = (k == 1 && w1 == 0 && w2 == int.MaxValue);
			List<XElement> moved = new List<XElement>();
			// Shared formulas are split first so each formula holds references RefMove can
			// rewrite.
			FormulaUnshare(sheet);
			foreach (XElement row in sheet.SheetData.Elements(NS + "row").ToList())
			{
				int a = (int)row.Attribute("r") - 1, b = a;
				if (bRows)
				{
					if (!LineShift(ref a, ref b, p, n))
					{
						row.Remove();
						continue;
					}
					row.SetAttributeValue("r", a + 1);
				}
				else
				{
					// spans would still describe columns that no longer hold those cells.
					row.Attributes("spans").Remove();
				}
				foreach (XElement c in row.Elements(NS + "c").ToList())
				{
					int[] v = new int[2];
					CXlsxSheet.ParseCell((string)c.Attribute("r"), out v[0], out v[1]);
					if (v[1 - k] < w1 || v[1 - k] > w2)
					{
						continue;
					}
					a = b = v[k];
					if (!LineShift(ref a, ref b, p, n))
					{
						c.Remove();
						continue;
					}
					// In a partial-width row move a cell changes row element, so it is detached
					// here and placed after the loop. Placing it now could meet a cell at the
					// target that has not moved yet.
					if (k == 1 && !bRows && a != v[k])
					{
						c.Remove();
						moved.Add(c);
					}
					v[k] = a;
					c.SetAttributeValue("r", CXlsxSheet.CellName(v[0], v[1]));
				}
			}
			foreach (XElement c in moved)
			{
				int x, y;
				CXlsxSheet.ParseCell((string)c.Attribute("r"), out x, out y);
				// GetCell makes or finds the target place in the right row and order, and
				// ReplaceWith puts the moved cell there.
				sheet.GetCell(y, x, true).ReplaceWith(c);
			}
			XElement cols = sheet.GetElement("cols", false);
			if (k == 0 && cols != null)
			{
				foreach (XElement col in cols.Elements(NS + "col").ToList())
				{
					// min and max are 1-based. Example: min 3 max 5 with two columns inserted at
					// zero-based 3 keeps min 3 and widens max to 7, since only the end lies at or
					// past p.
					int a = (int)col.Attribute("min") - 1, b = (int)col.Attribute("max") - 1;
					if (!LineShift(ref a, ref b, p, n) || a > MAX_COL)
					{
						col.Remove();
						continue;
					}
					col.SetAttributeValue("min", a + 1);
					col.SetAttributeValue("max", Math.Min(b, MAX_COL) + 1);
				}
				if (!cols.HasElements)
				{
					cols.Remove();
				}
			}
			XElement merges = sheet.GetElement("mergeCells", false);
			if (merges != null)
			{
				RangesMove(merges.Elements(NS + "mergeCell"), true, k, p, n, w1, w2);
				MergesCount(sheet);
			}
			foreach (XDocument table in TableParts(sheet))
			{
				if (k == 0)
				{
					// This must run before the table's ref moves, because TableColumnsMove reads
					// the old ref to match tableColumns to sheet columns. The cells have already
					// moved, so new header cells land in empty places.
					TableColumnsMove(sheet, table.Root, p, n);
				}
				RangesMove(new XElement[] { table.Root, table.Root.Element(NS + "autoFilter") }, false, k, p, n, w1, w2);
			}
			RangesMove(new XElement[] { sheet.GetElement("autoFilter", false) }, true, k, p, n, w1, w2);
			// Shared formulas are gone by now, so this moves the ranges of array formulas.
			RangesMove(sheet.SheetData.Descendants(NS + "f"), false, k, p, n, w1, w2);
			CXlsxArray* list = &sheet.m_pData->varList;
			// Runs backwards so ArrayRemove never shifts an entry not yet seen.
			for (uint i = list->nCount; i-- > 0; )
			{
				CXlsxVarNameDef* def = (CXlsxVarNameDef*)list->pData[i];
				// v[0] is nCol and v[1] the field after it, read as the row.
				int* v = &def->nCol;
				int a = v[k], b = a;
				if (v[1 - k] < w1 || v[1 - k] > w2)
				{
					continue;
				}
				if (!LineShift(ref a, ref b, p, n))
				{
					ArrayRemove(list, i);
				}
				else
				{
					v[k] = a;
				}
			}
			CXlsxBook book = sheet.m_Book;
			foreach (CXlsxSheet host in book.m_Sheets)
			{
				foreach (XElement f in host.SheetData.Descendants(NS + "f"))
				{
					// Formulas on every sheet are rewritten. An unqualified reference moves only
					// on this sheet, and one naming this sheet moves only when its m_bChangeRef is
					// set.
					string str = FormulaRefs(f.Value, (s, r) => LinesTarget(sheet, host, s) ? RefMove(r, k, p, n, w1, w2) : r);
					if (str != f.Value)
					{
						f.Value = str;
					}
				}
			}
			XElement names = book.m_Workbook.Root.Element(NS + "definedNames");
			if (names != null)
			{
				foreach (XElement name in names.Elements(NS + "definedName"))
				{
					// host is null, so a defined name's reference moves only when it names this
					// sheet.
					string str = FormulaRefs(name.Value, (s, r) => LinesTarget(sheet, null, s) ? RefMove(r, k, p, n, w1, w2) : r);
					if (str != name.Value)
					{
						name.Value = str;
					}
				}
			}
			book.m_bMoved = true;
		}

		// The tableColumns of a table whose columns get n columns inserted (n > 0) or -n deleted at p; an inserted one is named ColumnN in its header cell.
		static void TableColumnsMove(CXlsxSheet sheet, XElement table, int p, int n)
		{
			XNamespace NS = CXlsxSheet.NS;
			bool[] abs = new bool[4];
			int[] v = RefParse((string)table.Attribute("ref"), abs);
			XElement columns = table.Element(NS + "tableColumns");
			List<XElement> list = columns.Elements(NS + "tableColumn").ToList();
			for (int i = 0; i < list.Count; i++)
			{
				// Removal goes by position in the old ref: tableColumn i sits over sheet column
				// v[0] + i.
				if (n < 0 && v[0] + i >= p && v[0] + i < p - n)
				{
					list[i].Remove();
				}
			}
			// New columns come only when p falls after the table's first column and no further
			// than its last; inserting at the first column moves the table whole. prev is the
			// tableColumn just left of p.
			XElement prev = (n > 0 && p > v[0] && p <= v[2]) ? list[p - v[0] - 1] : null;
			// New ids go past the largest in use so they stay unique.
			int nId = list.Max(e => (int)e.Attribute("id"));
			for (int i = 0; prev != null && i < n; i++)
			{
				string strName = "Column" + (++nId);
				prev.AddAfterSelf(new XElement(NS + "tableColumn", new XAttribute("id", nId), new XAttribute("name", strName)));
				prev = (XElement)prev.NextNode;
				// An absent headerRowCount means one header row; "0" means none, so there is no
				// cell to name.
				if ((string)table.Attribute("headerRowCount") != "0")
				{
					XElement c = sheet.GetCell(v[1], p + i, true);
					c.SetAttributeValue("t", "s");
					c.Add(new XElement(NS + "v", sheet.m_Book.AddString(strName)));
				}
			}
			columns.SetAttributeValue("count", columns.Elements().Count());
		}

		// Whether a reference of a formula on host, naming strSheet (null: none), points into sheet and moves with its cells.
		static bool LinesTarget(CXlsxSheet sheet, CXlsxSheet host, string strSheet)
		{
			return (strSheet == null) ? host == sheet : (sheet.m_bChangeRef != 0 && string.Equals(strSheet, sheet.Name, StringComparison.OrdinalIgnoreCase));
		}

		// Removes the cells of n lines of axis k from p (values and styles); a row keeps its height.
		static void LinesClear(CXlsxSheet sheet, int k, int p, int n)
		{
			foreach (XElement row in sheet.SheetData.Elements(CXlsxSheet.NS + "row").ToList())
			{
				int y = (int)row.Attribute("r") - 1;
				if (k == 0)
				{
					row.Attributes("spans").Remove();
					foreach (XElement c in row.Elements(CXlsxSheet.NS + "c").ToList())
					{
						int x;
						CXlsxSheet.ParseCell((string)c.Attribute("r"), out x, out y);
						if (x >= p && x < p + n)
						{
							c.Remove();
						}
					}
				}
				else if (y >= p && y < p + n)
				{
					row.RemoveNodes();
					// Style attributes go with the cells while height and other attributes stay. A
					// row left with only r goes.
					row.Attributes().Where(a => a.Name == "s" || a.Name == "customFormat" || a.Name == "spans").Remove();
					if (row.Attributes().Count() == 1)
					{
						row.Remove();
					}
				}
			}
			sheet.m_Book.m_bMoved = true;
		}

		// Copies n lines of axis k from p into the copy buffer; 0 when n is no count.
		static int LinesCopy(CXlsxSheet sheet, int k, int p, int n)
		{
			if (n <= 0)
			{
				return 0;
			}
			// Copied formulas need their own text; a shared child's empty f would paste as
			// nothing.
			FormulaUnshare(sheet);
			m_nCopyAxis = k;
			m_nCopyPos = p;
			m_nCopyCount = n;
			m_CopyCells = new List<XElement>();
			m_CopyLines = new XElement[n];
			m_CopyMerges = new List<string>();
			foreach (XElement c in sheet.SheetData.Elements(CXlsxSheet.NS + "row").Elements(CXlsxSheet.NS + "c"))
			{
				int[] v = new int[2];
				CXlsxSheet.ParseCell((string)c.Attribute("r"), out v[0], out v[1]);
				if (v[k] >= p && v[k] < p + n)
				{
					// Deep copies, so later edits of the sheet leave the buffer as copied.
					m_CopyCells.Add(new XElement(c));
				}
			}
			for (int i = 0; i < n; i++)
			{
				XElement line = (k == 1) ? sheet.GetRow(p + i, false) : LineCol(sheet, p + i);
				// Only the attributes of a row or col element are kept; null marks a line with no
				// element.
				m_CopyLines[i] = (line == null) ? null : new XElement(line.Name, line.Attributes());
			}
			XElement merges = sheet.GetElement("mergeCells", false);
			if (merges != null)
			{
				foreach (XElement merge in merges.Elements(CXlsxSheet.NS + "mergeCell"))
				{
					bool[] abs = new bool[4];
					int[] v = RefParse((string)merge.Attribute("ref"), abs);
					// Only merges lying wholly inside the copied lines along axis k are kept.
					if (v[k] >= p && v[2 + k] < p + n)
					{
						m_CopyMerges.Add((string)merge.Attribute("ref"));
					}
				}
			}
			return 1;
		}

		// The col element that holds column x, null when none.
		static XElement LineCol(CXlsxSheet sheet, int x)
		{
			XElement cols = sheet.GetElement("cols", false);
			// min and max are 1-based, hence x + 1.
			return (cols == null) ? null : cols.Elements(CXlsxSheet.NS + "col").FirstOrDefault(e => (int)e.Attribute("min") <= x + 1 && (int)e.Attribute("max") >= x + 1);
		}

		// Pastes the copy buffer over the lines of axis k from p: their cells, row or column properties and merged ranges are replaced;
		// relative references of the copied formulas move by the distance. 0 when the buffer holds no lines of that axis.
		static int LinesPaste(CXlsxSheet sheet, int k, int p)
		{
			XNamespace NS = CXlsxSheet.NS;
			int n = m_nCopyCount, d = p - m_nCopyPos;
			// The buffer is shared by all sheets, so lines copied on one sheet paste onto another.
			// Rows never paste as columns.
			if (m_CopyLines == null || m_nCopyAxis != k)
			{
				return 0;
			}
			FormulaUnshare(sheet);
			// Old cells of the target lines go first, so gaps in the copy stay empty.
			LinesClear(sheet, k, p, n);
			for (int i = 0; i < n; i++)
			{
				if (k == 1)
				{
					XElement row = sheet.GetRow(p + i, true);
					if (m_CopyLines[i] == null)
					{
						// A source line with no row element removes the target row, height and
						// all.
						row.Remove();
						continue;
					}
					row.ReplaceAttributes(m_CopyLines[i].Attributes());
					row.SetAttributeValue("r", p + i + 1);
					continue;
				}
				XElement col = LineCol(sheet, p + i);
				if (col != null)
				{
					// The col over the target column is split around it. Example: min 2 max 6
					// pasted at zero-based 3 (1-based 4) leaves 2..3 and 5..6.
					XElement before = new XElement(col), after = new XElement(col);
					before.SetAttributeValue("max", p + i);
					after.SetAttributeValue("min", p + i + 2);
					if ((int)col.Attribute("min") <= p + i)
					{
						col.AddBeforeSelf(before);
					}
					if ((int)col.Attribute("max") > p + i + 1)
					{
						col.AddAfterSelf(after);
					}
					col.Remove();
				}
				if (m_CopyLines[i] != null)
				{
					XElement cols = sheet.GetElement("cols", true);
					// Inserted before the first col starting past it, keeping cols in order of
					// min.
					XElement next = cols.Elements(NS + "col").FirstOrDefault(e => (int)e.Attribute("min") > p + i + 1);
					col = new XElement(m_CopyLines[i]);
					col.SetAttributeValue("min", p + i + 1);
					col.SetAttributeValue("max", p + i + 1);
					if (next == null)
					{
						cols.Add(col);
					}
					else
					{
						next.AddBeforeSelf(col);
					}
				}
			}
			int dx = (k == 0) ? d : 0, dy = (k == 1) ? d : 0;
			foreach (XElement c in m_CopyCells)
			{
				int x, y;
				// Copied again each time so the buffer can be pasted more than once.
				XElement copy = new XElement(c);
				CXlsxSheet.ParseCell((string)c.Attribute("r"), out x, out y);
				copy.SetAttributeValue("r", CXlsxSheet.CellName(x + dx, y + dy));
				XElement f = copy.Element(NS + "f");
				if (f != null)
				{
					// Relative references move by the paste distance d; one leaving the sheet
					// becomes #REF!.
					f.Value = FormulaRefs(f.Value, (s, r) => RefCopy(r, dx, dy));
					if (f.Attribute("ref") != null)
					{
						f.SetAttributeValue("ref", RefCopy((string)f.Attribute("ref"), dx, dy));
					}
				}
				sheet.GetCell(y + dy, x + dx, true).ReplaceWith(copy);
			}
			XElement merges = sheet.GetElement("mergeCells", m_CopyMerges.Count > 0);
			if (merges != null)
			{
				foreach (XElement merge in merges.Elements(NS + "mergeCell").ToList())
				{
					bool[] abs = new bool[4];
					int[] v = RefParse((string)merge.Attribute("ref"), abs);
					// Any merge overlapping the pasted lines on axis k goes, even one reaching
					// past them.
					if (v[k] < p + n && v[2 + k] >= p)
					{
						merge.Remove();
					}
				}
				foreach (string str in m_CopyMerges)
				{
					merges.Add(new XElement(NS + "mergeCell", new XAttribute("ref", RefCopy(str, dx, dy))));
				}
				MergesCount(sheet);
			}
			sheet.m_Book.m_bMoved = true;
			return 1;
		}

		// Inserts (n > 0) or deletes (n < 0) rows at y inside the table whose data rows hold y: only the table's columns move. 0 when no table does.
		static int TableRowsMove(CXlsxSheet sheet, int y, int n)
		{
			foreach (XDocument table in TableParts(sheet))
			{
				bool[] abs = new bool[4];
				int[] v = RefParse((string)table.Root.Attribute("ref"), abs);
				// top is the first data row; the header row is skipped unless headerRowCount is
				// "0". bottom is the last data row above any totals rows.
				int top = v[1] + (((string)table.Root.Attribute("headerRowCount") == "0") ? 0 : 1);
				int bottom = v[3] - ((int?)table.Root.Attribute("totalsRowCount") ?? 0);
				// Only the first table whose data rows hold y is changed.
				if (y >= top && y <= bottom)
				{
					// A deletion stops at the last data row. Example: data rows 5..9, y = 8, n =
					// -5 gives Math.Max(-5, -2) = -2, deleting rows 8 and 9. Only cells in the
					// table's columns v[0]..v[2] move.
					LinesMove(sheet, 1, y, (n > 0) ? n : Math.Max(n, y - bottom - 1), v[0], v[2]);
					return 1;
				}
			}
			return 0;
		}
	}
}
