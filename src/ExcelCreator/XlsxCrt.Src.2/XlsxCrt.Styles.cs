namespace XlsxCrt
{
    using System;
    using System.Drawing;

    public partial class XlsxCrt
    {
        private unsafe void SetAttr(xlAttr attr, string str, double dbl, int n)
        {
            if (this.m_pBookInfo->pSheetDef == null)
            {
                this.SetError(xlErrorNo.errSheetNo);
            }
            else
            {
                xlErrorNo num = xlErrorNo.errNone;
                if (Module1.SetCellAttr(this.m_pBookInfo->pSheetDef, this.m_nSx, this.m_nSy, this.m_nEx, this.m_nEy, attr, str, dbl, n) == 0)
                {
                    num = xlErrorNo.errParam;
                }
                this.SetError(num);
            }
        }

        private unsafe void WriteLine(xlAttr edge, xlBorderStyle style, int clr)
        {
            if (this.m_pBookInfo->pSheetDef == null)
            {
                this.SetError(xlErrorNo.errSheetNo);
            }
            else
            {
                xlErrorNo num = xlErrorNo.errNone;
                if (Module1.SetBorder(this.m_pBookInfo->pSheetDef, this.m_nSx, this.m_nSy, this.m_nEx, this.m_nEy, edge, (int)style, clr) == 0)
                {
                    num = xlErrorNo.errParam;
                }
                this.SetError(num);
            }
        }

        private unsafe void _Box(xlBorderStyle style, xlBoxType box, int clr)
        {
            if (!this.IsValid())
            {
                return;
            }
            if (box == xlBoxType.xBoxTypeLtc)
            {
                this.WriteLine(xlAttr.xAttrLineTop, style, clr);
                this.WriteLine(xlAttr.xAttrLineBottom, style, clr);
                this.WriteLine(xlAttr.xAttrLineLeft, style, clr);
                this.WriteLine(xlAttr.xAttrLineRight, style, clr);
                return;
            }
            if (this.m_pBookInfo->pSheetDef == null)
            {
                this.SetError(xlErrorNo.errSheetNo);
                return;
            }
            CXlsxSheetData* pSheetDef = this.m_pBookInfo->pSheetDef;
            int sx = this.m_nSx;
            int sy = this.m_nSy;
            int ex = (sx == -1) ? 0x3fff : this.m_nEx;
            int ey = (sy == -1) ? 0xfffff : this.m_nEy;
            Module1.SetBorder(pSheetDef, this.m_nSx, Math.Max(sy, 0), this.m_nEx, Math.Max(sy, 0), xlAttr.xAttrLineTop, (int)style, clr);
            Module1.SetBorder(pSheetDef, this.m_nSx, ey, this.m_nEx, ey, xlAttr.xAttrLineBottom, (int)style, clr);
            Module1.SetBorder(pSheetDef, Math.Max(sx, 0), this.m_nSy, Math.Max(sx, 0), this.m_nEy, xlAttr.xAttrLineLeft, (int)style, clr);
            xlErrorNo num = xlErrorNo.errNone;
            if (Module1.SetBorder(pSheetDef, ex, this.m_nSy, ex, this.m_nEy, xlAttr.xAttrLineRight, (int)style, clr) == 0)
            {
                num = xlErrorNo.errParam;
            }
            this.SetError(num);
        }
    }
}
