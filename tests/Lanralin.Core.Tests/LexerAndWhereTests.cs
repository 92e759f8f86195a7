/*
 * Checks the lexer that splits query text into typed tokens, and the WHERE trees
 * Cluster.ParseWhere builds from them. The trees are evaluated against core data for item aaa,
 * written back to text and parsed to an equal tree, and edited by finding, replacing, adding and
 * removing field comparisons.
 */
namespace Lanralin.Core.Tests
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Threading;
	using ClusterQuery;
	using Xunit;

	public class LexerAndWhereTests
	{
		readonly MemoryCore m_Core = new MemoryCore();

		static List<FCToken> Tokens(FCLexer lex)
		{
			var tokens = new List<FCToken>();
			for (FCToken t = lex.NextToken(); t.TokenKind != FCTokenKind.EOF; t = lex.NextToken())
			{
				tokens.Add(t);
			}
			return tokens;
		}

		[Fact]
		public void LexerGivesEachKindOfToken()
		{
			// Keywords and operator words come out lowercased while identifiers keep their case; a
			// doubled quote inside double quotes stands for one quote, and a date, a date with a
			// time, and a time alone each make one DateTime token.
			var tokens = Tokens(new FCLexer("SELECT Last >= 12 1.5 \"a \"\"b\" 'c' 4/3/24 4/3/2024  10:30:00 10:30:00 # AND"));
			Assert.Equal(new[] { FCTokenKind.Keyword, FCTokenKind.Id, FCTokenKind.Op, FCTokenKind.Int, FCTokenKind.Double, FCTokenKind.String, FCTokenKind.String,
				FCTokenKind.DateTime, FCTokenKind.DateTime, FCTokenKind.DateTime, FCTokenKind.Id, FCTokenKind.Op }, tokens.ConvertAll(t => t.TokenKind).ToArray());
			Assert.Equal("select", tokens[0].Token);
			Assert.Equal("Last", tokens[1].Token);
			Assert.Equal(12, tokens[3].Value);
			Assert.Equal(1.5, tokens[4].Value);
			Assert.Equal("a \"b", tokens[5].Value);
			Assert.Equal("c", tokens[6].Value);
			Assert.Equal(new DateTime(2024, 3, 4), tokens[7].Value);
			Assert.Equal(new DateTime(2024, 3, 4, 10, 30, 0), tokens[8].Value);
			// A time alone is placed on the date of DateTime.MinValue.
			Assert.Equal(DateTime.MinValue.Date.AddHours(10.5), tokens[9].Value);
			Assert.Equal("and", tokens[11].Token);

			var lex = new FCLexer("last:#,0.00 x");
			lex.NextToken();
			lex.NextToken();
			// NextTokenAllowFormat lets the text after the colon be read as the Format token
			// #,0.00, and PeekToken shows it without consuming it.
			lex.NextTokenAllowFormat();
			Assert.Equal(FCTokenKind.Format, lex.PeekToken().TokenKind);
			FCToken format = lex.NextToken();
			Assert.Equal("#,0.00", format.Token);
			lex.PushBack(format);
			// Only one token can be held back: a second PushBack throws, and the next NextToken
			// returns the same instance.
			Assert.Throws<AceException>(() => lex.PushBack(format));
			Assert.Same(format, lex.NextToken());
			Assert.Equal("x", lex.NextToken().Token);
		}

		[Fact]
		public void DecimalsAreReadAndWrittenInAnyCulture()
		{
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			// Under de-DE the decimal mark is a comma, so this shows that 1.5 and 60.5 are still
			// read and written with a point.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				Assert.Equal(1.5, new FCLexer("1.5").NextToken().Value);
				Assert.Equal("last > 60.5", Cluster.ParseWhere(new FCLexer("last > 60.5")).ToString());
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		[Fact]
		public void SortByIsOneKeywordOnlyAtTheFront()
		{
			// "sort by" written as two words becomes the single keyword sortby, and the cluster
			// query accepts it.
			Assert.Equal(new[] { "a", ",", "b", "sortby", "c" }, Tokens(new FCLexer("a, b sort by c")).ConvertAll(t => t.Token));
			var cluster = new Cluster(m_Core);
			cluster.Parse("select name from aaa + bbb sort by last");
			Assert.Equal(new[] { "last" }, cluster.SortFields);
			Assert.Equal(2, cluster.GetAllItems().Count);
		}

		object Eval(string where, string item = "aaa")
		{
			// Parses the WHERE text and evaluates the tree for one item, with values read through
			// the core.
			return Cluster.ParseWhere(new FCLexer(where)).Eval(new ExpNodeClasterDataField(m_Core, "", new Item(item)));
		}

		[Fact]
		public void WhereEvaluatesThroughTheCore()
		{
			m_Core.Set("aaa", "listed", new DateTime(2024, 3, 4, 9, 0, 0));
			m_Core.Set("aaa", "cached", CoreResult.NotInCache);
			// aaa has last 50, so last * 2 + 1 gives 101, and * binds before +.
			Assert.Equal(101.0, Eval("last * 2 + 1"));
			Assert.Equal(7.0, Eval("1 + 2 * 3"));
			Assert.Equal(-50.0, Eval("-last"));
			Assert.Equal(8.0, Eval("2 ** 3"));
			Assert.Equal(true, Eval("last >= 50 and not last > 50"));
			Assert.Equal(true, Eval("last > 60 or chg > 0"));
			// and binds tighter than or: the and part is false, but last > 40 makes the whole
			// true.
			Assert.Equal(true, Eval("last > 40 or last < 0 and chg > 1"));
			Assert.Equal(false, Eval("last <> 50"));
			// Text comparison ignores case.
			Assert.Equal(true, Eval("name = \"ALPHA\""));
			// in takes two bounds, not a list: 50 lies between 40 and 60, though neither value
			// equals it.
			Assert.Equal(true, Eval("last in (40, 60)"));
			Assert.Equal(false, Eval("last in (51, 60)"));
			Assert.Equal(true, Eval("last notin (51, 60)"));
			Assert.Equal(true, Eval("name like \"^Al.*a$\""));
			// notlike with "ph" is false, so like matches anywhere in the text, not only the whole
			// of it.
			Assert.Equal(false, Eval("name notlike \"ph\""));
			Assert.Equal(true, Eval("name contains \"PH\""));
			Assert.Equal(false, Eval("name notcontains \"ph\""));
			Assert.Equal(true, Eval("name beginswith \"alp\""));
			Assert.Equal(true, Eval("listed > 3/3/24 and listed < 4/3/24 10:00:00"));
			// Division by zero and mixing text with numbers yield the shared BadEval marker rather
			// than throwing, and a NotInCache value passes through unchanged.
			Assert.Same(CoreResult.BadEval, Eval("last / 0"));
			Assert.Same(CoreResult.BadEval, Eval("name + 1"));
			Assert.Same(CoreResult.BadEval, Eval("name > 5"));
			Assert.Same(CoreResult.NotInCache, Eval("cached > 1"));
		}

		[Fact]
		public void WhereTextParsesBackToTheSameTree()
		{
			foreach (string where in new[] { "not (last > 5 and chg < 1)", "last in (1, 2) or name like \"x\"", "(last - 1) * 2 > 3/3/24" })
			{
				ExpNode tree = Cluster.ParseWhere(new FCLexer(where));
				ExpNode again = Cluster.ParseWhere(new FCLexer(tree.ToString()));
				// IsEqualSlow compares the trees by structure, so each expression must come back
				// from its own text as the same tree.
				Assert.True(tree.IsEqualSlow(again), tree.ToString());
			}
			Assert.Equal("not (last > 5 and chg < 1)", Cluster.ParseWhere(new FCLexer("not (last > 5 and chg < 1)")).ToString());
			Assert.Throws<Exception>(() => Cluster.ParseWhere(new FCLexer("last > ")));
			Assert.Throws<Exception>(() => Cluster.ParseWhere(new FCLexer("last in 5")));
		}

		[Fact]
		public void WhereTreeIsEdited()
		{
			ExpNode tree = Cluster.ParseWhere(new FCLexer("last > 5 and chg in (1, 2)"));
			string op;
			object const1, const2;
			ExpNode node = tree.FindLastFieldNode(new Field("chg"), out op, out const1, out const2);
			Assert.Equal("in", op);
			// Both constants of in come back as doubles.
			Assert.Equal(new object[] { 1.0, 2.0 }, new[] { const1, const2 });
			Assert.Null(tree.FindLastFieldNode(new Field("name"), out op, out const1, out const2));

			// The comparison node is rewritten in place, which changes the whole tree's text,
			// while building a node with + throws.
			node.Set2FieldOpConstNode(new Field("chg"), "<", 3.0, null);
			Assert.Equal("last > 5 and chg < 3", tree.ToString());
			Assert.Throws<AceException>(() => new ExpNode(new Field("chg"), "+", 3.0, null));

			tree = tree.AddFieldOpConstNode(true, new Field("name"), "contains", "a", null);
			// With true the new comparison is joined by or to the last comparison, and parentheses
			// keep it inside the and.
			Assert.Equal("last > 5 and (chg < 3 or name contains \"a\")", tree.ToString());

			ExpNode last = tree.FindLastFieldNode(new Field("last"), out op, out const1, out const2);
			Assert.Equal(5.0, const1);
			// RemoveNode returns the tree with that comparison gone, and its and sibling takes the
			// parent's place.
			Assert.Equal("chg < 3 or name contains \"a\"", tree.RemoveNode(last).ToString());

			tree = Cluster.ParseWhere(new FCLexer("not last > 5 and chg < 3"));
			// Removing the right side of and leaves the not expression standing alone.
			Assert.Equal("not last > 5", tree.RemoveNode(tree.FindLastFieldNode(new Field("chg"), out op, out const1, out const2)).ToString());
		}
	}
}
