/*
 * Defines the expression tree used by filters, plus a small cluster element record. An ExpNode is
 * a field leaf, a constant leaf, or an operator with one or two operands. ToString prints it back
 * as infix text, and Eval computes it against an IExpNodeDataField. FindLastFieldNode,
 * Set2FieldOpConstNode, AddFieldOpConstNode and RemoveNode let callers locate, rewrite, append and
 * drop "field op constant" conditions inside an and/or tree. Range tests are in/notin nodes whose
 * second operand is a "," node holding the lower and upper bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Collections;
using System.Runtime.CompilerServices;

namespace Lanralin.Core
{
	/// <summary>
	/// Describes one element of a cluster. Equality and hashing cover symbol, kind and context
	/// together.
	/// </summary>
	public class ClusterElement
	{
		public string Symbol;
		public ClusterElementKind Kind;
		public string Context;
		public ClusterElement( string s, ClusterElementKind k, string context=null )
		{
			Symbol = s;
			Kind = k;
			Context = context;
		}
		public override string ToString()
		{
			string sRet;
			switch(Kind)
			{
			case ClusterElementKind.Item:
			case ClusterElementKind.Chain:
			case ClusterElementKind.Operator:
				sRet = Symbol;
				break;
			case ClusterElementKind.Header:
				sRet = string.Format("'{0}'",Symbol);
				break;
			default:
				return "Error";				
			}
			// A context is written in braces before the rendered symbol, so context a:1 with
			// header X gives {a:1}'X'.
			if( Context != null) sRet = "{" + Context + "}" + sRet;
			return sRet;
		}
		public override bool Equals(object obj)
		{
			ClusterElement target = obj as ClusterElement;
            if (target == null)
                return false; // This also checks for nulls
			return Symbol == target.Symbol && Kind == target.Kind && Context == target.Context;
		}
		public override int GetHashCode()
		{
			if (Symbol == null)
				return 0;
			int ret = Symbol.GetHashCode() ^ Kind.GetHashCode( );
			if( Context != null) ret ^= Context.GetHashCode();
			return ret;
		}
	}

	public class ExpNode
	{
		public FilterOp Kind { get; set; }

		public Object Value { get; set; }

		public ExpNode Operand1 { get; set; }

		public ExpNode Operand2 { get; set; }

		public ExpNode(Field f)
		{
			Kind = FilterOp.Field;
			Value = f;
		}

		public ExpNode(string Op, ExpNode op1, ExpNode op2=null)
		{
			Kind = FilterOp.Operator;
			Value = Op;
			Operand1 = op1;
			Operand2 = op2;
		}

		public ExpNode(double d)
		{
			Kind = FilterOp.Const;
			Value = d;
		}
		public ExpNode(string s)
		{
			Kind = FilterOp.Const;
			Value = s;
		}
		public ExpNode(DateTime s)
		{
			Kind = FilterOp.Const;
			Value = s;
		}
		public ExpNode(object o)
		{
			Kind = FilterOp.Const;
			Value = o; // BE CAREFUL THIS CANNOT BE A VECTOR THAT CHANGES
		}
		
		/// <summary>
		/// Compares trees structurally. Kind and value must match, and for operators both operands
		/// must match recursively; a missing second operand matches only a missing one.
		/// </summary>
		public bool IsEqualSlow( ExpNode node )
		{
			if (node == null)
				return false;
			if( Kind != node.Kind || !Value.Equals(node.Value ))
				return false;
			return (Kind != FilterOp.Operator) ? true : 
				Operand1.IsEqualSlow(node.Operand1) && (Operand2 == null ? node.Operand2 == null : Operand2.IsEqualSlow(node.Operand2));
		}
		
		public override string ToString( )
		{
			string sRet = "";
			if( Value != null )
			{
				// R formatting with the invariant culture prints doubles so that they read back to
				// the same value.
				if( Value is double )
					sRet = ( (double) Value ).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
				else
					sRet = Value.ToString();
			}
			if( Kind == FilterOp.Field )
			{
				return sRet;		
			}
			if( Kind == FilterOp.Const )
			{
				if( Value is string )
				{
					// String constants are double-quoted with inner quotes doubled, so a"b prints
					// as "a""b".
					sRet = sRet.Replace( "\"", "\"\"" );
					return "\"" + sRet + "\"";
				}
				if(!( Value is System.DateTime ) )
					return sRet;
				DateTime dt = (DateTime) Value;
                // A time-only value (its date equals DateTime.MinValue's date) prints only the
                // time. A midnight value prints only the date, and any other value prints both.
                if (dt.Date == DateTime.MinValue.Date)
                    return dt.ToString("HH:mm:ss");
                if (dt.Date == dt)
                    return dt.ToString("dd/MM/yy");
                return dt.ToString("dd/MM/yy HH:mm:ss");
			}
			
			string sOp1 = Operand1.ToString( );
			// An operand that is itself an operator is parenthesised when Cluster.Op2HigherPrec
			// reports so for the operand's operator against this one.
			if( Operand1.Kind == FilterOp.Operator && Cluster.Op2HigherPrec( Operand1.Value.ToString() ,sRet))
				sOp1 = "(" + sOp1 + ")";

			// Operators with a single operand, such as not or unary minus, print in prefix form.
			if( Operand2 == null )
			{
				return sRet + " " + sOp1;
			}
			string sOp2 = Operand2.ToString( );
			if( Operand2.Kind == FilterOp.Operator && Cluster.Op2HigherPrec( Operand2.Value.ToString() ,sRet))
				sOp2 = "(" + sOp2 + ")";
	            	
			return sOp1 + " " + sRet + " " + sOp2;		
		}
		
		/// <summary>
		/// Searches for the rightmost condition that compares the given field with constants. Under
		/// and/or the right operand is tried before the left; under not, the single operand is
		/// tried. On a match it returns that node, sets op to its operator and sets const1 (and,
		/// for in/notin, const2) to its constants; null means no match.
		/// </summary>
		public ExpNode FindLastFieldNode(Field field, out string op, out object const1, out object const2)
		{
			op=null;
			const1=const2=null;
			if( Kind == FilterOp.Field)
				return null;
			if( Kind == FilterOp.Const)
				return null;
			Trace.Assert( Kind == FilterOp.Operator );
			op = Value.ToString();
			ExpNode found=null;
			if (op == "and" || op == "or")
			{
				if ((found = Operand2.FindLastFieldNode(field, out op, out const1, out const2) )!= null)
					return found;
				if ((found = Operand1.FindLastFieldNode(field, out op, out const1, out const2) )!= null)
					return found;
			}
			if (op == "not")
			{
				if ((found = Operand1.FindLastFieldNode(field, out op, out const1, out const2))!= null)
					return found;
			}
			if( Operand1.Kind != FilterOp.Field)
				return null;
			if( Operand1.Value == null || Operand1.Value.ToString() != field.FullSymbol)
				return null;
			// A range test needs a "," node with two constant children, which become the lower and
			// upper bound.
			if (op == "in" || op == "notin")
			{
				if(  Operand2.Value.ToString() != "," ||
					Operand2.Operand1.Kind != FilterOp.Const ||
					Operand2.Operand2.Kind != FilterOp.Const )
						return null;
				const1 = Operand2.Operand1.Value;
				const2 = Operand2.Operand2.Value;
				return this;
			}
			if( op != (rx)"^([<>=]+|contains|notcontains|like|notlike|beginswith)$")
				return null;
			if( Operand2.Kind != FilterOp.Const )
				return null;
			const1 = Operand2.Value;
			return this;			
		}
		/// <summary>
		/// Rewrites this node in place as field op constant. For in/notin the two constants are
		/// wrapped in a "," node; any other operator must be in the same list FindLastFieldNode
		/// accepts.
		/// </summary>
		public void Set2FieldOpConstNode(Field field, string op, object const1, object const2)
		{		
			Operand1 = new ExpNode(field);
			Kind = FilterOp.Operator;
			Value = op;
			if (op == "in" || op == "notin")
			{
				Operand2 = new ExpNode(",", new ExpNode(const1), new ExpNode(const2) );
				return;
			}
			if( op != (rx)"^([<>=]+|contains|notcontains|like|notlike|beginswith)$")
				throw new AceException("bad op replacement: " + op );
			Operand2 = new ExpNode(const1);		
		}
		public ExpNode(Field field, string op, object const1, object const2)
		{
			Set2FieldOpConstNode( field, op, const1, const2 );
		}
		/// <summary>
		/// Follows the right-hand chain of and/or nodes to the first other node and joins that node
		/// with the new condition. Adding c with isOr to "a and b" gives "a and (b or c)". A new
		/// root is returned only when this node is not and/or.
		/// </summary>
		public ExpNode AddFieldOpConstNode(bool isOr, Field field, string op, object const1, object const2)
		{		
			string myop = Value.ToString();
			if (myop == "and" || myop == "or")
			{
				Operand2 =  Operand2.AddFieldOpConstNode(isOr, field, op, const1,const2);
				return this;
			}
			ExpNode node2 = new ExpNode( field, op, const1, const2);
			return new ExpNode( isOr ? "or" : "and" , this, node2);
		}
		/// <summary>
		/// Removes r, matched by reference, from within and/or/not nodes. A parent left with one
		/// operand collapses into it, and a not that loses its operand disappears. When r is this
		/// node, the result is null.
		/// </summary>
		public ExpNode RemoveNode(ExpNode r)
		{
			if(  this == r )
				return null;
			string myop = Value.ToString();
			if (myop == "and" || myop == "or" || myop=="not")
			{
				Operand1 =  Operand1.RemoveNode(r);
				if (Operand2!=null)
					Operand2 = Operand2.RemoveNode(r);
				if (Operand1 == null) return Operand2;
				if (Operand2 == null && myop != "not") return Operand1;
			}
			return this;		
		}
		/// <summary>
		/// Evaluates the subtree for one item. Fields come from dataP.GetData and constants are
		/// returned as they are. Operators yield a double, a bool, null, or CoreResult.BadEval when
		/// the operand types don't fit. A left value that CoreResult.IsNic flags is passed straight
		/// up.
		/// </summary>
		public object Eval(IExpNodeDataField dataP)
		{
			if( Kind == FilterOp.Field)
				return dataP.GetData( Value as Field ); 
			if( Kind == FilterOp.Const)
				return Value; 
			string op = Value as string;
			if( op == null)
				throw new AceException("badly formed op");
			double? left = null;
			string s1 = null;
			bool b1 = false;
			DateTime? d1 = null;
			object dataLeft = Operand1.Eval(dataP);
			if( CoreResult.IsNic(dataLeft)) 
				return dataLeft;
            s1 = dataLeft as string;
            // Only like and notlike turn a non-string left value into its text.
            if (s1 == null && dataLeft!=null && (op == "like" || op == "notlike"))
                 s1 = dataLeft.ToString();
			if (dataLeft is bool)
           		b1 = (bool) dataLeft;
			left = dataLeft as double?;
			int? iLeft;
			d1 = dataLeft as DateTime?;
			// A time-only DateTime, such as a 12:30:00 literal from the lexer, is moved to today's
			// date so it can be compared with full timestamps.
			if( d1.HasValue && d1 != DateTime.MinValue && d1.Value.Date == DateTime.MinValue.Date)
					d1 = DateTime.Now.Date.Add( d1.Value.TimeOfDay);
			// Int values are widened to double so arithmetic and comparisons handle both.
			if( !left.HasValue && (iLeft=dataLeft as int?).HasValue )
				left = iLeft;

			double? right = null;
			string s2 = null;
			bool b2 = false;
			DateTime? d2 = null;
			int? iRight;
			object dataRight = null;
			object dataRight2 = null;
			// The right side is skipped when and already has a false left or or has a true left.
			// dataRight then stays null, which b2 reads as false.
			if( Operand2 != null )
			{
				if( op == "in" || op == "notin")
				{
					// op must be a "," operator
					if( Operand2.Kind != FilterOp.Operator || Operand2.Value as string != ",")
						return CoreResult.BadEval;
					dataRight = Operand2.Operand1.Eval(dataP);
					dataRight2 = Operand2.Operand2.Eval(dataP);
				}
				else if (
				    (op == "and" &&  b1 != false)
					|| (op == "or" && !b1)
					|| (op != "and" && op != "or")			// shortcut boolean ops
					)
					dataRight = Operand2.Eval(dataP);			// in this case go evaluate the right
			}
			s2 = dataRight as string;
			right = dataRight as double?;
			b2 = dataRight is bool ? (bool) dataRight : false;
			d2 = dataRight as DateTime?;
			if( d2.HasValue && d2 != DateTime.MinValue && d2.Value.Date == DateTime.MinValue.Date)
					d2 = DateTime.Now.Date.Add( d2.Value.TimeOfDay);
			if( !right.HasValue && (iRight=dataRight as int?).HasValue )
				right = iRight;

			string s3 = dataRight2 as string;
			double? right2 = dataRight2 as double?;
			DateTime? d3 = dataRight2 as DateTime?;
			int? iRight2;
			if( !right2.HasValue && (iRight2=dataRight2 as int?).HasValue )
				right2 = iRight2;
			double res = 0;
			switch( op )
			{		
			case "+":
			case "*":
			case "/":
			case "**":
			case "-":
				// Arithmetic needs numbers on both sides, except minus, which may be unary.
				if( !left.HasValue || (!right.HasValue && op != "-") )
					return CoreResult.BadEval;
				break;
			case "and":
			case "or":
			case "not":
				if( !(dataLeft is bool))
					return CoreResult.BadEval;
				if( op != "not" && dataRight != null && !(dataRight is bool))
					return CoreResult.BadEval;
				break;
			case "in":
			case "notin":
			case ">":	
			case ">=":	
			case "<":	
			case "<=":	
			case "<>":		
			case "=":		
				// Comparisons reduce to the sign of res = left - right. An empty string stands for
				// zero against numbers and for DateTime.MinValue against dates, so 5 > "" gives
				// res 5 and is true.
				if( !left.HasValue && !d1.HasValue && (s1 == null) )
					return CoreResult.BadEval;
                if (left.HasValue && s2 == "")
                    res = left.Value;
                else if (d1.HasValue && s2 == "")
                    res = (d1.Value - DateTime.MinValue).TotalMilliseconds;
                else if (s1 == "" && right.HasValue)
                    res = -right.Value;
                else if (s1 == "" && d2.HasValue)
                    res = (DateTime.MinValue - d2.Value).TotalMilliseconds;
                else if (left.HasValue && right.HasValue)
                {
                    res = left.Value - right.Value;
                    // Differences below 1e-12 count as equal, so double rounding noise doesn't
                    // break =.
                    if (Math.Abs(res) < 1e-12)
                        res = 0;
                }
                else if (d1.HasValue && d2.HasValue)
                    res = (d1.Value - d2.Value).TotalMilliseconds;
                else if (s2 != null && s1 != null)
                {   
                    IComparer comp = null;
                    // Strings use the field's own comparer when the left side is a field that has
                    // one; otherwise String.Compare ignoring case.
                    if (Operand1.Kind == FilterOp.Field && Operand1.Value != null)
                        comp = dataP.GetComparer(Operand1.Value.ToString());
                    if (comp != null)
                        res = comp.Compare(s1, s2);
                    else
                        res = String.Compare(s1, s2, true);
                }
                else
                    return CoreResult.BadEval;
                break;
			case "like":
			case "notlike":
			case "beginswith":
			case "contains":
			case "notcontains":
                if (s1 == null || s2 == null)
					return CoreResult.BadEval;
                break;
			default:
				return CoreResult.BadEval;
			}

			switch( op )
			{	
			case "-":
				if( dataRight == null) 
				{
					if( left == null)
						return null;
					else
						return -(double) left;
				}
				return left - right;	
			case "+":
				if( right == null || left == null )
					return CoreResult.BadEval;
				return ((double) left + (double) right);	
			case "*":
				if( right == null || left == null )
					return CoreResult.BadEval;
				return ((double) left * (double) right);	
			case "**":
				return Math.Pow( (double) left , (double) right );	
			case "/":
				// Division by zero yields BadEval rather than infinity.
				if( right != 0 && right != null )
					return ((double) left / (double) right);
				return CoreResult.BadEval;
			case "and":
				if( !b1)
					return false;
				return b2;	
			case "or":
				if( b1 )
					return true;
				return b2;	
			case "not":
				return !b1;	
			case ">":
				return res > 0;	
			case "<":
				return res < 0;	
			case ">=":
				return res >= 0;	
			case "<=":
				return res <= 0;	
			case "=":
				return res == 0;
			case "<>":
				return res != 0;
			case "in":
			case "notin":
				// x in lo,hi holds when lo <= x <= hi, with res = x - lo and res2 = x - hi. For 5
				// in 3,7, res is 2 and res2 is -2, so the result is true. For 9, res2 is 2: false
				// for in, true for notin.
				if( op == "in" && res < 0 )
					return false;			// Optimisation
			
				double res2 = 0;
                // An empty upper bound leaves the range open above: numbers get res2 = -1, and
                // dates are compared with DateTime.MaxValue.
                if (left.HasValue && s3 == "")
                    res2 = -1;
                else if (d1.HasValue && s3 == "")
                    res2 = (d1.Value - DateTime.MaxValue).TotalMilliseconds;
                else if (s1 == "" && right2.HasValue)
                    res2 = -right2.Value;
                else if (s1 == "" && d3.HasValue)
                    res2 = (DateTime.MinValue - d3.Value).TotalMilliseconds;
                else if (left.HasValue && right2.HasValue)
                    res2 = left.Value - right2.Value;
                else if (d1.HasValue && d3.HasValue)
                    res2 = (d1.Value - d3.Value).TotalMilliseconds;
                else if (s3 != null && s1 != null)
                {
                    IComparer comp = null;
                    if (Operand1.Kind == FilterOp.Field && Operand1.Value != null)
                        comp = dataP.GetComparer(Operand1.Value.ToString());
                    if (comp!=null)
                        res2 = comp.Compare(s1, s3);
                    else
                        res2 = String.Compare(s1, s3, true);
                }
                else
					return CoreResult.BadEval;
				if( op == "in")
					return res2 <= 0;
				return ( op == "notin") && (res<0 || res2 > 0);

			case "like":
				if (s1 == null || s2 == null)
					return CoreResult.BadEval;
                // s2 is used as the rx pattern that s1 must match.
                return s1 == (rx)s2;
			case "notlike":
				if (s1 == null || s2 == null)
					return CoreResult.BadEval;
                return s1 != (rx)s2;
			case "contains":
				if (s1 == null || s2 == null)
					return CoreResult.BadEval;
                // contains, notcontains and beginswith all ignore case.
                return Ext.Contains(s1, s2, StringComparison.OrdinalIgnoreCase);
			case "notcontains":
				if (s1 == null || s2 == null)
					return CoreResult.BadEval;
                return(!Ext.Contains(s1, s2, StringComparison.OrdinalIgnoreCase));
			case "beginswith":
				if (s1 == null || s2 == null)
					return CoreResult.BadEval;
	        	return s1.StartsWith(s2, StringComparison.OrdinalIgnoreCase);
			default:
				return CoreResult.BadEval;
			}
		}
	}
}
