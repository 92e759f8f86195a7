/*
 * Base class for value-like objects identified by one symbol string, with equality and hash code
 * taken from that string. The protected constructor normalizes the symbol: it lower-cases it and
 * strips a leading prefix. The Symbol setter, used by deserialization, stores its value without
 * that normalization.
 */
using System;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public class CoreStringObject
    {
        /// <summary>
        /// Leading text stripped by RemoveOldStylePrefix.
        /// </summary>
        private const string prefix = "aonline:";

        protected string m_Symbol = string.Empty;
        /// <summary>
        /// Строковой класс с одним полем-содержанием, равенство и хэшкод контролируются по нему.
        /// Для наследников. Автоматически RemoveOldStylePrefix()
        /// </summary>
        /// <param name="symbol">ASCII-содержание, сделанное lower-case</param>
        protected CoreStringObject(string symbol)
        {
            // Null is rejected with a plain Exception; an empty string is allowed and makes
            // IsEmpty true.
            if (symbol == null)
                throw new Exception("CoreStringObject with null symbol is illegal");

            m_Symbol = Ext.FastToLower(symbol);
            RemoveOldStylePrefix();
        }
        /// <summary>
        /// Deserialization
        /// </summary>
        [DataMember]
        public string Symbol
        {
            get{return m_Symbol;}
            set{m_Symbol = value;}
        }
        protected virtual void RemoveOldStylePrefix()
        {
            // Stripped only when the symbol is strictly longer than the prefix, so a symbol
            // consisting of the prefix alone is kept; the first-character test is a cheap check
            // before StartsWith.
            if (m_Symbol != null && m_Symbol.Length > prefix.Length && m_Symbol[0] == prefix[0] && m_Symbol.StartsWith(prefix))
                m_Symbol = m_Symbol.Remove(0, prefix.Length);
        }

        public override bool Equals(object obj)
        {
            CoreStringObject csi = obj as CoreStringObject;
            if (csi == null)
                return false;
            // Compares only Symbol, so two CoreStringObject-derived objects of different types
            // with the same symbol are equal here unless a subclass overrides Equals.
            return Symbol == csi.Symbol;
        }

        public override int GetHashCode()
        {
            return m_Symbol.GetHashCode();
        }
        /// <summary>
        /// Применяется по полному имени
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return m_Symbol;
        }

        public virtual bool IsEmpty
        {
            get
            {
                return string.IsNullOrEmpty(m_Symbol);
            }
        }

    }
}
