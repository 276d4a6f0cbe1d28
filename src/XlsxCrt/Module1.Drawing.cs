namespace XlsxCrt
{
	using System;

	// Template contents: data validations, pictures, shapes and text boxes.
	internal static unsafe partial class Module1
	{
		public static int aim(CXlsxSheetData* pSheetData)
		{
			throw new NotImplementedException();
		}

		public static CT_dataValidation* ail(CXlsxSheetData* pSheetData, int i)
		{
			throw new NotImplementedException();
		}

		public static int aik(char* psz)
		{
			throw new NotImplementedException();
		}

		public static int aij(char* psz)
		{
			throw new NotImplementedException();
		}

		public static int adf(CXlsxSheetData* pSheetData, char** ppsz)
		{
			throw new NotImplementedException();
		}

		public static int adg(CXlsxSheetData* pSheetData, char* psz)
		{
			throw new NotImplementedException();
		}

		public static int adi(int hBook, int v)
		{
			throw new NotImplementedException();
		}

		public static int ajm(CXlsxSheetData* pSheetData)
		{
			throw new NotImplementedException();
		}

		public static CXlsxDrawValue* ajj(CXlsxSheetData* pSheetData, int pos)
		{
			throw new NotImplementedException();
		}

		public static int ajf(char* psz)
		{
			throw new NotImplementedException();
		}

		public static int ajd(char* psz)
		{
			throw new NotImplementedException();
		}

		public static int aje(char* psz)
		{
			throw new NotImplementedException();
		}
	}
}
