namespace XlsxCrt
{
	using System;

	// Sheets: add, delete, name, view, page setup, breaks.
	internal static unsafe partial class Module1
	{
		public static int amk(int hBook, int n, int pos, int type)
		{
			throw new NotImplementedException();
		}

		public static int akq(int hBook, int n, int bDelete)
		{
			throw new NotImplementedException();
		}

		public static int amd(CXlsxSheetData* pSheetData, char* psz)
		{
			throw new NotImplementedException();
		}

		public static int ama(CXlsxSheetData* pSheetData)
		{
			throw new NotImplementedException();
		}

		public static int aly(CXlsxSheetData* pSheetData, int v)
		{
			throw new NotImplementedException();
		}

		public static int alz(int hBook)
		{
			throw new NotImplementedException();
		}

		public static int alx(int hBook, int n)
		{
			throw new NotImplementedException();
		}

		public static int alv(CXlsxSheetData* pSheetData, int v)
		{
			throw new NotImplementedException();
		}

		public static int alu(CXlsxSheetData* pSheetData, int zoom)
		{
			throw new NotImplementedException();
		}

		public static int alo(CXlsxSheetData* pSheetData)
		{
			throw new NotImplementedException();
		}

		public static int adc(CXlsxSheetData* pSheetData)
		{
			throw new NotImplementedException();
		}

		public static int acj(CXlsxSheetData* pSheetData, int paper, int scale, int orient, int order)
		{
			throw new NotImplementedException();
		}

		public static int ach(CXlsxSheetData* pSheetData, double l, double r, double t, double b, double h, double f)
		{
			throw new NotImplementedException();
		}

		public static int acl(CXlsxSheetData* pSheetData, int c)
		{
			throw new NotImplementedException();
		}

		public static int aco(CXlsxSheetData* pSheetData, int mode)
		{
			throw new NotImplementedException();
		}

		public static int acr(CXlsxSheetData* pSheetData, int y, int bRemove)
		{
			throw new NotImplementedException();
		}

		public static int acs(CXlsxSheetData* pSheetData, int x, int bRemove)
		{
			throw new NotImplementedException();
		}

		public static int ajq(CXlsxSheetData* pSheetData)
		{
			throw new NotImplementedException();
		}

		public static int ajp(CXlsxSheetData* pSheetData)
		{
			throw new NotImplementedException();
		}
	}
}
