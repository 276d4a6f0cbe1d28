namespace XlsxCrt
{
    using System;
    using System.Drawing;
    using System.Linq;
    using System.Xml.Linq;

    public partial class XlsxCrt
    {
        // The default Office theme's colours, in the order of Module1.SCHEME_COLORS.
        private static readonly int[] m_DefaultSchemeColors = { 0, 0xFFFFFF, 0x000000, 0xEEECE1, 0x1F497D, 0x4F81BD, 0xC0504D, 0x9BBB59, 0x8064A2, 0x4BACC6, 0xF79646, 0x0000FF, 0x800080 };

        private unsafe int GetThemeSchemeColorFromIndex(int index)
        {
            if ((index < 1) || (index > 12))
            {
                return -1;
            }
            CXlsxBook book = Module1.Book(this.m_pBookInfo->hBook);
            XElement rel = book.m_Package.GetRels(book.m_strWorkbook, false).Root.Elements().FirstOrDefault(e => ((string)e.Attribute("Type")).EndsWith("/theme"));
            if (rel == null)
            {
                return m_DefaultSchemeColors[index];
            }
            XDocument theme = book.m_Package.GetXml(CXlsxPackage.ResolveTarget(book.m_strWorkbook, (string)rel.Attribute("Target")));
            XElement color = theme.Root.Descendants(Module1.NS_A + "clrScheme").First().Element(Module1.NS_A + Module1.SCHEME_COLORS[index]).Elements().First();
            return Convert.ToInt32((string)color.Attribute("lastClr") ?? (string)color.Attribute("val"), 16);
        }
    }
}
