using System;
using System.Globalization;

namespace Library
{
	/// <summary>
	/// Gives the value that markup text stands for.
	/// </summary>
	public static class AutoType
	{
		/// <summary>
		/// With an empty type, text that reads as a number comes back as a decimal and any other
		/// text as the string itself.
		/// </summary>
		public static object Data(string data, string type)
		{
			decimal d;
			if (Decimal.TryParse(data,NumberStyles.Float,CultureInfo.InvariantCulture,out d)) return d;
			return data;
		}
	}
}
