namespace XlsxCrt
{
    using System;
    using System.Drawing;

    public partial class XlsxCrt
    {
        private void SetAttr(xlAttr attr, string str, double dbl, int n)
        {
            throw new NotImplementedException();
        }

        private void WriteLine(xlAttr edge, xlBorderStyle style, int clr)
        {
            throw new NotImplementedException();
        }

        private void _Box(xlBorderStyle style, xlBoxType box, int clr)
        {
            throw new NotImplementedException();
        }
    }
}
