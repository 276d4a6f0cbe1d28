namespace XlsxCrt
{
	/// <summary>
	/// Value type grouping line, fill and font settings as int and bool fields.
	/// </summary>
	public struct XlsxDrawValue
	{

		public int nLineColor;
		public int nLineWeight;
		public int nLineStyle;
		public int nArrowTypeS;
		public int nArrowTypeE;
		public int nFillColor;
		public string strFontName;
		/// <summary>
		/// The font size here is an int, whereas TextBoxData and TextInfo keep it as a double.
		/// </summary>
		public int nFontPoint;
		public int nFontColor;
		public int nFontStyle;
		public int nFontULine;
		public int nTextAnchor;
		public int nTextVertical;
		public int nTextAlign;
		/// <summary>
		/// Two separate bool fields are declared here, each false by default and set independently.
		/// </summary>
		public bool bNoFill;
		public bool blnNoFill;
	}
}
