/*
 * Declares plain enums shared across the core: field categories, alignment, search options, filter
 * element kinds, cluster elements and operators, aggregate functions, historical data kinds and
 * comparison operators. Only FieldSearchOptions is a flag set; the others are sequential values
 * starting at zero.
 */
namespace Lanralin.Core
{
	using Lanralin.Misc;
	using System;
	using System.Drawing.Text;
	using System.Drawing.Drawing2D;

	public enum FieldCategory
	{
		Other,
		Basic,
		Trade,
		Calculated,
		Bonds,
		Historical,
		Financial,
		Lkt,
		Funds,
		Internal,
		Account,
		Aggregate,
		UserDefined
	}

	public enum FieldAlignment
	{
		Left,
		Center,
		Right
	}

	[Flags]
	public enum FieldSearchOptions
	{
		None = 0,
		CaseSensitive = 1,
		SearchSymbol = 2,
		SearchName = 4,
		SearchId = 8,
		SearchNameSpace = 16,
		SearchInternal = 32,
		SearchSource = 64,
		/// <summary>
		/// Default searches by name only. All sets the low 16 bits, which covers every defined
		/// flag.
		/// </summary>
		Default = SearchName,
		All = 0xFFFF
	}

	public enum FilterOp
	{
		Operator,
		Const,
		Field
	}

	public enum ClusterElementKind
	{
		None,
		Item,
		Chain,
		Operator,
		Header,
		Footer
	}

	public enum ClusterOperator
	{
		None,
		Add,
		Join,
		Subtract,
		Intersect,
		Reorder,
		Unique,
		UniqueJoin,
		Open,
		Close,
		DeHier,
		ContextIntersect,
		ContextUnion,
		UnaryUnique
	}

	public enum AggFunc
	{
		none,
		sum, avg, wavg, wsum, sqr, min, max, count, stddev
	}


	public enum HistSqlDataKind
	{
		None,
		Auto,
		Rates,
		Yields,
		Sigma,
		Dividend,
		IntraDay,
		OriginalRates,
		Duration,
		HistSpread,
		Value,
		MarketValue,
		PERatio,
		PBVRatio,
		NavRate,
		RedemptionRate
	}

	public enum AceOperatorKind
	{
		Bigger,
		BiggerOrEqual,
		Less,
		LessOrEqual,
		Equal,
		NotEqual,
		Range,
		NotInRange
	}
}
