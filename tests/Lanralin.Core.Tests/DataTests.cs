/*
 * Checks the data types passed between the core and its clients: tab-separated bond flow records,
 * JSON round trips of data contracts, the tests on core result markers, list helpers, and the text
 * forms of contexts, items and fields.
 */
namespace Lanralin.Core.Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Runtime.Serialization.Json;
	using Xunit;

	public class DataTests
	{
		/// <summary>
		/// Seventeen tab-separated fields, with dates written as dd-MM-yy HH:mm:ss, so 04-03-24 is
		/// 4 March 2024.
		/// </summary>
		const string OldRecord = "3\t04-03-24 00:00:00\t100\t5\t4\t4.5\t105\t105\t104\t100\t4\t3.5\t4\t104\t104\t103\t1.01";

		[Fact]
		public void BondFlowRecordsAreReadAndWritten()
		{
			var rec = new BondIntegrateFlowRec();
			Assert.True(rec.FromString(OldRecord));
			Assert.Equal(new object[] { 3, new DateTime(2024, 3, 4), 100.0, 104.0, 103.0, 1.01 },
				new object[] { rec.RowNumber, rec.CouponDate, rec.Redemption, rec.RealReceipt, rec.RealReceiptNet, rec.InflationFactor });
			// ToString(true) writes the seventeen-field layout back exactly.
			Assert.Equal(OldRecord, rec.ToString(true));

			// Five more fields, an ex-date and four nominal receipts, are read when present, and
			// plain ToString writes them so a second record can read them back.
			Assert.True(rec.FromString(OldRecord + "\t01-03-24 00:00:00\t1\t2\t3\t4"));
			Assert.Equal(new object[] { new DateTime(2024, 3, 1), 1.0, 2.0, 3.0, 4.0 },
				new object[] { rec.CouponXDate, rec.CouponNominalReceipt, rec.RedemptionNominalReceipt, rec.CouponNominalReceiptNet, rec.RedemptionNominalReceiptNet });
			var again = new BondIntegrateFlowRec();
			Assert.True(again.FromString(rec.ToString()));
			Assert.Equal(rec.ToString(), again.ToString());

			// Sixteen fields, a text where a number belongs, or an ISO-style date each make
			// FromString fail.
			Assert.False(rec.FromString(string.Join("\t", OldRecord.Split('\t').Take(16))));
			Assert.False(rec.FromString(OldRecord.Replace("\t100\t", "\tx\t")));
			Assert.False(rec.FromString(OldRecord.Replace("04-03-24", "2024-03-04")));
		}

		/// <summary>
		/// Writes the value with DataContractJsonSerializer and reads it back from the start of the
		/// same stream, so the copy holds only what the contract serializes.
		/// </summary>
		static T Json<T>(T value)
		{
			var serializer = new DataContractJsonSerializer(typeof(T));
			using (var stream = new MemoryStream())
			{
				serializer.WriteObject(stream, value);
				stream.Position = 0;
				return (T)serializer.ReadObject(stream);
			}
		}

		[Fact]
		public void DataContractsGoThroughJson()
		{
			var hist = new HistDataResponse { ID = "h1" };
			hist.Values.Add(new ChartPointInfo(new DateTime(2024, 3, 4, 10, 0, 0, DateTimeKind.Utc), 101, 100, 102, 99, 5000));
			HistDataResponse histBack = Json(hist);
			Assert.Equal("h1", histBack.ID);
			Assert.Equal(hist.Values, histBack.Values);

			var item = new ItemInfo("{account:1}aaa@table", "Alpha");
			ItemInfo itemBack = Json(item);
			// Braces carry the context and @ the view type, and both survive the trip.
			Assert.Equal(item, itemBack);
			Assert.Equal(new object[] { "table", "Alpha", "1" }, new object[] { itemBack.ViewType, itemBack.Name, itemBack.Context["account"] });

			var field = new FieldInfo("chg", null, "Change", null, "s", typeof(double), Formatter.DefaultPercent);
			FieldInfo fieldBack = Json(field);
			Assert.Equal(field, fieldBack);
			Assert.Equal("+1.23%", fieldBack.Formatter.ToString(0.0123, typeof(double), 0));

			Alert alert = AlertTests.Load(AlertTests.AlertXml);
			Alert alertBack = Json(alert);
			// Only the first seven values are compared, leaving out the eighth, the date read from
			// the FieldValue param.
			Assert.Equal(alert.ParamsList.Take(7).Select(p => p.Value), alertBack.ParamsList.Take(7).Select(p => p.Value));
			Assert.Equal(alert.ActionsList[0].KindName, alertBack.ActionsList[0].KindName);

			var template = new AlertTemplateInfo("Cross", false, "crossed", null, true);
			Assert.Equal(template, Json(template));
			Assert.Equal("System.Double", Json(new LanralinDayScalarResponse { value = "5", Type = typeof(double).ToString() }).Type);
		}

		[Fact]
		public void CoreResultsAreTold()
		{
			// NotAvailable and a text such as "!error!x" count as errors; IsNic accepts the
			// NotInCache object or its text, while IsCoreNotify accepts the notify text but not
			// the object.
			Assert.True(CoreResult.IsCoreError(CoreResult.NotAvailable));
			Assert.True(CoreResult.IsCoreError("!error!x"));
			Assert.False(CoreResult.IsCoreError("x"));
			Assert.True(CoreResult.IsNic(CoreResult.NotInCache));
			Assert.True(CoreResult.IsNic(CoreResult.NotInCache.ToString()));
			Assert.False(CoreResult.IsNic(CoreResult.NotAvailable));
			Assert.True(CoreResult.IsCoreNotify(CoreResult.newTradeDayNotify.ToString()));
			Assert.False(CoreResult.IsCoreNotify(CoreResult.newTradeDayNotify));
			Assert.True(CoreResult.IsCoreNotify(CoreResult.newAocdayDbNotify.ToString()));
		}

		[Fact]
		public void DataListsAreSortedClonedAndConverted()
		{
			var points = new ChartPointInfoList { new ChartPointInfo(new DateTime(2024, 3, 5), 2, 0, 0, 0, 0), new ChartPointInfo(new DateTime(2024, 3, 4), 1, 0, 0, 0, 0) };
			points.SortTime();
			Assert.Equal(new[] { 1.0, 2.0 }, points.Select(p => p.Close));
			// Clone gives a new list whose points are equal to the original's.
			ChartPointInfoList clone = points.Clone();
			Assert.NotSame(points, clone);
			Assert.Equal(points, clone);

			var trades = new TradeInfoExList { new TradeInfoEx(new ItemInfo("aaa", "Alpha"), new DateTime(2024, 3, 4), 10, 1, 2, 0.5, 0.4, 3, false, TradeStage.TRADE, 9.9, 10.1) };
			TradeInfo trade = trades.ToTradeInfoList()[0];
			// The conversion yields plain TradeInfo objects, not the TradeInfoEx subtype, and
			// keeps the rate, trade count and stage.
			Assert.Equal(typeof(TradeInfo), trade.GetType());
			Assert.Equal(new object[] { 10.0, 3, TradeStage.TRADE }, new object[] { trade.Rate, trade.Trades, trade.TradeStage });

			var group = new MsgGroup("g1", new[] { new MsgGroupItem("first"), new MsgGroupItem("second") });
			Assert.Equal(new[] { "first", "second" }, group.ToInfoPage().Lines);
			Assert.Equal("g1", group.ToInfoPage().Id);
			Assert.Equal("first" + Environment.NewLine + "second", group.ToString());

			var func = new SpreadFuncInfo("rtd", new[] { "aaa", "last" }, "c1");
			Assert.Equal(func, new SpreadFuncInfo("rtd", new[] { "aaa", "last" }, "c1"));
			Assert.Equal(func.GetHashCode(), new SpreadFuncInfo("rtd", new[] { "aaa", "last" }, "c1").GetHashCode());
			Assert.NotEqual(func, new SpreadFuncInfo("rtd", new[] { "aaa", "chg" }, "c1"));
			// The third constructor part takes part in equality, so leaving it out gives an
			// unequal value.
			Assert.NotEqual(func, new SpreadFuncInfo("rtd", new[] { "aaa", "last" }));
		}

		[Fact]
		public void ContextsAndSymbolsAreParsed()
		{
			var context = new Context("{a:1, b : 2}");
			// Keys match regardless of case, and spaces around the colon are dropped.
			Assert.Equal(new[] { "1", "2" }, new[] { context["A"], context["b"] });
			// A bare text without a colon is taken as the account value.
			Assert.Equal("acc7", new Context("acc7")["account"]);
			// On a merge the second context wins for shared keys, so b becomes 3.
			Context merged = Context.MergeContexts("a:1,b:2", "b:3");
			Assert.Equal(new Context("a:1,b:3"), merged);
			Assert.Equal(merged, Context.MergeContexts(new Context("a:1,b:2"), new Context("b:3")));
			Assert.Null(Context.MergeContexts((string)null, null));
			var upperKey = new Context("");
			upperKey["A"] = "1";
			// A key set in upper case by index hashes like its lower-case form.
			Assert.Equal(new Context("a:1").GetHashCode(), upperKey.GetHashCode());
			// Setting a key to null removes it, so the context then equals a:1 and hashes the
			// same.
			context["b"] = null;
			Assert.Equal(new object[] { "a:1", null, new Context("a:1") }, new object[] { context.ToString(), context["b"], context });
			Assert.Equal(new Context("a:1").GetHashCode(), context.GetHashCode());

			var item = new Item("{account:1}AAA@table");
			// Symbols are lowercased; FullSymbol keeps both context and view type, UniqueSymbol
			// keeps only the context, and NoContextSymbol keeps only the view type.
			Assert.Equal(new object[] { "aaa", "table", "1", "{account:1}aaa@table", "{account:1}aaa", "aaa@table" },
				new object[] { item.Symbol, item.ViewType, item.Context["account"], item.FullSymbol, item.UniqueSymbol, item.NoContextSymbol });
			Assert.Equal("aaa", new Item("aonline:aaa").Symbol);
			item.FullSymbol = "bbb@table";
			// Assigning a FullSymbol without braces clears the context to null.
			Assert.Equal(new object[] { "bbb", null }, new object[] { item.UniqueSymbol, item.Context });

			var field = new Field("Last@ns@prov{account:1}");
			Assert.Equal(new object[] { "last", "ns", "prov", "1", "last@ns@prov{account:1}", "last@ns" },
				new object[] { field.Symbol, field.NameSpace, field.DataProvider, field.Context["account"], field.FullSymbol, field.SymbolWithNamSpace });
			Assert.Equal("last@ns", new Field("last@ns").FullSymbol);
			// A namespace that starts with a digit or holds a space throws.
			Assert.Throws<Exception>(() => new Field("last@1ns"));
			Assert.Throws<Exception>(() => new Field("last@n s"));
			field.FullSymbol = "last@ns";
			Assert.Equal(new object[] { "last@ns", null }, new object[] { field.FullSymbol, field.Context });
			var info = new FieldInfo("chg", null, "Change", null, "s", typeof(double), Formatter.DefaultPercent);
			var upper = new FieldInfo(info) { Name = "CHANGE" };
			// The copy differs only by an upper-case Name and still compares and hashes equal.
			Assert.Equal(info, upper);
			Assert.Equal(info.GetHashCode(), upper.GetHashCode());
		}
	}
}
