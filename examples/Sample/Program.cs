using System;
using XlsxCrt;

// Creates a book of one sheet with a few values and saves it as the file named on the command line.
class Program
{
    static int Main(string[] args)
    {
        string file = (args.Length > 0) ? args[0] : "sample.xlsx";
        using (XlsxCrt.XlsxCrt xlsx = new XlsxCrt.XlsxCrt())
        {
            if (xlsx.CreateBook(file, 1, xlVersion.xVersion2010) != 0)
            {
                Console.WriteLine(xlsx.ErrorMessage);
                return 1;
            }
            xlsx.Cell("B3").Value2("Hello", -1);
            xlsx.Pos(1, 1, 3, 3).Box(xlBorderStyle.xBorderStyleThin, xlBoxType.xBoxTypeLtc, xlColor.xColorBlack);
            xlsx.CloseBook(true);
            Console.WriteLine(xlsx.ErrorNo == xlErrorNo.errNone ? "Wrote " + file : xlsx.ErrorMessage);
        }
        return 0;
    }
}
