/*
 * Wraps a workbook engine reached through Module1 so that callers can create, open, edit and save
 * spreadsheet books with plain method calls. An open or create call fills the record that
 * m_pWorkBook points to and then points m_pBookInfo at it; almost every later member acts on
 * m_pBookInfo and the sheet data in its pSheetDef. Members first call IsValid, which needs a
 * record with a non-zero hBook, and usually check pSheetDef before calling into Module1. Failures
 * are not thrown but are written to m_nErrorNo through SetError, so callers read ErrorNo or
 * ErrorMessage after each call. Closing stores and saves the package, deletes work files and
 * re-initialises the record, and Dispose frees the unmanaged buffers held in the pointer fields.
 */
namespace XlsxCrt
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Reflection;
    using System.Resources;
    using System.Runtime.InteropServices;
    using System.Threading;

    public partial class XlsxCrt : IDisposable
    {
        /// <summary>
        /// Unmanaged file handle used by Close and Seek; ReleaseResources hands it to FileRelease
        /// and then sets it to null.
        /// </summary>
        protected unsafe CFileIO* m_pFile;

        /// <summary>
        /// Holds the address text that Pos builds through SetPos; Pos leaves it unchanged when no
        /// book is open.
        /// </summary>
        protected string m_strCell;

        /// <summary>
        /// Last error code; only SetError and Initialize(1) write it, and members that succeed
        /// without calling SetError leave the earlier code in place.
        /// </summary>
        protected xlErrorNo m_nErrorNo;

        /// <summary>
        /// Record that the editing members act on; it normally equals m_pWorkBook, but SelectBook
        /// can point it at any record whose address is passed as an id.
        /// </summary>
        protected unsafe tagBOOKINFO* m_pBookInfo;

        /// <summary>
        /// Record owned by this instance; the open and create methods dereference it without a null
        /// check, so it must point to a record before any of them is called.
        /// </summary>
        protected unsafe tagBOOKINFO* m_pWorkBook;

        /// <summary>
        /// Set by WaitTimeout; a value of int.MaxValue or more makes MutexSet and MutexReset skip
        /// the mutex and report success.
        /// </summary>
        protected uint m_dwTimeout;
        /// <summary>
        /// Static, so every instance in the process waits on and releases the same mutex.
        /// </summary>
        protected static Mutex m_Mutex;
        /// <summary>
        /// Enhanced metafile handle that ReleaseResources deletes with DeleteEnhMetaFile and then
        /// sets to null.
        /// </summary>
        protected unsafe HENHMETAFILE__* m_hEnhMetaFile;
        protected FileStream m_ImageFile;

        protected string m_strImageFile;

        /// <summary>
        /// Unmanaged buffer freed either by ReleaseDevMode or by ReleaseResources, and set to null
        /// by each so the other skips it.
        /// </summary>
        protected unsafe byte* m_pDevMode;

        /// <summary>
        /// Unmanaged wide-character buffer freed in ReleaseResources.
        /// </summary>
        protected unsafe char* m_pszCell;

        /// <summary>
        /// KeyWord writes up to 64 characters plus a terminator into this buffer, so it must hold
        /// at least 65 wide characters.
        /// </summary>
        protected unsafe char* m_pszKeyWord;
        /// <summary>
        /// Password used by the four-argument _OpenBook overload; an empty string is passed on as
        /// null.
        /// </summary>
        protected string m_strPassword;
        /// <summary>
        /// Path text of at most 260 characters, stored by the TempPath setter.
        /// </summary>
        protected string m_strTempPath;

        /// <summary>
        /// Cache of 64 palette entries filled by GetPalette as 0x00RRGGBB values; GetPal reads it
        /// in place of Module1.GetPal while it is non-null.
        /// </summary>
        protected unsafe uint* m_pPalettes;
        /// <summary>
        /// Last column width computed by SetDefaultWidth, used by GetDefColWidth when no sheet is
        /// available.
        /// </summary>
        protected int m_pDefColWidth;
        /// <summary>
        /// Last character width computed by SetDefaultWidth, used by GetDefCharWidth when no sheet
        /// is available.
        /// </summary>
        protected int m_pDefCharWidth;

        /// <summary>
        /// Frees every unmanaged resource the instance holds; each pointer is checked before it is
        /// freed and set to null afterwards, so a repeated call finds nothing left to free.
        /// </summary>
        private unsafe void ReleaseResources()
        {
            if (this.m_pWorkBook != null)
            {
                // Runs before the book is closed, inside the same block that only executes when a
                // work record exists.
                Module1.CoUninitialize();
                // The book is closed only when hBackUp isn't -1, and with mode false, so nothing
                // is stored; _CloseBook itself acts only when m_pBookInfo has an open book.
                if (this.m_pWorkBook->hBackUp != -1)
                {
                    this._CloseBook(false, this.m_pWorkBook);
                }
                // TermBookInfo finishes the record, and the pointer is nulled at once so later
                // members see no work book.
                this.TermBookInfo(this.m_pWorkBook);
                this.m_pWorkBook = null;
            }
            if (this.m_pszCell != null)
            {
                Module1.MemFree(this.m_pszCell);
            }
            if (this.m_pszKeyWord != null)
            {
                Module1.MemFree(this.m_pszKeyWord);
            }
            if (this.m_hEnhMetaFile != null)
            {
                Module1.DeleteEnhMetaFile(this.m_hEnhMetaFile);
            }
            if (this.m_pDevMode != null)
            {
                Module1.MemFree(this.m_pDevMode);
            }
            if (this.m_pFile != null)
            {
                Module1.FileRelease(this.m_pFile, 1u);
            }
            if (this.m_pPalettes != null)
            {
                Module1.MemFree(this.m_pPalettes);
            }
            // Nulling these pointers after freeing them lets ReleaseDevMode, GetPalette and a
            // repeated ReleaseResources see that the memory is gone.
            this.m_hEnhMetaFile = null;
            this.m_pDevMode = null;
            this.m_pFile = null;
            this.m_pszCell = null;
            this.m_pszKeyWord = null;
            this.m_pPalettes = null;
        }

        /// <summary>
        /// Creates a new book in a work file path from GetWorkFile; if m_pWorkBook already holds a
        /// book handle the call is refused with errDoubleOpen and -1.
        /// </summary>
        public unsafe int CreateBook(int sheetmax, xlVersion version)
        {
            int nResult;
            string strFileName = null;
            // A non-zero hBook means the record already holds a book, and opening a second one
            // into it would lose the first.
            if (this.m_pWorkBook->hBook != 0)
            {
                this.SetError(xlErrorNo.errDoubleOpen);
                nResult = -1;
            }
            else
            {
                // The book is written to a generated work path instead of a caller-given file
                // name.
                strFileName = this.GetWorkFile();
                // InitBookInfo must run before _CreateBook so the record starts empty; every open
                // and create path keeps this order.
                this.InitBookInfo(this.m_pWorkBook, true);
                nResult = this._CreateBook(strFileName, sheetmax, version, this.m_pWorkBook);
                // m_pBookInfo is switched to the work book even when _CreateBook reports a
                // failure, and the native result is returned unchanged.
                this.m_pBookInfo = this.m_pWorkBook;
                // bReadMode 1 makes _CloseBook delete szFileName on close, and makes the Stream
                // overload of _CloseBook copy the saved file into the stream.
                this.m_pBookInfo->bReadMode = 1;
            }
            return nResult;
        }

        /// <summary>
        /// Same as the other CreateBook, but the book goes to the caller's file, and bReadMode is
        /// left as InitBookInfo set it, so _CloseBook keeps the file.
        /// </summary>
        public unsafe int CreateBook(string strFileName, int sheetmax, xlVersion version)
        {
            int nResult;
            if (this.m_pWorkBook->hBook != 0)
            {
                this.SetError(xlErrorNo.errDoubleOpen);
                nResult = -1;
            }
            else
            {
                // Resets the record before _CreateBook fills it.
                this.InitBookInfo(this.m_pWorkBook, true);
                nResult = this._CreateBook(strFileName, sheetmax, version, this.m_pWorkBook);
                this.m_pBookInfo = this.m_pWorkBook;
            }
            return nResult;
        }

        /// <summary>
        /// Loads an existing file into m_pWorkBook through _ReadBook; a record that already holds a
        /// book is refused with errDoubleOpen.
        /// </summary>
        public unsafe int ReadBook(string strFileName)
        {
            int nResult;
            if (this.m_pWorkBook->hBook != 0)
            {
                this.SetError(xlErrorNo.errDoubleOpen);
                nResult = -1;
            }
            else
            {
                this.InitBookInfo(this.m_pWorkBook, true);
                nResult = this._ReadBook(strFileName, this.m_pWorkBook);
                this.m_pBookInfo = this.m_pWorkBook;
            }
            return nResult;
        }

        /// <summary>
        /// Opens strOverlay onto a new work file from GetWorkFile; bReadMode is set to 1 so the
        /// work file is deleted on close or copied to a stream by CloseBook(mode, stream).
        /// </summary>
        public unsafe int OpenBook(string strOverlay)
        {
            int nResult;
            string strFileName = null;
            if (this.m_pWorkBook->hBook != 0)
            {
                this.SetError(xlErrorNo.errDoubleOpen);
                nResult = -1;
            }
            else
            {
                strFileName = this.GetWorkFile();
                this.InitBookInfo(this.m_pWorkBook, true);
                // The last argument false marks this as a non-embedded open; the four-argument
                // overload fills in the password from m_strPassword.
                nResult = this._OpenBook(strFileName, strOverlay, this.m_pWorkBook, false);
                this.m_pBookInfo = this.m_pWorkBook;
                this.m_pBookInfo->bReadMode = 1;
            }
            return nResult;
        }

        /// <summary>
        /// Passes strPassword straight to _OpenBook, so the Password property is not consulted on
        /// this path.
        /// </summary>
        public unsafe int OpenBook(string strFileName, string strOverlay, string strPassword)
        {
            int nResult;
            if (this.m_pWorkBook->hBook != 0)
            {
                this.SetError(xlErrorNo.errDoubleOpen);
                nResult = -1;
            }
            else
            {
                this.InitBookInfo(this.m_pWorkBook, true);
                // The caller's password goes through as given, an empty string included.
                nResult = this._OpenBook(strFileName, strOverlay, this.m_pWorkBook, false, strPassword);
                this.m_pBookInfo = this.m_pWorkBook;
            }
            return nResult;
        }

        /// <summary>
        /// Like the password overload, but the password comes from m_strPassword, with an empty
        /// string turned into null.
        /// </summary>
        public unsafe int OpenBook(string strFileName, string strOverlay)
        {
            int nResult;
            if (this.m_pWorkBook->hBook != 0)
            {
                this.SetError(xlErrorNo.errDoubleOpen);
                nResult = -1;
            }
            else
            {
                this.InitBookInfo(this.m_pWorkBook, true);
                // Uses the caller's file name, so bReadMode is not set and the file stays after
                // closing.
                nResult = this._OpenBook(strFileName, strOverlay, this.m_pWorkBook, false);
                this.m_pBookInfo = this.m_pWorkBook;
            }
            return nResult;
        }

        /// <summary>
        /// Copies the whole stream into one work file that serves as the overlay, then opens a
        /// second work file as the book file with the embed flag set. The stream must be seekable,
        /// and its length must fit in an int.
        /// </summary>
        public unsafe int OpenBookEmbed(Stream stream)
        {
            FileStream fileStream = null;
            int nResult;
            string strFileName = null;
            byte[] buffer = null;
            string overlayName = null;
            if (this.m_pWorkBook->hBook != 0)
            {
                this.SetError(xlErrorNo.errDoubleOpen);
                nResult = -1;
            }
            else if (stream == null)
            {
                // A null stream is reported as errEmbedFile and -1, before any work file is
                // created.
                this.SetError(xlErrorNo.errEmbedFile);
                nResult = -1;
            }
            else
            {
                // This first work file receives the stream's bytes and is later passed to
                // _OpenBook as the overlay.
                strFileName = this.GetWorkFile();
                // The buffer is sized from the full length and the stream is rewound, so bytes
                // before the current position are included too; the position is left at the end
                // afterwards.
                buffer = new byte[(int)stream.Length];
                stream.Seek(0L, SeekOrigin.Begin);
                // ReadExactly sits outside the try block, so a stream that ends early throws
                // EndOfStreamException to the caller instead of setting an error code.
                stream.ReadExactly(buffer, 0, (int)stream.Length);
                try
                {
                    // FileMode.Create overwrites any file already at the generated path.
                    fileStream = new FileStream(strFileName, FileMode.Create);
                    fileStream.Write(buffer, 0, buffer.Length);
                    fileStream.Close();
                }
                catch (Exception)
                {
                    // Close is repeated here because an exception in Write skips the Close inside
                    // the try block.
                    if (fileStream != null)
                    {
                        fileStream.Close();
                    }
                    this.SetError(xlErrorNo.errCreate);
                    // A write failure returns the numeric errCreate code, not -1, so callers must
                    // treat any non-zero result as a possible failure.
                    return (int)this.m_nErrorNo;
                }
                // A second work path becomes the book's own file name, and the copied bytes are
                // opened onto it as the overlay.
                overlayName = this.GetWorkFile();
                this.InitBookInfo(this.m_pWorkBook, true);
                // Argument order is book file, then overlay: the new empty path first, then the
                // file that holds the stream's bytes.
                nResult = this._OpenBook(overlayName, strFileName, this.m_pWorkBook, true);
                this.m_pBookInfo = this.m_pWorkBook;
                this.m_pBookInfo->bReadMode = 1;
            }
            return nResult;
        }

        /// <summary>
        /// Byte-array form of OpenBookEmbed(Stream): the array is written to one work file as the
        /// overlay, and a second work file becomes the book file.
        /// </summary>
        public unsafe int OpenBookEmbed(byte[] bytes)
        {
            FileStream stream = null;
            int nResult;
            string strFileName = null;
            string overlayName = null;
            if (this.m_pWorkBook->hBook != 0)
            {
                this.SetError(xlErrorNo.errDoubleOpen);
                nResult = -1;
            }
            else if (bytes == null)
            {
                this.SetError(xlErrorNo.errEmbedFile);
                nResult = -1;
            }
            else
            {
                strFileName = this.GetWorkFile();
                try
                {
                    // The whole array is written; a zero-length array produces an empty overlay
                    // file.
                    stream = new FileStream(strFileName, FileMode.Create);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();
                }
                catch (Exception)
                {
                    if (stream != null)
                    {
                        stream.Close();
                    }
                    this.SetError(xlErrorNo.errCreate);
                    return (int)this.m_nErrorNo;
                }
                // The second work path is the book file, and bReadMode 1 below means it is deleted
                // on close.
                overlayName = this.GetWorkFile();
                this.InitBookInfo(this.m_pWorkBook, true);
                nResult = this._OpenBook(overlayName, strFileName, this.m_pWorkBook, true);
                this.m_pBookInfo = this.m_pWorkBook;
                this.m_pBookInfo->bReadMode = 1;
            }
            return nResult;
        }

        /// <summary>
        /// Writes the stream's bytes to a work overlay file and opens them onto the caller's
        /// strFileName; bReadMode is not set, so strFileName is kept on close.
        /// </summary>
        public unsafe int OpenBookEmbed(string strFileName, Stream stream)
        {
            FileStream fileStream = null;
            int nResult;
            string overlayName = null;
            byte[] buffer = null;
            if (this.m_pWorkBook->hBook != 0)
            {
                this.SetError(xlErrorNo.errDoubleOpen);
                nResult = -1;
            }
            else if (stream == null)
            {
                this.SetError(xlErrorNo.errEmbedFile);
                nResult = -1;
            }
            else
            {
                overlayName = this.GetWorkFile();
                // The current position is saved and restored after the full read, so the caller's
                // stream is left where it was.
                uint position = (uint)stream.Position;
                buffer = new byte[(int)stream.Length];
                stream.Seek(0L, SeekOrigin.Begin);
                // As in OpenBookEmbed(Stream), a short read throws out of the method because it
                // sits outside the try block.
                stream.ReadExactly(buffer, 0, (int)stream.Length);
                // Restores the saved position; the earlier cast to uint truncates positions that
                // don't fit in 32 bits.
                stream.Seek(position, SeekOrigin.Begin);
                try
                {
                    fileStream = new FileStream(overlayName, FileMode.Create);
                    fileStream.Write(buffer, 0, buffer.Length);
                    fileStream.Close();
                }
                catch (Exception)
                {
                    if (fileStream != null)
                    {
                        fileStream.Close();
                    }
                    this.SetError(xlErrorNo.errCreate);
                    return (int)this.m_nErrorNo;
                }
                this.InitBookInfo(this.m_pWorkBook, true);
                // The embed flag is true, and the overlay is the work file holding the stream's
                // data.
                nResult = this._OpenBook(strFileName, overlayName, this.m_pWorkBook, true);
                this.m_pBookInfo = this.m_pWorkBook;
            }
            return nResult;
        }

        /// <summary>
        /// Byte-array form of OpenBookEmbed(string, Stream): the bytes become a work overlay file
        /// and strFileName is the book file that stays after closing.
        /// </summary>
        public unsafe int OpenBookEmbed(string strFileName, byte[] bytes)
        {
            FileStream stream = null;
            int nResult;
            string overlayName = null;
            if (this.m_pWorkBook->hBook != 0)
            {
                this.SetError(xlErrorNo.errDoubleOpen);
                nResult = -1;
            }
            else if (bytes == null)
            {
                this.SetError(xlErrorNo.errEmbedFile);
                nResult = -1;
            }
            else
            {
                overlayName = this.GetWorkFile();
                try
                {
                    stream = new FileStream(overlayName, FileMode.Create);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();
                }
                catch (Exception)
                {
                    if (stream != null)
                    {
                        stream.Close();
                    }
                    this.SetError(xlErrorNo.errCreate);
                    return (int)this.m_nErrorNo;
                }
                this.InitBookInfo(this.m_pWorkBook, true);
                // Argument order matches the Stream overload: caller's file name first, overlay
                // work file second.
                nResult = this._OpenBook(strFileName, overlayName, this.m_pWorkBook, true);
                this.m_pBookInfo = this.m_pWorkBook;
            }
            return nResult;
        }

        /// <summary>
        /// Closes the work book, writing the saved file into stream when mode is true, then
        /// re-initialises m_pWorkBook for the next open or create call.
        /// </summary>
        public unsafe void CloseBook([MarshalAs(UnmanagedType.U1)] bool mode, Stream stream)
        {
            this._CloseBook(mode, this.m_pWorkBook, stream);
            // Runs even when the close recorded an error, so the record is reset either way.
            this.InitBookInfo(this.m_pWorkBook, true);
        }

        public unsafe void CloseBook([MarshalAs(UnmanagedType.U1)] bool mode)
        {
            this._CloseBook(mode, this.m_pWorkBook);
            this.InitBookInfo(this.m_pWorkBook, true);
        }

        /// <summary>
        /// Closes the book whose record address is uiID, then ends the record with TermBookInfo
        /// instead of re-initialising it.
        /// </summary>
        public unsafe void CloseBookEx([MarshalAs(UnmanagedType.U1)] bool mode, uint uiID, Stream stream)
        {
            // The id is the record's address cast to uint; nothing here checks that it points to a
            // record.
            tagBOOKINFO* pBookInfo = (tagBOOKINFO*)uiID;
            this._CloseBook(mode, pBookInfo, stream);
            // The closing work in _CloseBook only runs when the selected record m_pBookInfo holds
            // an open book, while TermBookInfo runs on pBookInfo regardless.
            this.TermBookInfo(pBookInfo);
        }

        public unsafe void CloseBookEx([MarshalAs(UnmanagedType.U1)] bool mode, uint uiID)
        {
            tagBOOKINFO* pBookInfo = (tagBOOKINFO*)uiID;
            this._CloseBook(mode, pBookInfo);
            this.TermBookInfo(pBookInfo);
        }

        /// <summary>
        /// Chooses which record later members act on: 0 picks this instance's own m_pWorkBook, and
        /// any other value is taken as a record address.
        /// </summary>
        public unsafe void SelectBook(uint uiID)
        {
            // An id of 0 with no work record reports errFileHandle and leaves the selection as it
            // was.
            if (uiID == 0)
            {
                if (this.m_pWorkBook == null)
                {
                    this.SetError(xlErrorNo.errFileHandle);
                }
                else
                {
                    this.m_pBookInfo = this.m_pWorkBook;
                }
            }
            else
            {
                // A non-zero id is stored without any check, so the members that follow
                // dereference whatever address was passed.
                this.m_pBookInfo = (tagBOOKINFO*)uiID;
            }
        }

        /// <summary>
        /// Sets page setup values and the header and footer margins for the current sheet. A
        /// negative pagemode, scale or margin is replaced by 9, 100 or 13; orientation is passed
        /// through unchanged.
        /// </summary>
        public unsafe void PageMode(int pagemode, int scale, int orientation, int headermargin, int footermargin)
        {
            if (this.IsValid())
            {
                // Negative inputs mean use the default, so callers can pass -1 for any value
                // except orientation.
                if (pagemode < 0)
                {
                    pagemode = 9;
                }
                if (scale < 0)
                {
                    scale = 100;
                }
                if (headermargin < 0)
                {
                    headermargin = 13;
                }
                if (footermargin < 0)
                {
                    footermargin = 13;
                }
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else
                {
                    // A zero return from the page setup call stops the method with errWrite before
                    // the margins are set.
                    int nResult = Module1.SetPageSetup(this.m_pBookInfo->pSheetDef, pagemode, scale, orientation, 0);
                    if (nResult == 0)
                    {
                        this.SetError(xlErrorNo.errWrite);
                    }
                    else
                    {
                        // The header and footer values are divided by 25.4, the
                        // millimetres-per-inch factor, so 13 becomes about 0.512; -1.0 goes in the
                        // four side-margin slots, mirroring SetMargin, which fills only the side
                        // margins.
                        nResult = Module1.SetPageMargins(this.m_pBookInfo->pSheetDef, -1.0, -1.0, -1.0, -1.0, headermargin / 25.4, footermargin / 25.4);
                        if (nResult == 0)
                        {
                            this.SetError(xlErrorNo.errWrite);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds count blank sheets at insertpos. A negative position becomes -1 and a position past
        /// the end becomes the sheet count; for example with 3 sheets, insertpos 10 and count 2,
        /// the sheets go to positions 3 and 4.
        /// </summary>
        public unsafe void AddSheet(int count, int insertpos)
        {
            int i;
            int nResult = 0;
            if (this.IsValid())
            {
                if (count <= 0)
                {
                    this.SetError(xlErrorNo.errParam);
                }
                else
                {
                    // -1 is passed to AddSheet unchanged for every new sheet, while other
                    // positions grow by one per sheet.
                    if (insertpos < 0)
                    {
                        insertpos = -1;
                    }
                    // Because -1 is never greater than the count, this clamp only affects
                    // positions past the end.
                    if (Module1.GetSheetCount(this.m_pBookInfo->hBook) < insertpos)
                    {
                        insertpos = Module1.GetSheetCount(this.m_pBookInfo->hBook);
                    }
                    for (i = 0; i < count; i++)
                    {
                        // Adding i keeps the new sheets in call order, each placed after the one
                        // before it.
                        int position = (insertpos == -1) ? insertpos : (insertpos + i);
                        nResult = Module1.AddSheet(this.m_pBookInfo->hBook, 0, position, 0);
                        if (nResult == 0)
                        {
                            // Stops at the first failed add; sheets already added stay in the
                            // book.
                            break;
                        }
                    }
                    // The error reflects only the last AddSheet result, so success also clears any
                    // earlier error.
                    this.SetError((nResult == 0) ? xlErrorNo.errWrite : xlErrorNo.errNone);
                }
            }
        }

        /// <summary>
        /// Deletes count sheets starting at sheetno, then moves the current sheet index and
        /// pSheetDef so they point to a sheet that still exists.
        /// </summary>
        public unsafe void DelSheet(int sheetno, int count)
        {
            xlErrorNo nError;
            if (this.IsValid())
            {
                // nCount is read once, before any deletion, and all later range arithmetic uses
                // this value.
                int nCount = Module1.GetSheetCount(this.m_pBookInfo->hBook);
                if ((sheetno < 0) || (sheetno >= nCount))
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else if ((nCount == count) || ((sheetno + count) > nCount))
                {
                    // Deleting every sheet (count equal to nCount) or running past the last sheet
                    // is refused with errParam.
                    this.SetError(xlErrorNo.errParam);
                }
                else
                {
                    // A count of zero or less is treated as one sheet; the range checks above ran
                    // on the original count.
                    if (count <= 0)
                    {
                        count = 1;
                    }
                    // Takes the smaller of count and the sheets left from sheetno; after the check
                    // above this equals count.
                    int nDelete = (nCount - sheetno) < count ? (nCount - sheetno) : count;
                    nError = xlErrorNo.errNone;
                    // Each deletion uses the same index, because the sheets after it move down by
                    // one.
                    for (int i = 0; i < nDelete; i++)
                    {
                        // A slot without sheet data is skipped by moving the index on instead of
                        // deleting.
                        CXlsxSheetData* pSheetData = Module1.GetSheetData(this.m_pBookInfo->hBook, sheetno);
                        if (pSheetData == null)
                        {
                            sheetno++;
                            continue;
                        }
                        // A failed deletion ends the loop with errParam, leaving the sheets
                        // already removed deleted.
                        if (Module1.DeleteSheet(this.m_pBookInfo->hBook, sheetno, 1) == 0)
                        {
                            nError = xlErrorNo.errParam;
                            break;
                        }
                    }
                    // If the current sheet index lies at or past the new sheet count it is moved
                    // to the last remaining sheet; with 5 sheets, count 2 and hSheet 4, hSheet
                    // becomes 2.
                    if (this.m_pBookInfo->hSheet >= (nCount - count))
                    {
                        // The pSheetDef assigned below must match hSheet, because most members use
                        // only pSheetDef.
                        this.m_pBookInfo->hSheet = (nCount - count) - 1;
                        CXlsxSheetData* pSheetData = Module1.GetSheetData(this.m_pBookInfo->hBook, this.m_pBookInfo->hSheet);
                        if (pSheetData == null)
                        {
                            // If the last index has no sheet data, the first sheet is used
                            // instead.
                            this.m_pBookInfo->hSheet = 0;
                            pSheetData = Module1.GetSheetData(this.m_pBookInfo->hBook, this.m_pBookInfo->hSheet);
                        }
                        this.m_pBookInfo->pSheetDef = pSheetData;
                    }
                    else
                    {
                        // The index is kept, but pSheetDef is looked up again because the data
                        // behind that index may have changed.
                        this.m_pBookInfo->pSheetDef = Module1.GetSheetData(this.m_pBookInfo->hBook, this.m_pBookInfo->hSheet);
                    }
                    this.SetError(nError);
                }
            }
        }

        /// <summary>
        /// Sets the current sheet's four side margins; negative values become 20, 20, 25 and 25
        /// before being divided by 25.4, so 20 becomes about 0.787.
        /// </summary>
        public unsafe void SetMargin(int left, int right, int top, int bottom)
        {
            if (this.IsValid())
            {
                if (left < 0)
                {
                    left = 20;
                }
                if (right < 0)
                {
                    right = 20;
                }
                if (top < 0)
                {
                    top = 0x19;
                }
                if (bottom < 0)
                {
                    bottom = 0x19;
                }
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else
                {
                    // -1.0 goes in the header and footer slots, mirroring PageMode, which fills
                    // only those two.
                    int nResult = Module1.SetPageMargins(this.m_pBookInfo->pSheetDef, left / 25.4, right / 25.4, top / 25.4, bottom / 25.4, -1.0, -1.0);
                    if (nResult == 0)
                    {
                        this.SetError(xlErrorNo.errWrite);
                    }
                }
            }
        }

        /// <summary>
        /// Header and Footer differ only in the 0 or 1 that picks header or footer in
        /// SetHeaderFooterEx; the 2 variants take the type from the caller instead of
        /// xHeaderFooterUseStandard.
        /// </summary>
        public void Header(string left, string center, string right)
        {
            this.SetHeaderFooterEx(left, center, right, 0, xlHeaderFooterType.xHeaderFooterUseStandard);
        }

        public void Header2(string left, string center, string right, xlHeaderFooterType _type)
        {
            this.SetHeaderFooterEx(left, center, right, 0, _type);
        }

        public void Footer(string left, string center, string right)
        {
            this.SetHeaderFooterEx(left, center, right, 1, xlHeaderFooterType.xHeaderFooterUseStandard);
        }

        public void Footer2(string left, string center, string right, xlHeaderFooterType _type)
        {
            this.SetHeaderFooterEx(left, center, right, 1, _type);
        }

        /// <summary>
        /// Deletes count rows from sy on the current sheet. sy must lie in 0..MAX_ROW, count must
        /// be positive, and the range must end by row MAX_ROW, so sy = MAX_ROW allows count 1 only.
        /// </summary>
        public unsafe void RowDelete(int sy, int count)
        {
            if (this.IsValid())
            {
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else if ((sy < 0) || (sy > Module1.MAX_ROW))
                {
                    // A start row outside the sheet is errLocate, while a bad count or an overrun
                    // range is errParam.
                    this.SetError(xlErrorNo.errLocate);
                }
                else if ((count <= 0) || ((sy + count) > Module1.MAX_ROW + 1))
                {
                    this.SetError(xlErrorNo.errParam);
                }
                else
                {
                    // The last argument 1 deletes the rows; RowClear passes 0 to the same call.
                    // Success doesn't call SetError, so an earlier error code stays.
                    Module1.DeleteRows(this.m_pBookInfo->pSheetDef, sy, count, 1);
                }
            }
        }

        /// <summary>
        /// Checks its arguments exactly like RowDelete but calls DeleteTableRows instead of
        /// DeleteRows.
        /// </summary>
        public unsafe void TableRowDelete(int sy, int count)
        {
            if (this.IsValid())
            {
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else if ((sy < 0) || (sy > Module1.MAX_ROW))
                {
                    this.SetError(xlErrorNo.errLocate);
                }
                else if ((count <= 0) || ((sy + count) > Module1.MAX_ROW + 1))
                {
                    this.SetError(xlErrorNo.errParam);
                }
                else
                {
                    Module1.DeleteTableRows(this.m_pBookInfo->pSheetDef, sy, count);
                }
            }
        }

        /// <summary>
        /// Uses RowDelete's checks, but passes 0 as the last DeleteRows argument instead of 1.
        /// </summary>
        public unsafe void RowClear(int sy, int count)
        {
            if (this.IsValid())
            {
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else if ((sy < 0) || (sy > Module1.MAX_ROW))
                {
                    this.SetError(xlErrorNo.errLocate);
                }
                else if ((count <= 0) || ((sy + count) > Module1.MAX_ROW + 1))
                {
                    this.SetError(xlErrorNo.errParam);
                }
                else
                {
                    Module1.DeleteRows(this.m_pBookInfo->pSheetDef, sy, count, 0);
                }
            }
        }

        /// <summary>
        /// Inserts count rows at sy with the same range rules as RowDelete, so the inserted block
        /// must also end by row MAX_ROW.
        /// </summary>
        public unsafe void RowInsert(int sy, int count)
        {
            if (this.IsValid())
            {
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else if ((sy < 0) || (sy > Module1.MAX_ROW))
                {
                    this.SetError(xlErrorNo.errLocate);
                }
                else if ((count <= 0) || ((sy + count) > Module1.MAX_ROW + 1))
                {
                    this.SetError(xlErrorNo.errParam);
                }
                else
                {
                    Module1.InsertRows(this.m_pBookInfo->pSheetDef, sy, count);
                }
            }
        }

        /// <summary>
        /// Same checks as RowInsert, forwarded to InsertTableRows.
        /// </summary>
        public unsafe void TableRowInsert(int sy, int count)
        {
            if (this.IsValid())
            {
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else if ((sy < 0) || (sy > Module1.MAX_ROW))
                {
                    this.SetError(xlErrorNo.errLocate);
                }
                else if ((count <= 0) || ((sy + count) > Module1.MAX_ROW + 1))
                {
                    this.SetError(xlErrorNo.errParam);
                }
                else
                {
                    Module1.InsertTableRows(this.m_pBookInfo->pSheetDef, sy, count);
                }
            }
        }

        /// <summary>
        /// Copies row sy and pastes it at dy; a dy of -1 only copies, so the row can be pasted
        /// later with RowPaste. Copying a row onto itself is refused with errLocate.
        /// </summary>
        public unsafe void RowCopy(int sy, int dy)
        {
            xlErrorNo nError;
            if (this.IsValid())
            {
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else if ((((sy < 0) || (sy > Module1.MAX_ROW)) || ((((dy < 0) || (dy > Module1.MAX_ROW)) && (dy != -1)) || (sy == dy))))
                {
                    // dy may be -1 as well as a valid row; any other value outside 0..MAX_ROW is
                    // an error.
                    this.SetError(xlErrorNo.errLocate);
                }
                else
                {
                    nError = xlErrorNo.errNone;
                    // Only one row is copied; RowCopyEx copies several.
                    if (Module1.CopyRows(this.m_pBookInfo->pSheetDef, sy, 1) == 0)
                    {
                        nError = xlErrorNo.errCopy;
                    }
                    // The paste is tried even after a failed copy, and a paste failure overwrites
                    // errCopy with errPaste.
                    if ((dy != -1) && (Module1.PasteRows(this.m_pBookInfo->pSheetDef, dy) == 0))
                    {
                        nError = xlErrorNo.errPaste;
                    }
                    this.SetError(nError);
                }
            }
        }

        /// <summary>
        /// Pastes the rows most recently copied on this sheet at dy; unlike RowCopy, -1 is not
        /// accepted here.
        /// </summary>
        public unsafe void RowPaste(int dy)
        {
            xlErrorNo nError;
            if (this.IsValid())
            {
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else if ((dy < 0) || (dy > Module1.MAX_ROW))
                {
                    this.SetError(xlErrorNo.errLocate);
                }
                else
                {
                    nError = xlErrorNo.errNone;
                    if (Module1.PasteRows(this.m_pBookInfo->pSheetDef, dy) == 0)
                    {
                        nError = xlErrorNo.errPaste;
                    }
                    this.SetError(nError);
                }
            }
        }

        /// <summary>
        /// Deletes count columns from sx; unlike the row methods a count of 0 is accepted, and the
        /// range must end by column MAX_COL.
        /// </summary>
        public unsafe void ColumnDelete(int sx, int count)
        {
            if (this.IsValid())
            {
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else if ((sx < 0) || (sx > Module1.MAX_COL))
                {
                    this.SetError(xlErrorNo.errLocate);
                }
                else if ((count < 0) || ((sx + count) > Module1.MAX_COL + 1))
                {
                    // Only a negative count or a range past MAX_COL is rejected, so count 0
                    // reaches DeleteColumns.
                    this.SetError(xlErrorNo.errParam);
                }
                else
                {
                    Module1.DeleteColumns(this.m_pBookInfo->pSheetDef, sx, count, 1);
                }
            }
        }

        /// <summary>
        /// Same checks as ColumnDelete, with last argument 0 instead of 1.
        /// </summary>
        public unsafe void ColumnClear(int sx, int count)
        {
            if (this.IsValid())
            {
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else if ((sx < 0) || (sx > Module1.MAX_COL))
                {
                    this.SetError(xlErrorNo.errLocate);
                }
                else if ((count < 0) || ((sx + count) > Module1.MAX_COL + 1))
                {
                    this.SetError(xlErrorNo.errParam);
                }
                else
                {
                    Module1.DeleteColumns(this.m_pBookInfo->pSheetDef, sx, count, 0);
                }
            }
        }

        /// <summary>
        /// Inserts count columns at sx with ColumnDelete's range rules.
        /// </summary>
        public unsafe void ColumnInsert(int sx, int count)
        {
            if (this.IsValid())
            {
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else if ((sx < 0) || (sx > Module1.MAX_COL))
                {
                    this.SetError(xlErrorNo.errLocate);
                }
                else if ((count < 0) || ((sx + count) > Module1.MAX_COL + 1))
                {
                    this.SetError(xlErrorNo.errParam);
                }
                else
                {
                    Module1.InsertColumns(this.m_pBookInfo->pSheetDef, sx, count);
                }
            }
        }

        /// <summary>
        /// Column form of RowCopy: copies column sx and pastes it at dx unless dx is -1, and
        /// refuses sx equal to dx.
        /// </summary>
        public unsafe void ColumnCopy(int sx, int dx)
        {
            xlErrorNo nError;
            if (this.IsValid())
            {
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else if ((((sx < 0) || (sx > Module1.MAX_COL)) || ((((dx < 0) || (dx > Module1.MAX_COL)) && (dx != -1)) || (sx == dx))))
                {
                    this.SetError(xlErrorNo.errLocate);
                }
                else
                {
                    nError = xlErrorNo.errNone;
                    if (Module1.CopyColumns(this.m_pBookInfo->pSheetDef, sx, 1) == 0)
                    {
                        nError = xlErrorNo.errCopy;
                    }
                    if ((dx != -1) && (Module1.PasteColumns(this.m_pBookInfo->pSheetDef, dx) == 0))
                    {
                        nError = xlErrorNo.errPaste;
                    }
                    this.SetError(nError);
                }
            }
        }

        /// <summary>
        /// Pastes the column most recently copied at dx; -1 isn't accepted.
        /// </summary>
        public unsafe void ColumnPaste(int dx)
        {
            xlErrorNo nError;
            if (this.IsValid())
            {
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else if ((dx < 0) || (dx > Module1.MAX_COL))
                {
                    this.SetError(xlErrorNo.errLocate);
                }
                else
                {
                    nError = xlErrorNo.errNone;
                    if (Module1.PasteColumns(this.m_pBookInfo->pSheetDef, dx) == 0)
                    {
                        nError = xlErrorNo.errPaste;
                    }
                    this.SetError(nError);
                }
            }
        }

        /// <summary>
        /// Masking ToArgb with 0xffffff drops the alpha byte, so Color.Red (0xFFFF0000) becomes
        /// 0xFF0000; the xlColor overload passes the enum value instead.
        /// </summary>
        public void Box(xlBorderStyle line, xlBoxType box, Color clr)
        {
            this._Box(line, box, clr.ToArgb() & 0xffffff);
        }

        public void Box(xlBorderStyle line, xlBoxType box, xlColor clr)
        {
            this._Box(line, box, (int)clr);
        }

        /// <summary>
        /// Writes a value into the current cell, picking the writer by runtime type. Small integers
        /// go to Long2, wider integers and floating values to Double2, DateTime as an OLE date, and
        /// everything else as text through ToString. A null value does nothing and sets no error.
        /// </summary>
        public void Value2(object value, int attr)
        {
            double number;
            if (this.IsValid() && (value != null))
            {
                try
                {
                    // GetTypeCode returns Boolean, Char, String and DBNull for those types, and
                    // all of these fall to the text branch.
                    switch (Type.GetTypeCode(value.GetType()))
                    {
                        // Every type here converts to Int32 without overflow, so Convert.ToInt32
                        // cannot fail for them.
                        case TypeCode.SByte:
                        case TypeCode.Byte:
                        case TypeCode.Int16:
                        case TypeCode.UInt16:
                        case TypeCode.Int32:
                            this.Long2(Convert.ToInt32(value), attr);
                            return;

                        // UInt32 and the 64-bit types may not fit in an int, so they are written
                        // as doubles; values above 2^53 lose precision.
                        case TypeCode.UInt32:
                        case TypeCode.Int64:
                        case TypeCode.UInt64:
                            number = Convert.ToDouble(value);
                            this.Double2(number, attr);
                            return;

                        // NaN and infinities cannot be stored as a number and are reported as
                        // errDataCat.
                        case TypeCode.Single:
                        case TypeCode.Double:
                        case TypeCode.Decimal:
                            number = Convert.ToDouble(value);
                            if (double.IsNaN(number) || double.IsInfinity(number))
                            {
                                this.SetError(xlErrorNo.errDataCat);
                            }
                            else
                            {
                                this.Double2(number, attr);
                            }
                            return;

                        // Dates are stored as numbers: ToOADate returns days as a double with the
                        // time as the fraction.
                        case TypeCode.DateTime:
                            {
                                DateTime time = Convert.ToDateTime(value);
                                // For example, 06:00 on any day produces a fraction of 0.25.
                                number = time.ToOADate();
                                if (double.IsNaN(number) || double.IsInfinity(number))
                                {
                                    this.SetError(xlErrorNo.errDataCat);
                                }
                                else
                                {
                                    this.Double2(number, attr);
                                }
                                return;
                            }

                        // Strings and any other type are written as text from ToString; DBNull
                        // produces an empty string.
                        default:
                            this.Str2(value.ToString(), attr);
                            return;
                    }
                }
                catch (Exception)
                {
                    // Exceptions from conversion or from the writers all become errDataCat.
                    this.SetError(xlErrorNo.errDataCat);
                }
            }
        }

        /// <summary>
        /// Accepts a non-empty keyword of at most 64 characters, copies it into m_pszKeyWord and
        /// hands it to Module1.SetKeyWord; no open book is needed.
        /// </summary>
        public unsafe string KeyWord
        {
            set
            {
                if (this.IsValidString(value))
                {
                    // The 64-character limit, plus a terminator, is what m_pszKeyWord must be able
                    // to hold.
                    if (value.Length > 0x40)
                    {
                        this.SetError(xlErrorNo.errParam);
                    }
                    else
                    {
                        // StringToWCHAR writes the terminator as well.
                        this.StringToWCHAR(value, this.m_pszKeyWord);
                        Module1.SetKeyWord(this.m_pszKeyWord);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the mode in a static Module1 field, so it applies to every instance, not only
        /// this one.
        /// </summary>
        public xlVarInsertMode VarInsertMode
        {
            set
            {
                Module1.m_nVarInsertMode = (int)value;
            }
        }

        /// <summary>
        /// Stores a non-empty password of at most 256 characters for later opens through the
        /// four-argument _OpenBook; it is not applied to a book that is already open.
        /// </summary>
        public string Password
        {
            set
            {
                if (this.IsValidString(value))
                {
                    if ((value == null) || (value.Length > 0x100))
                    {
                        this.SetError(xlErrorNo.errParam);
                    }
                    else
                    {
                        this.m_strPassword = value;
                    }
                }
            }
        }

        /// <summary>
        /// Stores a path of at most 260 characters; null and empty values are rejected by
        /// IsValidString.
        /// </summary>
        public string TempPath
        {
            set
            {
                if (this.IsValidString(value))
                {
                    if ((value == null) || (value.Length > 260))
                    {
                        this.SetError(xlErrorNo.errParam);
                    }
                    else
                    {
                        this.m_strTempPath = value;
                    }
                }
            }
        }

        /// <summary>
        /// Selects the current sheet by index; hSheet and pSheetDef are updated together so they
        /// always describe the same sheet.
        /// </summary>
        public unsafe int SheetNo
        {
            set
            {
                if (this.IsValid())
                {
                    if (value < 0)
                    {
                        this.SetError(xlErrorNo.errParam);
                    }
                    else
                    {
                        // A missing sheet is detected through GetSheetData returning null, which
                        // also covers indexes past the last sheet.
                        CXlsxSheetData* pSheetData = Module1.GetSheetData(this.m_pBookInfo->hBook, value);
                        if (pSheetData == null)
                        {
                            this.SetError(xlErrorNo.errSheetNo);
                        }
                        else
                        {
                            // Success clears the error code, unlike most setters.
                            this.m_pBookInfo->hSheet = value;
                            this.m_pBookInfo->pSheetDef = pSheetData;
                            this.SetError(xlErrorNo.errNone);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Renames the current sheet to a non-empty name shorter than 32 characters.
        /// </summary>
        public unsafe string SheetName
        {
            set
            {
                if (this.IsValid() && this.IsValidString(value))
                {
                    // The length check rejects 32 characters or more, so at most 31 are allowed.
                    if (value.Length >= 0x20)
                    {
                        this.SetError(xlErrorNo.errParam);
                    }
                    else if (this.m_pBookInfo->pSheetDef == null)
                    {
                        this.SetError(xlErrorNo.errSheetNo);
                    }
                    else
                    {
                        // Allocates (Length + 1) * 2 bytes for a UTF-16 copy plus terminator, so
                        // "Data" takes 10 bytes; the buffer is freed right after SetSheetName.
                        char* lpstr = (char*)Module1.MemAlloc((uint)(value.Length + 1) * 2);
                        this.StringToWCHAR(value, lpstr);
                        Module1.SetSheetName(this.m_pBookInfo->pSheetDef, lpstr);
                        Module1.MemFree(lpstr);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the number of sheets, or -1 when no book is open.
        /// </summary>
        public unsafe int SheetCount
        {
            get
            {
                int nCount;
                if (this.IsValid())
                {
                    nCount = Module1.GetSheetCount(this.m_pBookInfo->hBook);
                }
                else
                {
                    nCount = -1;
                }
                return nCount;
            }
        }

        /// <summary>
        /// Sets or reads the active sheet tab. The setter does nothing, without an error, when
        /// value isn't an existing sheet; the getter returns -1 when no book is open.
        /// </summary>
        public unsafe int ActiveSheet
        {
            set
            {
                if (this.IsValid())
                {
                    CXlsxSheetData* pSheetData = Module1.GetSheetData(this.m_pBookInfo->hBook, value);
                    if (pSheetData != null)
                    {
                        // When the target is neither tab-selected nor already active, every
                        // selected tab is cleared first so no other tab stays selected next to the
                        // new active one.
                        if ((Module1.GetTabSelected(pSheetData) == 0) && (Module1.GetActiveTab(this.m_pBookInfo->hBook) != value))
                        {
                            int nCount = Module1.GetSheetCount(this.m_pBookInfo->hBook);
                            // The loop walks every sheet and clears only those whose selected flag
                            // is 1.
                            for (int i = 0; i < nCount; i++)
                            {
                                pSheetData = Module1.GetSheetData(this.m_pBookInfo->hBook, i);
                                if ((pSheetData != null) && (Module1.GetTabSelected(pSheetData) == 1))
                                {
                                    Module1.SetTabSelected(pSheetData, 0);
                                }
                            }
                        }
                        // The active tab is set in every case where the target sheet exists.
                        Module1.SetActiveTab(this.m_pBookInfo->hBook, value);
                    }
                }
            }
            // Returns the value from Module1.GetActiveTab, or -1 when no book is open.
            get
            {
                int nActiveTab;
                if (this.IsValid())
                {
                    nActiveTab = Module1.GetActiveTab(this.m_pBookInfo->hBook);
                }
                else
                {
                    nActiveTab = -1;
                }
                return nActiveTab;
            }
        }

        /// <summary>
        /// Marks the current sheet tab as selected or not; SetTabSelected returns 1 on success.
        /// </summary>
        public unsafe bool TabSelected
        {
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                if (this.IsValid())
                {
                    if (this.m_pBookInfo->pSheetDef == null)
                    {
                        this.SetError(xlErrorNo.errSheetNo);
                    }
                    else
                    {
                        int nResult = Module1.SetTabSelected(this.m_pBookInfo->pSheetDef, value ? 1 : 0);
                        // Any result other than 1 is treated as errParam.
                        if (nResult != 1)
                        {
                            this.SetError(xlErrorNo.errParam);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the book's default font name, of at most 32 characters, and records it in the book
        /// record.
        /// </summary>
        public unsafe string DefFontName
        {
            set
            {
                if (this.IsValid() && this.IsValidString(value))
                {
                    if (value.Length > 0x20)
                    {
                        this.SetError(xlErrorNo.errParam);
                    }
                    else
                    {
                        char* lpstr = (char*)Module1.MemAlloc((uint)(value.Length + 1) * 2);
                        this.StringToWCHAR(value, lpstr);
                        // Passes the name with a size of 0.0; DefFontPoint does the opposite and
                        // passes a null name with a size.
                        Module1.SetDefaultFont(this.m_pBookInfo->hBook, lpstr, 0.0);
                        // Keeps the name in the record as well as in the book.
                        Module1.StringSet(&this.m_pBookInfo->strFontName, lpstr);
                        // Zeroing both widths makes GetDefColWidth and GetDefCharWidth recompute
                        // them on their next call.
                        this.m_pBookInfo->hDefWidth = 0;
                        this.m_pBookInfo->hDefWidth2 = 0;
                        Module1.MemFree(lpstr);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the default font size, from 1 to 409 points, recomputes the default widths, and
        /// sets a default row height derived from the size.
        /// </summary>
        public unsafe double DefFontPoint
        {
            set
            {
                if (this.IsValid())
                {
                    // The range 1 to 409 matches the limit FontPoint applies to cell fonts.
                    if ((value < 1.0) || (value > 409.0))
                    {
                        this.SetError(xlErrorNo.errParam);
                    }
                    else
                    {
                        Module1.SetDefaultFont(this.m_pBookInfo->hBook, null, value);
                        this.m_pBookInfo->dblDefHeight = value;
                        this.m_pBookInfo->hDefWidth = 0;
                        this.m_pBookInfo->hDefWidth2 = 0;
                        // The widths are recomputed at once here, whereas DefFontName only zeroes
                        // them.
                        this.SetDefaultWidth();
                        double dblHeight = 0.0;
                        // Sizes from 11 points up scale by 1.2 in pixels; smaller sizes add 6
                        // instead.
                        if (this.m_pBookInfo->dblDefHeight >= 11.0)
                        {
                            // Points are turned into 96-dpi pixels with rounding, then 1.2 times
                            // that is truncated and multiplied by 0.75 to get back to points; 11
                            // pt gives 15 px, then 18, then 13.5.
                            dblHeight = (int)((this.m_pBookInfo->dblDefHeight * 96.0) / 72.0 + 0.5);
                            dblHeight = (int)(dblHeight * 1.2) * 0.75;
                        }
                        else
                        {
                            // For 9 pt: (9 + 6) truncated is 15, and 15 * 0.75 gives 11.25.
                            dblHeight = (int)(this.m_pBookInfo->dblDefHeight + 6.0) * 0.75;
                        }
                        // The height is applied with row -1 on the current sheet.
                        Module1.SetRowHeight(this.m_pBookInfo->pSheetDef, -1, dblHeight);
                    }
                }
            }
        }

        /// <summary>
        /// Shows or hides gridlines on the current sheet; a zero result from SetShowGridLines
        /// becomes errParam, and success clears the error.
        /// </summary>
        public unsafe bool ModeGrid
        {
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                if (this.IsValid())
                {
                    if (this.m_pBookInfo->pSheetDef == null)
                    {
                        this.SetError(xlErrorNo.errSheetNo);
                    }
                    else
                    {
                        xlErrorNo nError = xlErrorNo.errNone;
                        if (Module1.SetShowGridLines(this.m_pBookInfo->pSheetDef, value ? 1 : 0) == 0)
                        {
                            nError = xlErrorNo.errParam;
                        }
                        this.SetError(nError);
                    }
                }
            }
        }

        /// <summary>
        /// Passes the zoom value unchecked to SetZoom and relies on its zero return to report
        /// errParam; success clears the error.
        /// </summary>
        public unsafe int Zoom
        {
            set
            {
                if (this.IsValid())
                {
                    if (this.m_pBookInfo->pSheetDef == null)
                    {
                        this.SetError(xlErrorNo.errSheetNo);
                    }
                    else
                    {
                        xlErrorNo nError = xlErrorNo.errNone;
                        if (Module1.SetZoom(this.m_pBookInfo->pSheetDef, value) == 0)
                        {
                            nError = xlErrorNo.errParam;
                        }
                        this.SetError(nError);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the neighbouring setters it doesn't call IsValid, so m_pBookInfo must already
        /// point to a record.
        /// </summary>
        public unsafe xlHeaderFooterMode HeaderFooterMode
        {
            set
            {
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else
                {
                    Module1.SetHeaderFooterMode(this.m_pBookInfo->pSheetDef, (int)value);
                }
            }
        }

        /// <summary>
        /// Returns true when the current sheet is protected. With no sheet it returns true and sets
        /// errSheetNo; with no book it returns false.
        /// </summary>
        public unsafe bool IsProtectedSheet
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                bool bResult;
                if (this.IsValid())
                {
                    if (this.m_pBookInfo->pSheetDef == null)
                    {
                        this.SetError(xlErrorNo.errSheetNo);
                        // A missing sheet reports true, so callers treat it as protected.
                        bResult = true;
                    }
                    else
                    {
                        bResult = Module1.IsSheetProtected(this.m_pBookInfo->pSheetDef) == 1;
                    }
                }
                else
                {
                    bResult = false;
                }
                return bResult;
            }
        }

        /// <summary>
        /// Looks up the built-in print area name and returns its ranges; when there are none it
        /// returns an empty array, never null.
        /// </summary>
        public Rectangle[] GetPrintArea()
        {
            // _xlnm.Print_Area is the standard defined name under which OOXML workbooks store a
            // sheet's print area.
            Rectangle[] rectangleArray = NameRangePos("_xlnm.Print_Area");
            if (rectangleArray == null)
            {
                return new Rectangle[0];
            }
            return rectangleArray;
        }

        /// <summary>
        /// Counts the variable-name entries of the sheet at nSheetNo; it returns 0 both with no
        /// book and with no such sheet, so ErrorNo tells these cases apart.
        /// </summary>
        public unsafe int VarNameCount(int nSheetNo)
        {
            int nCount;
            if (!this.IsValid())
            {
                nCount = 0;
            }
            else
            {
                CXlsxSheetData* pSheetData = Module1.GetSheetData(this.m_pBookInfo->hBook, nSheetNo);
                if (pSheetData == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                    nCount = 0;
                }
                else
                {
                    // varList belongs to the sheet data, so the count is for one sheet only.
                    nCount = (int)Module1.ArrayCount(&pSheetData->varList);
                }
            }
            return nCount;
        }

        /// <summary>
        /// Uses the current sheet index, which must stay in step with pSheetDef.
        /// </summary>
        public unsafe int VarNameCount()
        {
            return this.VarNameCount(this.m_pBookInfo->hSheet);
        }

        /// <summary>
        /// Returns the name, column and row of each variable on the sheet at nSheetNo; it returns
        /// null, not an empty array, when there are none or when the sheet or book is missing.
        /// </summary>
        public unsafe CellPositions[] GetVarNames(int nSheetNo)
        {
            int index;
            CellPositions[] positionsArray;
            if (!this.IsValid())
            {
                positionsArray = null;
            }
            else
            {
                CXlsxVarNameDef* varNameDef;
                int nCount;
                CXlsxSheetData* pSheetData = Module1.GetSheetData(this.m_pBookInfo->hBook, nSheetNo);
                if (pSheetData == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                    positionsArray = null;
                }
                else
                {
                    nCount = (int)Module1.ArrayCount(&pSheetData->varList);
                    if (nCount == 0)
                    {
                        // Null here means there are no entries, not an error, and the error code
                        // is left as it was.
                        positionsArray = null;
                    }
                    else
                    {
                        positionsArray = new CellPositions[nCount];
                        for (index = 0; index < nCount; index++)
                        {
                            // ArrayItem returns the address of a slot holding a pointer, so it is
                            // dereferenced once to reach the definition.
                            varNameDef = *((CXlsxVarNameDef**)Module1.ArrayItem(&pSheetData->varList, (uint)index));
                            positionsArray[index].name = new string(Module1.StringGet(&varNameDef->strName));
                            positionsArray[index].sx = varNameDef->nCol;
                            positionsArray[index].sy = varNameDef->nRow;
                            // End coordinates of -1 mark a single cell, the same values Pos(sx,
                            // sy) passes for its end.
                            positionsArray[index].ex = -1;
                            positionsArray[index].ey = -1;
                        }
                    }
                }
            }
            return positionsArray;
        }

        public unsafe CellPositions[] GetVarNames()
        {
            return this.GetVarNames(this.m_pBookInfo->hSheet);
        }

        /// <summary>
        /// Returns the book's shared string count, or 0 when no book is open.
        /// </summary>
        public unsafe int SharedStringCount()
        {
            int nCount;
            if (!this.IsValid())
            {
                nCount = 0;
            }
            else
            {
                nCount = Module1.GetSharedStringCount(this.m_pBookInfo->hBook);
            }
            return nCount;
        }

        /// <summary>
        /// Returns the shared string at index, or an empty string when no book is open; index is
        /// passed on without a range check.
        /// </summary>
        public unsafe string SharedStringData(int index)
        {
            string str;
            if (!this.IsValid())
            {
                str = "";
            }
            else
            {
                str = new string(Module1.GetSharedString(this.m_pBookInfo->hBook, index));
            }
            return str;
        }

        /// <summary>
        /// Counts the data validations on the current sheet, returning 0 when there is no book or
        /// no sheet.
        /// </summary>
        public unsafe int GetDataValidationCount()
        {
            int nCount;
            if (!this.IsValid())
            {
                nCount = 0;
            }
            else if (this.m_pBookInfo->pSheetDef == null)
            {
                this.SetError(xlErrorNo.errSheetNo);
                nCount = 0;
            }
            else
            {
                nCount = Module1.GetDataValidationCount(this.m_pBookInfo->pSheetDef);
            }
            return nCount;
        }

        /// <summary>
        /// Copies the data validation at index into a managed DataValidation. The result's sqref
        /// stays null when there is no book, no sheet or no validation at that index, so callers
        /// can test sqref to see if anything was found.
        /// </summary>
        public unsafe DataValidation GetDataValidation(int index)
        {
            DataValidation validation;
            CT_dataValidation* pValidation;
            DataValidation validation2;
            string strText = null;
            string strText2 = null;
            // sqref starts as null so every early exit returns a recognisable empty result.
            validation2 = new DataValidation {
                sqref = null
            };
            if (!this.IsValid())
            {
                validation = validation2;
            }
            else if (this.m_pBookInfo->pSheetDef == null)
            {
                this.SetError(xlErrorNo.errSheetNo);
                validation = validation2;
            }
            else
            {
                pValidation = Module1.GetDataValidation(this.m_pBookInfo->pSheetDef, index);
                if (pValidation != null)
                {
                    // Type and operator text are mapped to numbers by Module1.
                    validation2.type = Module1.GetValidationType(Module1.StringGet(&pValidation->strType));
                    validation2._operator = Module1.GetValidationOperator(Module1.StringGet(&pValidation->strOperator));
                    // _wtoi turns "1" into 1, and text that is empty or not a number into 0.
                    validation2.allowBlank = Module1._wtoi(Module1.StringGet(&pValidation->strAllowBlank));
                    validation2.showInputMessage = Module1._wtoi(Module1.StringGet(&pValidation->strShowInputMessage));
                    validation2.showErrorMessage = Module1._wtoi(Module1.StringGet(&pValidation->strShowErrorMessage));
                    validation2.errorTitle = new string(Module1.StringGet(&pValidation->strErrorTitle));
                    validation2.error = new string(Module1.StringGet(&pValidation->strError));
                    validation2.promptTitle = new string(Module1.StringGet(&pValidation->strPromptTitle));
                    validation2.prompt = new string(Module1.StringGet(&pValidation->strPrompt));
                    validation2.sqref = new string(Module1.StringGet(&pValidation->strSqref));
                    validation2.errorTitle = new string(Module1.StringGet(&pValidation->strErrorTitle));
                    // For types 3 and 7 the first formula is kept as text in data, and no second
                    // formula is read.
                    switch (validation2.type)
                    {
                        case 3:
                        case 7:
                            if (pValidation->pFormula1 != null)
                            {
                                validation2.data = new string(Module1.StringGet(&pValidation->pFormula1->strValue));
                            }
                            break;

                        // For other types each formula is parsed as a number with the current
                        // culture: "10" becomes min 10, while "A1" goes to data as text; the
                        // second formula feeds max or data2 the same way.
                        default:
                            if (pValidation->pFormula1 != null)
                            {
                                strText = new string(Module1.StringGet(&pValidation->pFormula1->strValue));
                                double result = 0.0;
                                // double.TryParse follows the current culture, so "1.5" and "1,5"
                                // are read differently on different machines.
                                if (double.TryParse(strText, out result))
                                {
                                    validation2.min = result;
                                }
                                else
                                {
                                    validation2.data = strText;
                                }
                            }
                            if (pValidation->pFormula2 != null)
                            {
                                strText2 = new string(Module1.StringGet(&pValidation->pFormula2->strValue));
                                double result2 = 0.0;
                                if (double.TryParse(strText2, out result2))
                                {
                                    validation2.max = result2;
                                }
                                else
                                {
                                    validation2.data2 = strText2;
                                }
                            }
                            break;
                    }
                }
                validation = validation2;
            }
            return validation;
        }

        /// <summary>
        /// Lists the image names on the current sheet, using two calls: one with null to get the
        /// count, and one to fill buffers allocated here. It returns null when there are no images
        /// or no sheet.
        /// </summary>
        public unsafe string[] GetImageNames()
        {
            string[] strArray;
            char** ppszImageNames = null;
            int nCount;
            int i;
            if (!this.IsValid())
            {
                strArray = null;
            }
            else if (this.m_pBookInfo->pSheetDef == null)
            {
                this.SetError(xlErrorNo.errSheetNo);
                strArray = null;
            }
            else
            {
                // Passing null asks only for the number of names.
                nCount = Module1.GetImageNames(this.m_pBookInfo->pSheetDef, null);
                if (nCount <= 0)
                {
                    strArray = null;
                }
                else
                {
                    // One extra pointer slot holds a null terminator after the last name buffer.
                    ppszImageNames = (char**)Module1.MemAlloc((uint)((nCount + 1) * sizeof(char*)));
                    ppszImageNames[nCount] = null;
                    for (i = 0; i < nCount; i++)
                    {
                        // Each buffer is 0x82 bytes, or 65 UTF-16 characters, and is zero-filled
                        // so an entry the second call leaves untouched reads as an empty string.
                        ppszImageNames[i] = (char*)Module1.MemAlloc(0x82);
                        Module1.memset(ppszImageNames[i], 0, 0x82);
                    }
                    // The second call writes the names into the prepared buffers; its return value
                    // isn't used.
                    Module1.GetImageNames(this.m_pBookInfo->pSheetDef, ppszImageNames);
                    strArray = new string[nCount];
                    for (i = 0; i < nCount; i++)
                    {
                        strArray[i] = new string(ppszImageNames[i]);
                        Module1.MemFree(ppszImageNames[i]);
                    }
                    Module1.MemFree(ppszImageNames);
                }
            }
            return strArray;
        }

        /// <summary>
        /// Deletes the named image from the current sheet. The error is cleared first, so success
        /// leaves errNone; with no book it reports errSheetNo, because that overwrites the
        /// errDontOpen set by IsValid.
        /// </summary>
        public unsafe void DeleteImage(string imageName)
        {
            this.SetError(xlErrorNo.errNone);
            if (!this.IsValid())
            {
                this.SetError(xlErrorNo.errSheetNo);
            }
            else if (this.m_pBookInfo->pSheetDef == null)
            {
                this.SetError(xlErrorNo.errSheetNo);
            }
            else
            {
                // imageName must not be null, since its Length is read here to size a UTF-16 copy
                // plus terminator.
                char* lpstr = (char*)Module1.MemAlloc((uint)(imageName.Length + 1) * 2);
                this.StringToWCHAR(imageName, lpstr);
                if (Module1.DeleteImage(this.m_pBookInfo->pSheetDef, lpstr) == 0)
                {
                    this.SetError(xlErrorNo.errNoData);
                }
                Module1.MemFree(lpstr);
            }
        }

        /// <summary>
        /// Writes a formula through Func2 with null as the second argument.
        /// </summary>
        public string Func
        {
            set
            {
                this.Func2(value, null);
            }
        }

        /// <summary>
        /// Sets the number format of the current cell from a string of at most 255 characters,
        /// after replacing localized keywords with the English format-code words.
        /// </summary>
        public string Format
        {
            set
            {
                if (this.IsValid() && this.IsValidString(value))
                {
                    // The length limit is checked before the replacements, which can make the
                    // string longer.
                    if (value.Length > 0xff)
                    {
                        this.SetError(xlErrorNo.errParam);
                    }
                    else
                    {
                        // The General token is matched in both cases before the colour words are
                        // replaced.
                        value = value.Replace("G/標準", "General");
                        value = value.Replace("g/標準", "General");
                        value = value.Replace("赤", "Red");
                        // The standalone colour word is replaced on its own, so a bracketed index
                        // form like [色10] becomes [Color10].
                        value = value.Replace("色", "Color");
                        value = value.Replace("青", "Blue");
                        value = value.Replace("緑", "Green");
                        value = value.Replace("黄", "Yellow");
                        value = value.Replace("白", "White");
                        value = value.Replace("黒", "Black");
                        value = value.Replace("水", "Cyan");
                        value = value.Replace("紫", "Magenta");
                        this.SetAttr(xlAttr.xAttrFormat, value, 0.0, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the current cell's font name, of at most 32 characters, through SetAttr.
        /// </summary>
        public string FontName
        {
            set
            {
                if (this.IsValid() && this.IsValidString(value))
                {
                    if (value.Length > 0x20)
                    {
                        this.SetError(xlErrorNo.errParam);
                    }
                    else
                    {
                        this.SetAttr(xlAttr.xAttrFontName, value, 0.0, 0);
                    }
                }
            }
        }

        /// <summary>
        /// These attribute setters follow one pattern: check for an open book, then pass SetAttr an
        /// attribute id with a string, a double or an int, leaving the unused slots as "", 0.0 or
        /// 0.
        /// </summary>
        public double FontPoint
        {
            set
            {
                if (this.IsValid())
                {
                    if ((value < 1.0) || (value > 409.0))
                    {
                        this.SetError(xlErrorNo.errParam);
                    }
                    else
                    {
                        this.SetAttr(xlAttr.xAttrFontHeight, "", value, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Color values are masked to 0xRRGGBB as in Box; the xlColor variant passes the enum value
        /// instead.
        /// </summary>
        public Color FontColor
        {
            set
            {
                if (this.IsValid())
                {
                    this.SetAttr(xlAttr.xAttrFontColorFG, "", 0.0, value.ToArgb() & 0xffffff);
                }
            }
        }

        public xlColor FontColor2
        {
            set
            {
                if (this.IsValid())
                {
                    this.SetAttr(xlAttr.xAttrFontColorFG, "", 0.0, (int)value);
                }
            }
        }

        /// <summary>
        /// The style flags go through as an int; GetTextBoxData combines the same flags with OR.
        /// </summary>
        public xlFontStyle FontStyle
        {
            set
            {
                if (this.IsValid())
                {
                    this.SetAttr(xlAttr.xAttrFontStyle, "", 0.0, (int)value);
                }
            }
        }

        public xlFontULine FontULine
        {
            set
            {
                if (this.IsValid())
                {
                    this.SetAttr(xlAttr.xAttrFontULine, "", 0.0, (int)value);
                }
            }
        }

        /// <summary>
        /// Each border method comes as a Color overload that masks alpha away and an xlColor
        /// overload that passes the enum value; both go to WriteLine with the matching side
        /// attribute.
        /// </summary>
        public void LineRight(xlBorderStyle line, Color clr)
        {
            if (this.IsValid())
            {
                this.WriteLine(xlAttr.xAttrLineRight, line, clr.ToArgb() & 0xffffff);
            }
        }

        public void LineRight(xlBorderStyle line, xlColor clr)
        {
            if (this.IsValid())
            {
                this.WriteLine(xlAttr.xAttrLineRight, line, (int)clr);
            }
        }

        public void LineLeft(xlBorderStyle line, Color clr)
        {
            if (this.IsValid())
            {
                this.WriteLine(xlAttr.xAttrLineLeft, line, clr.ToArgb() & 0xffffff);
            }
        }

        public void LineLeft(xlBorderStyle line, xlColor clr)
        {
            if (this.IsValid())
            {
                this.WriteLine(xlAttr.xAttrLineLeft, line, (int)clr);
            }
        }

        public void LineTop(xlBorderStyle line, Color clr)
        {
            if (this.IsValid())
            {
                this.WriteLine(xlAttr.xAttrLineTop, line, clr.ToArgb() & 0xffffff);
            }
        }

        public void LineTop(xlBorderStyle line, xlColor clr)
        {
            if (this.IsValid())
            {
                this.WriteLine(xlAttr.xAttrLineTop, line, (int)clr);
            }
        }

        public void LineBottom(xlBorderStyle line, Color clr)
        {
            if (this.IsValid())
            {
                this.WriteLine(xlAttr.xAttrLineBottom, line, clr.ToArgb() & 0xffffff);
            }
        }

        public void LineBottom(xlBorderStyle line, xlColor clr)
        {
            if (this.IsValid())
            {
                this.WriteLine(xlAttr.xAttrLineBottom, line, (int)clr);
            }
        }

        public void LineRightUp(xlBorderStyle line, Color clr)
        {
            if (this.IsValid())
            {
                this.WriteLine(xlAttr.xAttrLineRightUp, line, clr.ToArgb() & 0xffffff);
            }
        }

        public void LineRightUp(xlBorderStyle line, xlColor clr)
        {
            if (this.IsValid())
            {
                this.WriteLine(xlAttr.xAttrLineRightUp, line, (int)clr);
            }
        }

        public void LineLeftUp(xlBorderStyle line, Color clr)
        {
            if (this.IsValid())
            {
                this.WriteLine(xlAttr.xAttrLineLeftUp, line, clr.ToArgb() & 0xffffff);
            }
        }

        public void LineLeftUp(xlBorderStyle line, xlColor clr)
        {
            if (this.IsValid())
            {
                this.WriteLine(xlAttr.xAttrLineLeftUp, line, (int)clr);
            }
        }

        /// <summary>
        /// Fill pattern and its colours go through the same SetAttr path as the font attributes.
        /// </summary>
        public xlPatternType Pattern
        {
            set
            {
                if (this.IsValid())
                {
                    this.SetAttr(xlAttr.xAttrPattern, "", 0.0, (int)value);
                }
            }
        }

        /// <summary>
        /// ForeColor and BackColor set the pattern's foreground and background colour attributes,
        /// not the font colour.
        /// </summary>
        public Color ForeColor
        {
            set
            {
                if (this.IsValid())
                {
                    this.SetAttr(xlAttr.xAttrPatternColorFG, "", 0.0, value.ToArgb() & 0xffffff);
                }
            }
        }

        public xlColor ForeColor2
        {
            set
            {
                if (this.IsValid())
                {
                    this.SetAttr(xlAttr.xAttrPatternColorFG, "", 0.0, (int)value);
                }
            }
        }

        public Color BackColor
        {
            set
            {
                if (this.IsValid())
                {
                    this.SetAttr(xlAttr.xAttrPatternColorBG, "", 0.0, value.ToArgb() & 0xffffff);
                }
            }
        }

        public xlColor BackColor2
        {
            set
            {
                if (this.IsValid())
                {
                    this.SetAttr(xlAttr.xAttrPatternColorBG, "", 0.0, (int)value);
                }
            }
        }

        /// <summary>
        /// Alignment values are passed to SetAttr as their enum integers.
        /// </summary>
        public xlPosHorz PosHorz
        {
            set
            {
                if (this.IsValid())
                {
                    this.SetAttr(xlAttr.xAttrAlignHorz, "", 0.0, (int)value);
                }
            }
        }

        public xlPosVert PosVert
        {
            set
            {
                if (this.IsValid())
                {
                    this.SetAttr(xlAttr.xAttrAlignVert, "", 0.0, (int)value);
                }
            }
        }

        public xlPosTurn PosTurn
        {
            set
            {
                if (this.IsValid())
                {
                    this.SetAttr(xlAttr.xAttrAlignRot, "", 0.0, (int)value);
                }
            }
        }

        /// <summary>
        /// The bool setters here pass 1 for true and 0 for false to SetAttr.
        /// </summary>
        public bool OverReturn
        {
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                if (this.IsValid())
                {
                    this.SetAttr(xlAttr.xAttrOverReturn, "", 0.0, value ? 1 : 0);
                }
            }
        }

        public bool Fit
        {
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                if (this.IsValid())
                {
                    this.SetAttr(xlAttr.xAttrAlignFit, "", 0.0, value ? 1 : 0);
                }
            }
        }

        public bool Joint
        {
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                if (this.IsValid())
                {
                    this.SetAttr(xlAttr.xAttrJoint, "", 0.0, value ? 1 : 0);
                }
            }
        }

        public bool Locked
        {
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                if (this.IsValid())
                {
                    this.SetAttr(xlAttr.xAttrLocked, "", 0.0, value ? 1 : 0);
                }
            }
        }

        /// <summary>
        /// Adds or removes page breaks at the current position: a row break at its row and a column
        /// break at its column, skipping any coordinate GetCurrentPos reports as -1.
        /// </summary>
        public unsafe bool Break
        {
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                int x = 0;
                int y = 0;
                if (this.IsValid())
                {
                    if (this.m_pBookInfo->pSheetDef == null)
                    {
                        this.SetError(xlErrorNo.errSheetNo);
                    }
                    else
                    {
                        // GetCurrentPos fills row first, then column.
                        this.GetCurrentPos(ref y, ref x);
                        if (y != -1)
                        {
                            // true is passed as 0 and false as 1 to SetRowBreak and SetColBreak.
                            Module1.SetRowBreak(this.m_pBookInfo->pSheetDef, y, value ? 0 : 1);
                        }
                        if (x != -1)
                        {
                            Module1.SetColBreak(this.m_pBookInfo->pSheetDef, x, value ? 0 : 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cell and CellOff return this, so a property can be set on the result in the same
        /// expression.
        /// </summary>
        public XlsxCrt Cell(string cell)
        {
            return this.Cell(cell, 0, 0);
        }

        public XlsxCrt CellOff(string cell, int cx, int cy)
        {
            return this.Cell(cell, cx, cy);
        }

        /// <summary>
        /// Builds the address of the cell or range from start and end coordinates through SetPos
        /// and returns this so calls can chain; without a book the stored address stays unchanged.
        /// </summary>
        public unsafe XlsxCrt Pos(int sx, int sy, int ex, int ey)
        {
            if (this.IsValid())
            {
                // SetPos returns a wide-character pointer that is copied into a managed string.
                this.m_strCell = new string(this.SetPos(sx, sy, ex, ey));
            }
            return this;
        }

        /// <summary>
        /// An end of -1, -1 addresses the single cell at sx, sy.
        /// </summary>
        public XlsxCrt Pos(int sx, int sy)
        {
            return this.Pos(sx, sy, -1, -1);
        }

        public XlsxCrt PosOff(int sx, int sy, int ex, int ey)
        {
            return this.Pos(sx, sy, ex, ey);
        }

        /// <summary>
        /// Values of int.MaxValue or more turn the mutex off; smaller values are waits in
        /// milliseconds for MutexSet.
        /// </summary>
        public uint WaitTimeout
        {
            set
            {
                this.m_dwTimeout = value;
            }
        }

        /// <summary>
        /// When set to 1, _CloseBook clears stored formula results before saving.
        /// </summary>
        public unsafe bool InitFormulaAnswer
        {
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                if (this.IsValid())
                {
                    this.m_pBookInfo->bInitFormulaAnswer = value ? 1 : 0;
                }
            }
        }

        /// <summary>
        /// When set to 1, _CloseBook calls SetFullCalcOnLoad before saving.
        /// </summary>
        public unsafe bool FullCalcOnLoad
        {
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                if (this.IsValid())
                {
                    this.m_pBookInfo->bFullCalcOnLoad = value ? 1 : 0;
                }
            }
        }

        /// <summary>
        /// Passes the flag to Module1.SetImageFileNonDelete as 1 or 0.
        /// </summary>
        public unsafe bool ImageFileNonDeleteMode
        {
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                if (this.IsValid())
                {
                    Module1.SetImageFileNonDelete(this.m_pBookInfo->hBook, value ? 1 : 0);
                }
            }
        }

        /// <summary>
        /// Reports whether zero values are shown; it returns true when there is no book or no
        /// sheet, with the matching error set.
        /// </summary>
        public unsafe bool IsDspZeros
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                bool bResult;
                if (this.IsValid())
                {
                    if (this.m_pBookInfo->pSheetDef == null)
                    {
                        this.SetError(xlErrorNo.errSheetNo);
                        bResult = true;
                    }
                    else
                    {
                        bResult = Module1.GetShowZeros(this.m_pBookInfo->pSheetDef) == 1;
                    }
                }
                else
                {
                    bResult = true;
                }
                return bResult;
            }
        }

        /// <summary>
        /// The setter passes pSheetDef to Module1 without checking it for null.
        /// </summary>
        public unsafe bool ChangeRefSheetAddress
        {
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                if (this.IsValid())
                {
                    Module1.SetChangeRefSheetAddress(this.m_pBookInfo->pSheetDef, value ? 1 : 0);
                }
            }
            // Returns true with errSheetNo when no sheet is selected, and false when no book is
            // open.
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                bool bResult;
                if (this.IsValid())
                {
                    if (this.m_pBookInfo->pSheetDef == null)
                    {
                        this.SetError(xlErrorNo.errSheetNo);
                        bResult = true;
                    }
                    else
                    {
                        bResult = Module1.GetChangeRefSheetAddress(this.m_pBookInfo->pSheetDef) == 1;
                    }
                }
                else
                {
                    bResult = false;
                }
                return bResult;
            }
        }

        /// <summary>
        /// The code stays until another call overwrites it, so read it right after the call of
        /// interest.
        /// </summary>
        public xlErrorNo ErrorNo
        {
            get
            {
                return this.m_nErrorNo;
            }
        }

        /// <summary>
        /// Looks up the text for the current error code in the assembly's resources; it returns
        /// null when there is no error. A ResourceManager is created on each read.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                ResourceManager manager;
                string str = null;
                // errNone leaves the result null, and no resources are touched.
                if (this.m_nErrorNo != xlErrorNo.errNone)
                {
                    // The resource base name must match the embedded resource, or GetString throws
                    // MissingManifestResourceException.
                    manager = new ResourceManager("ExcelCrtNET.My", System.Reflection.Assembly.GetExecutingAssembly());
                    switch (this.m_nErrorNo)
                    {
                        case xlErrorNo.errDontOpen:
                            str = manager.GetString("errDontOpen");
                            break;

                        case xlErrorNo.errFileHandle:
                            str = manager.GetString("errFileHandle");
                            break;

                        case xlErrorNo.errNotOpen:
                            str = manager.GetString("errNotOpen");
                            break;

                        case xlErrorNo.errSheetNo:
                            str = manager.GetString("errSheetNo");
                            break;

                        case xlErrorNo.errWrite:
                            str = manager.GetString("errWrite");
                            break;

                        case xlErrorNo.errAction:
                            str = manager.GetString("errAction");
                            break;

                        case xlErrorNo.errDataCat:
                            str = manager.GetString("errDataCat");
                            break;

                        // errValue uses the key errErrorValue, not its own name.
                        case xlErrorNo.errValue:
                            str = manager.GetString("errErrorValue");
                            break;

                        case xlErrorNo.errComboFile:
                            str = manager.GetString("errComboFile");
                            break;

                        case xlErrorNo.errClear:
                            str = manager.GetString("errClear");
                            break;

                        case xlErrorNo.errCopy:
                            str = manager.GetString("errCopy");
                            break;

                        case xlErrorNo.errPaste:
                            str = manager.GetString("errPaste");
                            break;

                        case xlErrorNo.errInsert:
                            str = manager.GetString("errInsert");
                            break;

                        case xlErrorNo.errDelete:
                            str = manager.GetString("errDelete");
                            break;

                        case xlErrorNo.errLength:
                            str = manager.GetString("errLength");
                            break;

                        case xlErrorNo.errLocate:
                            str = manager.GetString("errLocate");
                            break;

                        case xlErrorNo.errAttr:
                            str = manager.GetString("errAttr");
                            break;

                        case xlErrorNo.errParam:
                            str = manager.GetString("errParam");
                            break;

                        case xlErrorNo.errNoData:
                            str = manager.GetString("errNoData");
                            break;

                        case xlErrorNo.errEndOfData:
                            str = manager.GetString("errEndOfData");
                            break;

                        case xlErrorNo.errVarPoint:
                            str = manager.GetString("errVarPoint");
                            break;

                        case xlErrorNo.errBreakCount:
                            str = manager.GetString("errBreakCount");
                            break;

                        case xlErrorNo.errMemory1:
                            str = manager.GetString("errMemory1");
                            break;

                        case xlErrorNo.errMemory2:
                            str = manager.GetString("errMemory2");
                            break;

                        case xlErrorNo.errOther:
                            str = manager.GetString("errOther");
                            break;

                        case xlErrorNo.errFunction:
                            str = manager.GetString("errFunction");
                            break;

                        case xlErrorNo.errCreate:
                            str = manager.GetString("errCreate");
                            break;

                        case xlErrorNo.errTempCreate:
                            str = manager.GetString("errTempCreate");
                            break;

                        case xlErrorNo.errTempOpen:
                            str = manager.GetString("errTempOpen");
                            break;

                        case xlErrorNo.errStream:
                            str = manager.GetString("errStream");
                            break;

                        case xlErrorNo.errProtect:
                            str = manager.GetString("errProtect");
                            break;

                        case xlErrorNo.errDoubleOpen:
                            str = manager.GetString("errDoubleOpen");
                            break;

                        case xlErrorNo.errMutex:
                            str = manager.GetString("errMutex");
                            break;

                        case xlErrorNo.errMaxFileName:
                            str = manager.GetString("errMaxFileName");
                            break;

                        case xlErrorNo.errInvalidFileName:
                            str = manager.GetString("errInvalidFileName");
                            break;

                        case xlErrorNo.errEmbedFile:
                            str = manager.GetString("errEmbedFile");
                            break;

                        // Codes without their own case get the generic errError text; a key
                        // missing from the resources gives null.
                        default:
                            str = manager.GetString("errError");
                            break;
                    }
                }
                return str;
            }
        }

        /// <summary>
        /// Returns szFileName of the selected record; for books opened onto work files this is the
        /// generated path.
        /// </summary>
        public unsafe string GetFileName()
        {
            return new string(this.m_pBookInfo->szFileName);
        }

        /// <summary>
        /// Returns hBackUp: _CloseBook skips saving when it is 2, and ReleaseResources skips
        /// closing when it is -1.
        /// </summary>
        public unsafe int GetOpenMode()
        {
            return this.m_pBookInfo->hBackUp;
        }

        /// <summary>
        /// Sets version to a fixed constant when a book is open; otherwise the ref argument is left
        /// untouched and errDontOpen is set.
        /// </summary>
        public void GetVersion(ref int version)
        {
            if (this.IsValid())
            {
                version = 0x7d7;
            }
        }

        public void GetVersionExA(ref int version)
        {
            if (this.IsValid())
            {
                version = 2;
            }
        }

        /// <summary>
        /// Sets paper size, scale and orientation on the current sheet; papersize goes in the
        /// argument slot where PageMode passes pagemode, and -1 goes last. Failure is errParam, and
        /// success clears the error.
        /// </summary>
        public unsafe void SetPageMode2(int orientation, int scale, int papersize, int pagestart)
        {
            if (this.IsValid())
            {
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else
                {
                    xlErrorNo nError = xlErrorNo.errNone;
                    // PageMode passes 0 as the last argument, this method -1.
                    if (Module1.SetPageSetup(this.m_pBookInfo->pSheetDef, papersize, scale, orientation, -1) == 0)
                    {
                        nError = xlErrorNo.errParam;
                    }
                    this.SetError(nError);
                }
            }
        }

        /// <summary>
        /// Sets all six margins at once; unlike SetMargin, negative values are not replaced by
        /// defaults, and each value is divided by 25.4, so 25 becomes about 0.984.
        /// </summary>
        public unsafe void SetMargin2(int left, int right, int top, int bottom, int header, int footer)
        {
            if (this.IsValid())
            {
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else
                {
                    xlErrorNo nError = xlErrorNo.errNone;
                    if (Module1.SetPageMargins(this.m_pBookInfo->pSheetDef, left / 25.4, right / 25.4, top / 25.4, bottom / 25.4, header / 25.4, footer / 25.4) == 0)
                    {
                        nError = xlErrorNo.errParam;
                    }
                    this.SetError(nError);
                }
            }
        }

        /// <summary>
        /// Sets print centring on the current sheet; 0 is sent as 4 and any other value as given.
        /// </summary>
        public unsafe void SetPrintCenter(int center)
        {
            if (this.IsValid())
            {
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else
                {
                    xlErrorNo nError = xlErrorNo.errNone;
                    // The 0-to-4 swap happens before the call, so Module1 never receives 0.
                    if (Module1.SetPrintCenter(this.m_pBookInfo->pSheetDef, (center == 0) ? 4 : center) == 0)
                    {
                        nError = xlErrorNo.errParam;
                    }
                    this.SetError(nError);
                }
            }
        }

        /// <summary>
        /// Forwards order as the last SetPageSetup argument, with -1 in the other three slots.
        /// </summary>
        public unsafe void SetSheetMode([MarshalAs(UnmanagedType.U1)] bool gridline, [MarshalAs(UnmanagedType.U1)] bool blackwhite, [MarshalAs(UnmanagedType.U1)] bool draft, [MarshalAs(UnmanagedType.U1)] bool headno, int comment, int order)
        {
            if (this.IsValid())
            {
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else
                {
                    xlErrorNo nError = xlErrorNo.errNone;
                    if (Module1.SetPageSetup(this.m_pBookInfo->pSheetDef, -1, -1, -1, order) == 0)
                    {
                        nError = xlErrorNo.errParam;
                    }
                    this.SetError(nError);
                }
            }
        }

        /// <summary>
        /// Copies count rows from sy on the current sheet and pastes them at dy on sheet sheetno,
        /// or only copies when dy is -1. Position limits are checked before the sheet, and a copy
        /// failure stops before the paste.
        /// </summary>
        public unsafe void RowCopyEx(int sheetno, int sy, int dy, int count)
        {
            xlErrorNo nError;
            CXlsxSheetData* pSheetData;
            if (this.IsValid())
            {
                // The dy + count limit is checked even when dy is -1, and count itself is not
                // checked.
                if (((sy < 0) || (sy > Module1.MAX_ROW)) || ((((dy < 0) || (dy > Module1.MAX_ROW)) && (dy != -1)) || ((dy + count) > Module1.MAX_ROW + 1)))
                {
                    this.SetError(xlErrorNo.errLocate);
                }
                else
                {
                    nError = xlErrorNo.errNone;
                    if (this.m_pBookInfo->pSheetDef == null)
                    {
                        this.SetError(xlErrorNo.errSheetNo);
                    }
                    else if (Module1.CopyRows(this.m_pBookInfo->pSheetDef, sy, count) == 0)
                    {
                        this.SetError(xlErrorNo.errCopy);
                    }
                    else
                    {
                        // The target sheet is looked up after the copy, so a bad sheetno reports
                        // errSheetNo with the rows already copied.
                        pSheetData = Module1.GetSheetData(this.m_pBookInfo->hBook, sheetno);
                        if (pSheetData == null)
                        {
                            this.SetError(xlErrorNo.errSheetNo);
                        }
                        else
                        {
                            // dy -1 skips the paste, and the error is then errNone.
                            if ((dy != -1) && (Module1.PasteRows(pSheetData, dy) == 0))
                            {
                                nError = xlErrorNo.errPaste;
                            }
                            this.SetError(nError);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the book's cell format, number format and font counts through the refs, turning
        /// negative results into 0; without a book the refs stay unchanged.
        /// </summary>
        public unsafe void GetAttrCnt(ref int attr, ref int format, ref int font)
        {
            if (this.IsValid())
            {
                attr = Module1.GetXfCount(this.m_pBookInfo->hBook);
                if (attr < 0)
                {
                    attr = 0;
                }
                format = Module1.GetNumFmtCount(this.m_pBookInfo->hBook);
                if (format < 0)
                {
                    format = 0;
                }
                font = Module1.GetFontCount(this.m_pBookInfo->hBook);
                if (font < 0)
                {
                    font = 0;
                }
            }
        }

        /// <summary>
        /// Closes m_pFile but keeps the pointer, so Seek still calls FileSeek on it;
        /// ReleaseResources later releases it with FileRelease.
        /// </summary>
        public unsafe void Close()
        {
            if (this.m_pFile != null)
            {
                Module1.FileClose(this.m_pFile);
            }
        }

        /// <summary>
        /// Passes off and mode to FileSeek and returns its result, or 0 when there is no file.
        /// </summary>
        public unsafe int Seek(int off, uint mode)
        {
            int nPosition;
            if (this.m_pFile == null)
            {
                nPosition = 0;
            }
            else
            {
                nPosition = Module1.FileSeek(this.m_pFile, off, mode);
            }
            return nPosition;
        }

        /// <summary>
        /// Sets height from GetFontHeight(point).
        /// </summary>
        public unsafe void FontHeight(string fontname, int point, ref int height)
        {
            // The buffer allows two bytes per character plus a terminator, the size StringToLPSTR
            // writes into.
            sbyte* lpstr = (sbyte*)Module1.MemAlloc((uint)((fontname.Length * 2) + 1));
            this.StringToLPSTR(fontname, lpstr);
            height = Module1.GetFontHeight(point);
            Module1.MemFree(lpstr);
        }

        /// <summary>
        /// Returns the number of merged areas on the current sheet, or 0 without a book or sheet.
        /// </summary>
        public unsafe int GetfMCellCnt()
        {
            int nCount;
            if (!this.IsValid())
            {
                nCount = 0;
            }
            else if (this.m_pBookInfo->pSheetDef == null)
            {
                this.SetError(xlErrorNo.errSheetNo);
                nCount = 0;
            }
            else
            {
                nCount = Module1.GetMergeCount(this.m_pBookInfo->pSheetDef);
            }
            return nCount;
        }

        /// <summary>
        /// Returns the cell format index of column, or 0 without a book or sheet; column is passed
        /// on unchecked.
        /// </summary>
        public unsafe int GetColXfNo(int column)
        {
            int nXfNo;
            if (!this.IsValid())
            {
                nXfNo = 0;
            }
            else if (this.m_pBookInfo->pSheetDef == null)
            {
                this.SetError(xlErrorNo.errSheetNo);
                nXfNo = 0;
            }
            else
            {
                nXfNo = Module1.GetColXf(this.m_pBookInfo->pSheetDef, column);
            }
            return nXfNo;
        }

        /// <summary>
        /// vcount receives the column break count and hcount the row break count; without a sheet
        /// both refs stay unchanged.
        /// </summary>
        public unsafe void GetBreakCnt(ref int vcount, ref int hcount)
        {
            if (this.IsValid())
            {
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else
                {
                    vcount = Module1.GetColBreakCount(this.m_pBookInfo->pSheetDef);
                    hcount = Module1.GetRowBreakCount(this.m_pBookInfo->pSheetDef);
                }
            }
        }

        /// <summary>
        /// Reads the book's 64 palette colours into m_pPalettes and returns them as opaque Colors;
        /// it returns null when there is no book or the palette count is not positive. Any earlier
        /// cache is freed first.
        /// </summary>
        public unsafe Color[] GetPalette()
        {
            int i;
            Color[] colorArray;
            if (!this.IsValid())
            {
                colorArray = null;
            }
            else
            {
                // Freeing and nulling the old cache first means a null result also leaves GetPal
                // reading from Module1.GetPal.
                if (this.m_pPalettes != null)
                {
                    Module1.MemFree(this.m_pPalettes);
                    this.m_pPalettes = null;
                }
                CT_rgbColor* pColor;
                int paletteCount = Module1.GetPaletteCount(this.m_pBookInfo->hBook);
                // The count only decides whether the palette is read; the loop below always reads
                // 64 entries.
                if (paletteCount <= 0)
                {
                    colorArray = null;
                }
                else
                {
                    // 0x100 bytes hold 64 uint entries, pre-filled with 0xff bytes.
                    this.m_pPalettes = (uint*)Module1.MemAlloc(0x100);
                    Module1.memset(this.m_pPalettes, 0xff, 0x100);
                    colorArray = new Color[0x40];
                    // Each entry's rgb text is parsed as hex and stored as a number, so GetPal can
                    // reuse it later.
                    for (i = 0; i < 0x40; i++)
                    {
                        pColor = Module1.GetPaletteColor(this.m_pBookInfo->hBook, i);
                        this.m_pPalettes[i] = Module1.hexToUint(Module1.StringGet(&pColor->strRgb));
                        // Only the low 24 bits are used: a parsed 0xFF0000 gives red 255, green 0
                        // and blue 0, with alpha fixed at 255.
                        colorArray[i] = Color.FromArgb(0xff, (int)((this.m_pPalettes[i] >> 0x10) & 0xff), (int)((this.m_pPalettes[i] >> 8) & 0xff), (int)(this.m_pPalettes[i] & 0xff));
                    }
                }
            }
            return colorArray;
        }

        /// <summary>
        /// Starts a walk over the current sheet's drawings: count receives how many there are and
        /// pos is reset to 0.
        /// </summary>
        public unsafe void GetShapeCnt(ref int count, ref int pos)
        {
            if (this.IsValid())
            {
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else
                {
                    count = Module1.GetDrawCount(this.m_pBookInfo->pSheetDef);
                    pos = 0;
                }
            }
        }

        /// <summary>
        /// Sets typeshape to 0 and advances pos by one when a book is open, so a loop can step
        /// through the shapes counted by GetShapeCnt.
        /// </summary>
        public void GetShapeType(ref int typeshape, ref int pos)
        {
            if (this.IsValid())
            {
                typeshape = 0;
                pos++;
            }
        }

        /// <summary>
        /// Fills textboxinfo for the drawing at pos: paragraph count, run count per paragraph,
        /// rotation and alignments. It returns false when there is no sheet, no drawing or no text.
        /// The alignments are then remapped for rotations 1, 4, 5 and 7.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool GetTextBoxInfo(int pos, ref TextBoxInfo textboxinfo)
        {
            int i;
            bool bResult;
            if (!this.IsValid())
            {
                bResult = false;
            }
            else if (this.m_pBookInfo->pSheetDef == null)
            {
                this.SetError(xlErrorNo.errSheetNo);
                bResult = false;
            }
            else
            {
                // pos counts drawings in the order GetDrawValue uses, matching GetShapeCnt's
                // count.
                CXlsxDrawValue* pDrawValue = Module1.GetDrawValue(this.m_pBookInfo->pSheetDef, pos);
                if (pDrawValue == null)
                {
                    bResult = false;
                }
                else if (pDrawValue->pText == null)
                {
                    // A drawing without text is reported as false rather than as an empty text
                    // box.
                    bResult = false;
                }
                else
                {
                    // The values are narrowed to short for the TextBoxInfo fields.
                    textboxinfo.alcV = (short)pDrawValue->nAlcV;
                    textboxinfo.rot = (short)pDrawValue->nRot;
                    // row is the number of paragraphs, and col has one entry per paragraph holding
                    // its run count; GetTextBoxData takes indexes within these counts.
                    textboxinfo.row = (int)Module1.ArrayCount(&pDrawValue->paragraphs);
                    textboxinfo.col = new int[textboxinfo.row];
                    for (i = 0; i < textboxinfo.row; i++)
                    {
                        CXlsxDrawTxBody_p* pParagraph = *((CXlsxDrawTxBody_p**)Module1.ArrayItem(&pDrawValue->paragraphs, (uint)i));
                        // ArrayItem gives the address of the slot holding the paragraph pointer.
                        if (i == 0)
                        {
                            textboxinfo.alcH = (short)Module1.GetTextAlign(Module1.StringGet(&pParagraph->strAlign));
                        }
                        // A negative alignment from GetTextAlign is stored as 0; this check runs
                        // on every pass, although only the first paragraph sets alcH.
                        if (textboxinfo.alcH < 0)
                        {
                            textboxinfo.alcH = 0;
                        }
                        textboxinfo.col[i] = (int)Module1.ArrayCount(&pParagraph->runs);
                    }
                    // Rotations other than 1, 4, 5 and 7 keep the alignments as read.
                    switch (textboxinfo.rot)
                    {
                        // Rotations 1 and 7 share one table; for example alcH 1 with alcV 1
                        // becomes alcV 2, alcH 6, while pairs without a case, such as alcH 1 with
                        // alcV 2, stay unchanged.
                        case 1:
                        case 7:
                            switch (textboxinfo.alcH)
                            {
                                case 1:
                                    switch (textboxinfo.alcV)
                                    {
                                        case 1:
                                            textboxinfo.alcV = 2;
                                            textboxinfo.alcH = 6;
                                            break;

                                        case 3:
                                            textboxinfo.alcV = 2;
                                            textboxinfo.alcH = 5;
                                            break;
                                    }
                                    break;

                                case 5:
                                    switch (textboxinfo.alcV)
                                    {
                                        case 1:
                                            textboxinfo.alcH = 6;
                                            break;

                                        case 2:
                                            textboxinfo.alcV = 1;
                                            textboxinfo.alcH = 1;
                                            break;

                                        case 3:
                                            textboxinfo.alcV = 1;
                                            break;
                                    }
                                    break;

                                case 6:
                                    switch (textboxinfo.alcV)
                                    {
                                        case 1:
                                            textboxinfo.alcV = 3;
                                            break;

                                        case 2:
                                            textboxinfo.alcV = 3;
                                            textboxinfo.alcH = 1;
                                            break;

                                        case 3:
                                            textboxinfo.alcV = 3;
                                            textboxinfo.alcH = 5;
                                            break;
                                    }
                                    break;

                                // In the default row the new alcV depends on the drawing's style:
                                // 1 when nStyle is 0, otherwise 2.
                                default:
                                    switch (textboxinfo.alcV)
                                    {
                                        case 1:
                                            textboxinfo.alcV = (short)((pDrawValue->nStyle == 0) ? 1 : 2);
                                            textboxinfo.alcH = 6;
                                            break;

                                        case 2:
                                            textboxinfo.alcV = (short)((pDrawValue->nStyle == 0) ? 1 : 2);
                                            textboxinfo.alcH = 1;
                                            break;

                                        case 3:
                                            textboxinfo.alcV = (short)((pDrawValue->nStyle == 0) ? 1 : 2);
                                            textboxinfo.alcH = 5;
                                            break;
                                    }
                                    break;
                            }
                            break;

                        // Rotation 4 maps each alcH to a fixed alcV (1 to 2, 5 to 1, 6 to 3) and
                        // each alcV to an alcH (1 to 6, 2 to 1, anything else to 5); alcH 1 with
                        // alcV 3 becomes 2 and 5.
                        case 4:
                            switch (textboxinfo.alcH)
                            {
                                case 1:
                                    switch (textboxinfo.alcV)
                                    {
                                        case 1:
                                            textboxinfo.alcV = 2;
                                            textboxinfo.alcH = 6;
                                            break;

                                        case 2:
                                            textboxinfo.alcV = 2;
                                            textboxinfo.alcH = 1;
                                            break;

                                        default:
                                            textboxinfo.alcV = 2;
                                            textboxinfo.alcH = 5;
                                            break;
                                    }
                                    break;

                                case 5:
                                    switch (textboxinfo.alcV)
                                    {
                                        case 1:
                                            textboxinfo.alcV = 1;
                                            textboxinfo.alcH = 6;
                                            break;

                                        case 2:
                                            textboxinfo.alcV = 1;
                                            textboxinfo.alcH = 1;
                                            break;

                                        default:
                                            textboxinfo.alcV = 1;
                                            textboxinfo.alcH = 5;
                                            break;
                                    }
                                    break;

                                case 6:
                                    switch (textboxinfo.alcV)
                                    {
                                        case 1:
                                            textboxinfo.alcV = 3;
                                            textboxinfo.alcH = 6;
                                            break;

                                        case 2:
                                            textboxinfo.alcV = 3;
                                            textboxinfo.alcH = 1;
                                            break;

                                        default:
                                            textboxinfo.alcV = 3;
                                            textboxinfo.alcH = 5;
                                            break;
                                    }
                                    break;
                            }
                            break;

                        // Rotation 5 maps alcH 1 to alcV 2, alcH 5 to 3 and alcH 6 to 1, and alcV
                        // 1, 2 and others to alcH 5, 1 and 6; for example alcH 5 with alcV 2
                        // becomes 3 and 1.
                        case 5:
                            switch (textboxinfo.alcH)
                            {
                                case 1:
                                    switch (textboxinfo.alcV)
                                    {
                                        case 1:
                                            textboxinfo.alcV = 2;
                                            textboxinfo.alcH = 5;
                                            break;

                                        case 2:
                                            textboxinfo.alcV = 2;
                                            textboxinfo.alcH = 1;
                                            break;

                                        default:
                                            textboxinfo.alcV = 2;
                                            textboxinfo.alcH = 6;
                                            break;
                                    }
                                    break;

                                case 5:
                                    switch (textboxinfo.alcV)
                                    {
                                        case 1:
                                            textboxinfo.alcV = 3;
                                            textboxinfo.alcH = 5;
                                            break;

                                        case 2:
                                            textboxinfo.alcV = 3;
                                            textboxinfo.alcH = 1;
                                            break;

                                        default:
                                            textboxinfo.alcV = 3;
                                            textboxinfo.alcH = 6;
                                            break;
                                    }
                                    break;

                                case 6:
                                    switch (textboxinfo.alcV)
                                    {
                                        case 1:
                                            textboxinfo.alcV = 1;
                                            textboxinfo.alcH = 5;
                                            break;

                                        case 2:
                                            textboxinfo.alcV = 1;
                                            textboxinfo.alcH = 1;
                                            break;

                                        default:
                                            textboxinfo.alcV = 1;
                                            textboxinfo.alcH = 6;
                                            break;
                                    }
                                    break;
                            }
                            break;
                    }
                    bResult = true;
                }
            }
            return bResult;
        }

        /// <summary>
        /// Fills textboxdata with the text, font and colour of run col in paragraph row of the
        /// drawing at pos. row and col must lie within the counts GetTextBoxInfo reports, since
        /// they are used without checks. Fields are only set where the run has a value, so callers
        /// should start from a cleared struct.
        /// </summary>
        public unsafe void GetTextBoxData(int pos, int row, int col, ref TextBoxData textboxdata)
        {
            if (this.IsValid())
            {
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else
                {
                    CXlsxDrawTxBody_r* pRun;
                    CXlsxDrawValue* pDrawValue = Module1.GetDrawValue(this.m_pBookInfo->pSheetDef, pos);
                    if (pDrawValue != null)
                    {
                        // The paragraph and then the run are fetched through ArrayItem slots, each
                        // holding a pointer.
                        CXlsxDrawTxBody_p* pParagraph = *((CXlsxDrawTxBody_p**)Module1.ArrayItem(&pDrawValue->paragraphs, (uint)row));
                        pRun = *((CXlsxDrawTxBody_r**)Module1.ArrayItem(&pParagraph->runs, (uint)col));
                        textboxdata.strText = new string(Module1.StringGet(&pRun->strText));
                        // When the run's text is empty, the first run of the first paragraph in
                        // the raw text body is used instead, if it has text.
                        if (Module1.IsTextEmpty(Module1.StringGet(&pRun->strText)) == 1)
                        {
                            CT_p* pFirstParagraph = (CT_p*)Module1.FirstItem((CXlsxBase*)pDrawValue->pTxBody);
                            if (pFirstParagraph != null)
                            {
                                CT_r* pFirstRun = (CT_r*)Module1.FirstItem((CXlsxBase*)pFirstParagraph);
                                if ((pFirstRun != null) && (pFirstRun->pText != null))
                                {
                                    textboxdata.strText = new string(Module1.StringGet(&pFirstRun->pText->strValue));
                                }
                            }
                        }
                        // Font name and underline are copied only when the run holds a string.
                        if (Module1.StringGet(&pRun->strFontName) != null)
                        {
                            textboxdata.strFontName = new string(Module1.StringGet(&pRun->strFontName));
                        }
                        // Sizes are stored in hundredths of a point: 1100 becomes 11.0.
                        if (pRun->nFontSize != 0)
                        {
                            textboxdata.dblFontPoint = pRun->nFontSize / 100.0;
                        }
                        // Style bits are combined with OR into the existing value, so a struct
                        // reused between calls keeps old bits.
                        if (pRun->nItalic != 0)
                        {
                            textboxdata.nFontStyle |= (int)xlFontStyle.xFontStyleItalic;
                        }
                        if (pRun->nBold != 0)
                        {
                            textboxdata.nFontStyle |= (int)xlFontStyle.xFontStyleBold;
                        }
                        if (Module1.StringGet(&pRun->strULine) != null)
                        {
                            textboxdata.nFontULine = Module1.GetFontULine(Module1.StringGet(&pRun->strULine));
                        }
                        // A theme colour comes first: it is looked up, its low and high bytes are
                        // swapped, and it is adjusted by the run's lumMod, lumOff and shade
                        // values.
                        if (pRun->nThemeColor != 0)
                        {
                            // The byte swap turns 0xRRGGBB into 0xBBGGRR, the order used by
                            // GetSchemeColor and GetPal.
                            textboxdata.clrFontColor = this.GetSchemeColor(((this.GetThemeSchemeColorFromIndex(pRun->nThemeColor) >> 0x10) & 0xff) | (this.GetThemeSchemeColorFromIndex(pRun->nThemeColor) & 0xff00) | ((this.GetThemeSchemeColorFromIndex(pRun->nThemeColor) << 0x10) & 0xff0000), pRun->nLumMod, pRun->nLumOff, pRun->nShade);
                        }
                        else if (Module1.StringLength(&pRun->strColorRGB) != 0)
                        {
                            // Without a theme colour, the hex RGB text is parsed and byte-swapped
                            // the same way: "FF0000" becomes 0x0000FF.
                            textboxdata.clrFontColor = ((((int)Module1.hexToUint(Module1.StringGet(&pRun->strColorRGB))) >> 0x10) & 0xff) | (((int)Module1.hexToUint(Module1.StringGet(&pRun->strColorRGB))) & 0xff00) | ((((int)Module1.hexToUint(Module1.StringGet(&pRun->strColorRGB))) << 0x10) & 0xff0000);
                        }
                        else
                        {
                            textboxdata.clrFontColor = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only checks that a book is open, which sets errDontOpen when there is none.
        /// </summary>
        public void WriteObjectData(int pos, int width, int height, [MarshalAs(UnmanagedType.U1)] bool oleflg, ref int pOffset)
        {
            this.IsValid();
        }

        /// <summary>
        /// Frees the cached m_pDevMode copy and unlocks the caller's hDevMode handle.
        /// </summary>
        public unsafe void ReleaseDevMode(IntPtr hDevMode)
        {
            if (this.m_pDevMode != null)
            {
                Module1.MemFree(this.m_pDevMode);
                this.m_pDevMode = null;
            }
            // GlobalUnlock runs even when no cache existed, so each call should match one earlier
            // lock of hDevMode.
            Module1.GlobalUnlock((void*)hDevMode);
        }

        /// <summary>
        /// Returns the default character width in pixels, computing it from the default font size
        /// the first time; with no sheet available it uses the last computed value, or 8 if none.
        /// </summary>
        public unsafe int GetDefCharWidth()
        {
            int nWidth;
            if ((this.m_pBookInfo != null) && (this.m_pBookInfo->hBook != 0) && (this.m_pBookInfo->pSheetDef != null))
            {
                // hDefWidth2 of 0 means not yet computed, the state DefFontName and DefFontPoint
                // leave it in.
                if (this.m_pBookInfo->hDefWidth2 == 0)
                {
                    this.SetDefaultWidth();
                }
                if (this.m_pBookInfo->hDefWidth2 > 0)
                {
                    return this.m_pBookInfo->hDefWidth2;
                }
            }
            // The fallback keeps the width computed for an earlier book.
            if (this.m_pDefCharWidth > 0)
            {
                nWidth = this.m_pDefCharWidth;
            }
            else
            {
                // A fixed height of 15 pixels gives (15 / 2.0 + 0.5) truncated to 8.
                int nHeight = 15;
                nWidth = (int)((nHeight / 2.0) + 0.5);
            }
            return nWidth;
        }

        /// <summary>
        /// Negative codes are stored as their absolute value, so -5 becomes 5; there is no other
        /// mapping.
        /// </summary>
        protected void SetError(xlErrorNo nErrorNo)
        {
            this.m_nErrorNo = (nErrorNo >= 0) ? nErrorNo : (xlErrorNo)(-(int)nErrorNo);
        }

        /// <summary>
        /// Resets the position to 0, 0, 0, 0 through SetPos; bInit 1 also clears the error, while
        /// _CloseBook passes 0 so that close errors survive.
        /// </summary>
        private unsafe void Initialize(int bInit)
        {
            this.SetPos(0, 0, 0, 0);
            if (bInit == 1)
            {
                this.m_nErrorNo = xlErrorNo.errNone;
            }
        }

        /// <summary>
        /// Converts str to an ANSI byte string in lpstr; the caller must supply at least Length * 2
        /// + 1 bytes, the size passed to WideCharToMultiByte.
        /// </summary>
        private unsafe void StringToLPSTR(string str, sbyte* lpstr)
        {
            int index;
            char* pWideCharStr = null;
            int length = str.Length;
            // A terminated UTF-16 copy is made because a source length of -1 tells
            // WideCharToMultiByte to convert up to and including the terminator.
            pWideCharStr = (char*)Module1.MemAlloc((uint)(length + 1) * 2);
            for (index = 0; index < length; index++)
            {
                pWideCharStr[index] = str[index];
            }
            pWideCharStr[length] = '\0';
            // Code page 0 is CP_ACP, the system's ANSI code page, so the byte output depends on
            // the machine's locale.
            Module1.WideCharToMultiByte(0, 0, pWideCharStr, -1, lpstr, (length * 2) + 1, null, null);
            Module1.MemFree(pWideCharStr);
        }

        /// <summary>
        /// Copies str into lpstr as UTF-16 with a terminator and no bounds check, so lpstr must
        /// hold Length + 1 characters; a null string or buffer makes it do nothing.
        /// </summary>
        private unsafe void StringToWCHAR(string str, char* lpstr)
        {
            if ((str != null) && (lpstr != null))
            {
                int i;
                int length = str.Length;
                for (i = 0; i < length; i++)
                {
                    lpstr[i] = str[i];
                }
                lpstr[length] = '\0';
            }
        }

        /// <summary>
        /// Fills in the stored password for opens that don't take one, turning an empty string into
        /// null.
        /// </summary>
        private unsafe int _OpenBook(string strFileName, string strOverlay, tagBOOKINFO* pBookInfo, [MarshalAs(UnmanagedType.U1)] bool bEmbed)
        {
            // A null m_strPassword compares unequal to "" and is passed through as null.
            string strPassword = (this.m_strPassword == "") ? null : this.m_strPassword;
            return this._OpenBook(strFileName, strOverlay, pBookInfo, bEmbed, strPassword);
        }

        /// <summary>
        /// Closes pBookInfo and, for work-file books, writes the saved file into stream before
        /// deleting the work files. Records with bReadMode 0 go to the overload without a stream,
        /// so the stream is not written to.
        /// </summary>
        private unsafe void _CloseBook([MarshalAs(UnmanagedType.U1)] bool mode, tagBOOKINFO* pBookInfo, Stream stream)
        {
            FileStream fileStream = null;
            xlErrorNo nError;
            byte[] buffer = null;
            string fileName = null;
            string path = null;
            // Named files are not copied to the stream; only bReadMode 1 books are.
            if (pBookInfo->bReadMode == 0)
            {
                this._CloseBook(mode, pBookInfo);
            }
            else if (this.IsValid())
            {
                nError = xlErrorNo.errNone;
                fileName = new string(pBookInfo->szFileName);
                // mode false or hBackUp 2 skips storing and saving, so the stream gets nothing and
                // the work file is still deleted.
                if (mode && (pBookInfo->hBackUp != 2))
                {
                    // Formula results are cleared before StoreBook so the saved file has no stored
                    // results.
                    if (pBookInfo->bInitFormulaAnswer == 1)
                    {
                        Module1.ClearFormulaValues(pBookInfo->hBook);
                    }
                    if (pBookInfo->bFullCalcOnLoad == 1)
                    {
                        Module1.SetFullCalcOnLoad(pBookInfo->hBook);
                    }
                    this.SetCustom(pBookInfo);
                    // StoreBook must succeed before SavePackage writes the package to szFileName;
                    // either failing gives errWrite.
                    int nResult = Module1.StoreBook(pBookInfo->hBook);
                    if (nResult == 0)
                    {
                        nError = xlErrorNo.errWrite;
                    }
                    else
                    {
                        // The file must be written before it is read back into stream below.
                        nResult = Module1.SavePackage(pBookInfo->context, pBookInfo->szFileName);
                        if (nResult == 0)
                        {
                            nError = xlErrorNo.errWrite;
                        }
                        else
                        {
                            // The whole saved file is read into memory and written to stream in
                            // one piece; any I/O exception becomes errStream.
                            try
                            {
                                fileStream = new FileStream(fileName, FileMode.Open);
                                buffer = new byte[(int)fileStream.Length];
                                fileStream.Read(buffer, 0, (int)fileStream.Length);
                                stream.Write(buffer, 0, (int)fileStream.Length);
                                fileStream.Close();
                            }
                            catch (Exception)
                            {
                                nError = xlErrorNo.errStream;
                            }
                            finally
                            {
                                if (fileStream != null)
                                {
                                    fileStream.Close();
                                }
                            }
                        }
                    }
                }
                // The work file is deleted whether or not saving worked, so its contents are in
                // the stream or gone; File.Delete doesn't throw when the file is missing.
                File.Delete(fileName);
                Module1.XTRACE_END();
                // A non-empty szPrimeFile names a second file that is deleted on close as well.
                if (pBookInfo->szPrimeFile[0] != '\0')
                {
                    path = new string(pBookInfo->szPrimeFile);
                    File.Delete(path);
                }
                this.SetError(nError);
                this.Initialize(0);
            }
        }

        /// <summary>
        /// Stores and saves the book when mode is true and hBackUp isn't 2, then deletes the work
        /// file for bReadMode 1 books and any prime file. Files the caller named are kept.
        /// </summary>
        private unsafe void _CloseBook([MarshalAs(UnmanagedType.U1)] bool mode, tagBOOKINFO* pBookInfo)
        {
            int nResult;
            xlErrorNo nError;
            string path = null;
            if (this.IsValid())
            {
                nError = xlErrorNo.errNone;
                if (mode && (pBookInfo->hBackUp != 2))
                {
                    if (pBookInfo->bInitFormulaAnswer == 1)
                    {
                        Module1.ClearFormulaValues(pBookInfo->hBook);
                    }
                    if (pBookInfo->bFullCalcOnLoad == 1)
                    {
                        Module1.SetFullCalcOnLoad(pBookInfo->hBook);
                    }
                    this.SetCustom(pBookInfo);
                    nResult = Module1.StoreBook(pBookInfo->hBook);
                    if (nResult == 0)
                    {
                        nError = xlErrorNo.errWrite;
                    }
                    else
                    {
                        nResult = Module1.SavePackage(pBookInfo->context, pBookInfo->szFileName);
                        if (nResult == 0)
                        {
                            nError = xlErrorNo.errWrite;
                        }
                    }
                }
                Module1.XTRACE_END();
                // Only work-file books lose szFileName here; named books keep the saved file.
                if (pBookInfo->bReadMode == 1)
                {
                    path = new string(pBookInfo->szFileName);
                    File.Delete(path);
                }
                if (pBookInfo->szPrimeFile[0] != '\0')
                {
                    File.Delete(new string(pBookInfo->szPrimeFile));
                }
                this.SetError(nError);
                this.Initialize(0);
            }
        }

        /// <summary>
        /// Turns a colour definition into a 0xBBGGRR value, checking type bits in order: theme (8
        /// or 0x10), RGB (4), indexed (1), bit 2, and otherwise a default chosen by bFG.
        /// </summary>
        private unsafe uint GetColor(CColorDefine* pColorDefine, int bFG)
        {
            uint clr;
            // Theme colours win over the other bits, even when several bits are set.
            if (((pColorDefine->type & 8) != 0) || ((pColorDefine->type & 0x10) != 0))
            {
                int color = this.GetThemeSchemeColorFromThemeNo(pColorDefine->themeNo);
                // A zero tint uses the theme colour as is, apart from the byte swap.
                if (pColorDefine->valTint != 0.0)
                {
                    int nLumOff = 0;
                    int nLumMod = 0;
                    if (pColorDefine->valTint > 0.0)
                    {
                        // A positive tint becomes lumOff in thousandths of a percent; adding 0.9
                        // before truncating rounds fractions of 0.1 or more up, so 0.4 gives 40.9,
                        // then 40, then 40000.
                        nLumOff = ((int)(((pColorDefine->valTint * 1000.0) / 10.0) + (((pColorDefine->valTint * 1000.0) < 0.0) ? -0.9 : 0.9))) * 1000;
                    }
                    // A negative tint becomes lumMod the same way: -0.25 gives 25.9, then 25, then
                    // 25000.
                    if (pColorDefine->valTint < 0.0)
                    {
                        nLumMod = ((int)(((pColorDefine->valTint * -1000.0) / 10.0) + (((pColorDefine->valTint * -1000.0) < 0.0) ? -0.9 : 0.9))) * 1000;
                    }
                    // lumMod ends as 100000 minus the tint amount: tint 0.4 gives lumMod 60000 and
                    // lumOff 40000; tint -0.25 gives lumMod 75000 and lumOff 0.
                    if (nLumMod == 0)
                    {
                        nLumMod = 0x186a0 - nLumOff;
                    }
                    else
                    {
                        nLumMod = 0x186a0 - nLumMod;
                    }
                    // The byte-swapped theme colour and these values go to GetSchemeColor, which
                    // lightens when lumOff is non-zero and otherwise darkens by lumMod.
                    clr = (uint)this.GetSchemeColor(((color >> 0x10) & 0xff) | (color & 0xff00) | ((color << 0x10) & 0xff0000), nLumMod, nLumOff);
                }
                else
                {
                    // The swap exchanges the low and high bytes, so 0x112233 becomes 0x332211.
                    clr = (uint)(((color >> 0x10) & 0xff) | (color & 0xff00) | ((color << 0x10) & 0xff0000));
                }
            }
            else if ((pColorDefine->type & 4) != 0)
            {
                // RGB definitions are byte-swapped the same way as theme colours.
                clr = (uint)(((pColorDefine->aiRGB >> 0x10) & 0xff) | (pColorDefine->aiRGB & 0xff00) | ((pColorDefine->aiRGB << 0x10) & 0xff0000));
            }
            else if ((pColorDefine->type & 1) != 0)
            {
                // Index 0 is treated as 0x40, which GetPal maps to 0 because it is out of range.
                int index = (pColorDefine->indexed == 0) ? 0x40 : pColorDefine->indexed;
                clr = this.GetPal(index);
            }
            else if ((pColorDefine->type & 2) != 0)
            {
                clr = this.GetPal(0x40);
            }
            else
            {
                // With no type bits, a foreground gets GetPal(0x41), which is 0xffffff, and a
                // background gets GetPal(0x40), which is 0.
                int index = (bFG != 0) ? 0x41 : 0x40;
                clr = this.GetPal(index);
            }
            return clr;
        }

        /// <summary>
        /// Returns the default column width, computing it from the default font size the first
        /// time; without a sheet it uses the last computed value, or 2304 if none.
        /// </summary>
        private unsafe int GetDefColWidth()
        {
            int nWidth;
            if ((this.m_pBookInfo != null) && (this.m_pBookInfo->hBook != 0) && (this.m_pBookInfo->pSheetDef != null))
            {
                if (this.m_pBookInfo->hDefWidth == 0)
                {
                    this.SetDefaultWidth();
                }
                if (this.m_pBookInfo->hDefWidth > 0)
                {
                    return this.m_pBookInfo->hDefWidth;
                }
            }
            if (this.m_pDefColWidth > 0)
            {
                nWidth = this.m_pDefColWidth;
            }
            else
            {
                int nHeight = 15;
                int nCharWidth = (int)((nHeight / 2.0) + 0.5);
                // With a character width of 8: 0x800 / 8 = 256, plus 0x800 gives 2304, using
                // integer division.
                nWidth = (0x800 / nCharWidth) + 0x800;
            }
            return nWidth;
        }

        /// <summary>
        /// Derives both default widths from the default font size and copies them into the instance
        /// fallbacks. For 11 pt: 11 * 96 / 72 + 0.5 truncates to 15 pixels, the character width is
        /// 8, and the column width is 2048 / 8 + 2048 = 2304.
        /// </summary>
        private unsafe void SetDefaultWidth(tagBOOKINFO* pBookInfo)
        {
            int nCharWidth;
            // dblDefHeight must be positive: with a height of 0 the character width is 0 and the
            // integer division throws DivideByZeroException.
            int nHeight = (int)(((pBookInfo->dblDefHeight * 96.0) / 72.0) + 0.5);
            nCharWidth = (int)((nHeight / 2.0) + 0.5);
            pBookInfo->hDefWidth = (0x800 / nCharWidth) + 0x800;
            pBookInfo->hDefWidth2 = nCharWidth;
            this.m_pDefColWidth = pBookInfo->hDefWidth;
            this.m_pDefCharWidth = pBookInfo->hDefWidth2;
        }

        /// <summary>
        /// Does nothing without a selected record, leaving the fallbacks unchanged.
        /// </summary>
        private unsafe void SetDefaultWidth()
        {
            if (this.m_pBookInfo != null)
            {
                this.SetDefaultWidth(this.m_pBookInfo);
            }
        }

        /// <summary>
        /// Returns true when a record with a non-zero book handle is selected; otherwise it sets
        /// errDontOpen. A true result doesn't clear an earlier error.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool IsValid()
        {
            bool bResult;
            if ((this.m_pBookInfo == null) || (this.m_pBookInfo->hBook == 0))
            {
                this.SetError(xlErrorNo.errDontOpen);
                bResult = false;
            }
            else
            {
                bResult = true;
            }
            return bResult;
        }

        /// <summary>
        /// Rejects null and empty strings with errParam; the setters rely on it before checking
        /// length, so their own null tests never see null.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool IsValidString(string str)
        {
            bool bResult;
            if ((str == null) || (str.Length == 0))
            {
                this.SetError(xlErrorNo.errParam);
                bResult = false;
            }
            else
            {
                bResult = true;
            }
            return bResult;
        }

        /// <summary>
        /// Waits up to dwMilliseconds for the shared mutex; when m_dwTimeout is int.MaxValue or
        /// more it skips waiting and returns true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool MutexSet(uint dwMilliseconds)
        {
            bool bResult;
            // This checks the stored timeout, not dwMilliseconds.
            if (this.m_dwTimeout >= int.MaxValue)
            {
                bResult = true;
            }
            else
            {
                try
                {
                    // A handle of -1 is treated as no usable mutex and returns false.
                    if (m_Mutex.Handle == ((IntPtr) (-1)))
                    {
                        return false;
                    }
                    // dwMilliseconds is cast to int, so values of 2^31 and above become negative.
                    return m_Mutex.WaitOne((int) dwMilliseconds, false);
                }
                catch (NullReferenceException)
                {
                    return false;
                }
            }
            return bResult;
        }

        /// <summary>
        /// Releases the shared mutex with the same timeout skip and null handling as MutexSet; it
        /// returns true after a release.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool MutexReset()
        {
            bool bResult;
            if (this.m_dwTimeout >= int.MaxValue)
            {
                bResult = true;
            }
            else
            {
                try
                {
                    if (m_Mutex.Handle == ((IntPtr) (-1)))
                    {
                        return false;
                    }
                    m_Mutex.ReleaseMutex();
                }
                catch (NullReferenceException)
                {
                    return false;
                }
                return true;
            }
            return bResult;
        }

        /// <summary>
        /// Theme numbers are shifted by one before the index lookup, so theme 0 reads index 1; a
        /// negative theme number gives -1.
        /// </summary>
        private int GetThemeSchemeColorFromThemeNo(int themeNo)
        {
            return ((themeNo >= 0) ? this.GetThemeSchemeColorFromIndex(themeNo + 1) : -1);
        }

        /// <summary>
        /// Applies lumMod, lumOff and shade, given in thousandths of a percent, to a 0xBBGGRR
        /// colour. Two particular input colours are mapped to fixed results; every other colour is
        /// lightened toward white by lumOff or darkened by lumMod.
        /// </summary>
        private int GetSchemeColor(int nSchemeColor, int lumMod, int lumOff, int nShade)
        {
            byte red;
            byte green;
            byte blue;
            int nColor;
            // For this colour lumMod is divided by 1000 and matched against fixed levels, and a
            // level not listed returns the colour unchanged.
            if (nSchemeColor == 0xe1ecee)
            {
                switch (lumMod / 0x3e8)
                {
                    case 10:
                        nColor = 0x111b1d;
                        break;

                    case 25:
                        nColor = 0x2a454a;
                        break;

                    case 50:
                        nColor = 0x548b94;
                        break;

                    case 75:
                        nColor = 0x97bec5;
                        break;

                    case 90:
                        nColor = 0xc3d9dd;
                        break;

                    default:
                        nColor = 0xe1ecee;
                        break;
                }
            }
            else if ((nSchemeColor == 0xffffff) && (nShade == 0xc350))
            {
                // White with a shade of 50000 maps to one fixed grey, and any other shade takes
                // the general path.
                nColor = 0xbcbcbc;
            }
            else if (lumMod != 0)
            {
                // Converting to whole percentages first means 75000 becomes 75 and 40000 becomes
                // 40.
                lumMod /= 0x3e8;
                lumOff = (lumOff != 0) ? (lumOff / 0x3e8) : 0;
                red = (byte) (nSchemeColor & 0xff);
                green = (byte) ((nSchemeColor >> 8) & 0xff);
                blue = (byte) ((nSchemeColor >> 0x10) & 0xff);
                if (lumOff != 0)
                {
                    // Lightening moves each channel toward 255 by lumOff percent, adding 0.9
                    // before truncating: channel 100 with 40 gives 155 * 40 / 100 = 62, 62.9
                    // truncates to 62, and 100 + 62 = 162.
                    red = (byte) (((byte) ((int) ((((255 - red) * lumOff) / 100.0) + ((((255 - red) * lumOff) < 0) ? -0.9 : 0.9)))) + red);
                    green = (byte) (((byte) ((int) ((((255 - green) * lumOff) / 100.0) + ((((255 - green) * lumOff) < 0) ? -0.9 : 0.9)))) + green);
                    blue = (byte) (((byte) ((int) ((((255 - blue) * lumOff) / 100.0) + ((((255 - blue) * lumOff) < 0) ? -0.9 : 0.9)))) + blue);
                    nColor = (red | (green << 8)) | (blue << 0x10);
                }
                else
                {
                    // Darkening removes (100 - lumMod) percent with integer division: channel 100
                    // with lumMod 75 gives 100 - 25 = 75.
                    red = (byte) (red - ((red * (100 - lumMod)) / 100));
                    green = (byte) (green - ((green * (100 - lumMod)) / 100));
                    blue = (byte) (blue - ((blue * (100 - lumMod)) / 100));
                    nColor = (red | (green << 8)) | (blue << 0x10);
                }
            }
            else
            {
                // A lumMod of 0 leaves the colour unchanged, even when lumOff is set.
                nColor = nSchemeColor;
            }
            return nColor;
        }

        /// <summary>
        /// Calls the four-argument form with a shade of 0, so the fixed-grey case never applies.
        /// </summary>
        private int GetSchemeColor(int nSchemeColor, int lumMod, int lumOff)
        {
            return this.GetSchemeColor(nSchemeColor, lumMod, lumOff, 0);
        }

        /// <summary>
        /// Returns palette entry index as 0xBBGGRR: 0x41 gives 0xffffff, and anything outside 0..63
        /// gives 0. Cached entries come from m_pPalettes, others from Module1.GetPal.
        /// </summary>
        private unsafe uint GetPal(int index)
        {
            uint clr;
            if (index == 0x41)
            {
                return 0xffffff;
            }
            if ((index < 0) || (index >= 0x40))
            {
                return 0;
            }
            // A cached entry 0x00FF0000 is byte-swapped to 0x000000FF.
            if (this.m_pPalettes != null)
            {
                clr = ((this.m_pPalettes[index] >> 0x10) & 0xff) | (((this.m_pPalettes[index] >> 8) & 0xff) << 8) | ((this.m_pPalettes[index] & 0xff) << 0x10);
            }
            else
            {
                clr = Module1.GetPal(index);
            }
            return clr;
        }

        /// <summary>
        /// Only the disposing path releases anything, so the unmanaged memory is freed only through
        /// Dispose().
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.ReleaseResources();
            }
        }

        /// <summary>
        /// SuppressFinalize stops a finalizer from running for an object that has already released
        /// its resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
