/*
 * Serves fixed sample data through the ICoreBase members: field descriptions, five items with
 * name, last and change values, one chain of three items, and the items of account "1". Every
 * value sits in one dictionary keyed by item symbol, "|" and field symbol, so AddItem writes
 * through Set and GetData reads back the same key. AddChain looks its members up in m_Items, so
 * they must be added before the chain.
 */
namespace ClusterQuery
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Lanralin.Core;

	/// <summary>
	/// A small in-memory data source: items with field values, chains, and the items of accounts
	/// </summary>
	public class MemoryCore : ICoreBase
	{
		/// <summary>
		/// Keyed "item|field", e.g. "aaa|last" holds 50.0 after the constructor runs.
		/// </summary>
		private readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
		private readonly Dictionary<string, FieldInfo> m_Fields = new Dictionary<string, FieldInfo>();
		/// <summary>
		/// Holds plain items and chain nodes together; GetCoreChain tells them apart with a cast.
		/// </summary>
		private readonly Dictionary<string, ItemInfo> m_Items = new Dictionary<string, ItemInfo>();
		/// <summary>
		/// Account id to its items, found through the "account" entry of a Context.
		/// </summary>
		private readonly Dictionary<string, List<Item>> m_Accounts = new Dictionary<string, List<Item>>();

		public MemoryCore()
		{
			AddField(new FieldInfo("name", null, "Name", null, "mem", typeof(string), Formatter.DefaultString));
			AddField(new FieldInfo("last", null, "Last", null, "mem", typeof(double), Formatter.DefaultNumber));
			AddField(new FieldInfo("chg", null, "Change", null, "mem", typeof(double), Formatter.DefaultPercent));
			AddItem("aaa", "Alpha", 50.0, 0.015);
			AddItem("bbb", "Beta", 75.5, -0.005);
			AddItem("ccc", "Gamma", 120.0, 0.03);
			AddItem("ddd", "Delta", 65.0, 0.0025);
			AddItem("eee", "Epsilon", 12.25, -0.02);
			// The three members must already be in m_Items, or the lookup in AddChain throws
			// KeyNotFoundException.
			AddChain("ta", "TA Index", "ccc", "ddd", "bbb");
			m_Accounts["1"] = new List<Item> { new Item("aaa"), new Item("eee") };
		}

		public void AddField(FieldInfo field)
		{
			m_Fields[field.Symbol] = field;
		}

		public void AddItem(string symbol, string name, double last, double chg)
		{
			// Adding a symbol again replaces its ItemInfo and overwrites its three values.
			m_Items[symbol] = new ItemInfo(symbol, name);
			Set(symbol, "name", name);
			Set(symbol, "last", last);
			Set(symbol, "chg", chg);
		}

		public void AddChain(string symbol, string name, params string[] items)
		{
			// Members are resolved now, so Content holds the ItemInfo objects present at this
			// moment; an unknown member throws and nothing is stored.
			m_Items[symbol] = new ChainNode(symbol, name) { Content = items.Select(i => m_Items[i]).ToArray() };
		}

		public void Set(string item, string field, object value)
		{
			m_Values[item + "|" + field] = value;
		}

		public LanralinCoreStatus CoreStatus()
		{
			return LanralinCoreStatus.Ready;
		}

		public object GetData(string userId, string itemid, string fieldid, string contextid = null)
		{
			object value;
			// A missing key gives CoreResult.NotAvailable rather than null, e.g. item "aaa" with
			// field "vol".
			return m_Values.TryGetValue(new Item(itemid).Symbol + "|" + new Field(fieldid).Symbol, out value) ? value : CoreResult.NotAvailable;
		}

		public object GetData(string userId, Item item, Field field, Context context = null)
		{
			// The context is dropped and the symbols go through the string overload.
			return GetData(userId, item.Symbol, field.Symbol);
		}

		public ChainNode GetCoreChain(string symbol)
		{
			ItemInfo chain;
			m_Items.TryGetValue(symbol, out chain);
			// Null both for an unknown symbol and for a plain item: "aaa" gives null, "ta" gives
			// the chain.
			return chain as ChainNode;
		}

		public FieldInfo GetFieldInfo(string field, string user = "")
		{
			FieldInfo fi;
			m_Fields.TryGetValue(new Field(field).Symbol, out fi);
			return fi;
		}

		public ItemInfo GetItemInfo(string symbol, string user = "")
		{
			ItemInfo ii;
			m_Items.TryGetValue(symbol, out ii);
			return ii;
		}

		public List<Item> GetAccountItems(string userId, Context context)
		{
			List<Item> items;
			// A missing account entry is looked up as "", which has no entry, so the result is
			// null; only "1" yields items.
			return m_Accounts.TryGetValue(context["account"] ?? "", out items) ? items : null;
		}

		// the account's items under a header of the account
		public List<Item> GetContextItems(string sid, Context context, bool headers = true)
		{
			var items = new List<Item>();
			var account = GetAccountItems(sid, context);
			if (account == null)
			{
				// An empty list, not null, when the context has no known account.
				return items;
			}
			if (headers)
			{
				// The header comes first, e.g. "Account 1" followed by aaa and eee.
				items.Add(new ItemHeader("Account " + context["account"], "account"));
			}
			items.AddRange(account);
			return items;
		}

		public bool ClientOnly
		{
			get { return false; }
		}

		public string Options { get; set; }
	}
}
