namespace XlsxCrt
{
	using System;

	// Styles: default font, style figures, merged cells, palette.
	internal static unsafe partial class Module1
	{
		public static int alw(int hBook, char* pszName, double dblPoint)
		{
			throw new NotImplementedException();
		}

		public static int amf(CXlsxSheetData* pSheetData, int y, double dblHeight)
		{
			throw new NotImplementedException();
		}

		public static int ake(int hBook)
		{
			throw new NotImplementedException();
		}

		public static int akd(int hBook)
		{
			throw new NotImplementedException();
		}

		public static int akc(int hBook)
		{
			throw new NotImplementedException();
		}

		public static int acn(CXlsxSheetData* pSheetData, int x)
		{
			throw new NotImplementedException();
		}

		public static int ajz(CXlsxSheetData* pSheetData)
		{
			throw new NotImplementedException();
		}

		public static int aig(int hBook)
		{
			throw new NotImplementedException();
		}

		public static CT_rgbColor* aif(int hBook, int i)
		{
			throw new NotImplementedException();
		}

		public static uint hexToUint(char* psz)
		{
			throw new NotImplementedException();
		}

		public static uint GetPal(int i)
		{
			throw new NotImplementedException();
		}

		public static int GetFontHeight(int point)
		{
			throw new NotImplementedException();
		}
	}
}
