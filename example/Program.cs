using System;
using Library;

namespace Example
{
	/// <summary>
	/// Loads a workbook (.xls) or a markup file and prints its columns, then its markup, which
	/// LoadMarkup reads back.
	/// </summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			Rate r = new Rate();
			if (args[0].EndsWith(".xls")) r.LoadWorkbook(args[0]);
			else r.LoadMarkup(args[0],"Rate");

			foreach (string s in r.ListColumn()) Console.WriteLine(s);
			Console.Write("<Rate>\r\n" + r.MarkupOut() + "</Rate>\r\n");
		}
	}
}
