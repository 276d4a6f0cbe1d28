/*
 * Gives tests the path of a shipped template, a fresh temporary folder for each use, and readers
 * that pull the raw bytes or parsed XML of one part out of a saved xlsx zip. Run ties these
 * together: it creates or opens a book writing into a new folder, runs the test action, saves, and
 * returns the path that Part, Sheet and Cell then read. A missing part yields null from Bytes and
 * Part instead of an exception.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using Xunit;

namespace XlsxCrt.Tests
{
    // Reads the parts of a written xlsx, and gives each test its own folder.
    public static class Xlsx
    {
        public static readonly XNamespace NS = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

        public static string Data(string name)
        {
            // Templates are resolved under a data folder beside the test assembly output.
            return Path.Combine(AppContext.BaseDirectory, "data", name);
        }

        public static string NewDir()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each folder name is unique.
            string dir = Path.Combine(Path.GetTempPath(), "xlsxcrt-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Opens the template (null: a new book of one sheet), runs act, saves and returns the written file.
        public static string Run(string template, Action<XlsxCrt> act)
        {
            string file = Path.Combine(NewDir(), "out.xlsx");
            using (XlsxCrt xlsx = new XlsxCrt())
            {
                // Both CreateBook, asked here for one sheet, and OpenBook must return 0 for the
                // test to continue.
                Assert.Equal(0, (template == null) ? xlsx.CreateBook(file, 1, xlVersion.xVersion2010) : xlsx.OpenBook(file, Data(template)));
                act(xlsx);
                // The file is saved here, before disposal, so it is complete once the using block
                // ends.
                xlsx.CloseBook(true);
            }
            return file;
        }

        public static byte[] Bytes(string file, string part)
        {
            using (ZipArchive zip = ZipFile.OpenRead(file))
            {
                ZipArchiveEntry entry = zip.GetEntry(part);
                if (entry == null)
                {
                    return null;
                }
                using (Stream s = entry.Open())
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        public static XDocument Part(string file, string part)
        {
            byte[] data = Bytes(file, part);
            // The bytes are parsed after the zip has been closed, so the returned document holds
            // no open archive.
            return (data == null) ? null : XDocument.Load(new MemoryStream(data));
        }

        public static XElement Sheet(string file, int n)
        {
            // Root is read directly, so a missing sheet part raises a NullReferenceException
            // rather than returning null.
            return Part(file, "xl/worksheets/sheet" + n + ".xml").Root;
        }

        // The cell element of that address on the sheet part n, null when none.
        public static XElement Cell(string file, int n, string address)
        {
            foreach (XElement c in Sheet(file, n).Descendants(NS + "c"))
            {
                // A cell without an r attribute casts to null and never matches an address.
                if ((string)c.Attribute("r") == address)
                {
                    return c;
                }
            }
            return null;
        }
    }
}
