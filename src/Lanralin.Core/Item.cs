/*
 * Item identifies a symbol that may also carry a context and a view type, in the text form
 * {context}symbol@view. Setting FullSymbol parses such text into Context, a lower-cased symbol and
 * ViewType. FullSymbol, UniqueSymbol and NoContextSymbol rebuild the text with or without the view
 * and context parts. Equality and the cached hash code both use UniqueSymbol, so the view type
 * takes no part, while SameSymbol compares the bare symbol only. ItemInfo adds a name, a type and
 * a chain flag, and ChainNode is an ItemInfo flagged as a chain that holds an array of ItemInfo.
 */
using System;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    #region CoreItems
    /// <summary>
    /// NOT A .NET STRING!!!!!!!!!!!!!!!
    /// always lower case, never anull, can be empty
    /// </summary>
    [DataContract(Namespace = "")]
    public class Item : CoreStringObject
    {
        // WARNING!
        // Если алерты будут генерировать кластера, то создавать это нехорошо - 
        // это должен быть отдельный частный класс!
        // чтобы понять это просто подумайте как реализовать
        // таблицу айтемов-кластеров правильно, без этой таблицы

        [DataMember(IsRequired = false, Name = "ViewType")]
        public string ViewType;
        [DataMember(IsRequired = false, Name = "Context")]
        public Context Context;

        /// <summary>
        /// Checks the raw symbol for '@', which separates the view type in the full form; this
        /// constructor does no context or view parsing.
        /// </summary>
        protected Item(string symbol, string viewType):base(symbol)
        {
            if (symbol.IndexOf('@') != -1)
                throw new Exception("Bad symbol name- cannot contain '@'");
            ViewType = viewType;
        }
        /// <summary>
        /// The base constructor normalizes the whole text; the FullSymbol setter then reparses the
        /// original string and overwrites m_Symbol, so RemoveOldStylePrefix has to run again
        /// afterwards.
        /// </summary>
        public Item(string fullSymbol):base(fullSymbol)
        {
            FullSymbol = fullSymbol;
            RemoveOldStylePrefix();
        }

        [DataMember(Name = "FullSymbol")]
        public string FullSymbol 
        { 
            get 
            {
                return GetFullSymbol(true, true);
            }
            set
            {
                if (value == null)
                {
                    throw new Exception("Item: FullSymbol cannot be null");
                }
                SetFullSymbol(value);
                // Clears the cached hash so the next GetHashCode recomputes it from the new
                // symbol, context and view.
                this.m_HashCode = 0;
            }
        }

        /// <summary>
        /// Full symbol with context (if exists)
        /// </summary>
        public string UniqueSymbol
        {
            // Context and symbol, without the view type.
            get
            {
                return GetFullSymbol(false, true);
            }
        }

        /// <summary>
        /// Symbol with view type
        /// </summary>
        public string NoContextSymbol
        {
            get
            {
                // Symbol and view type, without the context.
                return GetFullSymbol(true, false);
            }
        }

        /// <summary>
        /// For symbol abc, context text C and view v, (true,true) gives {C}abc@v, (false,true)
        /// gives {C}abc and (true,false) gives abc@v; a null or empty ViewType adds nothing.
        /// </summary>
        private string GetFullSymbol(bool withview, bool withcontext)
        {
            if (m_Symbol == null)
            {
                return null;
            }
            string ret = m_Symbol;
            if (withcontext && Context != null)
            {
                ret = "{" + Context.ToString() + "}" + m_Symbol;
            }
            string v = ViewType ?? string.Empty;
            if (withview && v != string.Empty)
            {
                ret = ret + '@' + v;
            }
            return ret;
        }
        /// <summary>        
        /// FullSymbol пришел снаружи- выполняет первоначальный анализ
        /// </summary>
        /// <param name="fs"></param>
        private void SetFullSymbol(string fs)
        {
            // Context is reset first, so text without a leading {...} clears any earlier context.
            Context = null;
            if (fs == "")
            {
                ViewType = null;
                m_Symbol = fs;
                return;
            }
            // попробуем найти контекст
            if (fs[0] == '{' && fs == (rx)@"^\{[^\}]+\}")
            {
                string c = rx.D0;
                fs = rx.Post;
                Context = new Context(c);
            }
            if (fs.IndexOf('@') < 0)
            {
                ViewType = null;
                m_Symbol = Ext.FastToLower(fs);
                return;
            }
            // Only the first two '@' pieces are used: "abc@v@x" gives symbol abc and view v, and
            // "abc@" gives an empty view that GetFullSymbol leaves out. The symbol is lower-cased
            // but ViewType keeps its case.
            string[] sa = fs.Split('@');
            ViewType = sa.Length > 1 ? sa[1] : null;
            m_Symbol = Ext.FastToLower(sa[0]);
        }

        public string GetContextString()
        {
            if (Context == null)
                return null;
            return Context.ToString();
        }

        /// <summary>
        /// Shared empty item with no view and no context.
        /// </summary>
        static public readonly Item Empty = new Item(string.Empty);

        /// <summary>
        /// Если нужно сравнить два итемчика вообще без учета типов
        /// </summary>
        public bool SameSymbol(object obj)
        {
            // Ignores view and context: "{C}abc@v" and "abc" give the same result here.
            Item i1 = obj as Item; // !!!
            if (i1 == null)
                return false;
            if (string.Compare(Symbol, i1.Symbol) != 0)
                return false;
            return true;
        }

        /// <summary>
        /// 0 means not yet computed, so an item whose real hash is 0 recomputes it on every call.
        /// </summary>
        int m_HashCode = 0;


        public override int GetHashCode()
        {
            // Only the FullSymbol setter clears the cache; direct writes to the ViewType or
            // Context fields after hashing do not.
            if (m_HashCode == 0)
            {
                m_HashCode = UniqueSymbol.GetHashCode();
            }
            return m_HashCode;
        }

        public override bool Equals(object obj)
        {
            Item i1 = obj as Item; // !!!
            if (i1 == null)
                return false;
            // поскольку состав меняться не может, то сравнение ХХХ должно быть безопасным
            if (string.Compare(UniqueSymbol, i1.UniqueSymbol) != 0)
                return false;
            return true;
        }

        public override string ToString()
        {
            // Includes both context and view, unlike the value used for equality.
            return FullSymbol.ToString();
        }
    }

    [DataContract(Namespace = "", IsReference=false)]
    public class ItemInfo : Item
    {
        [DataMember(IsRequired = false, Name = "Name")]
        public string Name;
        [DataMember(IsRequired = false)]
        public ItemType ItemType;
        [DataMember(IsRequired = false, Name = "IsChain")]
        public bool IsChain;

        static public readonly ItemInfo Empty = new ItemInfo(string.Empty, string.Empty, ItemType.None);

        /// <summary>
        /// Конструктор только для хранимого айтема
        /// </summary>
        public ItemInfo(string symbol, string name)
            : this(symbol, name, ItemType.None )            
        {
        }

        /// <summary>
        /// base(symbol) is the parsing constructor, so symbol may carry a context and a view type.
        /// </summary>
        public ItemInfo(string symbol, string name, ItemType type)
            : base(symbol)
        {
            Name = name;
            ItemType = type;
            IsChain = false;
        }

        /// <summary>
        /// Passing FullSymbol reparses context and view; IsChain is copied afterwards because the
        /// chained constructor sets it to false.
        /// </summary>
        public ItemInfo(ItemInfo ii)
            : this(ii.FullSymbol, ii.Name, ii.ItemType)
        {
            IsChain = ii.IsChain;
        }

        /// <summary>
        /// it.Symbol carries neither context nor view; the view is copied back from it, the context
        /// is not.
        /// </summary>
        public ItemInfo(Item it)
            : this(it.Symbol, string.Empty)
        {
            ViewType = it.ViewType;
        }

        public override bool Equals(object obj)
        {
            // The argument must itself be an ItemInfo; then only Item's UniqueSymbol comparison
            // applies, and Name, ItemType and IsChain are not compared.
            ItemInfo ii = obj as ItemInfo;
            if (ii == null)
                return false;
            return base.Equals(obj);
        }
    }

    /// <summary>
    /// Must be in directory
    /// для хранимого айтема можно считать что base.Name - Name in NI, symbol must be legal aonline symbol
    /// </summary>
    [DataContract(Namespace = "")]
    public class ChainNode : ItemInfo
    {
        public ChainNode(string symbol, string name)
            : base(symbol, name, ItemType.None)
        {
            // Set after the base constructor, which resets IsChain to false.
            IsChain = true;
        }
        /// <summary>
        /// Not set by the constructor, so it stays null until assigned or deserialized.
        /// </summary>
        [DataMember]
        public ItemInfo[] Content;
    }
    #endregion
}
