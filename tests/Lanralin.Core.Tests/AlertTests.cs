/*
 * Checks that an alert read from XML gets typed parameter values, writes itself back to XML and
 * clones to an equal alert. It also checks that each parameter is formatted by its kind, that
 * operators parse, and that the display message is built. Load is also used by the JSON round
 * trips in the data tests.
 */
namespace Lanralin.Core.Tests
{
	using System;
	using System.Linq;
	using System.Xml;
	using Xunit;

	public class AlertTests
	{
		/// <summary>
		/// Param 8 is listed first yet expected last, so the parameters come out ordered by Id; its
		/// value 04/03/24 has no DataType and is read as 4 March 2024, while param 7 names
		/// System.Double.
		/// </summary>
		public const string AlertXml = @"<Alert Id='7' Template='PriceCross' Item='aaa' CreateTime='2024-03-04 10:00:00' AlertImmidate='True' ChecksInterval='10'>
<Params>
<Param Id='8' Kind='FieldValue' Value='04/03/24' />
<Param Id='1' Kind='Bool' Value='True' />
<Param Id='2' Kind='Number' Value='5.5' />
<Param Id='3' Kind='Text' Value='hello' />
<Param Id='4' Kind='Item' Value='aaa' />
<Param Id='5' Kind='Field' Value='last' />
<Param Id='6' Kind='Operator' Value='&gt;' />
<Param Id='7' Kind='FieldValue' Value='12.5' DataType='System.Double' />
</Params>
<Actions><Action Kind='Mail' Output='desk' To='me' /></Actions>
</Alert>";

		public static Alert Load(string xml)
		{
			var doc = new XmlDocument();
			doc.LoadXml(xml);
			var alert = new Alert();
			alert.LoadXml(doc.DocumentElement);
			return alert;
		}

		[Fact]
		public void AlertIsLoadedWrittenAndCloned()
		{
			Alert alert = Load(AlertXml);
			Assert.Equal("pricecross", alert.TemplateId);
			// The Number kind yields the decimal 5.5m, and the sign > yields the same operator as
			// the name Bigger.
			Assert.Equal(new object[] { true, 5.5m, "hello", new Item("aaa"), new Field("last"), AceOperator.Parse("Bigger"), 12.5, new DateTime(2024, 3, 4) },
				alert.ParamsList.Select(p => p.Value));
			Assert.Equal("me", alert.ActionsList[0].Props["To"]);

			Alert again = Load(alert.GetAsXmlElement(new XmlDocument()).OuterXml);
			Assert.Equal(alert.ParamsList, again.ParamsList);
			Assert.Equal(alert.ActionsList, again.ActionsList);
			Assert.Equal(new object[] { alert.Id, alert.Created, alert.AlertImmediate, alert.ChecksInterval }, new object[] { again.Id, again.Created, again.AlertImmediate, again.ChecksInterval });

			Assert.True(alert.Clone().Equals(alert));
			again.ParamsList[1].Value = false;
			Assert.False(again.Equals(alert.Clone()));

			DateTime before = DateTime.Now;
			// An unreadable CreateTime falls back to the time of loading, so Created lies between
			// the two clock reads.
			Assert.InRange(Load(AlertXml.Replace("2024-03-04 10:00:00", "bad")).Created, before, DateTime.Now);
		}

		[Fact]
		public void ParametersAreFormattedPerKind()
		{
			Alert alert = Load(AlertXml);
			alert.ParamsList[6].Formatter = new Formatter("0.00");
			alert.ParamsList[3].Value = new ItemInfo("aaa", "Alpha");
			alert.ParamsList[4].Value = new FieldInfo("last", "Last");
			// Item and field values show their names, the operator shows its Hebrew name, and the
			// 0.00 formatter turns 12.5 into 12.50.
			Assert.Equal(new[] { "True", "5.5", "hello", "Alpha", "Last", "גדול מ", "12.50" }, alert.ParamsList.Take(7).Select(p => p.FormattedValue));
			Assert.Equal("", new AlertParameter("9", AlertParamKind.Text, null, null, null, null).FormattedValue);
		}

		[Fact]
		public void OperatorsParseByNameSignAndHebrewName()
		{
			AceOperator op = AceOperator.Parse("NotEqual");
			// Name, sign and Hebrew name all return the very same operator instance.
			Assert.Same(op, AceOperator.Parse("<>"));
			Assert.Same(op, AceOperator.Parse("שונה מ"));
			Assert.Equal(AceOperatorKind.Range, AceOperator.Parse("[]").Val);
			Assert.Throws<AceException>(() => AceOperator.Parse("~"));
		}

		[Fact]
		public void AlertToShowTellsItsMessage()
		{
			Alert alert = Load(AlertXml);
			alert.Message = "crossed";
			alert.OccurTime = new DateTime(2020, 1, 2, 9, 8, 7);
			var shown = new AlertToShow(alert, new DateTime(2024, 3, 4, 10, 5, 6));
			// Expected layout: the show time as HH:mm:ss, then the occur time 2 Jan 2020 as d/M/yy
			// HH:mm:ss in parentheses, then the message with a trailing space.
			Assert.Equal("10:05:06 - (2/1/20 09:08:07) crossed ", shown.FullMessage);
			Assert.Equal(alert.Id, shown.Id);
		}
	}
}
