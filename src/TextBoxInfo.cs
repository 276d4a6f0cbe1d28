namespace XlsxCrt
{
	/// <summary>
	/// Value type holding short alignment and rotation values, a row index and an array of columns.
	/// </summary>
	public struct  TextBoxInfo
	{
		public short alcV;
		public short alcH;
		public short rot;
		public int row;
		/// <summary>
		/// This array is null by default and is shared, not copied, when the struct is copied.
		/// </summary>
		public int[] col;
	}
}
