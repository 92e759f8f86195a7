/*
 * Checks that the shared default formatters write and read numbers, percents, integers and dates,
 * and that old format names map to those defaults. It also checks that a FieldInfo takes its data
 * type and formatter from its formatter or from a sample value.
 */
namespace Lanralin.Core.Tests
{
	using System;
	using Xunit;

	public class FormatterTests
	{
		[Fact]
		public void FormatterWritesAndReadsValues()
		{
			Assert.Equal("1,234.57", Formatter.DefaultNumber.ToString(1234.567, typeof(double), 0));
			Assert.Equal("-1,234.57", Formatter.DefaultNumber.ToString(-1234.567, typeof(double), 0));
			Assert.Equal("+1.23%", Formatter.DefaultPercent.ToString(0.0123, typeof(double), 0));
			Assert.Equal("1,234", Formatter.DefaultInteger.ToString(1234, typeof(int), 0));
			Assert.Equal("04-03-2024", Formatter.DefaultDate.ToString(new DateTime(2024, 3, 4), typeof(DateTime), 0));
			// Width 4 cuts "1.235" to its first four characters, while the width-0 lines above
			// keep the whole text.
			Assert.Equal("1.23", new Formatter("0.000").ToString(1.23456, typeof(double), 4));
			Assert.Equal("abc", Formatter.DefaultNumber.ToString("abc", typeof(string), 0));
			// A null value prints as the NotAvailable marker.
			Assert.Equal(CoreResult.NotAvailable.ToString(), Formatter.DefaultNumber.ToString(null, typeof(double), 0));
			Assert.Equal("NaN", Formatter.DefaultNumber.ToString(double.NaN, typeof(double), 0));

			double value;
			Assert.True(Formatter.DefaultNumber.TryParse("-1,234.57", out value));
			Assert.Equal(-1234.57, value);
			Assert.True(Formatter.DefaultPercent.TryParse("+1.23%", out value));
			Assert.Equal(0.0123, value, 12);
			Assert.False(Formatter.DefaultNumber.TryParse("abc", out value));
			// A Formatter built without a format string can't parse and reports no data type,
			// unlike the empty format, which means string.
			Assert.False(new Formatter().TryParse("1", out value));

			Formatter old;
			// Old names match regardless of case and return the shared default instances
			// themselves.
			Assert.True(Formatter.TryParseOldFormatter("Number", out old));
			Assert.Same(Formatter.DefaultNumber, old);
			Assert.True(Formatter.TryParseOldFormatter("percent", out old));
			Assert.Same(Formatter.DefaultPercent, old);
			Assert.True(Formatter.TryParseOldFormatter("datetime", out old));
			Assert.Same(Formatter.DefaultDate, old);
			Assert.False(Formatter.TryParseOldFormatter("#,0", out old));

			Assert.Equal(typeof(DateTime), new Formatter("dd/MM/yy").GetDataType());
			Assert.Equal(typeof(double), new Formatter("#,0").GetDataType());
			Assert.Equal(typeof(string), new Formatter("").GetDataType());
			Assert.Equal(typeof(string), new Formatter("extUrl").GetDataType());
			Assert.Null(new Formatter().GetDataType());
		}

		[Fact]
		public void FieldInfoTakesItsTypeFromItsFormatter()
		{
			var date = new FieldInfo("listed", null, null, null, null, null, new Formatter("dd/MM/yy"));
			date.SetMissingProps();
			Assert.Equal(typeof(DateTime), date.DataType);
			Assert.Equal("listed", date.Name);

			var number = new FieldInfo("last", null, "Last", null, null, null, null);
			// CanConvertFrom on a numeric text fills in the missing type as double and the
			// formatter as DefaultNumber; null is accepted as well.
			Assert.True(number.CanConvertFrom("12.5"));
			Assert.Equal(typeof(double), number.DataType);
			Assert.Same(Formatter.DefaultNumber, number.Formatter);
			Assert.False(number.CanConvertFrom("abc"));
			Assert.True(number.CanConvertFrom(null));
		}
	}
}
