/*
 * Wraps a LanralinFormat engine built from a format string and uses it to render values and parse
 * numbers. Setting FormatString rebuilds the engine, except for null and the link formats "url"
 * and "exturl"; these leave no engine, so values fall back to their own ToString. Static defaults
 * cover numbers, percentages, integers, dates and plain text, and GetDataType guesses a value type
 * from the first character of a format.
 */
namespace Lanralin.Core {
    using System.Runtime.Serialization;
    using System.Text.RegularExpressions;

    [DataContract(Namespace = "")]
    public class Formatter {
        /// <summary>
        /// These defaults are shared mutable instances that GetDefault and TryParseOldFormatter
        /// hand out, so changing the FormatString of one affects every holder.
        /// </summary>
        public static Formatter DefaultNumber = new Formatter("#,0.##;-#,0.##;#");
        public static Formatter DefaultPercent = new Formatter("+0.00%;-0.00%;#");
        public static Formatter DefaultInteger = new Formatter("#,###");
        public static Formatter DefaultDate = new Formatter("dd-MM-yyyy");
        public static Formatter DefaultString = new Formatter("");
        private LanralinFormat m_Formatter;
        private string m_FormatString;

        public Formatter() {
        }

        public Formatter(string fmt) {
            FormatString = fmt;
        }

        [DataMember]
        public string FormatString
        {
            get
            {
                return m_FormatString;
            }
            set
            {
                m_FormatString = value;
                if (value == null || IsExt(value))
                {
                    m_Formatter = null;
                    return;
                }
                // The stored string keeps '9' but the engine receives '#', so "999.99" builds
                // "###.##"; Equals and ToString see the stored form.
                string frmt = value.Replace('9', '#');
                m_Formatter = new LanralinFormat(frmt);
            }
        }

        public static bool IsExt(string fmt)
        {
            // Matches only the whole string "url" or "exturl" in any case; IsLink below also
            // accepts any string that merely ends in "url".
            return fmt != null && Regex.IsMatch(fmt, "^(ext)?url$", RegexOptions.IgnoreCase);
        }

        public bool IsLink {
            get {
                return FormatString != null && Regex.IsMatch(FormatString, "url$", RegexOptions.IgnoreCase);
            }
        }

        /// <summary>
        /// Empty input succeeds with a null formatter. Otherwise lowercase prefixes are tried in
        /// order, so "Percent2" yields DefaultPercent, and an unknown name fails with null.
        /// </summary>
        public static bool TryParseOldFormatter(string str, out Formatter fmt) {
            fmt = null;
            if (string.IsNullOrEmpty(str))
                return true;
            string lstr = str.ToLower();
            if (lstr.StartsWith("number")) {
                fmt = DefaultNumber;
                return true;
            }
            if (lstr.StartsWith("percent")) {
                fmt = DefaultPercent;
                return true;
            }
            if (lstr.StartsWith("numberwithsymbol")) {
                fmt = DefaultNumber;
                return true;
            }
            if (lstr.StartsWith("integer")) {
                fmt = DefaultInteger;
                return true;
            }
            if (lstr.StartsWith("datetime")) {
                fmt = DefaultDate;
                return true;
            }
            if (lstr.StartsWith("general")) {
                fmt = DefaultString;
                return true;
            }
            return false;
        }

        public static Formatter GetDefault(System.Type t) {
            if (t == null)
                throw new System.ArgumentNullException();
            // Matches on the full type name; any other type gets a fresh formatter whose null
            // format string means plain ToString output.
            string dataType = t.ToString();
            switch (dataType) {
                case "System.Single":
                case "System.Double":
                case "System.Decimal":
                    return DefaultNumber;
                case "System.Int32":
                    return DefaultInteger;
                case "System.DateTime":
                    return DefaultDate;
                default:
                    return new Formatter();
            }
        }

        public System.Type GetDataType() {
            if (FormatString == null)
                return null;
            if (FormatString == string.Empty)
                return typeof(string);
            if (IsExt(FormatString))
                return typeof(string);
            string lfmt = FormatString.ToLower();
            // Only the first character decides: "dd-MM-yyyy" or "hh:mm" give DateTime, and "#,###"
            // gives double.
            switch (lfmt[0])
            {
                case 'd':
                case 'y':
                case 'h':
                case 't':
                case 'm':
                    return typeof(System.DateTime);
                default:
                    return typeof(double);
            }
        }

        public override string ToString() {
            return FormatString;
        }

        public string ToString(object v, System.Type type, int width) {
            // Order matters: null becomes the not-available error, errors print their own text
            // before any formatting, and NaN prints as "NaN" instead of reaching the engine.
            if (v == null)
                v = CoreResult.NotAvailable;
            if (v is CoreError)
                return v.ToString();
            if (v is double && double.IsNaN((double)v))
                return "NaN";
            if (m_Formatter == null || m_FormatString == null || IsExt(FormatString))
                return v.ToString();
            // A width of zero means unlimited and is passed on as int.MaxValue.
            if (width == 0)
                width = int.MaxValue;
            return m_Formatter.ApplyTo(width, v);
        }

        public bool TryParse(string sval, out double f) {
            // f stays NaN when parsing cannot run because there is no engine.
            f = double.NaN;
            if (m_Formatter == null)
                return false;
            return m_Formatter.TryParse(sval, ref f);
        }

        /// <summary>
        /// Only FormatString is compared, ordinally, so two formatters with the same text are
        /// equal; GetHashCode follows the same rule.
        /// </summary>
        public override bool Equals(object obj) {
            Formatter arg = obj as Formatter;
            if (arg == null)
                return false;
            if (FormatString == null && arg.FormatString == null)
                return true;
            if (FormatString != null && FormatString.Equals(arg.FormatString))
                return true;
            return false;
        }

        public override int GetHashCode() {
            int ret = 0;
            if (FormatString != null)
                ret = FormatString.GetHashCode();
            return ret;
        }

    }

}
