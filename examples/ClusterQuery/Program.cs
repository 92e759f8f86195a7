/*
 * Builds the sample source, hands it to a Cluster, parses the query from the first argument (empty
 * when none), then runs filter, aggregate and collapse in that order before printing rows. Item
 * rows print the symbol and each column's formatted value; other rows print a bracketed caption
 * and the aggregated stat of each column that has an aggregate function.
 */
namespace ClusterQuery
{
	using System;
	using System.Linq;
	using Lanralin.Core;

	/// <summary>
	/// Runs a cluster query over the in-memory data source and prints the result rows
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			var core = new MemoryCore();
			var cluster = new Cluster(core);
			try
			{
				cluster.Parse(args.Length > 0 ? args[0] : "");
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				// A parse failure prints its message and exits with 1, skipping the later steps.
				return 1;
			}
			cluster.DoFilter();
			cluster.DoAggregate();
			cluster.DoCollapse();
			foreach (ClusterElement e in cluster.GetResultItems())
			{
				if (e.Kind == ClusterElementKind.Item)
				{
					Console.WriteLine(string.Join("\t", new[] { e.Symbol }.Concat(cluster.Columns.Select(fi =>
						fi.Formatter.ToString(core.GetData(cluster.UserId, new Item(e.Symbol), fi), fi.DataType, fi.Width)))));
				}
				else
				{
					// The caption is the text after the last '^', or the whole symbol when there
					// is none, e.g. "ta^Tech" gives "Tech".
					string caption = e.Symbol.Substring(e.Symbol.LastIndexOf('^') + 1);
					Console.WriteLine(string.Join("\t", new[] { "[" + caption + "]" }.Concat(cluster.Columns.Where(fi => fi.AggFunc != AggFunc.none).Select(fi =>
						fi.Symbol + ":" + fi.AggFunc + " " + fi.Formatter.ToString(cluster.GetStat(e, fi), fi.DataType, fi.Width)))));
				}
			}
			return 0;
		}
	}
}
