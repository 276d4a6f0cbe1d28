/*
 * Loads and edits the workbook model of a package. Load follows the package's root relationship to
 * the workbook part, then the workbook's relationships to the styles and shared-strings parts, and
 * builds a CXlsxSheet for each listed sheet whose part exists. Shared strings are held both by
 * index in m_Strings and by text in m_StringIndex, which AddString uses to reuse entries. Native
 * memory from Alloc and Str, and each sheet's native data, live until Release. Store brings
 * derived parts up to date: sheet dimensions, string counts, and removing the calc chain after
 * changes.
 */
namespace XlsxCrt
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Xml.Linq;

	// The book model: workbook, styles, shared strings and sheets of a package.
	internal unsafe class CXlsxBook
	{
		public const string REL_DOC = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
		public const string CT_SHEET = "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml";

		// CT_Workbook's children in schema order.
		public static readonly string[] ORDER = { "fileVersion", "fileSharing", "workbookPr", "workbookProtection", "bookViews", "sheets", "functionGroups", "externalReferences", "definedNames", "calcPr", "oleSize", "customWorkbookViews", "pivotCaches", "smartTagPr", "smartTagTypes", "webPublishing", "fileRecoveryPr", "webPublishObjects", "extLst" };

		static readonly XNamespace NS = CXlsxSheet.NS;

		public CXlsxPackage m_Package;
		public int m_hContext;
		public string m_strWorkbook;
		public XDocument m_Workbook;
		public string m_strStyles;
		public XDocument m_Styles;
		public string m_strSst;
		public XDocument m_Sst;
		public List<string> m_Strings = new List<string>();
		/// <summary>
		/// Maps text to the first index of a plain entry with a direct &lt;t&gt;; rich-text entries
		/// are in m_Strings but are never reused.
		/// </summary>
		public Dictionary<string, int> m_StringIndex = new Dictionary<string, int>();
		public List<CXlsxSheet> m_Sheets = new List<CXlsxSheet>();
		/// <summary>
		/// Every block handed out by Alloc, freed in Release.
		/// </summary>
		public List<IntPtr> m_Views = new List<IntPtr>();
		public int m_bImageNonDelete;
		/// <summary>
		/// When set, Store treats the book as changed even when no sheet part is.
		/// </summary>
		public bool m_bMoved;

		public CXlsxBook(CXlsxPackage package)
		{
			this.m_Package = package;
		}

		public XElement Sheets
		{
			get { return this.m_Workbook.Root.Element(NS + "sheets"); }
		}

		/// <summary>
		/// Returns false on any exception, and also when no sheet was built or there is no styles
		/// part. Sheets whose relationship or part is missing are skipped, so m_Sheets can hold
		/// fewer entries than &lt;sheets&gt; lists, and the indexes then differ.
		/// </summary>
		public bool Load()
		{
			try
			{
				XDocument rels = this.m_Package.GetXml("_rels/.rels");
				XElement rel = rels.Root.Elements().First(e => ((string)e.Attribute("Type")).EndsWith("/officeDocument"));
				this.m_strWorkbook = CXlsxPackage.ResolveTarget("", (string)rel.Attribute("Target"));
				this.m_Workbook = this.m_Package.GetXml(this.m_strWorkbook);
				foreach (XElement r in this.m_Package.GetRels(this.m_strWorkbook, true).Root.Elements())
				{
					string strType = (string)r.Attribute("Type");
					string strTarget = CXlsxPackage.ResolveTarget(this.m_strWorkbook, (string)r.Attribute("Target"));
					if (strType.EndsWith("/styles"))
					{
						this.m_strStyles = strTarget;
						this.m_Styles = this.m_Package.GetXml(strTarget);
					}
					else if (strType.EndsWith("/sharedStrings"))
					{
						this.m_strSst = strTarget;
						this.m_Sst = this.m_Package.GetXml(strTarget);
					}
				}
				if (this.m_Sst != null)
				{
					foreach (XElement si in this.m_Sst.Root.Elements(NS + "si"))
					{
						this.AddStringEntry(si);
					}
				}
				foreach (XElement elem in this.Sheets.Elements(NS + "sheet"))
				{
					string strPart = this.m_Package.GetRelTarget(this.m_strWorkbook, (string)elem.Attribute(CXlsxSheet.NS_R + "id"));
					if (strPart != null && this.m_Package.Exists(strPart))
					{
						CXlsxSheet sheet = new CXlsxSheet(this, elem, strPart);
						this.m_Sheets.Add(sheet);
						Module1.ScanVarNames(sheet);
					}
				}
			}
			catch (Exception)
			{
				return false;
			}
			return this.m_Sheets.Count > 0 && this.m_Styles != null;
		}

		/// <summary>
		/// Frees each sheet's native data and all view memory. The lists are cleared, so a second
		/// call frees nothing.
		/// </summary>
		public void Release()
		{
			foreach (CXlsxSheet sheet in this.m_Sheets)
			{
				sheet.Release();
			}
			this.m_Sheets.Clear();
			foreach (IntPtr p in this.m_Views)
			{
				Marshal.FreeHGlobal(p);
			}
			this.m_Views.Clear();
		}

		// Memory of a view the book owns until it is released.
		public void* Alloc(uint cb)
		{
			void* p = Module1.MemAlloc(cb);
			this.m_Views.Add((IntPtr)p);
			return p;
		}

		/// <summary>
		/// Copies str into book-owned memory of Length + 1 chars; null gives null.
		/// </summary>
		public char* Str(string str)
		{
			if (str == null)
			{
				return null;
			}
			char* psz = (char*)this.Alloc((uint)(str.Length + 1) * 2);
			for (int i = 0; i < str.Length; i++)
			{
				psz[i] = str[i];
			}
			return psz;
		}

		public int SheetIndex(CXlsxSheet sheet)
		{
			return this.m_Sheets.IndexOf(sheet);
		}

		// Adds an empty worksheet SheetN (lowest free N) at pos (-1: last).
		public CXlsxSheet AddSheet(int pos)
		{
			// Names are compared case-insensitively, so with Sheet1 and sheet2 present the new
			// name is Sheet3.
			int n = 1;
			while (this.m_Sheets.Any(s => string.Equals(s.Name, "Sheet" + n, StringComparison.OrdinalIgnoreCase)))
			{
				n++;
			}
			// The part number is picked separately from the name: the first free
			// xl/worksheets/sheetN.xml.
			int nPart = 1;
			while (this.m_Package.Exists("xl/worksheets/sheet" + nPart + ".xml"))
			{
				nPart++;
			}
			string strPart = "xl/worksheets/sheet" + nPart + ".xml";
			this.m_Package.SetXml(strPart, CXlsxSheet.EMPTY_XML);
			this.m_Package.SetContentType(strPart, CT_SHEET);
			// The target is relative to the workbook part's folder; with xl/workbook.xml it
			// becomes worksheets/sheet3.xml.
			string strId = this.m_Package.AddRel(this.m_strWorkbook, REL_DOC + "worksheet", strPart.Substring(this.m_strWorkbook.LastIndexOf('/') + 1));
			// sheetId is one more than the highest in use, or 1 when there are none.
			int nSheetId = 1 + this.Sheets.Elements(NS + "sheet").Select(e => (int)e.Attribute("sheetId")).DefaultIfEmpty(0).Max();
			XElement elem = new XElement(NS + "sheet", new XAttribute("name", "Sheet" + n), new XAttribute("sheetId", nSheetId), new XAttribute(CXlsxSheet.NS_R + "id", strId));
			// An out-of-range pos appends. Otherwise the <sheet> element goes before the one at
			// pos, so the XML order and m_Sheets stay aligned.
			if (pos < 0 || pos >= this.m_Sheets.Count)
			{
				this.Sheets.Add(elem);
				pos = this.m_Sheets.Count;
			}
			else
			{
				this.m_Sheets[pos].m_Elem.AddBeforeSelf(elem);
			}
			CXlsxSheet sheet = new CXlsxSheet(this, elem, strPart);
			this.m_Sheets.Insert(pos, sheet);
			return sheet;
		}

		// Shared strings.
		void AddStringEntry(XElement si)
		{
			string str = string.Concat(si.Descendants(NS + "t").Where(t => t.Parent.Name != NS + "rPh").Select(t => t.Value));
			if (si.Element(NS + "t") != null && !this.m_StringIndex.ContainsKey(str))
			{
				this.m_StringIndex[str] = this.m_Strings.Count;
			}
			this.m_Strings.Add(str);
		}

		public string GetString(int i)
		{
			return (i >= 0 && i < this.m_Strings.Count) ? this.m_Strings[i] : null;
		}

		// The index of str in the shared string table, added when it is not there yet.
		public int AddString(string str)
		{
			int i;
			if (this.m_StringIndex.TryGetValue(str, out i))
			{
				return i;
			}
			// The first string ever added creates the shared-strings part next to the workbook
			// part, with its content type and relationship.
			if (this.m_Sst == null)
			{
				this.m_strSst = this.m_strWorkbook.Substring(0, this.m_strWorkbook.LastIndexOf('/') + 1) + "sharedStrings.xml";
				this.m_Sst = new XDocument(new XElement(NS + "sst"));
				this.m_Package.SetXml(this.m_strSst, this.m_Sst);
				this.m_Package.SetContentType(this.m_strSst, "application/vnd.openxmlformats-officedocument.spreadsheetml.sharedStrings+xml");
				this.m_Package.AddRel(this.m_strWorkbook, REL_DOC + "sharedStrings", "sharedStrings.xml");
			}
			XElement t = new XElement(NS + "t", str);
			// Leading or trailing whitespace gets xml:space="preserve", so readers keep it.
			if (str.Length > 0 && (char.IsWhiteSpace(str[0]) || char.IsWhiteSpace(str[str.Length - 1])))
			{
				t.SetAttributeValue(XNamespace.Xml + "space", "preserve");
			}
			XElement si = new XElement(NS + "si", t);
			this.m_Sst.Root.Add(si);
			this.AddStringEntry(si);
			return this.m_Strings.Count - 1;
		}

		/// <summary>
		/// Number of &lt;xf&gt; formats under styles' cellXfs, or 0 when cellXfs is missing.
		/// </summary>
		public int XfCount()
		{
			XElement cellXfs = this.m_Styles.Root.Element(NS + "cellXfs");
			return (cellXfs == null) ? 0 : cellXfs.Elements(NS + "xf").Count();
		}

		// Stores the model into the package's parts.
		public bool Store()
		{
			bool bChanged = this.m_bMoved;
			foreach (CXlsxSheet sheet in this.m_Sheets)
			{
				if (this.m_Package.IsChanged(sheet.m_strPart))
				{
					sheet.UpdateDimension();
					bChanged = true;
				}
			}
			if (this.m_Sst != null && this.m_Package.IsChanged(this.m_strSst))
			{
				// count is the number of cells typed "s" across all sheets, and uniqueCount is the
				// number of entries in m_Strings.
				int nCount = this.m_Sheets.Sum(s => s.SheetData.Descendants(NS + "c").Count(c => (string)c.Attribute("t") == "s"));
				this.m_Sst.Root.SetAttributeValue("count", nCount);
				this.m_Sst.Root.SetAttributeValue("uniqueCount", this.m_Strings.Count);
			}
			XDocument rels = this.m_Package.GetRels(this.m_strWorkbook, false);
			XElement calcChain = rels.Root.Elements().FirstOrDefault(e => ((string)e.Attribute("Type")).EndsWith("/calcChain"));
			// After a sheet change the calc chain part and its relationship are removed, since its
			// cell list may no longer match.
			if (bChanged && calcChain != null)
			{
				this.m_Package.Remove(CXlsxPackage.ResolveTarget(this.m_strWorkbook, (string)calcChain.Attribute("Target")));
				calcChain.Remove();
			}
			return true;
		}
	}
}
