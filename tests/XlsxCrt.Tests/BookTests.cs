using System.IO;
using System.Linq;
using Xunit;

namespace XlsxCrt.Tests
{
    public class BookTests
    {
        [Fact]
        public void CreateBookWritesSheets()
        {
            string file = Path.Combine(Xlsx.NewDir(), "new.xlsx");
            using (XlsxCrt xlsx = new XlsxCrt())
            {
                Assert.Equal(0, xlsx.CreateBook(file, 3, xlVersion.xVersion2010));
                Assert.Equal(0, xlsx.GetOpenMode());
                xlsx.CloseBook(true);
                Assert.Equal(xlErrorNo.errNone, xlsx.ErrorNo);
            }
            var sheets = Xlsx.Part(file, "xl/workbook.xml").Descendants(Xlsx.NS + "sheet").Select(e => (string)e.Attribute("name"));
            Assert.Equal(new[] { "Sheet1", "Sheet2", "Sheet3" }, sheets);
            Assert.Contains("14.0300", Xlsx.Part(file, "docProps/app.xml").ToString());
        }
    }
}
