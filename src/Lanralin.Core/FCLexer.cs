/*
 * Splits filter query text into tokens one at a time and keeps the unread remainder in m_Current.
 * PeekToken and PushBack share the single buffered token in m_Last, which the next NextToken
 * returns before reading on; a second push back throws. ReadToken tries its patterns in a fixed
 * order and the first match wins. It then lowercases keywords and operators.
 */
using System;
using System.Collections.Generic;

namespace Lanralin.Core
{
	public class FCLexer
	{
		private static HashSet<string> m_Keywords;

		static FCLexer()
		{
			string[] keywords = { "select", "from", "where", "top", "bottom", "middle", "sortby", 
				"headers", "groupby", "having", "context", "collect" };
			m_Keywords = new HashSet<string>(keywords, StringComparer.OrdinalIgnoreCase);
		}
		public FCLexer(string s)
		{
			SetSource(s);
		}
		public void SetSource(string s)
		{
			m_Source = s;
			m_Current = m_Source;
			m_Last = null;

		}
		/// <summary>
		/// Makes only the next read try the format pattern first. It throws when a token is already
		/// buffered, since that token was read without format support.
		/// </summary>
		public void NextTokenAllowFormat()
		{
			if (m_Last != null)
				throw new AceException("lexer eatRegex not supported after a pushback");
			m_supportFormat = true;

		}
		public FCToken NextToken()
		{
			return NextToken(false);
		}

		public FCToken PeekToken()
		{
			return PeekToken(false);
		}
		public FCToken NextStrToken()
		{
			return NextToken(true);
		}
		public FCToken PeekStrToken()
		{
			return PeekToken(true);
		}

