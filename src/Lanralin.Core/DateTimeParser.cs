/*
 * Parses text against a fixed list of date and time forms with the invariant culture; any listed
 * form must match the whole string, and extra inner white space is allowed, e.g. "05-03-24" reads
 * as 5 March.
 */
namespace Lanralin.Core
{
	using System;
	using System.Globalization;

	public static class DateTimeParser
	{
		// the forms the library writes and lexes
		private static readonly string[] m_Formats =
		{
			"dd-MM-yy HH:mm:ss", "dd-MM-yy",
			"d/M/yy HH:mm:ss", "d/M/yyyy HH:mm:ss", "d/M/yy", "d/M/yyyy",
			"HH:mm:ss"
		};

		public static bool TryParseExact(string s, out DateTime value)
		{
			return DateTime.TryParseExact(s, m_Formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowInnerWhite, out value);
		}
	}
}
