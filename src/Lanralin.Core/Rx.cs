/*
 * Wraps a pattern and options so string comparison operators run Regex.Match; a successful match
 * is stored in thread-static fields that D0..D7, Pre and Post read, and a failed match leaves the
 * previous one in place. Dividing an rx by a replacement builds an rx_subst, and subtracting or
 * adding it to a string runs Regex.Replace over every match. RxExt offers R and Ri for
 * case-sensitive and case-insensitive patterns.
 */
namespace Lanralin.Core
{
	using System;
	using System.Text.RegularExpressions;

	/// <summary>
	/// A regular expression used through operators: s == r matches, r / "repl" makes a substitution.
	/// The last successful match of the thread is read through D0..D7, Pre and Post.
	/// </summary>
	public class rx
	{
		/// <summary>
		/// Thread-static, so each thread reads only its own last match, and it starts null on every
		/// thread.
		/// </summary>
		[ThreadStatic]
		private static Match m_Last;
		[ThreadStatic]
		private static string m_LastText;

		/// <summary>
		/// Kept as text; each match or replace goes through Regex's static methods, which use its
		/// regex cache.
		/// </summary>
		private readonly string m_Pattern;
		private readonly RegexOptions m_Options;

		public rx(string pattern, RegexOptions options)
		{
			m_Pattern = pattern;
			m_Options = options;
		}

		public static explicit operator rx(string pattern)
		{
			return new rx(pattern, RegexOptions.None);
		}

		public static explicit operator rx(rx_i pattern)
		{
			return new rx(pattern.Pattern, RegexOptions.IgnoreCase);
		}

		public static bool operator ==(string s, rx r)
		{
			// Null never matches and leaves the stored match untouched.
			if (s == null)
			{
				return false;
			}
			Match m = Regex.Match(s, r.m_Pattern, r.m_Options);
			if (!m.Success)
			{
				return false;
			}
			// Match and text are stored together so Pre and Post slice the matched text: "ab12cd"
			// == (rx)"\d+" gives D0 "12", Pre "ab", Post "cd".
			m_Last = m;
			m_LastText = s;
			return true;
		}

		public static bool operator !=(string s, rx r)
		{
			// Plain negation, so a != that comes out false has still recorded the match.
			return !(s == r);
		}

		public static rx_subst operator /(rx r, string replacement)
		{
			return new rx_subst(r, replacement);
		}

		internal string Replace(string s, string replacement)
		{
			return Regex.Replace(s, m_Pattern, replacement, m_Options);
		}

		public static string D0 { get { return Group(0); } }
		public static string D1 { get { return Group(1); } }
		public static string D2 { get { return Group(2); } }
		public static string D3 { get { return Group(3); } }
		public static string D4 { get { return Group(4); } }
		public static string D5 { get { return Group(5); } }
		public static string D6 { get { return Group(6); } }
		public static string D7 { get { return Group(7); } }

		public static string Pre
		{
			get { return m_Last == null ? "" : m_LastText.Substring(0, m_Last.Index); }
		}

		public static string Post
		{
			get { return m_Last == null ? "" : m_LastText.Substring(m_Last.Index + m_Last.Length); }
		}

		private static string Group(int i)
		{
			// A group number beyond the pattern's groups gives an unsuccessful group, whose Value
			// is "".
			return m_Last == null ? "" : m_Last.Groups[i].Value;
		}
	}

	/// <summary>
	/// The pattern of a case-insensitive rx: (rx)(rx_i)"pattern"
	/// </summary>
	public class rx_i
	{
		public rx_i(string pattern)
		{
			Pattern = pattern;
		}

		public string Pattern { get; private set; }

		public static explicit operator rx_i(string pattern)
		{
			return new rx_i(pattern);
		}
	}

	/// <summary>
	/// A substitution: s - subst (or s + subst) replaces every match in s
	/// </summary>
	public class rx_subst
	{
		private readonly rx m_Rx;
		private readonly string m_Replacement;

		public rx_subst(rx r, string replacement)
		{
			m_Rx = r;
			m_Replacement = replacement;
		}

		public static string operator -(string s, rx_subst subst)
		{
			return subst.m_Rx.Replace(s, subst.m_Replacement);
		}

		public static string operator +(string s, rx_subst subst)
		{
			// Behaves exactly like the - operator.
			return s - subst;
		}
	}

	public static class RxExt
	{
		public static rx R(this string pattern)
		{
			return (rx)pattern;
		}

		public static rx Ri(this string pattern)
		{
			// The cast through rx_i is what selects IgnoreCase.
			return (rx)(rx_i)pattern;
		}
	}
}
