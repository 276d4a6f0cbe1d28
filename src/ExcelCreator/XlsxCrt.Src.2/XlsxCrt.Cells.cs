namespace XlsxCrt
{
    using System;
    using System.Drawing;

    public partial class XlsxCrt
    {
        private XlsxCrt Cell(string cell, int cx, int cy)
        {
            throw new NotImplementedException();
        }

        private void Long2(int value, int attr)
        {
            throw new NotImplementedException();
        }

        private void Double2(double value, int attr)
        {
            throw new NotImplementedException();
        }

        private void Str2(string value, int attr)
        {
            throw new NotImplementedException();
        }

        private void Func2(string formula, string value)
        {
            throw new NotImplementedException();
        }
    }
}
