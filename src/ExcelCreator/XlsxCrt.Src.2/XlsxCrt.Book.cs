namespace XlsxCrt
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Xml.Linq;

    public partial class XlsxCrt
    {
        protected int m_nSx;
        protected int m_nSy;
        protected int m_nEx;
        protected int m_nEy;

        static XlsxCrt()
        {
            m_Mutex = new Mutex(false, "XlsxCrtWorkFile");
        }

        public unsafe XlsxCrt()
        {
            this.m_pWorkBook = (tagBOOKINFO*)Module1.aib((uint)sizeof(tagBOOKINFO));
            this.m_pszCell = (char*)Module1.aib(0x40);
            this.m_pszKeyWord = (char*)Module1.aib(0x82);
            this.m_strPassword = "";
            this.m_strTempPath = Path.GetTempPath();
            this.m_dwTimeout = 0xFFFFFFFF;
            this.InitBookInfo(this.m_pWorkBook, false);
            this.Initialize(1);
        }

        private unsafe void InitBookInfo(tagBOOKINFO* pBookInfo, [MarshalAs(UnmanagedType.U1)] bool bRelease)
        {
            if (bRelease)
            {
                Module1.ReleaseBook(pBookInfo->hBook);
                Module1.aia((void*)pBookInfo->strFontName.psz);
            }
            Module1.memset(pBookInfo, 0, (uint)sizeof(tagBOOKINFO));
            pBookInfo->hBackUp = -1;
            pBookInfo->dblDefHeight = 11.0;
        }

        private unsafe void TermBookInfo(tagBOOKINFO* pBookInfo)
        {
            this.InitBookInfo(pBookInfo, true);
            Module1.aia((void*)pBookInfo);
        }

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
            if (strFileName.Length > 259)
            {
                return xlErrorNo.errMaxFileName;
            }
            if (strFileName.IndexOfAny("<>\"|?*".ToCharArray()) >= 0 || strFileName.Any(c => c < ' '))
            {
                return xlErrorNo.errInvalidFileName;
            }
            string strDir = Path.GetDirectoryName(Path.GetFullPath(strFileName));
            if (!Directory.Exists(strDir) || Directory.Exists(strFileName))
            {
                return xlErrorNo.errCreate;
            }
            return xlErrorNo.errNone;
        }

        private unsafe int SetBook(tagBOOKINFO* pBookInfo, int hBook, string strFileName, int nMode)
        {
            pBookInfo->hBook = hBook;
            pBookInfo->context = Module1.Book(hBook).m_hContext;
            pBookInfo->hSheet = 0;
            pBookInfo->pSheetDef = Module1.ami(hBook, 0);
            pBookInfo->hBackUp = nMode;
            this.StringToWCHAR(strFileName, pBookInfo->szFileName);
            this.SetError(xlErrorNo.errNone);
            return 0;
        }

        private unsafe int _CreateBook(string strFileName, int sheetmax, xlVersion version, tagBOOKINFO* pBookInfo)
        {
            if (strFileName == null && (this.m_nErrorNo == xlErrorNo.errMutex || this.m_nErrorNo == xlErrorNo.errTempCreate))
            {
                return -1;
            }
            xlErrorNo nError = this.CheckFileName(strFileName);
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
            if (bEmbed)
            {
                this.StringToWCHAR(strOverlay, pBookInfo->szPrimeFile);
            }
            if (BitConverter.ToUInt64(header, 0) != 0xE11AB1A1E011CFD0)
            {
                return strOverlay;
            }
            string strFile = this.GetWorkFile();
            if (strFile == null)
            {
                return null;
            }
            if (bEmbed)
            {
                File.Delete(strOverlay);
            }
            this.StringToWCHAR(strFile, pBookInfo->szPrimeFile);
            if (strPassword == null || !new XlsxCrypt().DecryptToPackage(strOverlay, strFile, strPassword))
            {
                this.FailOpen(pBookInfo, xlErrorNo.errProtect);
                return null;
            }
            return strFile;
        }

        // A template that could not be opened: its work copy goes.
        private unsafe int FailOpen(tagBOOKINFO* pBookInfo, xlErrorNo nError)
        {
            if (pBookInfo->szPrimeFile[0] != '\0')
            {
                File.Delete(new string(pBookInfo->szPrimeFile));
                pBookInfo->szPrimeFile[0] = '\0';
            }
            this.SetError(nError);
            return -1;
        }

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

        private unsafe char* SetPos(int sx, int sy, int ex, int ey)
        {
            ex = (ex == -1) ? sx : ex;
            ey = (ey == -1) ? sy : ey;
            if ((sx < -1) || (sx > 0x3fff) || (sy < -1) || (sy > 0xfffff) || (ex < sx) || (ex > 0x3fff) || (ey < sy) || (ey > 0xfffff) || ((sx == -1) && (sy == -1)))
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

        private void GetCurrentPos(ref int y, ref int x)
        {
            y = this.m_nSy;
            x = this.m_nSx;
        }
    }
}
