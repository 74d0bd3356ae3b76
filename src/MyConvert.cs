using System;
using System.Globalization;

namespace Library
{
	/// <summary>
	/// Conversions in invariant culture, so text never depends on the machine's locale.
	/// </summary>
	public static class MyConvert
	{
		public static string ToString(int i)
		{
			return i.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Null gives an empty string.
		/// </summary>
		public static string ToString(object o)
		{
			return Convert.ToString(o,CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Throws on text that is not a whole number.
		/// </summary>
		public static int ToInt32(string s)
		{
			return Int32.Parse(s,NumberStyles.Integer,CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Null gives 0, a number converts and text is parsed.
		/// </summary>
		public static decimal ToDecimal(object o)
		{
			if (o == null) return 0;
			return Convert.ToDecimal(o,CultureInfo.InvariantCulture);
		}
	}
}
