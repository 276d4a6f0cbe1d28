/*
 * Exercises XlsxCrt against two template workbooks, checking how it reads data validations,
 * picture names, shape counts and types, and text-box layout and run formatting. Read-only tests
 * load a template with ReadBook and inspect the results in memory. Deletion tests go through
 * DeleteImages, which opens a template into a fresh output file, deletes pictures, saves with
 * CloseBook(true) and then reads the written zip parts back through the Xlsx helpers.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace XlsxCrt.Tests
{
    public class TemplateTests
    {
        static readonly XNamespace XDR = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";

        [Fact]
        public void GetDataValidationReadsListWholeAndFormulaBounds()
        {
            using (XlsxCrt xlsx = new XlsxCrt())
            {
                xlsx.ReadBook(Xlsx.Data("template-validation.xlsx"));
                Assert.Equal(4, xlsx.GetDataValidationCount());
                DataValidation list = xlsx.GetDataValidation(0);
                Assert.Equal((3, "\"Red,Green,Blue\"", "A1:A5", 1, "Colour", "Pick one"), (list.type, list.data, list.sqref, list.allowBlank, list.promptTitle, list.prompt));
                DataValidation whole = xlsx.GetDataValidation(1);
                // The bounds of the second validation come back as doubles 1.0 and 10.0 in min and
                // max, while the third and fourth keep theirs as formula strings in data and
                // data2.
                Assert.Equal((1, 0, 1.0, 10.0, "Number", "1 to 10"), (whole.type, whole._operator, whole.min, whole.max, whole.errorTitle, whole.error));
                DataValidation date = xlsx.GetDataValidation(2);
                // The sqref "C1 C3" is expected to keep its space-separated multi-range form, and
                // data2 is expected to be null for this validation.
                Assert.Equal((4, 4, "$D$1", null, "C1 C3"), (date.type, date._operator, date.data, date.data2, date.sqref));
                DataValidation dec = xlsx.GetDataValidation(3);
                Assert.Equal((2, 1, "$D$1", "$D$2*2"), (dec.type, dec._operator, dec.data, dec.data2));
                // Index 4 is one past the four counted validations; the call is expected to return
                // an object with a null sqref rather than throw.
                Assert.Null(xlsx.GetDataValidation(4).sqref);
            }
        }

        // Deletes the pictures of names; the drawing part, its rels and the media left in the written file.
        static (XDocument, string[], bool, bool) DeleteImages(bool bNonDelete, params string[] names)
        {
            // Each call writes into its own new temp folder, so one test can call this helper
            // several times without the outputs colliding.
            string file = Path.Combine(Xlsx.NewDir(), "out.xlsx");
            using (XlsxCrt xlsx = new XlsxCrt())
            {
                xlsx.OpenBook(file, Xlsx.Data("template-drawing.xlsx"));
                // The mode is set before any deletion because it decides whether media files are
                // dropped along with the anchors, as the last case of
                // DeleteImageRemovesAnchorRelationshipAndMedia shows.
                xlsx.ImageFileNonDeleteMode = bNonDelete;
                foreach (string name in names)
                {
                    xlsx.DeleteImage(name);
                    // Stops the test at the first name that does not delete with errNone.
                    Assert.Equal(xlErrorNo.errNone, xlsx.ErrorNo);
                }
                xlsx.CloseBook(true);
            }
            // Root is used directly, so the rels part must still exist after the deletions even
            // when it has no relationships left.
            string[] ids = Xlsx.Part(file, "xl/drawings/_rels/drawing1.xml.rels").Root.Elements().Select(e => (string)e.Attribute("Id")).ToArray();
            // A media file counts as present when Bytes finds its zip entry, that is, when it
            // returns a non-null array.
            return (Xlsx.Part(file, "xl/drawings/drawing1.xml"), ids, Xlsx.Bytes(file, "xl/media/image1.png") != null, Xlsx.Bytes(file, "xl/media/image2.png") != null);
        }

        [Fact]
        public void DeleteImageRemovesAnchorRelationshipAndMedia()
        {
            using (XlsxCrt xlsx = new XlsxCrt())
            {
                xlsx.ReadBook(Xlsx.Data("template-drawing.xlsx"));
                Assert.Equal(new[] { "Picture 1", "Picture 2" }, xlsx.GetImageNames());
                // An unknown name does not throw; the call is expected to report errNoData through
                // ErrorNo.
                xlsx.DeleteImage("Picture 9");
                Assert.Equal(xlErrorNo.errNoData, xlsx.ErrorNo);
            }
            var (drawing, ids, bImage1, bImage2) = DeleteImages(false, "Picture 1");
            // Only names starting with "Picture" are compared, because the drawing also holds
            // cNvPr elements for shapes that are not pictures.
            Assert.Equal(new[] { "Picture 2" }, drawing.Descendants(XDR + "cNvPr").Select(e => (string)e.Attribute("name")).Where(s => s.StartsWith("Picture")));
            Assert.Equal(new[] { "rId2" }, ids);
            Assert.False(bImage1);
            Assert.True(bImage2);
            // image2.png stays while sheet 2's picture uses it; with ImageFileNonDeleteMode the media stays.
            (drawing, ids, bImage1, bImage2) = DeleteImages(false, "Picture 1", "Picture 2");
            Assert.Empty(drawing.Descendants(XDR + "pic"));
            Assert.Empty(ids);
            Assert.True(bImage2);
            (drawing, ids, bImage1, bImage2) = DeleteImages(true, "Picture 1");
            // In non-delete mode the anchor of Picture 1 is still removed, leaving one pic, while
            // image1.png stays in the file.
            Assert.Single(drawing.Descendants(XDR + "pic"));
            Assert.True(bImage1);
        }

        [Fact]
        public void GetShapeCntAndType()
        {
            using (XlsxCrt xlsx = new XlsxCrt())
            {
                xlsx.ReadBook(Xlsx.Data("template-drawing.xlsx"));
                // The variables start at values the calls must overwrite, so a call that leaves
                // them untouched fails the asserts.
                int count = 0, pos = 5, type = 9;
                xlsx.GetShapeCnt(ref count, ref pos);
                Assert.Equal((6, 0), (count, pos));
                xlsx.GetShapeType(ref type, ref pos);
                // pos is a cursor shared between calls: GetShapeCnt sets it to 0, and GetShapeType
                // reads the shape there and moves it on to 1.
                Assert.Equal((0, 1), (type, pos));
            }
        }

        [Theory]
        [InlineData(1, 1, 6, 0, new[] { 2, 1 })]
        [InlineData(2, 3, 1, 0, new[] { 1 })]
        [InlineData(3, 1, 1, 4, new[] { 1 })]
        public void GetTextBoxInfoReadsAlignment(int pos, int alcV, int alcH, int rot, int[] cols)
        {
            using (XlsxCrt xlsx = new XlsxCrt())
            {
                xlsx.ReadBook(Xlsx.Data("template-drawing.xlsx"));
                TextBoxInfo info = new TextBoxInfo();
                Assert.True(xlsx.GetTextBoxInfo(pos, ref info));
                // info.row is checked against the length of the expected col array, so each row
                // has one entry in col.
                Assert.Equal((alcV, alcH, rot, cols.Length), ((int)info.alcV, (int)info.alcH, (int)info.rot, info.row));
                Assert.Equal(cols, info.col);
                // Positions 0 and 4 are outside the text boxes of this template, and the call
                // reports that by returning false.
                Assert.False(xlsx.GetTextBoxInfo(0, ref info));
                Assert.False(xlsx.GetTextBoxInfo(4, ref info));
            }
        }

        [Theory]
        [InlineData("template-drawing.xlsx", 1, 0, 1, "text", "Arial", 12.0, 1, 1, 0x8E613C)]
        [InlineData("template-drawing.xlsx", 2, 0, 0, "Centre", "Times New Roman", 12.0, 0, 2, 0)]
        [InlineData("template-validation.xlsx", 0, 0, 0, "Theme", "MS Gothic", 0.0, 0, 0, 0x317DED)]
        public void GetTextBoxDataReadsRuns(string template, int pos, int row, int col, string text, string font, double point, int style, int uline, int color)
        {
            using (XlsxCrt xlsx = new XlsxCrt())
            {
                xlsx.ReadBook(Xlsx.Data(template));
                TextBoxData data = new TextBoxData();
                // row and col index into the same grid that GetTextBoxInfo reports for this
                // position.
                xlsx.GetTextBoxData(pos, row, col, ref data);
                Assert.Equal((text, font, point, style, uline, color), (data.strText, data.strFontName, data.dblFontPoint, data.nFontStyle, data.nFontULine, data.clrFontColor));
            }
        }

        [Fact]
        public void GetTextBoxDataReadsRgbColour()
        {
            using (XlsxCrt xlsx = new XlsxCrt())
            {
                xlsx.ReadBook(Xlsx.Data("template-drawing.xlsx"));
                TextBoxData data = new TextBoxData();
                xlsx.GetTextBoxData(1, 0, 0, ref data);
                // The trailing space in "Left " is expected to be kept in strText.
                Assert.Equal(("Left ", "Arial", 14.0, 2, 0x0000FF), (data.strText, data.strFontName, data.dblFontPoint, data.nFontStyle, data.clrFontColor));
            }
        }
    }
}
