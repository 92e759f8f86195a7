/*
 * Round-trip tests for the string type converters that TypeDescriptor finds for the request types.
 * Each case converts a request to text and back, then checks both the exact text layout and the
 * restored fields. The later cases feed malformed text and empty collections, and their asserts
 * expect usable results rather than exceptions.
 */
namespace Lanralin.Core.Tests
{
	using System;
	using System.ComponentModel;
	using Xunit;

	public class RequestConverterTests
	{
		/// <summary>
		/// Converts with the converter found for T, hands the text back through the out parameter
		/// so callers can assert its layout, and parses that same text again, so the result shows
		/// what survives a full trip.
		/// </summary>
		static T RoundTrip<T>(T request, out string text)
		{
			TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
			text = converter.ConvertToString(request);
			return (T)converter.ConvertFromString(text);
		}

		[Fact]
		public void SymbolAndClusterIdRequestsComeFromQueryText()
		{
			string text;
			// Plain space-separated text parses straight into the symbol list, one entry per word.
			var symbols = (MultiSymbolRequest)TypeDescriptor.GetConverter(typeof(MultiSymbolRequest)).ConvertFromString("aaa bbb ccc");
			Assert.Equal(new[] { "aaa", "bbb", "ccc" }, symbols.Symbols);
			Assert.Equal(new[] { "aaa", "bbb", "ccc" }, RoundTrip(symbols, out text).Symbols);
			Assert.Equal("aaa bbb ccc", text);

			var ids = RoundTrip(new MultiClusterIdRequest(new[] { "c1", "c2" }), out text);
			Assert.Equal("c1 c2", text);
			Assert.Equal(new[] { "c1", "c2" }, ids.Clusters);
		}

		[Fact]
		public void RequestsComeBackFromTheirText()
		{
			string text;
			var hist = new HistDataRequest { ID = "r1", Seccode = "ta25", DataKind = "rates", Cycle = "1d", TradeStage = "close",
				StartDt = new DateTime(2017, 2, 1), EndDt = new DateTime(2017, 3, 1, 10, 0, 0) };
			var histBack = RoundTrip(new MultiHistDataRequest { Requests = new[] { hist, hist } }, out text).Requests;
			// Records are joined by '@' and fields by ';', with dates written day-month-year, so 1
			// Feb 2017 becomes "01-02-17 00:00:00". The expected text reuses the first record's
			// text because both records are the same.
			Assert.Equal("r1;ta25;rates;1d;close;01-02-17 00:00:00;01-03-17 10:00:00@" + text.Split('@')[0], text);
			Assert.Equal(2, histBack.Length);
			Assert.Equal(new object[] { "r1", "ta25", "rates", "1d", "close", hist.StartDt, hist.EndDt },
				new object[] { histBack[1].ID, histBack[1].Seccode, histBack[1].DataKind, histBack[1].Cycle, histBack[1].TradeStage, histBack[1].StartDt, histBack[1].EndDt });

			var trade = new LanralinTradeRequest { Symbol = "ta25", LastCount = 5, LastTime = new DateTime(2017, 2, 1, 10, 0, 0) };
			var tradeBack = RoundTrip(new MultiLanralinTradeRequest { Requests = new[] { trade } }, out text).Requests[0];
			Assert.Equal("ta25;5;01-02-17 10:00:00", text);
			Assert.Equal(new object[] { "ta25", 5, trade.LastTime }, new object[] { tradeBack.Symbol, tradeBack.LastCount, tradeBack.LastTime });

			var cluster = RoundTrip(new MultiClusterRequest { Requests = new[] { new ClusterRequest { ClusterId = "c1" }, new ClusterRequest { ClusterId = "c2", RowStart = 0, RowEnd = 9, ColumnStart = 1, ColumnEnd = 3 } } }, out text).Requests;
			// Clusters are separated by spaces and their fields by commas. Bounds left unset on c1
			// come out as -1 and parse back as -1.
			Assert.Equal("c1,-1,-1,-1,-1 c2,0,9,1,3", text);
			Assert.Equal(new object[] { "c1", -1, "c2", 0, 9, 1, 3 },
				new object[] { cluster[0].ClusterId, cluster[0].RowStart, cluster[1].ClusterId, cluster[1].RowStart, cluster[1].RowEnd, cluster[1].ColumnStart, cluster[1].ColumnEnd });

			// A second record with too few fields still yields a record, with an empty Seccode,
			// rather than an error. The next line does the same for an unparseable date.
			Assert.Equal("", ((MultiHistDataRequest)TypeDescriptor.GetConverter(typeof(MultiHistDataRequest)).ConvertFromString(text.Split('@')[0] + "@r2;x")).Requests[1].Seccode);
			Assert.Equal("", ((MultiHistDataRequest)TypeDescriptor.GetConverter(typeof(MultiHistDataRequest)).ConvertFromString("r1;a;b;c;d;99-99-17;01-01-17")).Requests[0].Seccode);
			// A non-numeric count leaves Symbol null, not the empty string the other converters
			// give.
			Assert.Null(((MultiLanralinTradeRequest)TypeDescriptor.GetConverter(typeof(MultiLanralinTradeRequest)).ConvertFromString("ta25;x;01-02-17")).Requests[0].Symbol);
			Assert.Equal("", ((MultiClusterRequest)TypeDescriptor.GetConverter(typeof(MultiClusterRequest)).ConvertFromString("c1,1,2")).Requests[0].ClusterId);
			// A request whose Requests is never set converts to an empty string for each
			// multi-request type.
			Assert.Equal("", TypeDescriptor.GetConverter(typeof(MultiClusterRequest)).ConvertToString(new MultiClusterRequest()));
			Assert.Equal("", TypeDescriptor.GetConverter(typeof(MultiHistDataRequest)).ConvertToString(new MultiHistDataRequest()));
			Assert.Equal("", TypeDescriptor.GetConverter(typeof(MultiLanralinTradeRequest)).ConvertToString(new MultiLanralinTradeRequest()));
		}
	}
}
