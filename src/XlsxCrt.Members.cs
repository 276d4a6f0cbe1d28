/*
 * Holds the private machinery behind the public book calls: a native tagBOOKINFO block, a current
 * cell range kept in m_nSx..m_nEy, and helpers that create a book, read one, or open one from a
 * template, then write values, borders and header/footer text to the current sheet's
 * CXlsxSheetData through Module1. The create, read and open helpers each check their input, get a
 * book handle from Module1, and finish in SetBook, which fills the block and clears the error.
 * Cell turns an address or variable name into a range through SetPos. SetCells, SetAttr, WriteLine
 * and _Box then act on that range and do nothing while it is marked invalid. Encrypted templates
 * are decrypted into a temp work file whose name is picked under a named mutex; FailOpen deletes
 * that copy when opening fails.
 */
namespace XlsxCrt
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml.Linq;

    public partial class XlsxCrt
    {
        /// <summary>
        /// Current range as 0-based start and end column and row, set by SetPos. sx and sy both -1
        /// marks a failed position; -1 in sx alone means whole rows, and -1 in sy alone means whole
        /// columns.
        /// </summary>
        protected int m_nSx;
        protected int m_nSy;
        protected int m_nEx;
        protected int m_nEy;

        /// <summary>
        /// One named mutex, created without ownership. GetWorkFile holds it while it picks and
        /// creates a temp file name, so callers using the same mutex name do not take the same
        /// file.
        /// </summary>
        static XlsxCrt()
        {
            m_Mutex = new Mutex(false, "XlsxCrtWorkFile");
        }

        /// <summary>
        /// Allocates the native book block and the two character buffers with Module1.MemAlloc. The
        /// block is then cleared through InitBookInfo with bRelease false, because a fresh block
        /// has no book or font string to free. The uint.MaxValue timeout is what GetWorkFile passes
        /// to MutexSet.
        /// </summary>
        public unsafe XlsxCrt()
        {
            this.m_pWorkBook = (tagBOOKINFO*)Module1.MemAlloc((uint)sizeof(tagBOOKINFO));
            this.m_pszCell = (char*)Module1.MemAlloc(0x40);
            this.m_pszKeyWord = (char*)Module1.MemAlloc(0x82);
            this.m_strPassword = "";
            this.m_strTempPath = Path.GetTempPath();
            this.m_dwTimeout = uint.MaxValue;
            this.InitBookInfo(this.m_pWorkBook, false);
            this.Initialize(1);
        }

        /// <summary>
        /// Resets a book block to empty. With bRelease it first releases the block's book handle
        /// and font name, so bRelease may only be true for a block that was cleared before. After
        /// the memset, hBackUp is -1 (SetBook later stores 0, 1 or 2) and the default row height is
        /// 11.0.
        /// </summary>
        private unsafe void InitBookInfo(tagBOOKINFO* pBookInfo, [MarshalAs(UnmanagedType.U1)] bool bRelease)
        {
            if (bRelease)
            {
                Module1.ReleaseBook(pBookInfo->hBook);
                Module1.MemFree(pBookInfo->strFontName.psz);
            }
            Module1.memset(pBookInfo, 0, (uint)sizeof(tagBOOKINFO));
            pBookInfo->hBackUp = -1;
            pBookInfo->dblDefHeight = 11.0;
        }

        /// <summary>
        /// Releases the block's contents through InitBookInfo, then frees the block itself; the
        /// pointer must not be used afterwards.
        /// </summary>
        private unsafe void TermBookInfo(tagBOOKINFO* pBookInfo)
        {
            this.InitBookInfo(pBookInfo, true);
            Module1.MemFree(pBookInfo);
        }

        /// <summary>
        /// Creates an empty file with a unique name in m_strTempPath and returns its path, or
        /// returns null with errMutex or errTempCreate set. A name is "xlc", the first 8 hex digits
        /// of a new GUID and ".tmp"; a name that is already on disk is drawn again.
        /// FileMode.CreateNew throws if the file appeared in between, so the returned name is one
        /// this call created.
        /// </summary>
        private string GetWorkFile()
        {
            string strFileName = null;
            if (!this.MutexSet(this.m_dwTimeout))
            {
                this.SetError(xlErrorNo.errMutex);
                return null;
            }
            try
            {
                do
                {
                    strFileName = Path.Combine(this.m_strTempPath, "xlc" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
                }
                while (File.Exists(strFileName));
                new FileStream(strFileName, FileMode.CreateNew).Close();
            }
            catch (Exception)
            {
                this.SetError(xlErrorNo.errTempCreate);
                strFileName = null;
            }
            // Reached after success and after a caught exception, so the mutex is released in both
            // cases.
            this.MutexReset();
            return strFileName;
        }

        // The error of an output file name, errNone when it can be written.
        private xlErrorNo CheckFileName(string strFileName)
        {
            if (string.IsNullOrEmpty(strFileName))
            {
                return xlErrorNo.errParam;
            }
            // 259 characters is the longest name accepted; 260 or more gives errMaxFileName.
            if (strFileName.Length > 259)
            {
                return xlErrorNo.errMaxFileName;
            }
            // Any of < > " | ? * or a control character below a space is refused. Colons and
            // slashes pass, because they form paths.
            if (strFileName.IndexOfAny("<>\"|?*".ToCharArray()) >= 0 || strFileName.Any(c => c < ' '))
            {
                return xlErrorNo.errInvalidFileName;
            }
            // The full path's parent directory must exist, and the name must not be a directory
            // itself. For example, "out\x.xlsx" gives errCreate when out does not exist.
            string strDir = Path.GetDirectoryName(Path.GetFullPath(strFileName));
            if (!Directory.Exists(strDir) || Directory.Exists(strFileName))
            {
                return xlErrorNo.errCreate;
            }
            return xlErrorNo.errNone;
        }

        /// <summary>
        /// Fills a book block for a new handle: context, the data of sheet 0, the mode in hBackUp
        /// (0 from _CreateBook, 1 from _OpenBook, 2 from _ReadBook) and the output file name. It
        /// always returns 0, which callers pass on as success.
        /// </summary>
        private unsafe int SetBook(tagBOOKINFO* pBookInfo, int hBook, string strFileName, int nMode)
        {
            pBookInfo->hBook = hBook;
            pBookInfo->context = Module1.Book(hBook).m_hContext;
            pBookInfo->hSheet = 0;
            pBookInfo->pSheetDef = Module1.GetSheetData(hBook, 0);
            pBookInfo->hBackUp = nMode;
            this.StringToWCHAR(strFileName, pBookInfo->szFileName);
            this.SetError(xlErrorNo.errNone);
            return 0;
        }

        private unsafe int _CreateBook(string strFileName, int sheetmax, xlVersion version, tagBOOKINFO* pBookInfo)
        {
            // A null name right after a mutex or temp-file error keeps that error instead of
            // replacing it with errParam.
            if (strFileName == null && (this.m_nErrorNo == xlErrorNo.errMutex || this.m_nErrorNo == xlErrorNo.errTempCreate))
            {
                return -1;
            }
            xlErrorNo nError = this.CheckFileName(strFileName);
            // The sheet count is checked only when the name is fine, so a name error wins; counts
            // from 1 to 255 are accepted.
            if (nError == xlErrorNo.errNone && (sheetmax < 1 || sheetmax > 255))
            {
                nError = xlErrorNo.errParam;
            }
            if (nError != xlErrorNo.errNone)
            {
                this.SetError(nError);
                return -1;
            }
            return this.SetBook(pBookInfo, Module1.NewBook(sheetmax, (int)version), strFileName, 0);
        }

        /// <summary>
        /// Uses strFileName itself as the book. It is decrypted with m_strPassword when encrypted;
        /// an empty password is passed as null, and an encrypted file then fails with errProtect. A
        /// load failure goes through FailOpen, so a decrypted work copy is deleted.
        /// </summary>
        private unsafe int _ReadBook(string strFileName, tagBOOKINFO* pBookInfo)
        {
            string strFile = this.OpenTemplate(strFileName, this.m_strPassword == "" ? null : this.m_strPassword, pBookInfo, false);
            if (strFile == null)
            {
                return -1;
            }
            int hBook = Module1.LoadBook(strFile);
            if (hBook == 0)
            {
                return this.FailOpen(pBookInfo, xlErrorNo.errNotOpen);
            }
            return this.SetBook(pBookInfo, hBook, strFileName, 2);
        }

        /// <summary>
        /// Loads the template strOverlay as content but keeps strFileName as the output name. The
        /// checks run in order: output name first, then that the overlay exists (errNotOpen), then
        /// that the two full paths differ (errComboFile), so output and template cannot be one
        /// file. bEmbed makes OpenTemplate record the overlay in szPrimeFile, and delete it if it
        /// was encrypted.
        /// </summary>
        private unsafe int _OpenBook(string strFileName, string strOverlay, tagBOOKINFO* pBookInfo, [MarshalAs(UnmanagedType.U1)] bool bEmbed, string strPassword)
        {
            if (strFileName == null && (this.m_nErrorNo == xlErrorNo.errMutex || this.m_nErrorNo == xlErrorNo.errTempCreate))
            {
                return -1;
            }
            xlErrorNo nError = this.CheckFileName(strFileName);
            if (nError == xlErrorNo.errNone && (string.IsNullOrEmpty(strOverlay) || !File.Exists(strOverlay)))
            {
                nError = xlErrorNo.errNotOpen;
            }
            if (nError == xlErrorNo.errNone && Path.GetFullPath(strFileName) == Path.GetFullPath(strOverlay))
            {
                nError = xlErrorNo.errComboFile;
            }
            if (nError != xlErrorNo.errNone)
            {
                this.SetError(nError);
                return -1;
            }
            string strFile = this.OpenTemplate(strOverlay, strPassword, pBookInfo, bEmbed);
            if (strFile == null)
            {
                return -1;
            }
            int hBook = Module1.LoadBook(strFile);
            if (hBook == 0)
            {
                return this.FailOpen(pBookInfo, xlErrorNo.errNotOpen);
            }
            return this.SetBook(pBookInfo, hBook, strFileName, 1);
        }

        // The package file of a template: itself, or its decrypted copy (kept in szPrimeFile) when it is encrypted.
        private unsafe string OpenTemplate(string strOverlay, string strPassword, tagBOOKINFO* pBookInfo, bool bEmbed)
        {
            // Only the first 8 bytes are read; a file that cannot be opened gives errNotOpen.
            byte[] header = new byte[8];
            try
            {
                using (FileStream fs = new FileStream(strOverlay, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    fs.Read(header, 0, 8);
                }
            }
            catch (Exception)
            {
                this.SetError(xlErrorNo.errNotOpen);
                return null;
            }
            // The overlay is recorded before the check, so FailOpen also deletes a plain embedded
            // overlay when loading it fails.
            if (bEmbed)
            {
                this.StringToWCHAR(strOverlay, pBookInfo->szPrimeFile);
            }
            // A file whose first 8 bytes, taken by BitConverter as a ulong, equal this constant
            // goes through decryption; any other file is used as it is.
            if (BitConverter.ToUInt64(header, 0) != 0xE11AB1A1E011CFD0)
            {
                return strOverlay;
            }
            string strFile = this.GetWorkFile();
            if (strFile == null)
            {
                return null;
            }
            // The work file is recorded before decrypting, so FailOpen deletes it whether
            // decryption fails or the later LoadBook does.
            this.StringToWCHAR(strFile, pBookInfo->szPrimeFile);
            // Without a password no decryption is tried, and the open fails with errProtect.
            bool bDecrypted = (strPassword != null) && new XlsxCrypt().DecryptToPackage(strOverlay, strFile, strPassword);
            // An embedded encrypted overlay is deleted whatever the result; only the decrypted
            // copy stays.
            if (bEmbed)
            {
                File.Delete(strOverlay);
            }
            if (!bDecrypted)
            {
                this.FailOpen(pBookInfo, xlErrorNo.errProtect);
                return null;
            }
            return strFile;
        }

        // A template that could not be opened: its work copy goes.
        private unsafe int FailOpen(tagBOOKINFO* pBookInfo, xlErrorNo nError)
        {
            // szPrimeFile is emptied after the delete, so a second call deletes nothing.
            if (pBookInfo->szPrimeFile[0] != '\0')
            {
                File.Delete(new string(pBookInfo->szPrimeFile));
                pBookInfo->szPrimeFile[0] = '\0';
            }
            this.SetError(nError);
            return -1;
        }

        /// <summary>
        /// Sets dcterms:modified in docProps/core.xml to the current UTC time in the
        /// yyyy-MM-ddTHH:mm:ssZ form, adding the element with the W3CDTF type when it is missing.
        /// Returns false, changing nothing, when the package has no core part.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool SetCustom(tagBOOKINFO* pBookInfo)
        {
            XDocument core = Module1.Package(pBookInfo->context).GetXml("docProps/core.xml");
            if (core == null)
            {
                return false;
            }
            XNamespace dcterms = "http://purl.org/dc/terms/";
            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            XElement modified = core.Root.Element(dcterms + "modified");
            if (modified == null)
            {
                modified = new XElement(dcterms + "modified", new XAttribute(xsi + "type", "dcterms:W3CDTF"));
                core.Root.Add(modified);
            }
            modified.Value = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            return true;
        }

        /// <summary>
        /// Checks and stores a range, writes its A1-style name into m_pszCell and returns that
        /// buffer. An end of -1 means the same as the start. Out-of-range or reversed bounds, or sx
        /// and sy both -1, give errLocate and mark the range invalid, and the buffer keeps its old
        /// text. For example, (1,2,-1,-1) gives "B3", (-1,0,-1,4) gives "1:5", (0,-1,2,-1) gives
        /// "A:C" and (0,0,2,3) gives "A1:C4".
        /// </summary>
        private unsafe char* SetPos(int sx, int sy, int ex, int ey)
        {
            ex = (ex == -1) ? sx : ex;
            ey = (ey == -1) ? sy : ey;
            if ((sx < -1) || (sx > Module1.MAX_COL) || (sy < -1) || (sy > Module1.MAX_ROW) || (ex < sx) || (ex > Module1.MAX_COL) || (ey < sy) || (ey > Module1.MAX_ROW) || ((sx == -1) && (sy == -1)))
            {
                this.SetError(xlErrorNo.errLocate);
                this.m_nSx = -1;
                this.m_nSy = -1;
                return this.m_pszCell;
            }
            this.m_nSx = sx;
            this.m_nSy = sy;
            this.m_nEx = ex;
            this.m_nEy = ey;
            string str;
            if (sx == -1)
            {
                str = (sy + 1) + ":" + (ey + 1);
            }
            else if (sy == -1)
            {
                str = CXlsxSheet.ColName(sx) + ":" + CXlsxSheet.ColName(ex);
            }
            else
            {
                str = CXlsxSheet.CellName(sx, sy);
                if ((ex != sx) || (ey != sy))
                {
                    str += ":" + CXlsxSheet.CellName(ex, ey);
                }
            }
            this.StringToWCHAR(str, this.m_pszCell);
            return this.m_pszCell;
        }

        /// <summary>
        /// Gives the start of the current range, row first; both are -1 after a failed SetPos.
        /// </summary>
        private void GetCurrentPos(ref int y, ref int x)
        {
            y = this.m_nSy;
            x = this.m_nSx;
        }

        /// <summary>
        /// Sets the current range and returns this for chaining. The range comes from a variable
        /// name found by Module1.FindVarName (one cell) or from "B3" or "B3:D5" text, shifted by cx
        /// columns and cy rows. For example, "B3:D5" with cx 1 and cy -1 gives C2:E4. Text with
        /// more than one colon or a part that does not parse marks the range invalid.
        /// </summary>
        private unsafe XlsxCrt Cell(string cell, int cx, int cy)
        {
            int sx;
            int sy;
            int ex;
            int ey;
            if (!this.IsValid())
            {
                return this;
            }
            // For a null cell, parts holds one empty string, which ParseCell rejects.
            string[] parts = (cell ?? "").Split(':');
            if (Module1.FindVarName(this.m_pBookInfo->pSheetDef, cell, out sx, out sy))
            {
                ex = sx;
                ey = sy;
            }
            else if ((parts.Length > 2) || !CXlsxSheet.ParseCell(parts[0], out sx, out sy) || !CXlsxSheet.ParseCell(parts[parts.Length - 1], out ex, out ey))
            {
                this.SetPos(-1, -1, -1, -1);
                // SetPos has already set errLocate; text starting with the keyword replaces it
                // with errVarPoint.
                if ((cell != null) && cell.StartsWith(Module1.m_strKeyWord, StringComparison.Ordinal))
                {
                    this.SetError(xlErrorNo.errVarPoint);
                }
                return this;
            }
            if ((sx + cx < 0) || (sy + cy < 0))
            {
                // An offset before A1 is a bad position, not whole rows or columns.
                this.SetPos(-1, -1, -1, -1);
                return this;
            }
            this.m_strCell = new string(this.SetPos(sx + cx, sy + cy, ex + cx, ey + cy));
            return this;
        }

        /// <summary>
        /// The invariant culture keeps the text free of culture-specific formatting.
        /// </summary>
        private void Long2(int value, int attr)
        {
            this.SetCells(null, value.ToString(CultureInfo.InvariantCulture), null, attr);
        }

        /// <summary>
        /// "R" writes enough digits for the double to read back unchanged, always with '.' as the
        /// decimal separator.
        /// </summary>
        private void Double2(double value, int attr)
        {
            this.SetCells(null, value.ToString("R", CultureInfo.InvariantCulture), null, attr);
        }

        /// <summary>
        /// Text over 32767 characters gets errLength and writes nothing; other text is written with
        /// cell type "s".
        /// </summary>
        private void Str2(string value, int attr)
        {
            if (value.Length > 0x7fff)
            {
                this.SetError(xlErrorNo.errLength);
                return;
            }
            this.SetCells("s", value, null, attr);
        }

        /// <summary>
        /// Writes a formula with an optional cached value. A leading '=' is dropped, so
        /// "=SUM(A1:A3)" is stored as "SUM(A1:A3)". A null value, or one that parses as an
        /// invariant number such as "12.5", gets no type; any other value, such as "abc", gets type
        /// "str".
        /// </summary>
        private void Func2(string formula, string value)
        {
            double number;
            if ((formula != null) && formula.StartsWith("="))
            {
                formula = formula.Substring(1);
            }
            if (!this.IsValidString(formula))
            {
                return;
            }
            string t = ((value == null) || double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) ? null : "str";
            this.SetCells(t, value, formula, -1);
        }

        // Writes to every cell of the current range.
        private unsafe void SetCells(string t, string strValue, string strFormula, int attr)
        {
            // Nothing is written without a valid book or range; the error left by the failed
            // positioning stays.
            if (!this.IsValid() || ((this.m_nSx == -1) && (this.m_nSy == -1)))
            {
                return;
            }
            if (this.m_pBookInfo->pSheetDef == null)
            {
                this.SetError(xlErrorNo.errSheetNo);
            }
            else if (Module1.SetCells(this.m_pBookInfo->pSheetDef, this.m_nSx, this.m_nSy, this.m_nEx, this.m_nEy, t, strValue, strFormula, attr) == 0)
            {
                this.SetError(xlErrorNo.errAttr);
            }
        }

        /// <summary>
        /// Applies one attribute to the current range. The error becomes errParam when Module1
        /// returns 0 and errNone otherwise, so ErrorNo shows only this call's result.
        /// </summary>
        private unsafe void SetAttr(xlAttr attr, string str, double dbl, int n)
        {
            if ((this.m_nSx == -1) && (this.m_nSy == -1))
            {
                return;
            }
            if (this.m_pBookInfo->pSheetDef == null)
            {
                this.SetError(xlErrorNo.errSheetNo);
            }
            else
            {
                xlErrorNo nError = xlErrorNo.errNone;
                if (Module1.SetCellAttr(this.m_pBookInfo->pSheetDef, this.m_nSx, this.m_nSy, this.m_nEx, this.m_nEy, attr, str, dbl, n) == 0)
                {
                    nError = xlErrorNo.errParam;
                }
                this.SetError(nError);
            }
        }

        /// <summary>
        /// Applies one border edge over the whole range through Module1.SetBorder, with the same
        /// error handling as SetAttr.
        /// </summary>
        private unsafe void WriteLine(xlAttr edge, xlBorderStyle style, int clr)
        {
            if ((this.m_nSx == -1) && (this.m_nSy == -1))
            {
                return;
            }
            if (this.m_pBookInfo->pSheetDef == null)
            {
                this.SetError(xlErrorNo.errSheetNo);
            }
            else
            {
                xlErrorNo nError = xlErrorNo.errNone;
                if (Module1.SetBorder(this.m_pBookInfo->pSheetDef, this.m_nSx, this.m_nSy, this.m_nEx, this.m_nEy, edge, (int)style, clr) == 0)
                {
                    nError = xlErrorNo.errParam;
                }
                this.SetError(nError);
            }
        }

        /// <summary>
        /// For xBoxTypeLtc, each edge is applied over the whole range. Other types draw only the
        /// outline: top on the first row, bottom on the last row, left on the first column and
        /// right on the last column.
        /// </summary>
        private unsafe void _Box(xlBorderStyle style, xlBoxType box, int clr)
        {
            if (!this.IsValid() || ((this.m_nSx == -1) && (this.m_nSy == -1)))
            {
                return;
            }
            if (box == xlBoxType.xBoxTypeLtc)
            {
                this.WriteLine(xlAttr.xAttrLineTop, style, clr);
                this.WriteLine(xlAttr.xAttrLineBottom, style, clr);
                this.WriteLine(xlAttr.xAttrLineLeft, style, clr);
                this.WriteLine(xlAttr.xAttrLineRight, style, clr);
                // Each WriteLine sets the error, so afterwards the error shows only the right
                // edge's result.
                return;
            }
            if (this.m_pBookInfo->pSheetDef == null)
            {
                this.SetError(xlErrorNo.errSheetNo);
                return;
            }
            CXlsxSheetData* pSheetDef = this.m_pBookInfo->pSheetDef;
            // Each result is ANDed in, so one failed call gives errParam while the other edges are
            // still drawn.
            int nOk = 1;
            // Whole columns (row -1) get no top or bottom, and whole rows (column -1) get no left
            // or right.
            if (this.m_nSy != -1)
            {
                nOk &= Module1.SetBorder(pSheetDef, this.m_nSx, this.m_nSy, this.m_nEx, this.m_nSy, xlAttr.xAttrLineTop, (int)style, clr);
                nOk &= Module1.SetBorder(pSheetDef, this.m_nSx, this.m_nEy, this.m_nEx, this.m_nEy, xlAttr.xAttrLineBottom, (int)style, clr);
            }
            if (this.m_nSx != -1)
            {
                nOk &= Module1.SetBorder(pSheetDef, this.m_nSx, this.m_nSy, this.m_nSx, this.m_nEy, xlAttr.xAttrLineLeft, (int)style, clr);
                nOk &= Module1.SetBorder(pSheetDef, this.m_nEx, this.m_nSy, this.m_nEx, this.m_nEy, xlAttr.xAttrLineRight, (int)style, clr);
            }
            this.SetError((nOk == 0) ? xlErrorNo.errParam : xlErrorNo.errNone);
        }

        // headerFooter's children in schema order.
        private static readonly string[] HEADER_FOOTER_ORDER = { "oddHeader", "oddFooter", "evenHeader", "evenFooter", "firstHeader", "firstFooter" };

        /// <summary>
        /// Joins the parts with the &amp;L, &amp;C and &amp;R section codes, skipping empty parts;
        /// for example, left "Page" and right "x" give "&amp;LPage&amp;Rx". nKind 0 means header
        /// and any other value footer. type selects first page or even page, and otherwise odd
        /// page. Text over 255 characters gives errParam. The child element is created in schema
        /// order and its value replaced.
        /// </summary>
        private unsafe void SetHeaderFooterEx(string left, string center, string right, int nKind, xlHeaderFooterType type)
        {
            if (this.IsValid())
            {
                string str = "";
                if (!string.IsNullOrEmpty(left))
                {
                    str += "&L" + left;
                }
                if (!string.IsNullOrEmpty(center))
                {
                    str += "&C" + center;
                }
                if (!string.IsNullOrEmpty(right))
                {
                    str += "&R" + right;
                }
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else if (str.Length > 255)
                {
                    this.SetError(xlErrorNo.errParam);
                }
                else
                {
                    XElement hf = Module1.Sheet(this.m_pBookInfo->pSheetDef).GetElement("headerFooter", true);
                    string strName = ((type == xlHeaderFooterType.xHeaderFooterFirstPage) ? "first" : ((type == xlHeaderFooterType.xHeaderFooterEvenPage) ? "even" : "odd")) + ((nKind == 0) ? "Header" : "Footer");
                    Module1.GetChild(hf, strName, HEADER_FOOTER_ORDER, true).Value = str;
                    this.SetError(xlErrorNo.errNone);
                }
            }
        }

        /// <summary>
        /// Returns rectangles for a defined name's references on the current sheet, or null when
        /// there is no book, no sheet, no name or no matching reference. Names match
        /// case-insensitively, and a definition local to this sheet's index wins over a global one.
        /// Right and Bottom hold the last column and row themselves, so Width is one less than the
        /// column count.
        /// </summary>
        private unsafe Rectangle[] NameRangePos(string name)
        {
            if (!this.IsValid() || this.m_pBookInfo->pSheetDef == null)
            {
                return null;
            }
            CXlsxSheet sheet = Module1.Sheet(this.m_pBookInfo->pSheetDef);
            XElement names = sheet.m_Book.m_Workbook.Root.Element(CXlsxSheet.NS + "definedNames");
            if (names == null)
            {
                return null;
            }
            IEnumerable<XElement> found = names.Elements(CXlsxSheet.NS + "definedName").Where(e => string.Equals((string)e.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
            XElement def = found.FirstOrDefault(e => (int?)e.Attribute("localSheetId") == sheet.m_Book.SheetIndex(sheet)) ?? found.FirstOrDefault(e => e.Attribute("localSheetId") == null);
            if (def == null)
            {
                return null;
            }
            List<Rectangle> rects = new List<Rectangle>();
            // Group 1 is the sheet, either quoted (with '' standing for a quote) or bare. Groups
            // 2-3 are the start column and row, and groups 4-5 the optional end; each '$' is
            // optional. "'My ''A'''!$B$2:$D$4" gives sheet My 'A' and LTRB (1,1,3,3).
            foreach (Match m in Regex.Matches(def.Value, @"('(?:[^']|'')+'|[^'!,]+)!\$?([A-Z]*)\$?(\d*)(?::\$?([A-Z]*)\$?(\d*))?"))
            {
                string strSheet = m.Groups[1].Value;
                if (strSheet.StartsWith("'"))
                {
                    strSheet = strSheet.Substring(1, strSheet.Length - 2).Replace("''", "'");
                }
                if (string.Equals(strSheet.Trim(), sheet.Name, StringComparison.OrdinalIgnoreCase))
                {
                    int sx = RefPart(m.Groups[2].Value, true, 0);
                    int sy = RefPart(m.Groups[3].Value, false, 0);
                    bool bRange = m.Groups[4].Success;
                    // A missing part in the end reference spans to the sheet's limit;
                    // "Sheet1!$3:$5" gives columns 0 to MAX_COL and rows 2 to 4.
                    rects.Add(Rectangle.FromLTRB(sx, sy, bRange ? RefPart(m.Groups[4].Value, true, Module1.MAX_COL) : sx, bRange ? RefPart(m.Groups[5].Value, false, Module1.MAX_ROW) : sy));
                }
            }
            return (rects.Count == 0) ? null : rects.ToArray();
        }

        // A column ("C") or row ("5") of a reference as 0-based; nDefault when it is left out (whole rows or columns).
        private static int RefPart(string str, bool bColumn, int nDefault)
        {
            if (str == "")
            {
                return nDefault;
            }
            int x, y;
            // The missing half is filled in so ParseCell sees a whole address: "C" becomes "C1" (x
            // 2), and "5" becomes "A5" (y 4).
            CXlsxSheet.ParseCell(bColumn ? str + "1" : "A" + str, out x, out y);
            return bColumn ? x : y;
        }

        // The default Office theme's colours, in the order of Module1.SCHEME_COLORS.
        private static readonly int[] m_DefaultSchemeColors = { 0, 0xFFFFFF, 0x000000, 0xEEECE1, 0x1F497D, 0x4F81BD, 0xC0504D, 0x9BBB59, 0x8064A2, 0x4BACC6, 0xF79646, 0x0000FF, 0x800080 };

        /// <summary>
        /// Gives scheme colour 1..12 (otherwise -1) as an RGB int, read from the theme part the
        /// workbook relates to, or from the default table when there is none. The first child of
        /// the named clrScheme entry supplies lastClr if present, else val, read as hex: "4F81BD"
        /// gives 0x4F81BD.
        /// </summary>
        private unsafe int GetThemeSchemeColorFromIndex(int index)
        {
            if ((index < 1) || (index > 12))
            {
                return -1;
            }
            CXlsxBook book = Module1.Book(this.m_pBookInfo->hBook);
            XElement rel = book.m_Package.GetRels(book.m_strWorkbook, false).Root.Elements().FirstOrDefault(e => ((string)e.Attribute("Type")).EndsWith("/theme"));
            if (rel == null)
            {
                return m_DefaultSchemeColors[index];
            }
            XDocument theme = book.m_Package.GetXml(CXlsxPackage.ResolveTarget(book.m_strWorkbook, (string)rel.Attribute("Target")));
            XElement color = theme.Root.Descendants(Module1.NS_A + "clrScheme").First().Element(Module1.NS_A + Module1.SCHEME_COLORS[index]).Elements().First();
            return Convert.ToInt32((string)color.Attribute("lastClr") ?? (string)color.Attribute("val"), 16);
        }
    }
}
