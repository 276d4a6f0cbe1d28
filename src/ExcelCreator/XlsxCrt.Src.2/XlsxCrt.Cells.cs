namespace XlsxCrt
{
    using System;
    using System.Globalization;

    public partial class XlsxCrt
    {
        private unsafe XlsxCrt Cell(string cell, int cx, int cy)
        {
            int sx;
            int sy;
            int ex;
            int ey;
            if (!this.IsValid())
            {
                return this;
            }
            string[] parts = (cell ?? "").Split(':');
            if (Module1.FindVarName(this.m_pBookInfo->pSheetDef, cell, out sx, out sy))
            {
                ex = sx;
                ey = sy;
            }
            else if ((parts.Length > 2) || !CXlsxSheet.ParseCell(parts[0], out sx, out sy) || !CXlsxSheet.ParseCell(parts[parts.Length - 1], out ex, out ey))
            {
                this.SetPos(-1, -1, -1, -1);
                if ((cell != null) && cell.StartsWith(Module1.m_strKeyWord, StringComparison.Ordinal))
                {
                    this.SetError(xlErrorNo.errVarPoint);
                }
                return this;
            }
            this.m_strCell = new string(this.SetPos(sx + cx, sy + cy, ex + cx, ey + cy));
            return this;
        }

        private void Long2(int value, int attr)
        {
            this.SetCells(null, value.ToString(CultureInfo.InvariantCulture), null, attr);
        }

        private void Double2(double value, int attr)
        {
            this.SetCells(null, value.ToString("R", CultureInfo.InvariantCulture), null, attr);
        }

        private void Str2(string value, int attr)
        {
            if (value.Length > 0x7fff)
            {
                this.SetError(xlErrorNo.errLength);
                return;
            }
            this.SetCells("s", value, null, attr);
        }

        private void Func2(string formula, string value)
        {
            double number;
            if ((formula != null) && formula.StartsWith("="))
            {
                formula = formula.Substring(1);
            }
            if (!this.IsValidString(formula))
            {
                return;
            }
            string t = ((value == null) || double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) ? null : "str";
            this.SetCells(t, value, formula, -1);
        }

        // Writes to every cell of the current range.
        private unsafe void SetCells(string t, string strValue, string strFormula, int attr)
        {
            if (!this.IsValid() || ((this.m_nSx == -1) && (this.m_nSy == -1)))
            {
                return;
            }
            if (this.m_pBookInfo->pSheetDef == null)
            {
                this.SetError(xlErrorNo.errSheetNo);
            }
            else if (Module1.SetCells(this.m_pBookInfo->pSheetDef, this.m_nSx, this.m_nSy, this.m_nEx, this.m_nEy, t, strValue, strFormula, attr) == 0)
            {
                this.SetError(xlErrorNo.errAttr);
            }
        }
    }
}
