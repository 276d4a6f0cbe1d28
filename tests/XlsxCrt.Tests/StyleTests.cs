/*
 * Tests cell formatting in XlsxCrt: number formats, fonts, fills, alignment, protection, borders,
 * merges, the default font and the palette. Make runs a job on a new book or styles-template.xlsx
 * and asserts the final ErrorNo. Xf then follows a cell's s index into cellXfs and, for a font,
 * fill or border, the xf's matching Id into that list in styles.xml. Vals flattens the wanted
 * values into one '|'-joined string, so one assertion covers a whole style.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace XlsxCrt.Tests
{
    public class StyleTests
    {
        // A new book (or the styles template) changed by act, which ends with error err; saved.
        static string Make(Action<XlsxCrt> act, bool template = false, xlErrorNo err = xlErrorNo.errNone)
        {
            return Xlsx.Run(template ? "styles-template.xlsx" : null, x =>
            {
                act(x);
                Assert.Equal(err, x.ErrorNo);
            });
        }

        static XElement List(string file, string name)
        {
            return Xlsx.Part(file, "xl/styles.xml").Root.Element(Xlsx.NS + name);
        }

        // The xf of a cell, or its font, fill or border.
        static XElement Xf(string file, string cell, string item = null)
        {
            XElement xf = List(file, "cellXfs").Elements().ElementAt((int)Xlsx.Cell(file, 1, cell).Attribute("s"));
            // item names both the list (font gives fonts) and the xf attribute pointing into it
            // (fontId).
            return (item == null) ? xf : List(file, item + "s").Elements().ElementAt((int)xf.Attribute(item + "Id"));
        }

        // Each "child" (its val) or "child@attr" of e, joined by '|'; "-" where absent.
        static string Vals(XElement e, params string[] paths)
        {
            // A child without the attribute yields "", as with <b/> read for "b", while a missing
            // child yields "-".
            return string.Join("|", paths.Select(p => p.Split('@')).Select(p => e.Descendants(Xlsx.NS + p[0]).Select(c => (string)c.Attribute(p.Length > 1 ? p[1] : "val") ?? "").FirstOrDefault() ?? "-"));
        }

        [Fact]
        public void FormatAddsCustomNumFmtsOnce()
        {
            string file = Make(x =>
            {
                x.Pos(1, 1, 2, 1).Format = "#,##0.00";
                x.Pos(3, 1).Format = "#,##0.00";
                x.Pos(4, 1).Format = "G/標準";
                x.Pos(5, 1).Format = "[赤]0.0";
            });
            // Equal format codes share custom id 164 and even the same xf, as B2 and D2 show. G/標準
            // maps to built-in id 0, and [赤]0.0 is stored as [Red]0.0 with id 165.
            Assert.Equal("164|164|0|165", string.Join("|", new[] { "B2", "D2", "E2", "F2" }.Select(c => (string)Xf(file, c).Attribute("numFmtId"))));
            Assert.Equal((string)Xlsx.Cell(file, 1, "B2").Attribute("s"), (string)Xlsx.Cell(file, 1, "D2").Attribute("s"));
            XElement fmts = List(file, "numFmts");
            Assert.Equal(new[] { "2", "#,##0.00", "[Red]0.0" }, fmts.Attributes("count").Concat(fmts.Elements().Attributes("formatCode")).Select(a => a.Value));
            // An empty format code gives errParam.
            Make(x => x.Format = "", false, xlErrorNo.errParam);
        }

        [Fact]
        public void FontPropertiesKeepEachOther()
        {
            string file = Make(x =>
            {
                x.Pos(1, 1, 2, 2);
                x.FontName = "Arial";
                x.FontPoint = 14;
                x.FontColor = Color.Red;
                x.FontStyle = xlFontStyle.xFontStyleBold | xlFontStyle.xFontStyleItalic;
                x.Pos(2, 2).FontULine = xlFontULine.xFontULineDouble;
                x.Pos(3, 1);
                x.FontColor2 = xlColor.xColorBlue;
                x.FontStyle = xlFontStyle.xFontStyleStrike;
            });
            string[] paths = { "name", "sz", "color@rgb", "b", "i", "u", "strike" };
            // The double underline set on C3 alone keeps the range's name, size, colour, bold and
            // italic; b and i read "" because they are present without val.
            Assert.Equal("Arial|14|FFFF0000|||double|-", Vals(Xf(file, "C3", "font"), paths));
            Assert.Equal("Arial|14|FFFF0000|||-|-", Vals(Xf(file, "B2", "font"), paths));
            // D2 keeps the default Calibri 11 and adds only the blue colour and strike.
            Assert.Equal("Calibri|11|FF0000FF|-|-|-|", Vals(Xf(file, "D2", "font"), paths));
            // Points of 0.5 and 410 both give errParam.
            Make(x => x.FontPoint = 0.5, false, xlErrorNo.errParam);
            Make(x => x.FontPoint = 410, false, xlErrorNo.errParam);
        }

        [Fact]
        public void FillAlignmentAndProtection()
        {
            string file = Make(x =>
            {
                x.Pos(1, 1);
                x.Pattern = xlPatternType.xPatternTypeDarkGrid;
                x.ForeColor = Color.Yellow;
                x.BackColor2 = xlColor.xColorGreen;
                x.PosHorz = xlPosHorz.xPosHorzCenter;
                x.PosVert = xlPosVert.xPosVertTop;
                x.PosTurn = xlPosTurn.xPosTurnLeft90;
                x.OverReturn = true;
                x.Fit = true;
                x.Locked = false;
                x.Pos(2, 1);
                x.ForeColor2 = xlColor.xColorRed;
                x.BackColor = Color.Blue;
            });
            string[] paths = { "patternFill@patternType", "fgColor@rgb", "bgColor@rgb" };
            Assert.Equal("darkGrid|FFFFFF00|FF00FF00", Vals(Xf(file, "B2", "fill"), paths));
            // Colours set without a pattern are stored, but patternType stays none.
            Assert.Equal("none|FFFF0000|FF0000FF", Vals(Xf(file, "C2", "fill"), paths));
            // xPosTurnLeft90 is written as textRotation 90, and Locked = false as locked 0.
            Assert.Equal("center|top|90|1|1|0", Vals(Xf(file, "B2"), "alignment@horizontal", "alignment@vertical", "alignment@textRotation", "alignment@wrapText", "alignment@shrinkToFit", "protection@locked"));
        }

        [Fact]
        public void LinesAndBoxes()
        {
            string file = Make(x =>
            {
                x.Pos(5, 1);
                x.LineTop(xlBorderStyle.xBorderStyleThin, xlColor.xColorRed);
                x.LineBottom(xlBorderStyle.xBorderStyleDouble, Color.Blue);
                x.LineLeft(xlBorderStyle.xBorderStyleDashed, xlColor.xColorBlack);
                x.LineRight(xlBorderStyle.xBorderStyleThick, Color.Black);
                x.LineRightUp(xlBorderStyle.xBorderStyleHair, xlColor.xColorGreen);
                x.LineLeftUp(xlBorderStyle.xBorderStyleHair, Color.Lime);
                x.Pos(1, 1, 3, 3).Box(xlBorderStyle.xBorderStyleMedium, xlBoxType.xBoxTypeBox, xlColor.xColorBlack);
                x.Pos(1, 5, 2, 6).Box(xlBorderStyle.xBorderStyleThin, xlBoxType.xBoxTypeLtc, Color.Black);
            });
            string[] paths = { "left@style", "right@style", "top@style", "bottom@style", "diagonal@style" };
            XElement f2 = Xf(file, "F2", "border");
            Assert.Equal("dashed|thick|thin|double|hair", Vals(f2, paths));
            // Setting both diagonals writes one diagonal style with diagonalUp and diagonalDown
            // both 1.
            Assert.Equal("FFFF0000|1|1", Vals(f2.Element(Xlsx.NS + "top"), "color@rgb") + "|" + f2.Attribute("diagonalUp").Value + "|" + f2.Attribute("diagonalDown").Value);
            // A box over B2:D4 gives each edge cell only its outer sides: B2 left and top, C2 top,
            // D4 right and bottom. The inner C3 gets no cell at all.
            Assert.Equal("medium||medium||", Vals(Xf(file, "B2", "border"), paths));
            Assert.Equal("||medium||", Vals(Xf(file, "C2", "border"), paths));
            Assert.Equal("|medium||medium|", Vals(Xf(file, "D4", "border"), paths));
            Assert.Null(Xlsx.Cell(file, 1, "C3"));
            // xBoxTypeLtc gives every cell of B6:C7 all four thin sides.
            Assert.Equal("thin|thin|thin|thin|", Vals(Xf(file, "C6", "border"), paths));
            Make(x => x.LineTop((xlBorderStyle)14, xlColor.xColorRed), false, xlErrorNo.errParam);
            file = Make(x =>
            {
                x.Cell("B0").LineTop(xlBorderStyle.xBorderStyleThin, xlColor.xColorRed);
                x.Box(xlBorderStyle.xBorderStyleThin, xlBoxType.xBoxTypeBox, xlColor.xColorRed);
            }, false, xlErrorNo.errLocate);
            // After B0 fails with errLocate, the Box on the same position writes no cell either.
            Assert.Empty(Xlsx.Sheet(file, 1).Descendants(Xlsx.NS + "c"));
        }

        [Fact]
        public void JointMergesAndUnmerges()
        {
            int[] n = new int[2];
            string file = Make(x =>
            {
                x.Pos(1, 1, 2, 2).Joint = true;
                x.Pos(1, 1, 3, 2).Joint = true;
                x.Pos(5, 1, 6, 2).Joint = true;
                n[0] = x.GetfMCellCnt();
                x.Pos(0, 0, 4, 8).Joint = false;
                n[1] = x.GetfMCellCnt();
                x.Cell("B0:C1").Joint = true;
            }, false, xlErrorNo.errLocate);
            // The overlapping B2:D3 takes the place of B2:C3, so three merges count 2. Unmerging
            // A1:E9 removes only B2:D3, which lies inside it.
            Assert.Equal(new[] { 2, 1 }, n);
            Assert.Equal("1|F2:G3", Vals(Xlsx.Sheet(file, 1), "mergeCells@count", "mergeCell@ref"));
        }

        [Fact]
        public void DefaultFontAndRowHeight()
        {
            int[] n = new int[2];
            string file = Make(x =>
            {
                x.DefFontName = "Arial";
                x.DefFontPoint = 14;
                n[0] = x.GetDefCharWidth();
                x.FontHeight("Arial", 11, ref n[1]);
            });
            Assert.Equal("Arial|14", Vals(List(file, "fonts").Elements().First(), "name", "sz"));
            // 14-point Arial gives a default row height of 16.5.
            Assert.Equal("16.5", Vals(Xlsx.Sheet(file, 1), "sheetFormatPr@defaultRowHeight"));
            Assert.Equal(new[] { 10, 15 }, n);
            Make(x => x.DefFontPoint = 0, false, xlErrorNo.errParam);
        }

        [Fact]
        public void FiguresAndPalette()
        {
            int[] n = new int[8];
            Color[] pal = null, none = new Color[0];
            string file = Make(x =>
            {
                x.GetAttrCnt(ref n[0], ref n[1], ref n[2]);
                x.Pos(1, 1);
                x.Format = "0.000";
                x.FontPoint = 20;
                x.GetAttrCnt(ref n[3], ref n[4], ref n[5]);
                n[6] = x.GetColXfNo(2);
                n[7] = x.GetColXfNo(3);
                pal = x.GetPalette();
                x.Pos(-1, 7, -1, 7).FontStyle = xlFontStyle.xFontStyleBold;
            }, true);
            Make(x => none = x.GetPalette());
            // Read as deltas, the format and the 20-point font raise the counts by 2, 1 and 1 on
            // the template.
            Assert.Equal(new[] { 2, 0, 1, 4, 1, 2, 1, 0 }, n);
            Assert.Equal(new[] { 0xFF0000, 0x00FF00, 0xFF0000, 0x333333 }, new[] { 0, 1, 2, 63 }.Select(i => pal[i].ToArgb() & 0xffffff));
            // A new book has no custom palette, so GetPalette returns null.
            Assert.Null(none);
            // -1 for both columns styles row 8 as a whole, so G8 comes out bold while the sheet
            // holds 7 row elements.
            Assert.Equal("bold 7 rows", Vals(Xf(file, "G8", "font"), "b") + "bold " + Xlsx.Sheet(file, 1).Descendants(Xlsx.NS + "row").Count() + " rows");
        }
    }
}
