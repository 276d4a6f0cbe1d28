namespace XlsxCrt
{
    using System;
    using System.Drawing;

    public partial class XlsxCrt
    {
        private void SetHeaderFooterEx(string left, string center, string right, int nKind, xlHeaderFooterType type)
        {
            throw new NotImplementedException();
        }

        private Rectangle[] NameRangePos(string name)
        {
            throw new NotImplementedException();
        }
    }
}
