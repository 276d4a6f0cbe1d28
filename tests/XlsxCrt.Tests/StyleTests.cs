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
        // A new book (or the styles template) changed by act, saved; act's last error must be errNone.
        static string Make(Action<XlsxCrt> act, bool template = false)
        {
            string file = Path.Combine(Xlsx.NewDir(), "out.xlsx");
            using (XlsxCrt x = new XlsxCrt())
            {
                Assert.Equal(0, template ? x.OpenBook(file, Xlsx.Data("styles-template.xlsx")) : x.CreateBook(file, 1, xlVersion.xVersion2010));
                act(x);
                Assert.Equal(xlErrorNo.errNone, x.ErrorNo);
                x.CloseBook(true);
            }
            return file;
        }

        static XElement List(string file, string name)
        {
            return Xlsx.Part(file, "xl/styles.xml").Root.Element(Xlsx.NS + name);
        }

        // The xf of a cell, or its font/fill/border when item is given.
        static XElement Xf(string file, string cell, string item = null)
        {
            XElement xf = List(file, "cellXfs").Elements().ElementAt((int)Xlsx.Cell(file, 1, cell).Attribute("s"));
            return (item == null) ? xf : List(file, item + "s").Elements().ElementAt((int)xf.Attribute(item + "Id"));
        }

        static string Val(XElement e, string child, string attr = "val")
        {
            XElement c = e.Descendants(Xlsx.NS + child).FirstOrDefault();
            return (c == null) ? null : (string)c.Attribute(attr) ?? "";
        }

        static xlErrorNo Error(Action<XlsxCrt> act)
        {
            using (XlsxCrt x = new XlsxCrt())
            {
                x.CreateBook(Path.Combine(Xlsx.NewDir(), "e.xlsx"), 1, xlVersion.xVersion2010);
                act(x);
                return x.ErrorNo;
            }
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
            Assert.Equal("164", (string)Xf(file, "C2").Attribute("numFmtId"));
            Assert.Equal((string)Xf(file, "B2").Attribute("s"), (string)Xf(file, "D2").Attribute("s"));
            Assert.Equal("0", (string)Xf(file, "E2").Attribute("numFmtId"));
            var fmts = List(file, "numFmts");
            Assert.Equal(new[] { "#,##0.00", "[Red]0.0" }, fmts.Elements().Select(e => (string)e.Attribute("formatCode")));
            Assert.Equal("2", (string)fmts.Attribute("count"));
            Assert.Equal(xlErrorNo.errParam, Error(x => x.Pos(1, 1).Format = ""));
        }

        [Fact]
        public void FontPropertiesKeepEachOther()
        {
            string file = Make(x =>
            {
                x.Pos(1, 1, 2, 2).FontName = "Arial";
                x.Pos(1, 1, 2, 2).FontPoint = 14;
                x.Pos(1, 1, 2, 2).FontColor = Color.Red;
                x.Pos(1, 1, 2, 2).FontStyle = xlFontStyle.xFontStyleBold | xlFontStyle.xFontStyleItalic;
                x.Pos(2, 2).FontULine = xlFontULine.xFontULineDouble;
                x.Pos(3, 1).FontColor2 = xlColor.xColorBlue;
                x.Pos(3, 1).FontStyle = xlFontStyle.xFontStyleStrike;
            });
            XElement font = Xf(file, "C3", "font");
            Assert.Equal(new[] { "Arial", "14", "FFFF0000", "", "", "double", null }, new[] { Val(font, "name"), Val(font, "sz"), Val(font, "color", "rgb"), Val(font, "b"), Val(font, "i"), Val(font, "u"), Val(font, "strike") });
            Assert.Null(Val(Xf(file, "B2", "font"), "u"));
            font = Xf(file, "D2", "font");
            Assert.Equal(new[] { "FF0000FF", "", null, "Calibri" }, new[] { Val(font, "color", "rgb"), Val(font, "strike"), Val(font, "b"), Val(font, "name") });
            Assert.Equal(xlErrorNo.errParam, Error(x => x.Pos(1, 1).FontPoint = 0.5));
            Assert.Equal(xlErrorNo.errParam, Error(x => x.Pos(1, 1).FontPoint = 410));
        }

        [Fact]
        public void FillAlignmentAndProtection()
        {
            string file = Make(x =>
            {
                x.Pos(1, 1).Pattern = xlPatternType.xPatternTypeDarkGrid;
                x.Pos(1, 1).ForeColor = Color.Yellow;
                x.Pos(1, 1).BackColor2 = xlColor.xColorGreen;
                x.Pos(2, 1).ForeColor2 = xlColor.xColorRed;
                x.Pos(2, 1).BackColor = Color.Blue;
                x.Pos(1, 1).PosHorz = xlPosHorz.xPosHorzCenter;
                x.Pos(1, 1).PosVert = xlPosVert.xPosVertTop;
                x.Pos(1, 1).PosTurn = xlPosTurn.xPosTurnLeft90;
                x.Pos(1, 1).OverReturn = true;
                x.Pos(1, 1).Fit = true;
                x.Pos(1, 1).Locked = false;
            });
            XElement xf = Xf(file, "B2"), fill = Xf(file, "B2", "fill");
            Assert.Equal(new[] { "darkGrid", "FFFFFF00", "FF00FF00" }, new[] { Val(fill, "patternFill", "patternType"), Val(fill, "fgColor", "rgb"), Val(fill, "bgColor", "rgb") });
            fill = Xf(file, "C2", "fill");
            Assert.Equal(new[] { "FFFF0000", "FF0000FF" }, new[] { Val(fill, "fgColor", "rgb"), Val(fill, "bgColor", "rgb") });
            Assert.Equal(new[] { "center", "top", "90", "1", "1", "0" }, new[] { Val(xf, "alignment", "horizontal"), Val(xf, "alignment", "vertical"), Val(xf, "alignment", "textRotation"), Val(xf, "alignment", "wrapText"), Val(xf, "alignment", "shrinkToFit"), Val(xf, "protection", "locked") });
        }

        [Fact]
        public void LinesAndBoxes()
        {
            string file = Make(x =>
            {
                x.Pos(5, 1).LineTop(xlBorderStyle.xBorderStyleThin, xlColor.xColorRed);
                x.Pos(5, 1).LineBottom(xlBorderStyle.xBorderStyleDouble, Color.Blue);
                x.Pos(5, 1).LineLeft(xlBorderStyle.xBorderStyleDashed, xlColor.xColorBlack);
                x.Pos(5, 1).LineRight(xlBorderStyle.xBorderStyleThick, Color.Black);
                x.Pos(5, 1).LineRightUp(xlBorderStyle.xBorderStyleHair, xlColor.xColorGreen);
                x.Pos(5, 1).LineLeftUp(xlBorderStyle.xBorderStyleHair, Color.Lime);
                x.Pos(1, 1, 3, 3).Box(xlBorderStyle.xBorderStyleMedium, xlBoxType.xBoxTypeBox, xlColor.xColorBlack);
                x.Pos(1, 5, 2, 6).Box(xlBorderStyle.xBorderStyleThin, xlBoxType.xBoxTypeLtc, Color.Black);
            });
            Func<string, string> lines = cell => string.Join(",", Xf(file, cell, "border").Elements().Select(e => e.Name.LocalName + ":" + (string)e.Attribute("style")));
            XElement f2 = Xf(file, "F2", "border");
            Assert.Equal("left:dashed,right:thick,top:thin,bottom:double,diagonal:hair", lines("F2"));
            Assert.Equal(new[] { "1", "1", "FFFF0000" }, new[] { (string)f2.Attribute("diagonalUp"), (string)f2.Attribute("diagonalDown"), Val(f2.Element(Xlsx.NS + "top"), "color", "rgb") });
            Assert.Equal("left:medium,right:,top:medium,bottom:,diagonal:", lines("B2"));
            Assert.Equal("left:,right:,top:medium,bottom:,diagonal:", lines("C2"));
            Assert.Null(Xlsx.Cell(file, 1, "C3"));
            Assert.Equal("left:,right:medium,top:,bottom:medium,diagonal:", lines("D4"));
            Assert.Equal("left:thin,right:thin,top:thin,bottom:thin,diagonal:", lines("C6"));
            Assert.Equal(xlErrorNo.errParam, Error(x => x.Pos(1, 1).LineTop((xlBorderStyle)14, xlColor.xColorRed)));
        }

        [Fact]
        public void JointMergesAndUnmerges()
        {
            int n1 = 0, n2 = 0;
            string file = Make(x =>
            {
                x.Pos(1, 1, 2, 2).Joint = true;
                x.Pos(1, 1, 3, 2).Joint = true;
                n1 = x.GetfMCellCnt();
            });
            Assert.Equal(1, n1);
            Assert.Equal("B2:D3", Val(Xlsx.Sheet(file, 1), "mergeCell", "ref"));
            file = Make(x =>
            {
                x.Pos(1, 1, 3, 2).Joint = true;
                x.Pos(0, 0, 5, 8).Joint = false;
                n2 = x.GetfMCellCnt();
            });
            Assert.Equal(0, n2);
            Assert.Null(Xlsx.Sheet(file, 1).Element(Xlsx.NS + "mergeCells"));
        }

        [Fact]
        public void DefaultFontAndRowHeight()
        {
            int w = 0, h = 0;
            string file = Make(x =>
            {
                x.DefFontName = "Arial";
                x.DefFontPoint = 14;
                w = x.GetDefCharWidth();
                x.FontHeight("Arial", 11, ref h);
            });
            XElement font = List(file, "fonts").Elements().First();
            Assert.Equal(new[] { "Arial", "14" }, new[] { Val(font, "name"), Val(font, "sz") });
            Assert.Equal("16.5", Val(Xlsx.Sheet(file, 1), "sheetFormatPr", "defaultRowHeight"));
            Assert.Equal(new[] { 10, 15 }, new[] { w, h });
            Assert.Equal(xlErrorNo.errParam, Error(x => x.DefFontPoint = 0));
        }

        [Fact]
        public void FiguresAndPalette()
        {
            int[] before = new int[3], after = new int[3];
            int col = 0, other = 0;
            Color[] pal = null, none = new Color[0];
            Make(x =>
            {
                x.GetAttrCnt(ref before[0], ref before[1], ref before[2]);
                x.Pos(1, 1).Format = "0.000";
                x.Pos(1, 1).FontPoint = 20;
                x.GetAttrCnt(ref after[0], ref after[1], ref after[2]);
                col = x.GetColXfNo(2);
                other = x.GetColXfNo(3);
                pal = x.GetPalette();
            }, true);
            Make(x => none = x.GetPalette());
            Assert.Equal(new[] { 2, 0, 1, 4, 1, 2 }, before.Concat(after));
            Assert.Equal(new[] { 1, 0 }, new[] { col, other });
            Assert.Equal(new[] { Color.Red, Color.Lime, Color.Red, Color.FromArgb(0x33, 0x33, 0x33) }.Select(c => c.ToArgb()), new[] { pal[0], pal[1], pal[2], pal[63] }.Select(c => c.ToArgb()));
            Assert.Null(none);
        }
    }
}
