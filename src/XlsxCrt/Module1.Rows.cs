namespace XlsxCrt
{
	using System;

	// Rows and columns: delete, clear, insert, copy, paste; table rows.
	internal static unsafe partial class Module1
	{
		public static int akp(CXlsxSheetData* pSheetData, int y, int n, int bDelete)
		{
			throw new NotImplementedException();
		}

		public static int ako(CXlsxSheetData* pSheetData, int y, int n)
		{
			throw new NotImplementedException();
		}

		public static int akn(CXlsxSheetData* pSheetData, int y, int n)
		{
			throw new NotImplementedException();
		}

		public static int akm(CXlsxSheetData* pSheetData, int y)
		{
			throw new NotImplementedException();
		}

		public static int akl(CXlsxSheetData* pSheetData, int x, int n, int bDelete)
		{
			throw new NotImplementedException();
		}

		public static int akk(CXlsxSheetData* pSheetData, int x, int n)
		{
			throw new NotImplementedException();
		}

		public static int akj(CXlsxSheetData* pSheetData, int x, int n)
		{
			throw new NotImplementedException();
		}

		public static int aki(CXlsxSheetData* pSheetData, int x)
		{
			throw new NotImplementedException();
		}

		public static int acb(CXlsxSheetData* pSheetData, int y, int n)
		{
			throw new NotImplementedException();
		}

		public static int acc(CXlsxSheetData* pSheetData, int y, int n)
		{
			throw new NotImplementedException();
		}

		public static int ada(CXlsxSheetData* pSheetData)
		{
			throw new NotImplementedException();
		}

		public static int adb(CXlsxSheetData* pSheetData, int v)
		{
			throw new NotImplementedException();
		}
	}
}
