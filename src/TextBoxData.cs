namespace XlsxCrt
{
	/// <summary>
	/// Value type holding text and its font settings, with the color stored as an int.
	/// </summary>
	public struct TextBoxData
	{
		public string strText;
		public string strFontName;
		public double dblFontPoint;
		public int    clrFontColor;
		public int nFontStyle;
		public int nFontULine;
	}
}
