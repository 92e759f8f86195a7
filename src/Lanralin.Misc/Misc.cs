/*
 * Helpers that turn a value into a requested type without throwing, guess the type of a text, and
 * compare two string dictionaries by content; none of them keep state.
 */
namespace Lanralin.Misc
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using Lanralin.Core;

	public static class Misc
	{
		public static bool TryCangeType(object value, Type type, out object result)
		{
			try
			{
				result = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
				return true;
			}
			catch (Exception)
			{
				result = null;
				return false;
			}
		}

		// guesses the type of a text: a number, else a date, else a bool
		public static bool TryParseBlind(string text, out object value)
		{
			double d;
			DateTime dt;
			bool b;
			// Order matters: a text such as "1" becomes the double 1 before the date or bool
			// checks run, and the invariant culture reads "1.5" as a number under any current
			// culture.
			if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
			{
				value = d;
			}
			else if (DateTimeParser.TryParseExact(text, out dt))
			{
				value = dt;
			}
			else if (bool.TryParse(text, out b))
			{
				value = b;
			}
			else
			{
				value = null;
				return false;
			}
			return true;
		}
	}

	public static class DictionaryExt
	{
		public static bool EqualsTo(this Dictionary<string, string> a, Dictionary<string, string> b)
		{
			if (a == null || b == null)
			{
				return a == b;
			}
			if (a.Count != b.Count)
			{
				return false;
			}
			foreach (var kvp in a)
			{
				string value;
				// A key missing from b or a different value fails at once; with equal counts,
				// finding every key of a in b means both hold the same keys.
				if (!b.TryGetValue(kvp.Key, out value) || value != kvp.Value)
				{
					return false;
				}
			}
			return true;
		}
	}
}
