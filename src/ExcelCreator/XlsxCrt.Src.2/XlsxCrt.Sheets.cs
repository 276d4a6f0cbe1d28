namespace XlsxCrt
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;

    public partial class XlsxCrt
    {
        // headerFooter's children in schema order.
        private static readonly string[] HEADER_FOOTER_ORDER = { "oddHeader", "oddFooter", "evenHeader", "evenFooter", "firstHeader", "firstFooter" };

        private unsafe void SetHeaderFooterEx(string left, string center, string right, int nKind, xlHeaderFooterType type)
        {
            if (this.IsValid())
            {
                string str = "";
                if (!string.IsNullOrEmpty(left))
                {
                    str += "&L" + left;
                }
                if (!string.IsNullOrEmpty(center))
                {
                    str += "&C" + center;
                }
                if (!string.IsNullOrEmpty(right))
                {
                    str += "&R" + right;
                }
                if (this.m_pBookInfo->pSheetDef == null)
                {
                    this.SetError(xlErrorNo.errSheetNo);
                }
                else if (str.Length > 255)
                {
                    this.SetError(xlErrorNo.errParam);
                }
                else
                {
                    XElement hf = Module1.Sheet(this.m_pBookInfo->pSheetDef).GetElement("headerFooter", true);
                    string strName = ((type == xlHeaderFooterType.xHeaderFooterFirstPage) ? "first" : ((type == xlHeaderFooterType.xHeaderFooterEvenPage) ? "even" : "odd")) + ((nKind == 0) ? "Header" : "Footer");
                    Module1.GetChild(hf, strName, HEADER_FOOTER_ORDER, true).Value = str;
                    this.SetError(xlErrorNo.errNone);
                }
            }
        }

        private unsafe Rectangle[] NameRangePos(string name)
        {
            if (!this.IsValid() || this.m_pBookInfo->pSheetDef == null)
            {
                return null;
            }
            CXlsxSheet sheet = Module1.Sheet(this.m_pBookInfo->pSheetDef);
            XElement names = sheet.m_Book.m_Workbook.Root.Element(CXlsxSheet.NS + "definedNames");
            if (names == null)
            {
                return null;
            }
            IEnumerable<XElement> found = names.Elements(CXlsxSheet.NS + "definedName").Where(e => string.Equals((string)e.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
            XElement def = found.FirstOrDefault(e => (int?)e.Attribute("localSheetId") == sheet.m_Book.SheetIndex(sheet)) ?? found.FirstOrDefault(e => e.Attribute("localSheetId") == null);
            if (def == null)
            {
                return null;
            }
            List<Rectangle> rects = new List<Rectangle>();
            foreach (Match m in Regex.Matches(def.Value, @"('(?:[^']|'')+'|[^'!,]+)!\$?([A-Z]*)\$?(\d*)(?::\$?([A-Z]*)\$?(\d*))?"))
            {
                string strSheet = m.Groups[1].Value;
                if (strSheet.StartsWith("'"))
                {
                    strSheet = strSheet.Substring(1, strSheet.Length - 2).Replace("''", "'");
                }
                if (string.Equals(strSheet.Trim(), sheet.Name, StringComparison.OrdinalIgnoreCase))
                {
                    int sx = RefPart(m.Groups[2].Value, true, 0);
                    int sy = RefPart(m.Groups[3].Value, false, 0);
                    bool bRange = m.Groups[4].Success;
                    rects.Add(Rectangle.FromLTRB(sx, sy, bRange ? RefPart(m.Groups[4].Value, true, 0x3fff) : sx, bRange ? RefPart(m.Groups[5].Value, false, 0xfffff) : sy));
                }
            }
            return (rects.Count == 0) ? null : rects.ToArray();
        }

        // A column ("C") or row ("5") of a reference as 0-based; nDefault when it is left out (whole rows or columns).
        private static int RefPart(string str, bool bColumn, int nDefault)
        {
            if (str == "")
            {
                return nDefault;
            }
            int x, y;
            CXlsxSheet.ParseCell(bColumn ? str + "1" : "A" + str, out x, out y);
            return bColumn ? x : y;
        }
    }
}
