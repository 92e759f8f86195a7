/*
 * Extends Field with display and typing metadata: name, header, source, formatter, data type,
 * width, alignment, aggregation and editability. Most constructors chain down to one of two full
 * constructors. One parses a full symbol and the other takes the symbol and namespace separately,
 * and both fill defaults such as the header from the name and the internal id from the symbol.
 * Lighter constructors leave type and formatter unset for SetMissingProps to infer later, and
 * CanConvertFrom triggers that inference on demand. FieldChain marks a field that groups other
 * FieldInfo entries in Content.
 */
namespace Lanralin.Core {
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "")]
    public class FieldInfo : Field, System.ICloneable {
        /// <summary>
        /// Built through the symbol-and-namespace path with an empty symbol, the string type and a
        /// formatter with no format string.
        /// </summary>
        public static readonly FieldInfo Empty = new FieldInfo("", null, null, null, null, typeof(string), new Formatter());

        [DataMember]
        public bool IsInternal;

        [DataMember]
        public bool IsEditable;

        [DataMember]
        public string Name;

        [DataMember]
        public string Source;

        [DataMember]
        public string Header;

        [DataMember]
        public Formatter Formatter;

        [DataMember]
        public bool RightToLeft;

        [DataMember]
        public bool IsChain = false;
        
        [DataMember]
        public AggFunc AggFunc;
        [DataMember]
        public Field WavgField;
        
        /// <summary>
        /// Holds the type name kept in step with m_DataType; only the string form is a data member,
        /// so the type is rebuilt through the DataTypeString setter on deserialisation.
        /// </summary>
        private string m_DataTypeString;

        private System.Type m_DataType;

        [DataMember]
        public Stance Stance;

        [DataMember]
        public string InternalId;

        [DataMember]
        public int Width;
        
        /// <summary>
        /// Copies through the full-symbol constructor, so namespace, provider and context are
        /// re-parsed from text; the copy shares the same Formatter and WavgField objects as the
        /// source.
        /// </summary>
        public FieldInfo(FieldInfo fi) :
                this(fi.FullSymbol, fi.Name, fi.Header, fi.Source, fi.DataType, fi.Formatter, fi.InternalId, fi.IsInternal, fi.IsEditable, fi.Width, fi.Stance, fi.RightToLeft, fi.Align, fi.AggFunc,fi.WavgField, fi.IsChain)
        {
        }

        public FieldInfo(string symbol, string nameSpace, string name, string header, string source, System.Type datatype, Formatter formatter) : 
                this(symbol, nameSpace, name, header, source, datatype, formatter, null, false)
        {
        }

        public FieldInfo(string symbol, string nameSpace, string name, string header, string source, System.Type datatype, Formatter formatter, string internalId, bool isInternal) :
                this(symbol, nameSpace, name, header, source, datatype, formatter, internalId, isInternal, false, 0)
        {
        }

        /// <summary>
        /// Supplies the remaining defaults: a new Stance, left-to-right, right alignment, no
        /// aggregation, no weighted-average field and not a chain.
        /// </summary>
        protected FieldInfo(string symbol, string nameSpace, string name, string header, string source, System.Type datatype, Formatter formatter, string internalId, bool isInternal, bool isEditable, int width):
            this(symbol, nameSpace, name, header, source, datatype, formatter, internalId, isInternal, isEditable, width, new Stance(), false, FieldAlignment.Right, AggFunc.none, null, false)
        {
        }

        /// <summary>
        /// The initializer runs for every constructor, so the lighter constructors that never set
        /// Align still get Right.
        /// </summary>
        [DataMember]
        public FieldAlignment Align = FieldAlignment.Right;

        protected FieldInfo(string fullSymbol, string name, string header, string source, System.Type datatype, Formatter formatter, string internalId, bool isInternal, bool isEditable, int width, Stance stance, bool rtl, FieldAlignment align,
            AggFunc agg, Field wavg,bool isChain)
            : base(fullSymbol) {
            IsInternal = isInternal;
            Name = name;
            Source = source;
            DataType = datatype;
            Formatter = formatter;
            // An empty internal id falls back to Symbol, and an empty header falls back to the
            // display name.
            if (string.IsNullOrEmpty(internalId))
                InternalId = Symbol;
            else
                InternalId = internalId;
            Width = width;
            Header = header;
            if (string.IsNullOrEmpty(header))
                Header = name;
            IsEditable = isEditable;
            Stance = stance;
            RightToLeft = rtl;
            Align = align;
            AggFunc = agg;
            WavgField = wavg;
            IsChain = isChain;
        }

        protected FieldInfo(string symbol, string nameSpace, string name, string header, string source,
            System.Type datatype, Formatter formatter, string internalId, bool isInternal, bool isEditable,
            int width, Stance stance, bool rtl, FieldAlignment align,
            AggFunc agg, Field wavg, bool isChain)
            : base(symbol, nameSpace) {
            IsInternal = isInternal;
            Name = name;
            Source = source;
            DataType = datatype;
            Formatter = formatter;
            if (string.IsNullOrEmpty(internalId))
                InternalId = symbol;
            else
                InternalId = internalId;
            Width = width;
            Header = header;
            if (string.IsNullOrEmpty(header))
                Header = name;
            IsEditable = isEditable;
            Stance = stance;
            RightToLeft = rtl;
            Align = align;
            AggFunc = agg;
            WavgField = wavg;
            IsChain = isChain;
        }

        public FieldInfo(string fullSymbol, string name) :
            this(fullSymbol, name, null) {
        }

        public FieldInfo(string fullSymbol, string name, string source) :
            this(fullSymbol, name, source, null) {
        }

        /// <summary>
        /// Sets only name, source and header: data type, formatter, stance and internal id stay
        /// null, and Header is not defaulted to the name; SetMissingProps fills name, type and
        /// formatter when it is called.
        /// </summary>
        public FieldInfo(string fullSymbol, string name, string source, string header)
            : base(fullSymbol)
        {
            Name = name;
            Source = source;
            Header = header;
        }

        public override string ToString() {
            return FullSymbol.ToString();
        }

        [DataMember]
        public string DataTypeString {
            get {
                return m_DataTypeString;
            }
            // Equal values return early, so resolution runs only on change. Type.GetType returns
            // null for an unknown name, which leaves the string set and the type null; a null
            // value makes GetType throw, which resets the string to empty.
            set {
                if (m_DataTypeString == value)
                    return;
                m_DataTypeString = value;
                try {
                    m_DataType = System.Type.GetType(m_DataTypeString);
                }
                catch {
                    m_DataTypeString = "";
                    m_DataType = null;
                }
            }
        }

        public System.Type DataType
        {
            get
            {
                return m_DataType;
            }
            // Keeps DataTypeString in step through Type.ToString, so typeof(double) becomes
            // "System.Double"; null gives an empty string.
            set
            {
                if (m_DataType == value)
                    return;
                m_DataType = value;
                if (m_DataType == null)
                {
                    m_DataTypeString = "";
                }
                else
                {
                    m_DataTypeString = m_DataType.ToString();
                }
            }
        }

        public System.Drawing.StringAlignment StringAlign {
            get {
                // Left and Right map to Near and Far in left-to-right layout and swap when
                // RightToLeft is set; Center ignores direction, and any other enum value throws.
                switch (Align) {
                    case FieldAlignment.Center:
                        return System.Drawing.StringAlignment.Center;
                    case FieldAlignment.Left:
                        if (!RightToLeft)
                            return System.Drawing.StringAlignment.Near;
                        return System.Drawing.StringAlignment.Far;
                    case FieldAlignment.Right:
                        if (!RightToLeft)
                            return System.Drawing.StringAlignment.Far;
                        return System.Drawing.StringAlignment.Near;
                    default:
                        throw new AceException("unexpected field alignment {0}", Align);
                }
            }
        }

        /// <summary>
        /// Fills gaps in order. The name comes from Symbol, then the data type from the formatter
        /// ("dd-MM-yyyy" gives DateTime) or double when there is no format string, and then a
        /// default formatter for that type, so a double field gets DefaultNumber.
        /// </summary>
        public virtual void SetMissingProps() {
            if (string.IsNullOrEmpty(Name))
                Name = Symbol;
            if (DataType == null) {
                if (Formatter == null || Formatter.FormatString == null)
                    DataType = typeof(double);
                else
                    DataType = Formatter.GetDataType();
            }
            if (Formatter == null)
                Formatter = Core.Formatter.GetDefault(DataType);
        }

        /// <summary>
        /// Null is always accepted. A missing type triggers SetMissingProps, which can also change
        /// Name and Formatter. An exact runtime type match succeeds without conversion, and any
        /// other value is tested with a trial conversion by Misc.TryCangeType.
        /// </summary>
        public bool CanConvertFrom(object val) {
            if (val == null)
                return true;
            if (m_DataType == null) {
                SetMissingProps();
                if (m_DataType == null)
                    return true;
            }
            System.Type srcType = val.GetType();
            if (m_DataType == srcType)
                return true;

            object result;
            return Lanralin.Misc.Misc.TryCangeType(val, m_DataType, out result);
        }

        /// <summary>
        /// Two fields conflict when their full symbols match or when their names match ignoring
        /// case under the current culture.
        /// </summary>
        public bool Conflicts(FieldInfo field) {
            if (base.Equals(field))
                return true;
            return string.Compare(field.Name, Name, true) == 0;
        }

        /// <summary>
        /// Starts from Field's full-symbol equality and then compares the metadata; Name ignores
        /// case while Header and InternalId do not, and Source, IsEditable and IsChain are not
        /// compared.
        /// </summary>
        public override bool Equals(object obj) {
            if (!base.Equals(obj))
                return false;
            FieldInfo arg = obj as FieldInfo;
            if (arg == null)
                return false;
            if (IsInternal != arg.IsInternal)
                return false;
            if ((DataType == null && arg.DataType != null) || (DataType != null && !DataType.Equals(arg.DataType)))
                return false;
            if ((Formatter == null && arg.Formatter != null) || (Formatter != null && !Formatter.Equals(arg.Formatter)))
                return false;
            if (string.Compare(Name, arg.Name, true) != 0)
                return false;
            if (string.Compare(Header, arg.Header) != 0)
                return false;
            if (string.Compare(InternalId, arg.InternalId) != 0)
                return false;
            if ((Stance == null && arg.Stance != null) || (Stance != null && !Stance.Equals(arg.Stance)))
                return false;
            if (Width != arg.Width)
                return false;
            if (RightToLeft != arg.RightToLeft)
                return false;
            if (Align != arg.Align)
                return false;
            if (AggFunc != arg.AggFunc)
                return false;
            // The static object.Equals handles one or both fields being null before it calls
            // Field.Equals.
            if (!Equals(WavgField, arg.WavgField))
                return false;
            return true;
        }

        /// <summary>
        /// XORs the hashes of the same members that Equals checks; Name uses a case-insensitive
        /// current-culture hash, so names equal apart from case hash alike.
        /// </summary>
        public override int GetHashCode() {
            int ret = base.GetHashCode();
            ret ^= IsInternal.GetHashCode();
            if (DataType != null)
                ret ^= DataType.GetHashCode();
            if (Formatter != null)
                ret ^= Formatter.GetHashCode();
            if (Name != null)
                ret ^= System.StringComparer.CurrentCultureIgnoreCase.GetHashCode(Name);
            if (Header != null)
                ret ^= Header.GetHashCode();
            if (InternalId != null)
                ret ^= InternalId.GetHashCode();
            if (Stance != null)
                ret ^= Stance.GetHashCode();
            ret ^= RightToLeft.GetHashCode();
            ret ^= Align.GetHashCode();
            ret ^= Width.GetHashCode();
            ret ^= AggFunc.GetHashCode();
            if (WavgField != null)
                ret ^= WavgField.GetHashCode();
            return ret;
        }


        /// <summary>
        /// Always returns a plain FieldInfo, so cloning a FieldChain keeps IsChain but not the
        /// FieldChain type or its Content.
        /// </summary>
        public object Clone() {
            return new FieldInfo(this);
        }
    }

    [DataContract(Namespace = "")]
    public class FieldChain : FieldInfo
    {
        [DataMember]
        public FieldInfo[] Content;

        public FieldChain(string symbol, string caption) :
            this(symbol, caption, null)
        {
        }

        /// <summary>
        /// Takes the full-symbol path with the caption as Name and sets IsChain; Content stays null
        /// until it is assigned.
        /// </summary>
        public FieldChain(string symbol, string caption, string source) :
            base(symbol, caption, source)
        {
            IsChain = true;
        }
    }

    public class FieldChainList : List<FieldChain>
    {
    }
}
