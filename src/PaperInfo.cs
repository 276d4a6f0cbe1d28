namespace XlsxCrt
{
	/// <summary>
	/// Value type that pairs a paper kind number and name with integer width and height, all zero
	/// or null by default.
	/// </summary>
	public struct PaperInfo
	{
		public int Kind;
		public string PaperName;
		public int Width;
		public int Height;
	}
}
