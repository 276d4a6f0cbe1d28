// Stand-ins for the Windows and C runtime functions that the engine (Module1) calls.
// These machines have no Win32: each does the plain work its callers need, or nothing where there is nothing to release.
namespace XlsxCrt
{
	using System.Text;

	public struct HENHMETAFILE__
	{
		public int unused;
	}

	internal static unsafe partial class Module1
	{
		public static int _wtoi(char* psz)
		{
			int n = 0;
			int sign = 1;
			if (psz == null)
			{
				return 0;
			}
			while (*psz == ' ' || *psz == '\t')
			{
				psz++;
			}
			if (*psz == '-' || *psz == '+')
			{
				sign = (*psz == '-') ? -1 : 1;
				psz++;
			}
			while (*psz >= '0' && *psz <= '9')
			{
				n = n * 10 + (*psz - '0');
				psz++;
			}
			return sign * n;
		}

		public static void* memset(void* p, int c, uint cb)
		{
			for (uint i = 0; i < cb; i++)
			{
				((byte*)p)[i] = (byte)c;
			}
			return p;
		}

		public static int WideCharToMultiByte(uint codePage, uint flags, char* pszWide, int cchWide, sbyte* pszMulti, int cbMulti, sbyte* pDefault, int* pUsedDefault)
		{
			string str = (cchWide == -1) ? new string(pszWide) : new string(pszWide, 0, cchWide);
			byte[] bytes = Encoding.UTF8.GetBytes(str);
			int n = (bytes.Length < cbMulti) ? bytes.Length : cbMulti - 1;
			for (int i = 0; i < n; i++)
			{
				pszMulti[i] = (sbyte)bytes[i];
			}
			pszMulti[n] = 0;
			return n + 1;
		}

		public static void CoUninitialize()
		{
		}

		public static int DeleteEnhMetaFile(HENHMETAFILE__* hEnhMetaFile)
		{
			return 1;
		}

		public static int GlobalUnlock(void* hMem)
		{
			return 0;
		}
	}
}
