/*
 * Value type that pairs a text string with font settings, carrying color both as an int and as a
 * Color.
 */
using System.Drawing;

namespace XlsxCrt
{
	public struct TextInfo
	{
		public int nType;
		public string strFontName;
		public double dblFontPoint;
		public int nFontColor;
		public int nFontStyle;
		public Color clrText;
		public int nFontULine;
		public string strText;
	}
}
