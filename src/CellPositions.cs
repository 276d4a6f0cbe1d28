namespace XlsxCrt
{
	/// <summary>
	/// Value type holding a name plus two integer coordinate pairs; a default instance has a null
	/// name and zeros.
	/// </summary>
	public struct CellPositions
	{
		public string name;
		public int sx;
		public int sy;
		public int ex;
		public int ey;
	}
}
