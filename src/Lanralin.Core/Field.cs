/*
 * Represents a field identifier made of a symbol plus an optional namespace, data provider and
 * context, written as one text "symbol@namespace@provider{context}". The FullSymbol property
 * renders that text from the parts and, when set, parses text back into them; equality and hashing
 * rest entirely on the rendered text. Namespaces are checked against a letter-led pattern on
 * construction.
 */
namespace Lanralin.Core {
    using System.Runtime.Serialization;
    using System.Text.RegularExpressions;

    [DataContract(Namespace = "")]
    public class Field : CoreStringObject
    {
        public static readonly Field Empty = new Field("");

        [DataMember]
        public string NameSpace;

        [DataMember]
        public string DataProvider;

        [DataMember]
        public Context Context;

        /// <summary>
        /// Cached hash of FullSymbol; zero means not yet computed, and the FullSymbol setter resets
        /// it.
        /// </summary>
        private int m_HashCode;

        protected Field(string symbol, string nameSpace)
            : base(symbol) {
            // The two-part constructor takes the bare symbol, so '@' is refused there; a namespace
            // is stored lowercased, unlike on the parsing constructor's path.
            if (symbol.IndexOf('@') != -1)
                throw new System.Exception("Bad symbol name- cannot contain '@'");
            if (!IsValidNamspace(nameSpace)) {
                throw new System.Exception("Field: invalid namespace name");
            }
            if (nameSpace != null)
                NameSpace = nameSpace.ToLower();
        }

        public Field(string fullSymbol)
            : base(fullSymbol) {
            // Re-assigns the text held in m_Symbol through the setter, which splits it into
            // symbol, namespace, provider and context; the namespace is validated only after that.
            FullSymbol = m_Symbol;
            if (!IsValidNamspace(NameSpace)) {
                throw new System.Exception("Field: invalid namespace name");
            }
        }

        [DataMember]
        public string FullSymbol {
            get {
                if (m_Symbol == null)
                    return null;
                string res = m_Symbol;
                string ns = NameSpace ?? string.Empty;
                string dp = DataProvider ?? string.Empty;
                // A provider forces both separators even when there is no namespace: symbol "px"
                // with provider "feed" gives "px@@feed".
                if (dp != string.Empty)
                    res += "@" + ns + "@" + dp;
                else if (ns != string.Empty)
                    res += "@" + ns;
                if (Context != null)
                    res += "{" + Context.ToString() + "}";
                return res;
            }
            set {
                if (value == null)
                    throw new System.Exception("Field: FullSymbol cannot be null");
                SetFullSymbol(value);
                m_HashCode = 0;

            }
        }

        public string SymbolWithNamSpace {
            get {
                if (m_Symbol == null)
                    return null;
                string res = m_Symbol;
                string ns = NameSpace ?? string.Empty;
                if (ns != string.Empty)
                    res += "@" + ns;
                return res;
            }
        }
        
        private void SetFullSymbol(string value)
        {
            Context = null;
            // Text with no '@' and no closing brace is a bare symbol; the empty-string test comes
            // first, so value[value.Length - 1] is never read on empty input.
            if (value == "" || (value.IndexOf('@') < 0 && value[value.Length - 1] != '}'))
            {
                NameSpace = null;
                DataProvider = null;
                m_Symbol = value;
            }
            else
            {
                string[] arr = value.Split(new char[] { '@' });

                if (value[value.Length - 1] == '}')
                {
                    // Takes a trailing "{...}" with no inner '}' off the last segment:
                    // "ibm@q@feed{x}" yields context "{x}", namespace "q" and provider "feed".
                    Match match = Regex.Match(arr[arr.Length - 1], "\\{[^\\}]+\\}$");
                    if (match.Success)
                    {
                        var contextStr = match.Value;
                        var sym = arr[arr.Length - 1].Substring(0, match.Index).Trim();
                        Context = new Context(contextStr);
                        arr[arr.Length - 1] = sym;
                    }
                }

                // Segments past the third are ignored, and the namespace is not lowercased on this
                // path.
                NameSpace = arr.Length > 1 ? arr[1] : null;
                DataProvider = arr.Length > 2 ? arr[2] : null;
                m_Symbol = arr[0];
            }
        }

        public string GetContextString() {
            if (Context == null)
                return null;
            return Context.ToString();
        }


        public override int GetHashCode() {
            if (m_HashCode == 0)
                m_HashCode = FullSymbol.GetHashCode();
            return m_HashCode;
        }

        public override bool Equals(object obj) {
            Field arg = obj as Field;
            if (arg == null)
                return false;
            // string.Compare is case-sensitive, so fields whose namespace or provider differ only
            // in case are unequal.
            if (string.Compare(FullSymbol, arg.FullSymbol) != 0)
                return false;
            return true;
        }

        public override string ToString() {
            return FullSymbol.ToString();
        }

        public static bool IsValidNamspace(string ns) {
            if (string.IsNullOrEmpty(ns))
                return true;
            // Must start with an ASCII letter followed by letters, digits, '!', '_' or '$'; null
            // or empty is valid and means no namespace.
            return Regex.IsMatch(ns, "^[a-zA-Z][A-Za-z!_\\d$]*$");
        }
    }
}
