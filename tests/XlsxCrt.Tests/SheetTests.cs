/*
 * Tests sheet-level jobs of XlsxCrt: adding, deleting, renaming and selecting sheets, view flags,
 * page setup, margins, headers and footers, page breaks and print areas. Each test drives a new
 * book (null template) or sheets-template.xlsx through Xlsx.Run, then inspects workbook.xml, the
 * relationship and content-type parts and the sheet parts of the saved file. Error cases are
 * checked inline right after the failing call, and later calls in the same lambda keep using the
 * book.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace XlsxCrt.Tests
{
    public class SheetTests
    {
        static string[] Names(string file, string name)
        {
            // For definedName elements the localSheetId is returned when present, otherwise the
            // name. For sheet elements, which have no localSheetId, the result is the sheet name.
            return Xlsx.Part(file, "xl/workbook.xml").Descendants(Xlsx.NS + name).Select(e => (string)e.Attribute("localSheetId") ?? (string)e.Attribute("name")).ToArray();
        }

        static XElement El(string file, int n, string name)
        {
            return Xlsx.Sheet(file, n).Element(Xlsx.NS + name);
        }

        [Fact]
        public void AddDeleteRenameAndSelectSheets()
        {
            string file = Xlsx.Run(null, x =>
            {
                // Traced by the final names: a new book starts with one sheet. Two are inserted in
                // front and one is appended, giving four sheets; deleting index 1 then leaves
                // Sheet2, Sheet1 and Sheet4.
                x.AddSheet(2, 0);
                x.AddSheet(1, -1);
                // A count of 0 is rejected with errParam, as is deleting all three sheets.
                x.AddSheet(0, 0);
                Assert.Equal(xlErrorNo.errParam, x.ErrorNo);
                x.DelSheet(1, 1);
                Assert.Equal(3, x.SheetCount);
                x.DelSheet(0, 3);
                Assert.Equal(xlErrorNo.errParam, x.ErrorNo);
                // Index 3 is past the last of the three zero-based sheets, so errSheetNo is
                // expected, as with SheetNo = 3.
                x.DelSheet(3, 1);
                Assert.Equal(xlErrorNo.errSheetNo, x.ErrorNo);
                x.SheetNo = 3;
                Assert.Equal(xlErrorNo.errSheetNo, x.ErrorNo);
                x.SheetNo = 1;
                // A 32-character name gives errParam, and the current name is kept.
                x.SheetName = new string('a', 32);
                Assert.Equal(xlErrorNo.errParam, x.ErrorNo);
                x.SheetName = "Data";
                x.Cell("A5").Value2("on Data", -1);
                x.SheetNo = 2;
                // Both renames leave the third sheet named Sheet4, as the names check shows:
                // neither DATA, which equals Data except for case, nor a:b with its colon is
                // taken.
                x.SheetName = "DATA";
                x.SheetName = "a:b";
            });
            Assert.Equal(new[] { "Sheet2", "Data", "Sheet4" }, Names(file, "sheet"));
            Assert.Equal(3, Xlsx.Part(file, "xl/_rels/workbook.xml.rels").Root.Elements().Count(e => ((string)e.Attribute("Type")).EndsWith("/worksheet")));
            // Splitting on the worksheet path gives one more piece than there are occurrences, so
            // 4 means three worksheet entries remain.
            Assert.Equal(4, Xlsx.Part(file, "[Content_Types].xml").ToString().Split("/xl/worksheets/").Length);
            Assert.Null(Xlsx.Part(file, "xl/worksheets/sheet3.xml"));
            Assert.NotNull(Xlsx.Cell(file, 1, "A5"));
            Assert.Null(Xlsx.Cell(file, 2, "A5") ?? Xlsx.Cell(file, 4, "A5"));
        }

        [Fact]
        public void DeleteSheetKeepsTemplateConsistent()
        {
            // Deleting the first template sheet leaves localSheetId values 0 and 1 and activeTab
            // 1. It also removes the sheet part, its rels part and calcChain.xml from the package.
            string file = Xlsx.Run("sheets-template.xlsx", x => x.DelSheet(0, 1));
            Assert.Equal(new[] { "Sheet2", "Sheet3", "0", "1" }, Names(file, "sheet").Concat(Names(file, "definedName")));
            Assert.Equal("1", (string)Xlsx.Part(file, "xl/workbook.xml").Descendants(Xlsx.NS + "workbookView").Single().Attribute("activeTab"));
            Assert.Null(Xlsx.Bytes(file, "xl/worksheets/sheet1.xml") ?? Xlsx.Bytes(file, "xl/worksheets/_rels/sheet1.xml.rels") ?? Xlsx.Bytes(file, "xl/calcChain.xml"));
            Assert.DoesNotContain("sheet1.xml", Xlsx.Part(file, "[Content_Types].xml").ToString() + Xlsx.Part(file, "xl/_rels/workbook.xml.rels"));
        }

        [Fact]
        public void ActiveSheetAndTabSelected()
        {
            string file = Xlsx.Run(null, x =>
            {
                x.AddSheet(2, -1);
                x.ActiveSheet = 2;
                Assert.Equal(2, x.ActiveSheet);
                x.SheetNo = 1;
                x.TabSelected = true;
            });
            Assert.Equal("2", (string)Xlsx.Part(file, "xl/workbook.xml").Descendants(Xlsx.NS + "workbookView").Single().Attribute("activeTab"));
            // The sheet made active by ActiveSheet is expected to carry tabSelected, just like the
            // one set through TabSelected. The first sheet carries none.
            Assert.Equal(new string[] { null, "1", "1" }, Enumerable.Range(1, 3).Select(n => (string)Xlsx.Sheet(file, n).Descendants(Xlsx.NS + "sheetView").Single().Attribute("tabSelected")));
        }

        [Fact]
        public void SheetView()
        {
            string file = Xlsx.Run("sheets-template.xlsx", x =>
            {
                // The two template sheets differ in zero display and protection, so the flags are
                // read per current sheet.
                Assert.False(x.IsDspZeros);
                Assert.True(x.IsProtectedSheet);
                x.SheetNo = 1;
                Assert.True(x.IsDspZeros);
                Assert.False(x.IsProtectedSheet);
                x.ModeGrid = false;
                x.Zoom = 150;
                // A zoom of 5 gives errParam and leaves zoomScale at 150.
                x.Zoom = 5;
                Assert.Equal(xlErrorNo.errParam, x.ErrorNo);
            });
            XElement view = Xlsx.Sheet(file, 2).Descendants(Xlsx.NS + "sheetView").Single();
            Assert.Equal(new[] { "0", "150" }, new[] { (string)view.Attribute("showGridLines"), (string)view.Attribute("zoomScale") });
        }

        [Fact]
        public void PageSetupMarginsAndCenter()
        {
            string file = Xlsx.Run(null, x =>
            {
                x.AddSheet(1, -1);
                // -1 arguments leave a setting unchanged here; the checks show sheet 1 ending with
                // paper 9, scale 100, landscape and downThenOver.
                x.PageMode(-1, -1, 1, -1, -1);
                x.SetPrintCenter(3);
                x.SheetNo = 1;
                x.SetPageMode2(0, 50, 8, 1);
                x.SetSheetMode(true, false, false, false, 0, 1);
                // A scale of 5 gives errParam, and sheet 2 keeps scale 50.
                x.SetPageMode2(0, 5, 8, 1);
                Assert.Equal(xlErrorNo.errParam, x.ErrorNo);
                x.SetMargin(-1, 10, 0, 254);
                x.SetMargin2(-1, 10, 0, 254, 5, 6);
                Assert.Equal(xlErrorNo.errParam, x.ErrorNo);
                // Margins go in as millimetres and come out as inches. For example, 254 becomes
                // 254/25.4 = 10 and 20 becomes 20/25.4.
                x.SetMargin2(20, 10, 0, 254, 5, 6);
                x.SetPrintCenter(0);
            });
            // Attribute values of both sheets are joined in the order listed, skipping absent
            // ones. The lone "1 1" is the centering set on sheet 1, and SetPrintCenter(0) left
            // sheet 2 with no centering attributes.
            Assert.Equal("9 100 landscape downThenOver 1 1 8 50 portrait overThenDown", string.Join(" ", new[] { 1, 2 }.SelectMany(n => new[] { "paperSize", "scale", "orientation", "pageOrder", "horizontalCentered", "verticalCentered" }.Select(a => (string)Xlsx.Sheet(file, n).Descendants().Attributes(a).SingleOrDefault())).Where(v => v != null)));
            Assert.Equal(13 / 25.4, (double)El(file, 1, "pageMargins").Attribute("footer"));
            Assert.Equal(new[] { 20 / 25.4, 10 / 25.4, 0, 10, 5 / 25.4, 6 / 25.4 }, El(file, 2, "pageMargins").Attributes().Select(a => (double)a));
            // Skip(4) passes the first four children; the rest must follow the schema order
            // printOptions, pageMargins, pageSetup.
            Assert.Equal(new[] { "printOptions", "pageMargins", "pageSetup" }, Xlsx.Sheet(file, 2).Elements().Skip(4).Select(e => e.Name.LocalName));
        }

        [Fact]
        public void HeadersAndFooters()
        {
            string file = Xlsx.Run(null, x =>
            {
                // Empty sections are left out of the code string: "", "&P", "" becomes &C&P and
                // "L", "", "R" becomes &LL&RR.
                x.Footer("", "&P", "");
                x.Header("L", "", "R");
                // null sections are also left out, so only &Lfirst and &Reven are written.
                x.Header2("first", null, null, xlHeaderFooterType.xHeaderFooterFirstPage);
                x.Footer2(null, null, "even", xlHeaderFooterType.xHeaderFooterEvenPage);
                x.HeaderFooterMode = xlHeaderFooterMode.xHeaderFooterModeBoth;
                // A 254-character section gives errParam, and the earlier oddHeader is kept.
                x.Header(new string('a', 254), "", "");
                Assert.Equal(xlErrorNo.errParam, x.ErrorNo);
            });
            XElement hf = El(file, 1, "headerFooter");
            Assert.Equal("oddHeader=&LL&RR oddFooter=&C&P evenFooter=&Reven firstHeader=&Lfirst", string.Join(" ", hf.Elements().Select(e => e.Name.LocalName + "=" + e.Value)));
            Assert.Equal(new[] { "1", "1" }, new[] { (string)hf.Attribute("differentFirst"), (string)hf.Attribute("differentOddEven") });
        }

        [Fact]
        public void PageBreaks()
        {
            int v = 0, h = 0;
            string file = Xlsx.Run(null, x =>
            {
                x.Cell("A10").Break = true;
                x.Pos(3, 20).Break = true;
                x.Pos(5, 2).Break = true;
                // v counts column breaks and h counts row breaks. A10 adds a row break, and each
                // Pos call adds one of each, so the counts are 2 and 3.
                x.GetBreakCnt(ref v, ref h);
                Assert.Equal(new[] { 2, 3 }, new[] { v, h });
                x.Pos(3, 20).Break = false;
                x.GetBreakCnt(ref v, ref h);
            });
            Assert.Equal(new[] { 1, 2 }, new[] { v, h });
            // Break ids equal the zero-based index: A10 gives row id 9, and Pos(5, 2) gives column
            // id 5 and row id 2.
            Assert.Equal(new[] { "2", "9" }, El(file, 1, "rowBreaks").Elements().Select(e => (string)e.Attribute("id")));
            Assert.Equal("5", (string)El(file, 1, "colBreaks").Element(Xlsx.NS + "brk").Attribute("id"));
        }

        [Fact]
        public void PrintAreaOfCurrentSheet()
        {
            Xlsx.Run("sheets-template.xlsx", x =>
            {
                // The first template sheet has no print area and returns an empty array, while
                // sheet 1 returns its two areas in order.
                Assert.Empty(x.GetPrintArea());
                x.SheetNo = 1;
                Assert.Equal(new[] { Rectangle.FromLTRB(0, 0, 2, 4), Rectangle.FromLTRB(4, 1, 5, 7) }, x.GetPrintArea());
            });
        }
    }
}