		private FCToken NextToken(bool unquotedStr)
		{
			FCToken t;
			if (m_Last != null)
			{
				t = m_Last;
				m_Last = null;
			}
			else
			{
				t = ReadToken(unquotedStr);
			}
			return t;
		}
		/// <summary>
		/// A peeked token is kept as it was read, so a later NextToken or NextStrToken returns it
		/// whatever mode it asks for.
		/// </summary>
		private FCToken PeekToken(bool unquotedStr)
		{
			if (m_Last == null)
			{
				m_Last = ReadToken(unquotedStr);
			}
			return m_Last;					// We're peeking ahead.
		}
		private FCToken ReadToken(bool unquotedStr)
		{
			string src = m_Current;
			FCTokenKind tk = FCTokenKind.EOF;
			object val = null;



			// Trim off leading whitespace
			if (src == (rx)@"^\s+")
				src = rx.Post;
			// The two words "sort by" are rewritten to the single keyword sortby.
			if (src == (rx)@"^sort\s+by")
				src = "sortby" + rx.Post;
			// In string mode a token is either a quoted string, with doubled quotes unescaped, or
			// a bare run of characters other than whitespace, colon, comma and braces.
			if (unquotedStr)
			{
				if( src == (rx)"^\"(([^\"]|\"\")*)\"")
				{
					tk = FCTokenKind.String;
					val = rx.D1.Replace("\"\"", "\"");
				}
				else if( src == (rx)"^'(([^']|'')*)'")
				{
					tk = FCTokenKind.String;
					val = rx.D1.Replace("''", "'");
				}
				else if (src == (rx)@"^([^\s:,{}]+)")
				{
					tk = FCTokenKind.String;
					val = rx.D1;
				}
				else if (src != (rx)"^$")
				{
					return new FCToken(src, FCTokenKind.EOF, null);
				}

			}
			else 
			{

			if( m_supportFormat && src == (rx)@"^[-+(0#.,$][^\s:]*")
			{
				tk = FCTokenKind.Format;
			}
			else if( src == (rx)(rx_i)@"^((and|or|not|in|notin|contains|notcontains|beginswith|like|notlike)\b|>=|<=|<>|\$\+|&|\$&|\*\*|[-+*!/()<>={,}:])"
				)
			{
				// Word operators need a word boundary, so android stays an identifier. Operators
				// are tried before identifiers, so and is never an Id.
				tk = FCTokenKind.Op;
			}
			else if (src == (rx)"^[a-zA-Z^][A-Za-z!._@\\d$]*")
			{
				tk = FCTokenKind.Id;
			}
			else if (src == (rx)@"^\d+\.?[a-zA-Z][A-Za-z!._@\d$]*")
			{
				// Names made of digits followed by a letter, such as 2nd, are identifiers; they
				// are checked before numbers.
				tk = FCTokenKind.Id;
			}
			else if (src == (rx)@"^#")
			{
				tk = FCTokenKind.Id;
			}
			else if (src == (rx)@"^(\d\d?/\d\d?/(19|20)?\d\d\s+\d\d:\d\d:\d\d)(\.\d+)?")
			{
				tk = FCTokenKind.DateTime;
				DateTime val1;
				if (DateTimeParser.TryParseExact(rx.D1, out val1))
					val = val1;
			}
			else if (src == (rx)@"^\d\d?/\d\d?/(19|20)?\d\d")
			{
				tk = FCTokenKind.DateTime;
				DateTime val1;
				if (DateTimeParser.TryParseExact(rx.D0, out val1))
					val = val1;
			}
			else if (src == (rx)@"^(\d\d:\d\d:\d\d)(\.\d+)?")
			{
				tk = FCTokenKind.DateTime;
				DateTime val1;
				// A bare time becomes that time on DateTime.MinValue's date, which ExpNode.Eval
				// treats as today.
				if (DateTimeParser.TryParseExact(rx.D1, out val1))
					val = DateTime.MinValue.Date.Add(val1.TimeOfDay);
			}
			else if (src == (rx)@"^[-+]?\d*\.\d+([eE][-+]?\d+)?")
			{
				tk = FCTokenKind.Double;
				val = double.Parse(rx.D0, System.Globalization.CultureInfo.InvariantCulture);
			}
			else if (src == (rx)@"^[-+]?\d{10,}")
			{
				// Ten or more digits become a double, since such values can exceed the int range.
				tk = FCTokenKind.Double;
				val = double.Parse(rx.D0);
			}
			else if (src == (rx)@"^[-+]?\d+")
			{
				tk = FCTokenKind.Int;
				val = int.Parse(rx.D0);
			}
			else if (src == (rx)"^\"(([^\"]|\"\")*)\"")
			{
				tk = FCTokenKind.String;
				val = rx.D1.Replace("\"\"", "\"");
			}
			else if (src == (rx)"^'(([^']|'')*)'")
			{
				tk = FCTokenKind.String;
				val = rx.D1.Replace("''", "'");
			}
			else if (src != (rx)"^$")
			{
				// Non-empty input that matches nothing yields an EOF token holding the rest of the
				// text, and m_Current is not advanced.
				return new FCToken(src, FCTokenKind.EOF, null);
			}
			}

			FCToken ret = new FCToken(rx.D0, tk, val);
			// Remove leading token from source
			m_Current = rx.Post;
			m_supportFormat = false;
			// Keyword matching ignores case, so WHERE becomes the keyword where.
			if( m_Keywords.Contains(ret.Token)) 
				ret.TokenKind=FCTokenKind.Keyword;
			if( ret.TokenKind == FCTokenKind.Keyword || ret.TokenKind == FCTokenKind.Op )
				ret.Token = ret.Token.ToLower();
			return ret;
		}

		public void PushBack(FCToken tok)
		{
			if (m_Last != null)
				throw new AceException("FilteredCluster Lexer :: PushBack() - multiple pushbacks not supported");
			if (tok == null)
				throw new AceException("tok param is null");
			m_Last = tok;
		}

		private string m_Source;
		private string m_Current;
		private FCToken m_Last;
		private bool m_supportFormat;
	}

	public class FCToken
	{
		public FCTokenKind TokenKind;
		public string Token;
		public Object Value;
		public FCToken(string tok, FCTokenKind tk, object val)
		{ Token = tok; TokenKind = tk; Value = val; }
	}
}
