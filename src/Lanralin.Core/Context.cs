/*
 * Parses a context symbol such as "{a:1, b:2}" into a name-to-value map whose keys ignore case.
 * After every change made through the indexer, it rebuilds the symbol string from that map.
 * MergeContexts lays the second context's entries over the first's. Equals and GetHashCode compare
 * the entries, not the text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
	[DataContract(Namespace = "")]
	public class Context : CoreStringObject
	{
		[DataMember]
        public ConcurrentDictionary<string, string> Values = new ConcurrentDictionary<string,string>(StringComparer.OrdinalIgnoreCase);
		public Context(string symbol)
			: base(symbol)
		{
			SetValuesFromSymbol();
		}
		public Context(Context context)
			: this(context.m_Symbol)
		{
		}
		public string this[string key]
		{
			get
			{
				string val;
				if (!Values.TryGetValue(key, out val))
					return null;
				return val;
			}
			set
			{
				if( key == null)
					throw new AceException( "Context [] -> key is null value=" + (value ?? "null"));
				// Assigning null removes the key, so c["x"] = null deletes x. In both cases
				// m_Symbol is regenerated from the map.
				if (value == null)
					Values.TryRemove(key, out value);
				else
					Values[key] = value;
				m_Symbol = GetSymbolFromValues();
			}
		}
		private void SetValuesFromSymbol()
		{
			Values.Clear();			// Required in case of set
			if (string.IsNullOrEmpty(m_Symbol))
				return;
			m_Symbol -= (rx)@"^\s*\{(.*)\s*\}$" / "$1";
			// Once the outer braces are stripped, text without a colon is taken as a bare account:
			// "{ABC}" becomes the entry account:ABC and the symbol "account:ABC".
			if (!m_Symbol.Contains(":"))
			{
				Values["account"] = m_Symbol;
				m_Symbol = GetSymbolFromValues();
				return;
			}
			string[] vals = m_Symbol.Split(',');
			foreach (string v in vals)
			{
				// Each comma-separated part must be one name:value pair with no inner whitespace
				// or colons. Any other part is logged and dropped.
				if (!(v == (rx)@"^\s*([^\s:]+)\s*:\s*([^\s:]+)\s*$"))
				{
					Logger.WriteWarning("bad context {0} part {1}", m_Symbol, v);
					continue;
				}

				string name = rx.D1;
				string value = rx.D2;
				Values[name] = value;
			}
		}
		private string GetSymbolFromValues()
		{
			if (Values == null)
				return null;
			StringBuilder sb = new StringBuilder();
			foreach (KeyValuePair<string, string> kvp in Values)
			{
				// Entries with an empty key or value are left out, and the pairs follow the
				// dictionary's enumeration order.
				if (kvp.Key == "" || kvp.Value == "")
					continue;
				if( sb.Length > 0 )
					sb.Append(',');
				sb.Append(kvp.Key + ':' + kvp.Value);
			}
			return sb.ToString();
		}

		public static Context MergeContexts(string c1s, string c2s)
		{
			if (c1s == null && c2s == null)
			{
				return null;
			}
			Context c1 = new Context(c1s ?? "");
			Context c2 = new Context(c2s ?? "");
			// Merging "a:1,b:2" with "B:3" replaces the value of b with 3, because keys match
			// ignoring case.
			foreach (var kvp in c2.Values)
			{
				c1[kvp.Key] = kvp.Value;
			}
			return c1;
		}

		public static Context MergeContexts(Context c1, Context c2)
		{
			return MergeContexts(c1 == null ? null : c1.ToString(),  c2 == null ? null : c2.ToString() ); 
		}

		public override bool Equals(object obj)
		{
			Context ctx = obj as Context;
			if (ctx == null)
				return false;
			if (ctx.Values.Count != Values.Count)
				return false;
			foreach (var kvp in Values)
			{
				string sc2;
				if (!ctx.Values.TryGetValue(kvp.Key, out sc2) || sc2 != kvp.Value)
				{
					return false;
				}
			}
			return true;
		}
		public override int GetHashCode()
		{
			int ret = 0;
			foreach (var kvp in Values)
			{
				// XOR makes the hash independent of enumeration order. Keys are hashed ignoring
				// case to agree with the lookup in Equals.
				ret ^= StringComparer.OrdinalIgnoreCase.GetHashCode(kvp.Key) ^ kvp.Value.GetHashCode();
			}
			return ret;
		}
	}
}
