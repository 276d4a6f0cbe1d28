namespace XlsxCrt
{
	using System;

	// Cells: variable names and shared strings.
	internal static unsafe partial class Module1
	{
		public static int vw;

		// Finds the variable names of a sheet as its book loads.
		public static void ScanVarNames(CXlsxSheet sheet)
		{
		}

		public static int amj(char* psz)
		{
			throw new NotImplementedException();
		}

		public static int aio(int hBook)
		{
			throw new NotImplementedException();
		}

		public static char* ain(int hBook, int i)
		{
			throw new NotImplementedException();
		}
	}
}
