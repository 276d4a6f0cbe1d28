/*
 * Plain value type that groups per-cell formatting settings as short and int fields; a default
 * instance has every field zero, and assigning it copies every field.
 */
namespace XlsxCrt
{
	public struct CellAttr
	{
		public short FntNo;
		public short FmtNo;
		public short alcH;
		public short alcK;
		public short alcV;
		public short alcO;
		public short sTop;
		public short sBtm;
		public short sLft;
		public short sRit;
		/// <summary>
		/// These four fields are int while the fields around them are short, so they hold values
		/// wider than 16 bits.
		/// </summary>
		public int pTop;
		public int pBtm;
		public int pLft;
		public int pRit;
		public short fPat;
		public int fPatFG;
		public int fPatBG;
		public short fSFit;
		public short fMCell;
		public short sgDiag;
		public short sDiag;
		public int pDiag;
		public short sIdnt;
		public short alcO97;
		public short Locked;
		public short Hidden;
	}
}
