/*
 * Checks how XlsxCrt writes cells: by A1 text, by 0-based column and row, and by offsets. It also
 * covers value conversion by .NET type, error codes for bad addresses and values, styles and
 * variable names taken from a cells template, formulas, and the shared-string table. Most tests
 * write through Xlsx.Run and then read the saved sheet XML, so the assertions check the stored
 * package rather than in-memory state.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace XlsxCrt.Tests
{
    public class CellTests
    {
        // The cell's value as a user reads it: a shared string's text, else its <v>.
        static string Text(string file, string address, int sheet = 1)
        {
            // A t of s means v holds a 0-based index into the si list of sharedStrings.xml, so v 4
            // reads the fifth si's text. Any other cell returns v as stored, and a missing cell or
            // v gives null.
            XElement c = Xlsx.Cell(file, sheet, address);
            XElement v = (c == null) ? null : c.Element(Xlsx.NS + "v");
            if (v == null || (string)c.Attribute("t") != "s")
            {
                return (string)v;
            }
            return Xlsx.Part(file, "xl/sharedStrings.xml").Root.Elements(Xlsx.NS + "si").ElementAt((int)v).Value;
        }

        /// <summary>
        /// Pos takes a 0-based column then row, so Pos(1, 2) is B3 and overwrites b3. CellOff("B3",
        /// 2, 1) moves two columns right and one row down to D4, Pos(5, 0, 6, 1) fills F1:G2, and
        /// PosOff(7, 0, 7, 0) lands on H1.
        /// </summary>
        [Fact]
        public void PositionsNameTheCells()
        {
            string file = Xlsx.Run(null, x =>
            {
                x.Cell("B3").Value2("b3", -1);
                x.Cell("C5:D6").Value2(1, -1);
                x.CellOff("B3", 2, 1).Value2("d4", -1);
                x.Pos(1, 2).Value2("again", -1);
                x.Pos(5, 0, 6, 1).Value2(2, -1);
                x.PosOff(7, 0, 7, 0).Value2(3, -1);
            });
            Assert.Equal("again", Text(file, "B3"));
            Assert.Equal("d4", Text(file, "D4"));
            Assert.All(new[] { "C5", "D5", "C6", "D6" }, a => Assert.Equal("1", Text(file, a)));
            Assert.All(new[] { "F1", "G1", "F2", "G2" }, a => Assert.Equal("2", Text(file, a)));
            Assert.Equal("3", Text(file, "H1"));
        }

        /// <summary>
        /// Each case must set errLocate and leave no c element. The cases are digits before
        /// letters, an empty address, a column past XFD, row 0, a range missing its row, and
        /// offsets that move left of column A (B3 by -2) or above row 1.
        /// </summary>
        [Theory]
        [InlineData("3B", 0, 0)]
        [InlineData("", 0, 0)]
        [InlineData("XFE1", 0, 0)]
        [InlineData("A0", 0, 0)]
        [InlineData("A1:B", 0, 0)]
        [InlineData("B3", -2, 0)]
        [InlineData("A1", 0, -1)]
        public void BadAddressWritesNothing(string address, int cx, int cy)
        {
            xlErrorNo error = xlErrorNo.errNone;
            string file = Xlsx.Run(null, x =>
            {
                x.Cell("A1").CellOff(address, cx, cy).Value2("x", -1);
                error = x.ErrorNo;
            });
            Assert.Equal(xlErrorNo.errLocate, error);
            Assert.Empty(Xlsx.Sheet(file, 1).Descendants(Xlsx.NS + "c"));
        }

        /// <summary>
        /// Each numeric type is written as plain decimal text, so 1L &lt;&lt; 40 becomes
        /// 1099511627776. The DateTime becomes its OLE date serial 45293.5, with noon adding 0.5,
        /// and only the string gets t s.
        /// </summary>
        [Fact]
        public void ValuesOfEachType()
        {
            DateTime date = new DateTime(2024, 1, 2, 12, 0, 0);
            object[] values = { 7, (short)-3, (byte)255, 1L << 40, 4000000000u, 1.5f, 0.1, 2.25m, date, "text" };
            string[] expected = { "7", "-3", "255", "1099511627776", "4000000000", "1.5", "0.1", "2.25", "45293.5", "text" };
            string file = Xlsx.Run(null, x =>
            {
                for (int i = 0; i < values.Length; i++)
                {
                    x.Pos(0, i).Value2(values[i], -1);
                }
            });
            Assert.Equal(expected, expected.Select((s, i) => Text(file, "A" + (i + 1))));
            Assert.Equal("s", (string)Xlsx.Cell(file, 1, "A10").Attribute("t"));
        }

        /// <summary>
        /// NaN and infinity give errDataCat, a 32768-char string gives errLength, and style 1 on a
        /// new book gives errAttr; none of them leaves a v.
        /// </summary>
        [Fact]
        public void BadValuesSetErrors()
        {
            var errors = new System.Collections.Generic.List<xlErrorNo>();
            string file = Xlsx.Run(null, x =>
            {
                foreach (object value in new object[] { double.NaN, float.PositiveInfinity, new string('a', 32768) })
                {
                    x.Cell("A1").Value2(value, -1);
                    errors.Add(x.ErrorNo);
                }
                x.Cell("A2").Value2(5, 1);
                errors.Add(x.ErrorNo);
            });
            Assert.Equal(new[] { xlErrorNo.errDataCat, xlErrorNo.errDataCat, xlErrorNo.errLength, xlErrorNo.errAttr }, errors);
            Assert.Empty(Xlsx.Sheet(file, 1).Descendants(Xlsx.NS + "v"));
        }

        /// <summary>
        /// On the cells template, D2 written with -1 keeps style 1, and E2 written with 1 gets
        /// style 1. An empty string leaves C1 without a value and raises no error.
        /// </summary>
        [Fact]
        public void StylesAndEmptyStringOnTemplate()
        {
            string file = Path.Combine(Xlsx.NewDir(), "out.xlsx");
            using (XlsxCrt x = new XlsxCrt())
            {
                x.OpenBook(file, Xlsx.Data("cells-template.xlsx"));
                x.Cell("D2").Value2(10, -1);
                x.Cell("E2").Value2(11, 1);
                x.Cell("C1").Value2("", -1);
                Assert.Equal(xlErrorNo.errNone, x.ErrorNo);
                x.CloseBook(true);
            }
            Assert.Equal(new[] { "1", "1" }, new[] { "D2", "E2" }.Select(a => (string)Xlsx.Cell(file, 1, a).Attribute("s")));
            Assert.Equal(new[] { "10", "11", null }, new[] { "D2", "E2", "C1" }.Select(a => Text(file, a)));
        }

        /// <summary>
        /// A leading = is stripped before f is stored; an empty formula gives errParam and creates
        /// no A5 cell.
        /// </summary>
        [Fact]
        public void FormulaDropsEqualSign()
        {
            xlErrorNo error = xlErrorNo.errNone;
            string file = Xlsx.Run(null, x =>
            {
                x.Cell("A4").Func = "=SUM(A1:A3)";
                x.Cell("A5").Func = "";
                error = x.ErrorNo;
            });
            Assert.Equal("SUM(A1:A3)", (string)Xlsx.Cell(file, 1, "A4").Element(Xlsx.NS + "f"));
            Assert.Equal(xlErrorNo.errParam, error);
            Assert.Null(Xlsx.Cell(file, 1, "A5"));
        }

        /// <summary>
        /// Names come back per sheet, in order, with sx as the 0-based column and sy as the 0-based
        /// row, so sx 0, sy 0 prints A1. Non-ASCII names work, and asking for a third sheet gives
        /// null and errSheetNo.
        /// </summary>
        [Fact]
        public void VariableNames()
        {
            string file = Path.Combine(Xlsx.NewDir(), "out.xlsx");
            using (XlsxCrt x = new XlsxCrt())
            {
                x.OpenBook(file, Xlsx.Data("cells-template.xlsx"));
                Assert.Equal(3, x.VarNameCount());
                Assert.Equal(new[] { "**name A1", "**氏名 B2", "**sum A4" }, x.GetVarNames().Select(p => p.name + " " + (char)('A' + p.sx) + (p.sy + 1)));
                Assert.Equal("**other", x.GetVarNames(1).Single().name);
                Assert.Equal(1, x.VarNameCount(1));
                Assert.Null(x.GetVarNames(2));
                Assert.Equal(xlErrorNo.errSheetNo, x.ErrorNo);
                x.Cell("**name").Value2("Taro", -1);
                // The offset moves from the name's cell B2 down two rows to B4.
                x.CellOff("**氏名", 0, 2).Value2("below", -1);
                // Text mode puts the value into the cell's existing text, turning A4 into Total:
                // 120 yen; cell mode then replaces B2's content with 5.
                x.VarInsertMode = xlVarInsertMode.xVarInsertModeText;
                x.Cell("**sum").Value2(120, -1);
                x.VarInsertMode = xlVarInsertMode.xVarInsertModeCell;
                x.Cell("**氏名").Value2(5, -1);
                // An unknown name gives errVarPoint.
                x.Cell("**none").Value2(1, -1);
                Assert.Equal(xlErrorNo.errVarPoint, x.ErrorNo);
                x.CloseBook(true);
            }
            Assert.Equal(new[] { "Taro", "below", "Total: 120 yen", "5" }, new[] { "A1", "B4", "A4", "B2" }.Select(a => Text(file, a)));
        }

        /// <summary>
        /// The names found are fixed by the KeyWord set when the book is read; changing it
        /// afterwards still yields ##name.
        /// </summary>
        [Fact]
        public void KeyWordFindsOtherNames()
        {
            using (XlsxCrt x = new XlsxCrt())
            {
                x.KeyWord = "##";
                x.ReadBook(Xlsx.Data("cells-template.xlsx"));
                x.KeyWord = "**";
                Assert.Equal("##name", x.GetVarNames().Single().name);
                x.CloseBook(false);
            }
        }

        /// <summary>
        /// The template has 7 shared strings, and index 4 reads back as plain text. Writing new to
        /// two cells adds one entry at index 7, while Bold adds none because it reuses an existing
        /// entry; the saved file holds 8 si.
        /// </summary>
        [Fact]
        public void SharedStrings()
        {
            string file = Path.Combine(Xlsx.NewDir(), "out.xlsx");
            using (XlsxCrt x = new XlsxCrt())
            {
                x.OpenBook(file, Xlsx.Data("cells-template.xlsx"));
                Assert.Equal(7, x.SharedStringCount());
                Assert.Equal("Rich text", x.SharedStringData(4));
                x.Cell("A6:B6").Value2("new", -1);
                x.Cell("A7").Value2("Bold", -1);
                Assert.Equal(8, x.SharedStringCount());
                Assert.Equal("new", x.SharedStringData(7));
                x.CloseBook(true);
            }
            Assert.Equal(8, Xlsx.Part(file, "xl/sharedStrings.xml").Root.Elements(Xlsx.NS + "si").Count());
        }
    }
}
