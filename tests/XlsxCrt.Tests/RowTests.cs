/*
 * Tests row and column jobs of XlsxCrt on the rows-book.xlsx and rows-table.xlsx templates. Each
 * test runs its calls inside Run, which fails the test unless ErrorNo is errNone at the end. The
 * saved file is then read back through the Xlsx helpers: F and V give a cell's formula or value,
 * Attr gives an attribute of a matching element on sheet 1, and Merges gives the merge ranges.
 * Most assertions compare several readings at once as arrays, so a failure shows the whole group.
 * RowErrors opens the book by hand because it expects a non-zero error.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace XlsxCrt.Tests
{
    public class RowTests
    {
        // Opens the template, runs act on its first sheet, closes and returns the written file.
        static string Run(string template, Action<XlsxCrt> act)
        {
            return Xlsx.Run(template, x =>
            {
                act(x);
                // Only the ErrorNo left after the whole of act is checked, not the result of each
                // call.
                Assert.Equal(xlErrorNo.errNone, x.ErrorNo);
            });
        }

        static string F(string file, string cell, int n = 1)
        {
            XElement c = Xlsx.Cell(file, n, cell);
            // Casting a missing f element to string yields null, so both an absent cell and a
            // value-only cell read as null.
            return (c == null) ? null : (string)c.Element(Xlsx.NS + "f");
        }

        static string V(string file, string cell, int n = 1)
        {
            XElement c = Xlsx.Cell(file, n, cell);
            return (c == null) ? null : (string)c.Element(Xlsx.NS + "v");
        }

        static string Attr(string file, string elem, string match, string attr)
        {
            // match is compared with the value of every attribute, not a named one, and the first
            // such element in document order is used.
            XElement e = Xlsx.Sheet(file, 1).Descendants(Xlsx.NS + elem).FirstOrDefault(x => x.Attributes().Any(a => a.Value == match));
            return (e == null) ? null : (string)e.Attribute(attr);
        }

        static string[] Merges(string file)
        {
            // Refs come back in document order, which Merges(file).Last() and Merges(file)[0]
            // depend on.
            return Xlsx.Sheet(file, 1).Descendants(Xlsx.NS + "mergeCell").Select(e => (string)e.Attribute("ref")).ToArray();
        }

        [Fact]
        public void RowInsertMovesCellsAndReferences()
        {
            string file = Run("rows-book.xlsx", x =>
            {
                // The expected results show rows from sheet row 3 down moving by three. A6 holds
                // 3, the SUM now in A14 spans A1:A13, and the row-5 height and the C5 merge land
                // in rows 8 and 8–9.
                x.RowInsert(2, 3);
                x.Cell("**var").Value2("moved", -1);
            });
            // V of a string cell is an index into sharedStrings.xml, so it is parsed and used to
            // pick the t element holding the text.
            Assert.Equal("moved", Xlsx.Part(file, "xl/sharedStrings.xml").Descendants(Xlsx.NS + "t").ElementAt(int.Parse(V(file, "D11"))).Value);
            Assert.Equal(new[] { "3", "SUM(A1:A13)", "$A$2+A6", "A2*2", "SUM(6:6)" }, new[] { V(file, "A6"), F(file, "A14"), F(file, "C2"), F(file, "B2"), F(file, "B15") });
            // The inserted row 5 has no ht, while the old row 5 keeps height 30 as row 8 and the
            // old row 4 keeps style 1 as row 7.
            Assert.Equal(new[] { "30", "1", null }, new[] { Attr(file, "row", "8", "ht"), Attr(file, "row", "7", "s"), Attr(file, "row", "5", "ht") });
            Assert.Equal(new[] { "C8:D9" }, Merges(file));
            Assert.Equal("A1:D15", (string)Xlsx.Sheet(file, 1).Element(Xlsx.NS + "dimension").Attribute("ref"));
            // calcChain.xml is expected to be gone from the file after the insert.
            Assert.Null(Xlsx.Part(file, "xl/calcChain.xml"));
        }

        /// <summary>
        /// When the flag is off, sheet-qualified references on sheet 2 and the defined name keep
        /// their old rows. When it is on, they move by the same three rows as the cells.
        /// </summary>
        [Theory]
        [InlineData(false, "Sheet1!A5", "SUM(Sheet1!A1:A10)", "Sheet1!$A$1:$D$12")]
        [InlineData(true, "Sheet1!A8", "SUM(Sheet1!A1:A13)", "Sheet1!$A$1:$D$15")]
        public void ChangeRefSheetAddressMovesNamedSheetRefs(bool on, string a1, string a2, string area)
        {
            string file = Run("rows-book.xlsx", x =>
            {
                x.ChangeRefSheetAddress = on;
                Assert.Equal(on, x.ChangeRefSheetAddress);
                x.RowInsert(2, 3);
            });
            Assert.Equal(new[] { a1, a2 }, new[] { F(file, "A1", 2), F(file, "A2", 2) });
            Assert.Equal(area, Xlsx.Part(file, "xl/workbook.xml").Descendants(Xlsx.NS + "definedName").Single().Value);
        }

        [Fact]
        public void RowDeleteAndClear()
        {
            // Deleting sheet row 3 turns references to it into #REF!, shrinks A1:A10 to A1:A9, and
            // moves every row below it up by one, so A3 now reads 4.
            string file = Run("rows-book.xlsx", x => x.RowDelete(2, 1));
            Assert.Equal(new[] { "#REF!", "SUM(A1:A9)", "$A$2+#REF!", "SUM(#REF!)", "4" }, new[] { F(file, "A11"), F(file, "A10"), F(file, "C2"), F(file, "B11"), V(file, "A3") });
            Assert.Equal(new[] { "30", "1" }, new[] { Attr(file, "row", "4", "ht"), Attr(file, "row", "3", "s") });
            Assert.Equal(new[] { "C4:D5" }, Merges(file));
            // RowClear removes the cells of sheet row 5 but keeps the row's height of 30.
            file = Run("rows-book.xlsx", x => x.RowClear(4, 1));
            Assert.Null(Xlsx.Cell(file, 1, "A5"));
            Assert.Null(Xlsx.Cell(file, 1, "C5"));
            Assert.Equal("30", Attr(file, "row", "5", "ht"));
        }

        [Fact]
        public void RowCopyAndPasteMoveRelativeRefs()
        {
            string file = Run("rows-book.xlsx", x =>
            {
                // Going by the checks, rows 5–6 are copied to rows 10–11 of the same sheet,
                // together with value, height and merge C10:D11.
                x.RowCopyEx(0, 4, 9, 2);
                // Copying row 2 to row 6 shifts relative references by four rows (A2*2 becomes
                // A6*2) and leaves $A$2 fixed.
                x.RowCopy(1, 5);
                // -1 as the target holds the row for the following RowPaste, which puts it into
                // row 8 (B8 reads A8*2).
                x.RowCopy(1, -1);
                x.RowPaste(7);
                // The checks on sheet 2 show rows 2–3 arriving at rows 1–2 there, with $A$2+A3
                // becoming $A$2+A2.
                x.RowCopyEx(1, 1, 0, 2);
            });
            Assert.Equal(new[] { "2", "1", "A6*2", "$A$2+A7" }, new[] { V(file, "A6"), (string)Xlsx.Cell(file, 1, "A6").Attribute("s"), F(file, "B6"), F(file, "C6") });
            Assert.Equal(new[] { "A8*2", "5", "30", "C10:D11" }, new[] { F(file, "B8"), V(file, "A10"), Attr(file, "row", "10", "ht"), Merges(file).Last() });
            Assert.Equal(new[] { "2", "A1*2", "$A$2+A2", "3" }, new[] { V(file, "A1", 2), F(file, "B1", 2), F(file, "C1", 2), V(file, "A2", 2) });
        }

        [Fact]
        public void ColumnJobsMoveCellsWidthsAndRefs()
        {
            // Two columns are inserted before B. A formula that only points to column A (A2*2)
            // moves to D2 unchanged, while B2+C2 in row 12 becomes D2+E2, and width, style and
            // merge move two columns right.
            string file = Run("rows-book.xlsx", x => x.ColumnInsert(1, 2));
            Assert.Equal(new[] { "A2*2", "D2+E2", "20", "1" }, new[] { F(file, "D2"), F(file, "E12"), Attr(file, "col", "4", "width"), Attr(file, "col", "5", "style") });
            Assert.Equal(new[] { "E5:F6" }, Merges(file));
            // Deleting column B turns its references into #REF! and pulls column C's width of 12
            // and the merge one column left.
            file = Run("rows-book.xlsx", x => x.ColumnDelete(1, 1));
            Assert.Equal(new[] { "$A$2+A3", "#REF!+B2", "12", "B5:C6" }, new[] { F(file, "B2"), F(file, "B12"), Attr(file, "col", "2", "width"), Merges(file)[0] });
            // ColumnClear empties column B's cells but keeps its width of 20.
            file = Run("rows-book.xlsx", x => x.ColumnClear(1, 1));
            Assert.Equal(new[] { null, "20" }, new[] { F(file, "B2"), Attr(file, "col", "2", "width") });
            file = Run("rows-book.xlsx", x =>
            {
                // Copying column C to G moves relative refs four columns (A3 becomes E3) and takes
                // the cell style and column width along.
                x.ColumnCopy(0, 5);
                x.ColumnCopy(2, -1);
                x.ColumnPaste(6);
            });
            Assert.Equal(new[] { "SUM(F1:F10)", "F3", "$A$2+E3", "1", "12" }, new[] { F(file, "F11"), F(file, "F12"), F(file, "G2"), Attr(file, "c", "G1", "s"), Attr(file, "col", "7", "width") });
        }

        [Fact]
        public void TableRowsMoveOnlyTableColumns()
        {
            // Reads the root of the first table part again on each call, so each file is read
            // fresh.
            Func<string, XElement> table = f => Xlsx.Part(f, "xl/tables/table1.xml").Root;
            // Only the table's columns A–C shift: C4 now holds the old C3 value, E3 outside the
            // table is unchanged, and E7's SUM grows to B2:B5 while E7 itself stays put.
            string file = Run("rows-table.xlsx", x => x.TableRowInsert(2, 1));
            Assert.Equal(new[] { "A1:C5", "A1:C5" }, new[] { (string)table(file).Attribute("ref"), (string)table(file).Element(Xlsx.NS + "autoFilter").Attribute("ref") });
            Assert.Equal(new[] { null, "20", "7", "101", "SUM(B2:B5)" }, new[] { V(file, "C3"), V(file, "C4"), V(file, "A7"), V(file, "E3"), F(file, "E7") });
            file = Run("rows-table.xlsx", x => x.TableRowDelete(2, 1));
            Assert.Equal(new[] { "A1:C3", "30", "7", "101", "SUM(B2:B3)" }, new[] { (string)table(file).Attribute("ref"), V(file, "C3"), V(file, "A5"), V(file, "E3"), F(file, "E7") });
            // An insert point below the table leaves the table ref A1:C4 and the value in A6 as
            // they were.
            file = Run("rows-table.xlsx", x => x.TableRowInsert(5, 1));
            Assert.Equal(new[] { "A1:C4", "7" }, new[] { (string)table(file).Attribute("ref"), V(file, "A6") });
            file = Run("rows-table.xlsx", x => x.ColumnInsert(1, 1));
            // A column inserted inside the table gets the header name Column4 and widens ref to
            // A1:D4.
            Assert.Equal(new[] { "A1:D4", "Name Column4 Qty Price", "6" }, new[] { (string)table(file).Attribute("ref"), string.Join(" ", table(file).Descendants(Xlsx.NS + "tableColumn").Select(e => (string)e.Attribute("name"))), V(file, "B1") });
            file = Run("rows-table.xlsx", x => x.ColumnDelete(1, 1));
            Assert.Equal(new[] { "A1:B4", "2" }, new[] { (string)table(file).Attribute("ref"), (string)table(file).Element(Xlsx.NS + "tableColumns").Attribute("count") });
        }

        [Theory]
        [InlineData(0, xlErrorNo.errLocate)]
        [InlineData(1, xlErrorNo.errParam)]
        [InlineData(2, xlErrorNo.errPaste)]
        public void RowErrors(int n, xlErrorNo error)
        {
            using (XlsxCrt xlsx = new XlsxCrt())
            {
                // Opened by hand instead of through Run, since Run would fail on the non-zero
                // error each case expects; using disposes the book.
                xlsx.OpenBook(Path.Combine(Xlsx.NewDir(), "out.xlsx"), Xlsx.Data("rows-book.xlsx"));
                // A negative row gives errLocate, and a count of 0 gives errParam.
                Action[] acts = { () => xlsx.RowInsert(-1, 1), () => xlsx.RowInsert(0, 0), () => xlsx.ColumnCopy(0, 3) };
                acts[n]();
                if (n == 2)
                {
                    // A RowPaste after only a direct ColumnCopy has no held row, so errPaste is
                    // expected.
                    xlsx.RowPaste(3);
                }
                Assert.Equal(error, xlsx.ErrorNo);
            }
        }
    }
}
