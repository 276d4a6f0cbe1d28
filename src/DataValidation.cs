namespace XlsxCrt
{
	/// <summary>
	/// Value type holding the settings of one data validation rule; its strings default to null and
	/// its numbers to zero.
	/// </summary>
	public struct DataValidation
	{
		public int type;
		/// <summary>
		/// The leading underscore is needed because operator is a reserved C# keyword.
		/// </summary>
		public int _operator;
		public int allowBlank;
		public int showInputMessage;
		public int showErrorMessage;
		public string errorTitle;
		public string error;
		public string promptTitle;
		public string prompt;
		public string sqref;
		public double min;
		public double max;
		public string data;
		public string data2;
	}
}
