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
            int nOk = 1;
            if (this.m_nSy != -1)
            {
                nOk &= Module1.SetBorder(pSheetDef, this.m_nSx, this.m_nSy, this.m_nEx, this.m_nSy, xlAttr.xAttrLineTop, (int)style, clr);
                nOk &= Module1.SetBorder(pSheetDef, this.m_nSx, this.m_nEy, this.m_nEx, this.m_nEy, xlAttr.xAttrLineBottom, (int)style, clr);
            }
            if (this.m_nSx != -1)
            {
                nOk &= Module1.SetBorder(pSheetDef, this.m_nSx, this.m_nSy, this.m_nSx, this.m_nEy, xlAttr.xAttrLineLeft, (int)style, clr);
                nOk &= Module1.SetBorder(pSheetDef, this.m_nEx, this.m_nSy, this.m_nEx, this.m_nEy, xlAttr.xAttrLineRight, (int)style, clr);
            }
            this.SetError((nOk == 0) ? xlErrorNo.errParam : xlErrorNo.errNone);
        }
    }
}
