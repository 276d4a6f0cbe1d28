namespace XlsxCrt
{
	/// <summary>
	/// Value type holding eight integer coordinates, in four pairs of a base value and a paired
	/// second value.
	/// </summary>
	public struct ShapePos
	{
		public int Sx;
		public int Sxh;
		public int Sy;
		public int Syv;
		public int Ex;
		public int Exh;
		public int Ey;
		public int Eyv;
	}
}
