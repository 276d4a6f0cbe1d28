/*
 * Keeps books and their packages in one process-wide list and gives callers int handles into it,
 * so callers never hold managed references. LoadBook and NewBook each build a CXlsxPackage and
 * wrap it in a CXlsxBook. They register the package before the book and store the package handle
 * in the book's m_hContext, and ReleaseBook clears both slots. The other helpers work on native
 * structs: zero-filled HGlobal blocks, NUL-terminated UTF-16 strings, pointer arrays grown one
 * slot at a time, and GCHandles stored as IntPtr for sheets and open FileStreams. The XML helpers
 * put new elements in schema order and clear cached formula results.
 */
namespace XlsxCrt
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Xml.Linq;

	// The engine: books and packages behind int handles, native memory, strings and lists.
	internal static unsafe partial class Module1
	{
		/// <summary>
		/// Handle n is slot n-1, so 0 is never a valid handle. Released slots are set to null
		/// rather than removed, so every later handle keeps pointing at the same slot; the list
		/// only grows and handles are not reused.
		/// </summary>
		static List<object> m_Objects = new List<object>();

		// Handles.
		public static int NewHandle(object obj)
		{
			// Returns the new count, which is the 1-based handle: the first object gets 1 and the
			// second gets 2.
			m_Objects.Add(obj);
			return m_Objects.Count;
		}

		public static CXlsxBook Book(int hBook)
		{
			// Returns null for an out-of-range handle, a released slot, or a slot holding a
			// package rather than a book, through the bounds check and the as cast.
			return (hBook > 0 && hBook <= m_Objects.Count) ? m_Objects[hBook - 1] as CXlsxBook : null;
		}

		public static CXlsxPackage Package(int context)
		{
			// Same lookup as Book but for packages; passing a book's handle gives null.
			return (context > 0 && context <= m_Objects.Count) ? m_Objects[context - 1] as CXlsxPackage : null;
		}

		/// <summary>
		/// hSheet must be an IntPtr made by GCHandle.ToIntPtr for a live CXlsxSheet; the cast
		/// throws if the target is of another type.
		/// </summary>
		public static CXlsxSheet Sheet(CXlsxSheetData* pSheetData)
		{
			return (CXlsxSheet)GCHandle.FromIntPtr(pSheetData->hSheet).Target;
		}

		// Loads the package of strFile into a book; 0 when it is no xlsx.
		public static int LoadBook(string strFile)
		{
			CXlsxPackage package = new CXlsxPackage();
			if (!package.Load(strFile))
			{
				return 0;
			}
			CXlsxBook book = new CXlsxBook(package);
			if (!book.Load())
			{
				// A failed book load releases the book before any handle is registered, so nothing
				// is added to m_Objects.
				book.Release();
				return 0;
			}
			// The package is registered first and then the book, so the book's handle is one more
			// than its m_hContext; on an empty list they are 1 and 2.
			book.m_hContext = NewHandle(package);
			return NewHandle(book);
		}

		// A new book of nSheets empty sheets; nVersion is xlVersion.
		public static int NewBook(int nSheets, int nVersion)
		{
			CXlsxPackage package = new CXlsxPackage();
			// One UTC timestamp, in the W3CDTF form that core.xml declares, is used for both
			// created and modified.
			string strTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
			package.SetXml("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/><Override PartName=\"/xl/sharedStrings.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sharedStrings+xml\"/><Override PartName=\"/docProps/core.xml\" ContentType=\"application/vnd.openxmlformats-package.core-properties+xml\"/><Override PartName=\"/docProps/app.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.extended-properties+xml\"/></Types>");
			package.SetXml("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/><Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties\" Target=\"docProps/core.xml\"/><Relationship Id=\"rId3\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/extended-properties\" Target=\"docProps/app.xml\"/></Relationships>");
			package.SetXml("docProps/app.xml", "<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/extended-properties\"><Application>XlsxCrt</Application><AppVersion>" + ((nVersion == (int)xlVersion.xVersion2010) ? "14.0300" : "12.0000") + "</AppVersion></Properties>");
			package.SetXml("docProps/core.xml", "<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:dcterms=\"http://purl.org/dc/terms/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><dcterms:created xsi:type=\"dcterms:W3CDTF\">" + strTime + "</dcterms:created><dcterms:modified xsi:type=\"dcterms:W3CDTF\">" + strTime + "</dcterms:modified></cp:coreProperties>");
			package.SetXml("xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><bookViews><workbookView activeTab=\"0\"/></bookViews><sheets/></workbook>");
			package.SetXml("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/><Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/sharedStrings\" Target=\"sharedStrings.xml\"/></Relationships>");
			package.SetXml("xl/styles.xml", "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><fonts count=\"1\"><font><sz val=\"11\"/><name val=\"Calibri\"/><family val=\"2\"/></font></fonts><fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills><borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders><cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs><cellXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/></cellXfs><cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>");
			package.SetXml("xl/sharedStrings.xml", "<sst xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" count=\"0\" uniqueCount=\"0\"/>");
			// The parts above form a workbook with an empty sheets list, one default style and an
			// empty shared-string table; Load reads them back so that AddSheet can append to them.
			CXlsxBook book = new CXlsxBook(package);
			book.Load();
			for (int i = 0; i < nSheets; i++)
			{
				// AddSheet(-1) is called once per sheet, so nSheets 3 gives three sheets.
				book.AddSheet(-1);
			}
			// Reads m_Sheets[0], so nSheets must be at least 1. Marks the first sheet's tab as
			// selected, which matches activeTab 0 in workbook.xml.
			book.m_Sheets[0].GetElement("sheetViews", false).Element(CXlsxSheet.NS + "sheetView").SetAttributeValue("tabSelected", "1");
			book.m_hContext = NewHandle(package);
			return NewHandle(book);
		}

		public static void ReleaseBook(int hBook)
		{
			CXlsxBook book = Book(hBook);
			if (book != null)
			{
				book.Release();
				// Both the book slot and its package slot are set to null, so later lookups of
				// either handle return null, and a second ReleaseBook on the same handle does
				// nothing.
				m_Objects[hBook - 1] = null;
				m_Objects[book.m_hContext - 1] = null;
			}
		}

		// Memory.
		public static void* MemAlloc(uint cb)
		{
			// Every block comes back zero-filled; the string and array helpers rely on this for
			// NUL terminators and empty slots.
			void* p = (void*)Marshal.AllocHGlobal((int)cb);
			return memset(p, 0, cb);
		}

		public static void MemFree(void* p)
		{
			// Null is ignored, so callers can free pointers that were never set.
			if (p != null)
			{
				Marshal.FreeHGlobal((IntPtr)p);
			}
		}

		// Strings.
		public static char* StringGet(CXlsxString* s)
		{
			return s->psz;
		}

		public static int StringLength(CXlsxString* s)
		{
			// Counts chars up to the first NUL by building a managed string; null counts as 0.
			return (s->psz == null) ? 0 : new string(s->psz).Length;
		}

		public static void StringSet(CXlsxString* s, char* psz)
		{
			// The old buffer is freed and the field reset first, so a null psz leaves the string
			// null.
			MemFree(s->psz);
			s->psz = null;
			if (psz != null)
			{
				int n = new string(psz).Length;
				// Room for n chars plus a terminator at 2 bytes each. For "abc" that is 8 bytes: 6
				// are copied and the last 2 stay zero from MemAlloc.
				s->psz = (char*)MemAlloc((uint)(n + 1) * 2);
				Buffer.MemoryCopy(psz, s->psz, n * 2, n * 2);
			}
		}

		// Lists.
		public static uint ArrayCount(CXlsxArray* a)
		{
			return a->nCount;
		}

		public static void* ArrayItem(CXlsxArray* a, uint i)
		{
			// Returns the address of the slot, not the item it holds; an index at or past nCount
			// gives null.
			return (i < a->nCount) ? &a->pData[i] : null;
		}

		public static CXlsxBase* FirstItem(CXlsxBase* p)
		{
			// Null for a null node or one with no children; otherwise the first entry of its items
			// list, cast to CXlsxBase*.
			return (p == null || p->items.nCount == 0) ? null : (CXlsxBase*)p->items.pData[0];
		}

		public static void ArrayAdd(CXlsxArray* a, void* p)
		{
			// Grows by exactly one slot per call. With 2 items it allocates 3 slots, copies 2,
			// stores p at index 2, frees the old block and sets nCount to 3; adding n items this
			// way copies about n²/2 pointers.
			void** pData = (void**)MemAlloc((uint)(a->nCount + 1) * (uint)sizeof(void*));
			for (uint i = 0; i < a->nCount; i++)
			{
				pData[i] = a->pData[i];
			}
			pData[a->nCount] = p;
			MemFree(a->pData);
			a->pData = pData;
			a->nCount++;
		}

		public static void ArrayRemove(CXlsxArray* a, uint n)
		{
			// Shifts later entries down by one: with 4 entries, removing 1 leaves old entries 0, 2
			// and 3. The buffer keeps its size, the removed pointer is not freed, and n must be
			// below nCount.
			for (uint i = n; i + 1 < a->nCount; i++)
			{
				a->pData[i] = a->pData[i + 1];
			}
			a->nCount--;
		}

		// XML: the child strName of parent, made in its place of order when bCreate.
		public static XElement GetChild(XElement parent, string strName, string[] order, bool bCreate)
		{
			// The child is looked up in the parent's namespace, so strName is a local name.
			XName name = parent.Name.Namespace + strName;
			XElement elem = parent.Element(name);
			if (elem != null || !bCreate)
			{
				return elem;
			}
			elem = new XElement(name);
			// order lists local names in schema order. Siblings missing from order rank -1 and are
			// never chosen as next; if strName itself is missing, n is -1 and the new element goes
			// before the first listed sibling.
			int n = Array.IndexOf(order, strName);
			XElement next = parent.Elements().FirstOrDefault(e => Array.IndexOf(order, e.Name.LocalName) > n);
			if (next == null)
			{
				parent.Add(elem);
			}
			else
			{
				// Example: with order {a, b, c}, children a and c, and b being created, n is 1; a
				// ranks 0 and c ranks 2, so b goes before c.
				next.AddBeforeSelf(elem);
			}
			return elem;
		}

		// A range of whole rows (sx -1) or whole columns (sy -1) as its cells.
		public static void WholeRange(ref int sx, ref int sy, ref int ex, ref int ey)
		{
			// Only an axis given as -1 is widened, and the end value passed in for it is
			// overwritten. sx -1 with sy 2 and ey 4 gives columns 0 to MAX_COL over rows 2 to 4.
			if (sx == -1)
			{
				sx = 0;
				ex = MAX_COL;
			}
			if (sy == -1)
			{
				sy = 0;
				ey = MAX_ROW;
			}
		}

		// Books.
		public static int GetSheetCount(int hBook)
		{
			CXlsxBook book = Book(hBook);
			return (book == null) ? 0 : book.m_Sheets.Count;
		}

		public static CXlsxSheetData* GetSheetData(int hBook, int n)
		{
			CXlsxBook book = Book(hBook);
			// n is 0-based; a bad handle or an index outside 0 to count-1 gives null.
			return (book == null || n < 0 || n >= book.m_Sheets.Count) ? null : book.m_Sheets[n].m_pData;
		}

		public static int StoreBook(int hBook)
		{
			CXlsxBook book = Book(hBook);
			// Returns 1 when the book exists and Store succeeds, otherwise 0.
			return (book != null && book.Store()) ? 1 : 0;
		}

		public static int SavePackage(int context, char* pszFile)
		{
			CXlsxPackage package = Package(context);
			// context is the package handle kept in a book's m_hContext, and pszFile must be a
			// NUL-terminated path.
			return (package != null && package.Save(new string(pszFile))) ? 1 : 0;
		}

		public static void ClearFormulaValues(int hBook)
		{
			// hBook must name a live book, because a null from Book is not handled here.
			foreach (CXlsxSheet sheet in Book(hBook).m_Sheets)
			{
				// Only cells holding an f element are changed. Their cached v is removed, and so
				// is their t attribute unless t is array, which stays with the array formula.
				foreach (XElement c in sheet.SheetData.Descendants(CXlsxSheet.NS + "c").Where(e => e.Element(CXlsxSheet.NS + "f") != null))
				{
					c.Elements(CXlsxSheet.NS + "v").Remove();
					c.Attributes("t").Where(a => a.Value != "array").Remove();
				}
			}
		}

		public static void SetFullCalcOnLoad(int hBook)
		{
			CXlsxBook book = Book(hBook);
			// calcPr is created if it is absent, placed according to CXlsxBook.ORDER, and then
			// given fullCalcOnLoad=1.
			GetChild(book.m_Workbook.Root, "calcPr", CXlsxBook.ORDER, true).SetAttributeValue("fullCalcOnLoad", "1");
		}

		// Files.
		public static void FileClose(CFileIO* pFile)
		{
			if (pFile->hFile != IntPtr.Zero)
			{
				// The handle is freed after the stream is closed and the field is then zeroed, so
				// a second FileClose on the same struct does nothing.
				GCHandle h = GCHandle.FromIntPtr(pFile->hFile);
				((FileStream)h.Target).Close();
				h.Free();
				pFile->hFile = IntPtr.Zero;
			}
		}

		public static int FileSeek(CFileIO* pFile, int off, uint mode)
		{
			if (pFile->hFile == IntPtr.Zero)
			{
				return 0;
			}
			// mode maps directly onto SeekOrigin (0 begin, 1 current, 2 end). The new position is
			// returned cut to int, and 0 is returned when no file is open.
			return (int)((FileStream)GCHandle.FromIntPtr(pFile->hFile).Target).Seek(off, (SeekOrigin)mode);
		}

		public static void FileRelease(CFileIO* pFile, uint bFree)
		{
			FileClose(pFile);
			// When bFree is nonzero the struct itself is freed after its stream is closed, so
			// pFile must not be used afterwards.
			if (bFree != 0)
			{
				MemFree(pFile);
			}
		}

		/// <summary>
		/// Has no body; calls to it do nothing.
		/// </summary>
		public static void XTRACE_END()
		{
		}
	}
}
