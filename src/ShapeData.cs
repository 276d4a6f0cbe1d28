/*
 * Value type carrying the settings for one drawn shape, with colors held as int values rather than
 * Color.
 */
using System.Drawing;

namespace XlsxCrt
{
	public struct ShapeData
	{
		public int nShapeType;
		public int nAngle;
		public int nYellowPoint1;
		public int nYellowPoint2;
		public int nLineDash;
		public int nLineStyle;
		public int nLineWidth;
		public int clrLineColor;
		public int nArrowStyleS;
		public int nArrowSizeS;
		public int nArrowStyleE;
		public int nArrowSizeE;
		public bool bNoFill;
		public bool bHalfCls;
		public int clrFillColor;
		public int clrForeColor;
		public int clrBackcolor;
		public int nFillEffect;
		public int nTextureNo;
		public int nPatternNo;
		public string strFileName;
		public int nColorType;
		public int nFixedType;
		public int nGradation;
		public int nVariation;
		public bool bTextBox;
		/// <summary>
		/// Rectangle is itself a struct, so copying a ShapeData copies these margins too.
		/// </summary>
		public Rectangle rcTextMargin;
		public bool bImage;
		/// <summary>
		/// Arrays are reference types, so copies of a ShapeData share this byte buffer, and
		/// changing it through one copy shows in all of them.
		/// </summary>
		public byte[] pImage;
		public bool bMetafile;
		public bool bFlipH;
		public bool bFlipV;
        public int DrawType;
	}
}
