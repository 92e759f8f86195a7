/*
 * Holds a fixed set of comparison and range operators. The static constructor builds them once and
 * indexes each one three ways: by enum name, by Sign and by HebName. TryParse and Parse turn any
 * of these spellings back into the same shared instance. The constructor is private, so every
 * instance comes from List or ListEx.
 */
using System;
using System.Collections.Generic;

using Lanralin.Misc;

namespace Lanralin.Core
{
	// ---------------------------------------------------------------
	public class AceOperator
	{
		public static AceOperator[] List;
		public static AceOperator[] ListEx;
		/// <summary>
		/// Each key must be unique within its dictionary across both arrays, because Add would
		/// throw inside the static constructor and make the whole type unusable.
		/// </summary>
		static Dictionary<string, AceOperator> FromEnumDic;
		static Dictionary<string, AceOperator> FromSignDic;
		static Dictionary<string, AceOperator> FromHebDic;

		// ---------------------------------------------------------------
		static AceOperator()
		{
			List = new AceOperator[]
			{
				new AceOperator(AceOperatorKind.Bigger, "גדול מ", ">"),
				new AceOperator(AceOperatorKind.Less, "קטן מ", "<"),
				new AceOperator(AceOperatorKind.Equal, "שווה ל", "="),
				new AceOperator(AceOperatorKind.NotEqual, "שונה מ", "<>"),
				new AceOperator(AceOperatorKind.BiggerOrEqual, "גדול שווה ל", ">="),
				new AceOperator(AceOperatorKind.LessOrEqual, "קטן שווה ל", "<="),
			};

			ListEx = new AceOperator[]
			{
				new AceOperator(AceOperatorKind.Range, "בתחום של", "[]"),
				new AceOperator(AceOperatorKind.NotInRange, "מחוץ לתחום של", "][")
			};
			FromEnumDic = new Dictionary<string, AceOperator>();
			FromSignDic = new Dictionary<string, AceOperator>();
			FromHebDic = new Dictionary<string, AceOperator>();
			// Both arrays are indexed, so parsing also accepts the range operators that List
			// leaves out.
			SetCache(List);
			SetCache(ListEx);
		}

		// ---------------------------------------------------------------
		private static void SetCache(AceOperator[] list)
		{
			foreach (AceOperator op in list)
			{
				FromEnumDic.Add(op.Val.ToString(), op);
				FromSignDic.Add(op.Sign, op);
				FromHebDic.Add(op.HebName, op);
			}
		}

		// ---------------------------------------------------------------
		public static bool TryParse(string s, out AceOperator op)
		{
			// Lookups run in this order, with the default case-sensitive comparer: "BiggerOrEqual"
			// is found by enum name, ">=" by sign, and otherwise the HebName is tried.
			if (FromEnumDic.TryGetValue(s, out op) ||
				FromSignDic.TryGetValue(s, out op) ||
				FromHebDic.TryGetValue(s, out op))
			{
				return true;
			}
			op = null;
			return false;
		}

		// ---------------------------------------------------------------
		public static AceOperator Parse(string s)
		{
			AceOperator op;
			// Unknown text becomes an AceException naming the rejected input.
			if (!TryParse(s, out op))
			{
				throw new AceException("Bad AceOperator value: " + s);
			}
			return op;
		}

		// ---------------------------------------------------------------
		private AceOperator(AceOperatorKind opVal, string opHebName, string sign)
		{
			Val = opVal;
			HebName = opHebName;
			Sign = sign;
		}

		// ---------------------------------------------------------------
		public AceOperatorKind Val { get; private set; }
		public string HebName { get; private set; }
		public string Sign { get; private set; }

		// ---------------------------------------------------------------
		public override string ToString()
		{
			// Returns the enum name, which TryParse accepts again, so ToString output parses back
			// to this same instance.
			return Val.ToString();
		}
	}
}
