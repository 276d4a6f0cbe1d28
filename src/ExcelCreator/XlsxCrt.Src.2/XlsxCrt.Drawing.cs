namespace XlsxCrt
{
    using System;
    using System.Drawing;

    public partial class XlsxCrt
    {
        private int GetThemeSchemeColorFromIndex(int index)
        {
            throw new NotImplementedException();
        }
    }
}
