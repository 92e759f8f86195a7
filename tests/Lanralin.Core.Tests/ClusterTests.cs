/*
 * Checks Cluster, which parses a query with SELECT, FROM, WHERE, TOP/BOTTOM, SORTBY, CONTEXT,
 * HEADERS and COLLECT sections against an in-memory core. It expands FROM into item and header
 * rows, then runs filter, aggregate and collapse steps before result rows are read. Edits made
 * through calls are written back into Query, and Query parses back to an equal cluster.
 */
namespace Lanralin.Core.Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using ClusterQuery;
	using Xunit;

	public class ClusterTests
	{
		/// <summary>
		/// An instance field rather than a static one: xUnit builds a new test class instance for
		/// each test, so the Set and AddChain calls of one test don't reach another.
		/// </summary>
		readonly MemoryCore m_Core = new MemoryCore();

		Cluster Parse(string query)
		{
			var cluster = new Cluster(m_Core);
			cluster.Parse(query);
			return cluster;
		}

		static string Symbols(System.Collections.Generic.IEnumerable<ClusterElement> elements)
		{
			return string.Join(" ", elements.Select(e => e.Symbol));
		}

		string Expand(string query)
		{
			return Symbols(Parse(query).GetAllItems());
		}

		string Result(string query)
		{
			Cluster cluster = Parse(query);
			cluster.DoFilter();
			cluster.DoCollapse();
			// Runs filter before collapse; the closing total row only shows after collapse, which
			// is why Expand never lists it.
			return Symbols(cluster.GetResultItems());
		}

		[Fact]
		public void QueryBuiltByCallsIsWrittenAndParsedBack()
		{
			var built = new Cluster(m_Core);
			built.Add(new Item("aaa"));
			built.Add(m_Core.GetItemInfo("ta"));
			built.Remove(new Item("bbb"));
			var price = new FieldInfo(m_Core.GetFieldInfo("last")) { Formatter = new Formatter("0.0"), Width = 12, AggFunc = AggFunc.sum, Header = "Px" };
			var change = new FieldInfo(m_Core.GetFieldInfo("chg")) { AggFunc = AggFunc.wavg, WavgField = new Field("last") };
			built.SetColumns(new FieldInfoList { m_Core.GetFieldInfo("name"), price, change });
			built.Filter = Cluster.ParseWhere(new FCLexer("not last > 5 and name like \"a\""));
			built.SortFields.Add("last-");
			built.SortFields.Add("name");
			built.Context = new Context("account:1");
			built.HeadersOption.Add("footer");

			foreach (var top in new[] { Cluster.TopOperator.Top, Cluster.TopOperator.Bottom, Cluster.TopOperator.Middle })
			{
				built.SetTop(top, 2, "last");
				// Each TOP, BOTTOM and MIDDLE variant must survive being written to Query and
				// parsed again, keeping the same items and the same columns with their format,
				// width, aggregate and header.
				Cluster parsed = Parse(built.Query);
				Assert.True(built.SameItems(parsed), built.Query);
				Assert.Equal(built.Columns, parsed.Columns);
			}
			Assert.Contains("COLLECT ON last", Parse("FROM aaa COLLECT ON last").ToString());

			// Each section may appear only once, and GROUPBY, an unknown field and TOP 0 are
			// rejected too, all with AceException.
			foreach (string bad in new[] { "FROM aaa FROM bbb", "SELECT name SELECT last FROM aaa", "FROM aaa WHERE last > 1 WHERE last > 2",
				"FROM aaa TOP 1 last BOTTOM 1 last", "FROM aaa SORTBY last SORTBY name", "FROM aaa CONTEXT 'a:1' CONTEXT 'a:2'",
				"FROM aaa HEADERS none HEADERS footer", "FROM aaa COLLECT COLLECT", "FROM aaa GROUPBY last", "SELECT nosuch FROM aaa", "FROM aaa TOP 0 last" })
			{
				Assert.Throws<AceException>(() => Parse(bad));
			}
		}

		[Fact]
		public void FromIsExpanded()
		{
			Assert.Equal("aaa bbb aaa", Expand("FROM aaa + bbb + aaa"));
			// The trailing ! drops repeated items, keeping the first occurrence.
			Assert.Equal("aaa bbb", Expand("FROM aaa + bbb + aaa !"));
			// A chain name expands to its header row followed by its members ccc, ddd and bbb.
			Assert.Equal("1-^ta.1^TA Index ccc ddd bbb", Expand("FROM ta"));
			// With - the item is taken out of the chain, with & only items also on the right stay,
			// and with < the items bbb and ccc end up last in that order.
			Assert.Equal("1-^ta.1^TA Index ccc ddd", Expand("FROM ta - bbb"));
			Assert.Equal("1-^ta.1^TA Index ccc", Expand("FROM ta & ccc"));
			Assert.Equal("1-^ta.1^TA Index ddd bbb ccc", Expand("FROM ta < bbb ccc"));
			Assert.Equal("1-^ta.1^TA Index ccc ddd bbb aaa", Expand("FROM ta * ccc + aaa"));
			Assert.Equal("aaa 1-^user.1^Mine bbb", Expand("FROM aaa + '1-^user^Mine' + bbb"));
			Assert.Equal("aaa רשימה פרטית bbb", Expand("FROM aaa / bbb"));

			Cluster account = Parse("FROM # CONTEXT 'account:1'");
			// With # and an account context, the account's own header and items are listed, and
			// every row carries that context.
			Assert.Equal("1-^account.1^Account 1 aaa eee", Symbols(account.GetAllItems()));
			Assert.All(account.GetAllItems(), e => Assert.Equal("account:1", e.Context));
			Assert.Equal("1-^ta.1^TA Index", Expand("FROM ta $& CONTEXT 'account:1'"));
			Assert.Equal("bbb 1-^context.1^ניירות בחשבון aaa eee", Expand("FROM bbb $+ CONTEXT 'account:1'"));
		}

		[Fact]
		public void ItemsAreFilteredToppedAndSorted()
		{
			// The ta members hold last 120, 65 and 75.5, with ddd at 65, so last > 70 keeps ccc
			// and bbb; the header row and the closing total row remain.
			Assert.Equal("1-^ta.1^TA Index ccc bbb 0^^סהכ", Result("FROM ta WHERE last > 70"));
			// aaa is at 50 and every ta member is above 60, so only aaa passes and the emptied ta
			// header is dropped.
			Assert.Equal("aaa 0^^סהכ", Result("FROM aaa + ta WHERE last < 60"));
			Assert.Equal("1-^ta.1^TA Index ccc bbb 0^^סהכ", Result("FROM ta TOP 2 last"));
			Assert.Equal("1-^ta.1^TA Index ddd 0^^סהכ", Result("FROM ta BOTTOM 1 last"));
			// With chg at 0.03 for ccc and 0.015 for aaa, DESC gives ccc, aaa, then bbb.
			Assert.Equal("ccc aaa bbb 0^^סהכ", Result("FROM aaa + bbb + ccc SORTBY chg DESC"));

			// CustomSort/sector.ace orders tech, banks, food
			m_Core.Set("aaa", "sector", "food");
			m_Core.Set("bbb", "sector", "tech");
			m_Core.Set("ccc", "sector", "banks");
			Assert.Equal("bbb ccc aaa 0^^סהכ", Result("FROM aaa + bbb + ccc SORTBY sector"));
		}

		[Fact]
		public void AggregatesArePerHeaderAndTotal()
		{
			m_Core.Set("aaa", "vol", 2.0);
			m_Core.Set("ccc", "vol", 1.0);
			m_Core.Set("ddd", "vol", 1.0);
			m_Core.Set("bbb", "vol", 0.0);
			// Each column pairs a field with an aggregate; chg:wavg*vol weights chg by the vol
			// values set above, so bbb with vol 0 adds nothing.
			Cluster cluster = Parse("SELECT last:sum, last:avg, last:count, last:min, last:max, chg:wavg*vol, last:stddev FROM aaa + ta");
			cluster.DoFilter();
			cluster.DoAggregate();
			cluster.DoCollapse();
			// Row 0 is aaa, so row 1 is the ta header, whose stats cover only ta's members; the
			// last row is the grand total over all four items.
			var header = cluster.GetResultItems()[1];
			var total = cluster.GetResultItems().Last();
			double[] ta = { 120, 65, 75.5 };
			double mean = ta.Average();
			// Worked numbers: sum 120 + 65 + 75.5 = 260.5, count is the double 3.0, wavg is
			// (0.03·1 + 0.0025·1 + bbb·0) / 2, and stddev is the population form, the square root
			// of the mean of squares minus the squared mean.
			Assert.Equal(new object[] { 260.5, mean, 3.0, 65.0, 120.0, (0.03 + 0.0025) / 2, Math.Sqrt(ta.Average(v => v * v) - mean * mean) },
				cluster.Columns.Select(fi => cluster.GetStat(header, fi)));
			// The total adds aaa with last 50 and weight 2, giving 310.5 / 4 for the mean, 50 for
			// the min, and (0.03 + 0.0025 + 0.015·2) / 4 for wavg, where 4 is the sum of the
			// weights.
			Assert.Equal(new object[] { 310.5, 310.5 / 4, 4.0, 50.0, 120.0, (0.03 + 0.0025 + 0.015 * 2) / 4 },
				cluster.Columns.Take(6).Select(fi => cluster.GetStat(total, fi)));
			Assert.True(cluster.Done);
		}

		[Fact]
		public void HeadersOptionsShapeTheCollapse()
		{
			// Registers a chain all whose members are the chain ta and the item eee; with HEADERS
			// onelevel only the inner ta header remains.
			m_Core.AddChain("all", "All", "ta", "eee");
			// The same FROM under each option: none drops header rows, footer adds a closing row
			// after ta's members, nototal drops the total, only and onlytotal keep just header and
			// total rows, and empty keeps a header whose members were all filtered out.
			Assert.Equal("aaa 1-^ta.1^TA Index ccc ddd bbb 0^^סהכ", Result("FROM aaa + ta"));
			Assert.Equal("aaa ccc ddd bbb 0^^סהכ", Result("FROM aaa + ta HEADERS none"));
			Assert.Equal("2-^ta.1^TA Index ccc ddd bbb eee", Expand("FROM all HEADERS onelevel"));
			Assert.Equal("aaa 1-^ta.1^TA Index ccc ddd bbb 1^ta.1^סהכ 0^^סהכ", Result("FROM aaa + ta HEADERS footer"));
			Assert.Equal("aaa 1-^ta.1^TA Index ccc ddd bbb", Result("FROM aaa + ta HEADERS nototal"));
			Assert.Equal("1-^ta.1^TA Index 0^^סהכ", Result("FROM aaa + ta HEADERS only"));
			Assert.Equal("0^^סהכ", Result("FROM aaa + ta HEADERS onlytotal"));
			Assert.Equal("aaa 1-^ta.1^TA Index 0^^סהכ", Result("FROM aaa + ta WHERE last < 60 HEADERS empty"));
			// Naming a header in HEADERS hides its members, and the sign in its symbol turns from
			// - to +.
			Assert.Equal("aaa 1+^ta.1^TA Index 0^^סהכ", Result("FROM aaa + ta HEADERS ta.1"));
			Cluster levelZero = Parse("FROM aaa + '0-^user^Mine' + bbb");
			levelZero.DoCollapse();
			Assert.Equal("aaa 0-^user.1^Mine bbb", Symbols(levelZero.GetResultItems()));
		}

		[Fact]
		public void ChangedRowsAreCollected()
		{
			Cluster cluster = Parse("SELECT name, last FROM aaa + bbb COLLECT ON last");
			cluster.DoFilter();
			// The second DoFilter finds no change in last and adds no rows; only the change to bbb
			// below adds a third row.
			cluster.DoFilter();
			Assert.Equal(2, cluster.CollectedRows);
			m_Core.Set("bbb", "last", 80.0);
			cluster.DoFilter();
			Assert.Equal(3, cluster.CollectedRows);
			Assert.Equal("aaa bbb bbb", Symbols(cluster.GetCollectedItems()));
			// GetCollectedData takes a row and a SELECT column index: row 2, column 1 is bbb's new
			// last, and row 3 is past the end, so it yields NotAvailable.
			Assert.Equal(80.0, cluster.GetCollectedData(2, 1));
			Assert.Same(CoreResult.NotAvailable, cluster.GetCollectedData(3, 0));
			Assert.Equal(80.0, cluster.GetLastCollectedValue("bbb", "last"));
			// name isn't in COLLECT ON, so no last value is kept for it.
			Assert.Null(cluster.GetLastCollectedValue("bbb", "name"));

			Cluster sorted = Parse("SELECT name, last FROM aaa + bbb SORTBY last DESC, last DESC COLLECT ON last");
			sorted.DoFilter();
			// Collected rows follow SORTBY, so bbb, whose last is above 60, comes before aaa at
			// 50.
			Assert.Equal("bbb aaa", Symbols(sorted.GetCollectedItems()));
		}

		[Fact]
		public void EditsShowInItemsAndQuery()
		{
			Cluster cluster = Parse("SELECT name FROM aaa + bbb");
			Assert.Equal("aaa bbb", Symbols(cluster.GetAllItems()));
			cluster.Remove(new Item("aaa"));
			Assert.Equal("bbb", Symbols(cluster.GetAllItems()));
			// Removing a listed item rewrites the FROM section, not only the expanded rows.
			Assert.EndsWith("FROM bbb", cluster.Query);

			cluster.Add(new Item("ccc"));
			cluster.InsertItem(new Item("ddd"), 0);
			cluster.AddRange(new[] { new Item("eee") });
			Assert.Equal("ddd bbb ccc eee", Symbols(cluster.GetAllItems()));
			Assert.Equal("ddd bbb ccc eee", Expand(cluster.Query));
			Cluster inserted = Parse("FROM aaa + bbb");
			inserted.GetAllItems();
			Assert.False(inserted.NeedRefresh);
			// The insert at index 1 lands at that spot in the FROM text and raises NeedRefresh; a
			// plain space-separated list stays space-separated when appended to.
			inserted.InsertItem(new Item("ccc"), 1);
			Assert.True(inserted.NeedRefresh);
			Assert.Equal("FROM aaa + ccc + bbb", inserted.Query);
			Cluster simple = Parse("FROM aaa bbb");
			simple.AddRange(new[] { new Item("ccc") });
			Assert.Equal("FROM aaa bbb ccc", simple.Query);

			cluster.Reorder(new[] { new Item("eee"), new Item("ddd") });
			// Reorder moves the named items to the end in the given order, so eee and then ddd
			// follow bbb and ccc.
			Assert.Equal("bbb ccc eee ddd", Symbols(cluster.GetAllItems()));
			Assert.Equal("bbb ccc eee ddd", Expand(cluster.Query));

			cluster.SetTop(Cluster.TopOperator.Top, 1, "last");
			Assert.Contains("TOP 1 last", cluster.Query);
			cluster.SetColumns(new FieldInfoList { m_Core.GetFieldInfo("last") });
			Assert.StartsWith("SELECT last" + Environment.NewLine, cluster.Query);
			cluster.InsertField(0, m_Core.GetFieldInfo("name"));
			Assert.StartsWith("SELECT name , last" + Environment.NewLine, cluster.Query);
			// Index 5 lies past the two columns, so the insert throws rather than appending.
			Assert.Throws<AceException>(() => cluster.InsertField(5, m_Core.GetFieldInfo("last")));

			Cluster inChain = Parse("FROM ta");
			inChain.Remove(new Item("bbb"));
			// A chain member can't be edited out of the chain, so the query subtracts it instead.
			Assert.Equal("FROM ta - bbb", inChain.Query);
			Assert.Equal("1-^ta.1^TA Index ccc ddd", Symbols(inChain.GetAllItems()));

			Cluster user = Parse("FROM ccc + '1-^user^Mine' + aaa + bbb");
			// Passing true removes the header together with the items that follow it, leaving only
			// ccc.
			user.Remove(new ItemHeader(user.GetAllItems()[1].Symbol), true);
			Assert.Equal("FROM ccc", user.Query);
			Assert.Equal("ccc", Symbols(user.GetAllItems()));
			Cluster headed = Parse("FROM aaa + '1-^user^Mine' + bbb");
			headed.Remove(new Item("bbb"));
			// Removing the header's last item drops the emptied header as well.
			Assert.Equal("FROM aaa", headed.Query);
			Cluster subtracted = Parse("FROM aaa - bbb + ccc");
			subtracted.Remove(new Item("aaa"));
			// Removing aaa also drops the - bbb term that followed it.
			Assert.Equal("FROM ccc", subtracted.Query);
			Cluster unique = Parse("FROM aaa + bbb + aaa !");
			unique.Remove(new Item("bbb"));
			Assert.Equal("aaa", Symbols(unique.GetAllItems()));

			Cluster reloaded = Parse("FROM ta");
			reloaded.Remove(new Item("bbb"));
			reloaded.GetAllItems();
			m_Core.AddChain("ta", "TA Index", "aaa", "ddd", "bbb");
			// After the chain changes in the core, Reload expands again, and the earlier - bbb
			// still applies to the new members.
			reloaded.Reload();
			Assert.Equal("1-^ta.1^TA Index aaa ddd", Symbols(reloaded.GetAllItems()));
		}

		[Fact]
		public void ClustersAreJoinedComparedAndCopied()
		{
			Cluster c1 = Parse("SELECT name FROM aaa + bbb WHERE not (last > 60 and chg < 0) SORTBY name HEADERS footer");
			Cluster c2 = Parse("SELECT last FROM ccc + ddd WHERE chg > 0.01 TOP 1 last CONTEXT 'account:1'");
			var first = Cluster.JoinAction.First;
			var second = Cluster.JoinAction.Second;
			var both = Cluster.JoinAction.Combine;

			// As the expected text shows, SELECT, FROM and WHERE are combined (WHERE parts joined
			// with and), TOP is dropped, SORTBY comes from the first cluster and CONTEXT from the
			// second.
			Cluster joined = Cluster.JoinClusters(m_Core, c1, c2, both, both, both, Cluster.JoinAction.None, first, second, both, Cluster.JoinAction.None);
			Assert.Equal("SELECT name , last" + Environment.NewLine + " FROM aaa + bbb + ccc + ddd" + Environment.NewLine + " WHERE not (last > 60 and chg < 0) and chg > 0.01"
				+ Environment.NewLine + " SORTBY name" + Environment.NewLine + " CONTEXT 'account:1'" + Environment.NewLine + " HEADERS footer", joined.Query);
			joined.DoFilter();
			// No collapse ran, so only item rows appear: aaa with chg 0.015 and ccc with chg 0.03
			// pass both conditions, and ddd at 0.0025 does not.
			Assert.Equal("aaa ccc", Symbols(joined.GetResultItems()));

			Cluster firstOnly = Cluster.JoinClusters(m_Core, c1, c2, first, first, first, first, first, first, first, first);
			Assert.True(firstOnly.SameItems(c1));
			Assert.False(firstOnly.SameItems(c2));
			Assert.True(Parse("SELECT name FROM aaa WHERE not last > 5").SameItems(Parse("SELECT name FROM aaa WHERE not last > 5")));

			c1.DoFilter();
			Cluster copy = new Cluster(m_Core);
			copy.CopyItemsFrom(c1);
			// CopyItemsFrom takes c1's filtered result, in which only aaa passed the WHERE.
			Assert.Equal("aaa", Symbols(copy.GetResultItems()));
		}

		[Fact]
		public void ClusterIsLoadedFromAFile()
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(folder);
			string clusterFile = Path.Combine(folder, "c.xml");
			string otherFile = Path.Combine(folder, "o.xml");
			File.WriteAllText(clusterFile, "<Cluster>SELECT name FROM aaa + bbb</Cluster>");
			File.WriteAllText(otherFile, "<Other>FROM aaa</Other>");
			File.WriteAllText(Path.Combine(folder, "bad.xml"), "<Cluster>FROM aaa");
			var cluster = new Cluster(m_Core);
			string message;

			// A missing file and malformed XML both return false, and a well-formed file whose
			// root isn't Cluster gets a message ending in "This file is not a cluster file".
			Assert.True(cluster.LoadFromFile(clusterFile, out message));
			Assert.Equal("aaa bbb", Symbols(cluster.GetAllItems()));
			Assert.False(cluster.LoadFromFile(Path.Combine(folder, "missing.xml"), out message));
			Assert.Equal("Failed to read cluster file", message);
			Assert.False(cluster.LoadFromFile(Path.Combine(folder, "bad.xml"), out message));
			Assert.False(cluster.LoadFromFile(otherFile, out message));
			Assert.EndsWith("This file is not a cluster file", message);
			Directory.Delete(folder, true);
		}
	}
}
