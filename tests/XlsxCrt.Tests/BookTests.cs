/*
 * Drives XlsxCrt through the whole book lifecycle: creating new books, opening templates, opening
 * from streams and byte arrays, decrypting protected templates, read-only use, error codes, the
 * temp path with its work-file mutex, and formula recalculation flags. Each test gives the
 * instance its own directory as TempPath. After disposal the test lists that directory to prove
 * that only the intended outputs remain, so work files must be deleted on every close path.
 * Outputs are checked by opening them as zip archives through the Xlsx helpers and comparing entry
 * names, part bytes or parsed XML.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace XlsxCrt.Tests
{
    public class BookTests
    {
        /// <summary>
        /// Encrypted opens with the password secret and decrypts to exactly Template's bytes, as
        /// OpenBookDecryptsTheTemplate checks.
        /// </summary>
        static readonly string Template = Xlsx.Data("book-template.xlsx");
        static readonly string Encrypted = Xlsx.Data("book-encrypted.xlsx");

        /// <summary>
        /// Subclass that makes SetError callable through Set, so a test can set any error code and
        /// read the message it produces.
        /// </summary>
        class Probe : XlsxCrt
        {
            public void Set(xlErrorNo n)
            {
                this.SetError(n);
            }
        }

        /// <summary>
        /// Points TempPath at the test directory, so any work file made while a book is open shows
        /// up in the final directory listings.
        /// </summary>
        static XlsxCrt NewCrt(string dir)
        {
            XlsxCrt xlsx = new XlsxCrt();
            xlsx.TempPath = dir;
            return xlsx;
        }

        /// <summary>
        /// Reads the entry names from zip bytes held in memory, in archive order.
        /// </summary>
        static string[] Names(byte[] zip)
        {
            using (ZipArchive a = new ZipArchive(new MemoryStream(zip)))
            {
                return a.Entries.Select(e => e.FullName).ToArray();
            }
        }

        /// <summary>
        /// CreateBook with a path reports open mode 0, and CloseBook(true) writes that file. A book
        /// created without a path can still be closed into a stream, and that archive must hold a
        /// part for the second sheet.
        /// </summary>
        [Fact]
        public void CreateBookWritesSheetsToFileAndStream()
        {
            string dir = Xlsx.NewDir();
            string file = Path.Combine(dir, "new.xlsx");
            using (XlsxCrt xlsx = NewCrt(dir))
            {
                Assert.Equal(0, xlsx.CreateBook(file, 3, xlVersion.xVersion2010));
                Assert.Equal(0, xlsx.GetOpenMode());
                xlsx.CloseBook(true);
                Assert.Equal(xlErrorNo.errNone, xlsx.ErrorNo);
                Assert.Equal(0, xlsx.CreateBook(2, xlVersion.xVersion2007));
                MemoryStream ms = new MemoryStream();
                xlsx.CloseBook(true, ms);
                Assert.Contains("xl/worksheets/sheet2.xml", Names(ms.ToArray()));
            }
            // Sheets get the default names Sheet1 to Sheet3 in order, and the 2010 version puts
            // 14.0300 into app.xml. Only new.xlsx may remain, so the stream-saved book left no
            // work file.
            var sheets = Xlsx.Part(file, "xl/workbook.xml").Descendants(Xlsx.NS + "sheet").Select(e => (string)e.Attribute("name"));
            Assert.Equal(new[] { "Sheet1", "Sheet2", "Sheet3" }, sheets);
            Assert.Contains("14.0300", Xlsx.Part(file, "docProps/app.xml").ToString());
            Assert.Equal(new[] { "new.xlsx" }, Directory.GetFiles(dir).Select(Path.GetFileName));
        }

        /// <summary>
        /// Each failure returns -1. Zero sheets gives errParam, a path in a missing directory gives
        /// errCreate, and a second CreateBook while a book is open gives errDoubleOpen.
        /// </summary>
        [Fact]
        public void CreateBookErrors()
        {
            string dir = Xlsx.NewDir();
            using (XlsxCrt xlsx = NewCrt(dir))
            {
                Assert.Equal(-1, xlsx.CreateBook(Path.Combine(dir, "a.xlsx"), 0, xlVersion.xVersion2010));
                Assert.Equal(xlErrorNo.errParam, xlsx.ErrorNo);
                Assert.Equal(-1, xlsx.CreateBook(Path.Combine(dir, "no", "a.xlsx"), 1, xlVersion.xVersion2010));
                Assert.Equal(xlErrorNo.errCreate, xlsx.ErrorNo);
                Assert.Equal(0, xlsx.CreateBook(Path.Combine(dir, "a.xlsx"), 1, xlVersion.xVersion2010));
                Assert.Equal(-1, xlsx.CreateBook(Path.Combine(dir, "b.xlsx"), 1, xlVersion.xVersion2010));
                Assert.Equal(xlErrorNo.errDoubleOpen, xlsx.ErrorNo);
            }
        }

        /// <summary>
        /// OpenBook with an output path and a template reports mode 1. With only the template, the
        /// book can be closed into a stream whose entry names match the template's.
        /// </summary>
        [Fact]
        public void OpenBookCopiesTheTemplateUntouched()
        {
            string dir = Xlsx.NewDir();
            string file = Path.Combine(dir, "out.xlsx");
            using (XlsxCrt xlsx = NewCrt(dir))
            {
                Assert.Equal(0, xlsx.OpenBook(file, Template));
                Assert.Equal(1, xlsx.GetOpenMode());
                xlsx.CloseBook(true);
                Assert.Equal(0, xlsx.OpenBook(Template));
                MemoryStream ms = new MemoryStream();
                xlsx.CloseBook(true, ms);
                Assert.Equal(Names(File.ReadAllBytes(Template)).OrderBy(n => n), Names(ms.ToArray()).OrderBy(n => n));
                // Using the same path as output and template gives errComboFile; a missing
                // template gives errNotOpen even though the output path is valid.
                Assert.Equal(-1, xlsx.OpenBook(Template, Template));
                Assert.Equal(xlErrorNo.errComboFile, xlsx.ErrorNo);
                Assert.Equal(-1, xlsx.OpenBook(file, Path.Combine(dir, "missing.xlsx")));
                Assert.Equal(xlErrorNo.errNotOpen, xlsx.ErrorNo);
            }
            // Opening and saving without edits keeps every part byte for byte except core.xml,
            // which must no longer hold the template's value.
            foreach (string part in Names(File.ReadAllBytes(Template)).Where(n => n != "docProps/core.xml"))
            {
                Assert.Equal(Xlsx.Bytes(Template, part), Xlsx.Bytes(file, part));
            }
            Assert.DoesNotContain("2020-01-01", Xlsx.Part(file, "docProps/core.xml").ToString());
            Assert.Equal(new[] { "out.xlsx" }, Directory.GetFiles(dir).Select(Path.GetFileName));
        }

        /// <summary>
        /// OpenBookEmbed accepts a stream or a byte array, with or without an output path. A stream
        /// that was just written and one set to position 10 both open, and the caller's Position is
        /// left unchanged.
        /// </summary>
        [Fact]
        public void OpenBookEmbedLeavesNoWorkFile()
        {
            string dir = Xlsx.NewDir();
            byte[] bytes = File.ReadAllBytes(Template);
            using (XlsxCrt xlsx = NewCrt(dir))
            {
                Assert.Equal(0, xlsx.OpenBookEmbed(new MemoryStream(bytes)));
                MemoryStream ms = new MemoryStream();
                xlsx.CloseBook(true, ms);
                Assert.Equal(Xlsx.Bytes(Template, "xl/worksheets/sheet1.xml"), new ZipArchive(ms).GetEntry("xl/worksheets/sheet1.xml").Open().ReadAllBytes());
                Assert.Equal(0, xlsx.OpenBookEmbed(bytes));
                xlsx.CloseBook(true, new MemoryStream());
                MemoryStream written = new MemoryStream();
                written.Write(bytes, 0, bytes.Length);
                Assert.Equal(0, xlsx.OpenBookEmbed(written));
                xlsx.CloseBook(true, new MemoryStream());
                Assert.Equal(0, xlsx.OpenBookEmbed(Path.Combine(dir, "s.xlsx"), new MemoryStream(bytes)));
                xlsx.CloseBook(true);
                written.Position = 10;
                Assert.Equal(0, xlsx.OpenBookEmbed(Path.Combine(dir, "p.xlsx"), written));
                Assert.Equal(10, written.Position);
                xlsx.CloseBook(true);
                Assert.Equal(0, xlsx.OpenBookEmbed(Path.Combine(dir, "b.xlsx"), bytes));
                xlsx.CloseBook(true);
                // A null stream or a null array gives errEmbedFile.
                Assert.Equal(-1, xlsx.OpenBookEmbed((Stream)null));
                Assert.Equal(xlErrorNo.errEmbedFile, xlsx.ErrorNo);
                Assert.Equal(-1, xlsx.OpenBookEmbed(Path.Combine(dir, "n.xlsx"), (byte[])null));
                Assert.Equal(xlErrorNo.errEmbedFile, xlsx.ErrorNo);
            }
            // Only the three path outputs remain, so stream-closed books and failed opens leave no
            // files; b.xlsx keeps the template's workbook.xml.
            Assert.Equal(new[] { "b.xlsx", "p.xlsx", "s.xlsx" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(Xlsx.Bytes(Template, "xl/workbook.xml"), Xlsx.Bytes(Path.Combine(dir, "b.xlsx"), "xl/workbook.xml"));
        }

        /// <summary>
        /// The password can come as an argument or from the Password property; for embedded bytes
        /// it comes from the property. A wrong password gives errProtect and writes no output,
        /// since c and f are absent from the final listing.
        /// </summary>
        [Fact]
        public void OpenBookDecryptsTheTemplate()
        {
            string dir = Xlsx.NewDir();
            using (XlsxCrt xlsx = NewCrt(dir))
            {
                Assert.Equal(0, xlsx.OpenBook(Path.Combine(dir, "a.xlsx"), Encrypted, "secret"));
                xlsx.CloseBook(true);
                xlsx.Password = "secret";
                Assert.Equal(0, xlsx.OpenBook(Path.Combine(dir, "b.xlsx"), Encrypted));
                xlsx.CloseBook(true);
                Assert.Equal(0, xlsx.OpenBookEmbed(Path.Combine(dir, "e.xlsx"), File.ReadAllBytes(Encrypted)));
                xlsx.CloseBook(true);
                xlsx.Password = "wrong";
                Assert.Equal(-1, xlsx.OpenBookEmbed(Path.Combine(dir, "f.xlsx"), File.ReadAllBytes(Encrypted)));
                Assert.Equal(xlErrorNo.errProtect, xlsx.ErrorNo);
                Assert.Equal(-1, xlsx.OpenBook(Path.Combine(dir, "c.xlsx"), Encrypted, "wrong"));
                Assert.Equal(xlErrorNo.errProtect, xlsx.ErrorNo);
            }
            Assert.Equal(Xlsx.Bytes(Template, "xl/worksheets/sheet1.xml"), Xlsx.Bytes(Path.Combine(dir, "b.xlsx"), "xl/worksheets/sheet1.xml"));
            // XlsxCrypt used directly reports version 2010 for this file and produces a package
            // identical to Template.
            XlsxCrypt crypt = new XlsxCrypt();
            Assert.True(crypt.DecryptToPackage(Encrypted, Path.Combine(dir, "d.xlsx"), "secret"));
            Assert.Equal(2010, crypt.Version);
            Assert.Equal(File.ReadAllBytes(Template), File.ReadAllBytes(Path.Combine(dir, "d.xlsx")));
            Assert.Equal(new[] { "a.xlsx", "b.xlsx", "d.xlsx", "e.xlsx" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
        }

        /// <summary>
        /// ReadBook reports mode 2 and keeps the path for GetFileName, and after CloseBook the mode
        /// is -1. CloseBook(false) after CreateBook writes nothing, and a book still open at
        /// Dispose leaves no file either.
        /// </summary>
        [Fact]
        public void ReadBookLeavesTheFileAndCloseFalseWritesNothing()
        {
            string dir = Xlsx.NewDir();
            string file = Path.Combine(dir, "t.xlsx");
            File.Copy(Template, file);
            using (XlsxCrt xlsx = NewCrt(dir))
            {
                Assert.Equal(0, xlsx.ReadBook(file));
                Assert.Equal(2, xlsx.GetOpenMode());
                Assert.Equal(file, xlsx.GetFileName());
                xlsx.CloseBook(true);
                Assert.Equal(-1, xlsx.GetOpenMode());
                xlsx.CreateBook(Path.Combine(dir, "none.xlsx"), 1, xlVersion.xVersion2010);
                xlsx.CloseBook(false);
                xlsx.OpenBook(Template);
            }
            // Reading must not rewrite the file: its bytes still equal the template's.
            Assert.Equal(File.ReadAllBytes(Template), File.ReadAllBytes(file));
            Assert.Equal(new[] { "t.xlsx" }, Directory.GetFiles(dir).Select(Path.GetFileName));
        }

        /// <summary>
        /// Before any book is open, GetVersion sets errDontOpen. Every error code except errNone
        /// has a non-empty message, and errNone gives a null message. With a 2010 book open,
        /// GetVersion gives 2007 and GetVersionExA gives 2.
        /// </summary>
        [Fact]
        public void ErrorsAndVersions()
        {
            using (Probe xlsx = new Probe())
            {
                int version = 0;
                xlsx.GetVersion(ref version);
                Assert.Equal(xlErrorNo.errDontOpen, xlsx.ErrorNo);
                foreach (xlErrorNo n in Enum.GetValues(typeof(xlErrorNo)).Cast<xlErrorNo>().Where(n => n != xlErrorNo.errNone))
                {
                    xlsx.Set(n);
                    Assert.False(string.IsNullOrEmpty(xlsx.ErrorMessage), n.ToString());
                }
                xlsx.Set(xlErrorNo.errNone);
                Assert.Null(xlsx.ErrorMessage);
                xlsx.CreateBook(1, xlVersion.xVersion2010);
                xlsx.GetVersion(ref version);
                Assert.Equal(2007, version);
                xlsx.GetVersionExA(ref version);
                Assert.Equal(2, version);
            }
        }

        /// <summary>
        /// A 261-char TempPath is refused with errParam and the earlier path stays in use: the next
        /// CreateBook puts its single work file in dir, and CloseBook(false) deletes it.
        /// </summary>
        [Fact]
        public void TempPathAndWaitTimeout()
        {
            string dir = Xlsx.NewDir();
            using (XlsxCrt xlsx = NewCrt(dir))
            {
                xlsx.TempPath = new string('a', 261);
                Assert.Equal(xlErrorNo.errParam, xlsx.ErrorNo);
                xlsx.WaitTimeout = 200;
                Assert.Equal(0, xlsx.CreateBook(1, xlVersion.xVersion2010));
                Assert.Single(Directory.GetFiles(dir));
                xlsx.CloseBook(false);
                Assert.Empty(Directory.GetFiles(dir));
                // A second thread holds the named mutex XlsxCrtWorkFile, and the held event
                // ensures it owns the mutex before CreateBook runs; CreateBook then gives up after
                // WaitTimeout with errMutex. Only the owning thread may release a mutex, so done
                // tells it to do so before Join.
                ManualResetEvent held = new ManualResetEvent(false), done = new ManualResetEvent(false);
                Thread holder = new Thread(() =>
                {
                    Mutex mutex = new Mutex(false, "XlsxCrtWorkFile");
                    mutex.WaitOne();
                    held.Set();
                    done.WaitOne();
                    mutex.ReleaseMutex();
                });
                holder.Start();
                held.WaitOne();
                Assert.Equal(-1, xlsx.CreateBook(1, xlVersion.xVersion2010));
                Assert.Equal(xlErrorNo.errMutex, xlsx.ErrorNo);
                done.Set();
                holder.Join();
            }
        }

        /// <summary>
        /// InitFormulaAnswer removes the cached v from formula cells while keeping f, and
        /// FullCalcOnLoad adds calcPr with fullCalcOnLoad 1 to workbook.xml.
        /// </summary>
        [Fact]
        public void FormulaAnswersAndFullCalcOnLoad()
        {
            string dir = Xlsx.NewDir();
            string file = Path.Combine(dir, "f.xlsx");
            using (XlsxCrt xlsx = NewCrt(dir))
            {
                xlsx.OpenBook(file, Template);
                xlsx.SelectBook(0);
                xlsx.InitFormulaAnswer = true;
                xlsx.FullCalcOnLoad = true;
                xlsx.CloseBook(true);
            }
            XElement a3 = Xlsx.Cell(file, 1, "A3");
            Assert.Equal("SUM(A1:A2)", (string)a3.Element(Xlsx.NS + "f"));
            Assert.Null(a3.Element(Xlsx.NS + "v"));
            Assert.Equal("1", (string)Xlsx.Part(file, "xl/workbook.xml").Descendants(Xlsx.NS + "calcPr").Single().Attribute("fullCalcOnLoad"));
        }
    }

    static class StreamExtensions
    {
        /// <summary>
        /// Copies from the current position to the end, so a stream that was just written must be
        /// rewound first.
        /// </summary>
        public static byte[] ReadAllBytes(this Stream s)
        {
            MemoryStream ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }
    }
}
