/*
 * Converts query text of space-separated names into a request object and back, with each subclass
 * choosing the request type: SymbolReqTypeConverter builds MultiSymbolRequest and
 * ClusterIdReqTypeConverter builds MultiClusterIdRequest. The TypeConverter attribute ties
 * MultiSymbolRequest to its converter, so TypeDescriptor lookups find it.
 */
namespace Lanralin.Core
{
	using System;
	using System.ComponentModel;
	using System.Globalization;
	using System.Runtime.Serialization;

	[TypeConverter(typeof(SymbolReqTypeConverter))]
	[DataContract(Namespace = "")]
	public class MultiSymbolRequest
	{
		/// <summary>
		/// The names in the order they appeared in the text.
		/// </summary>
		[DataMember]
		public string[] Symbols;
	}

	/// <summary>
	/// Converts a request of names from its query text, the names separated by spaces, and back
	/// </summary>
	public abstract class NamesReqTypeConverter : TypeConverter
	{
		protected abstract object FromNames(string[] names);

		protected abstract string[] ToNames(object value);

		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			string s = value as string;
			if (s != null)
			{
				// Splitting on a single space keeps empty names, e.g. "a  b" yields "a", "", "b".
				return FromNames(s.Split(new char[] { ' ' }));
			}
			return base.ConvertFrom(context, culture, value);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			string[] names = ToNames(value);
			// Only string destinations are handled here; a value of another type, or one with null
			// names, falls to the base converter.
			if (destinationType == typeof(string) && names != null)
			{
				return string.Join(" ", names);
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}

	public class SymbolReqTypeConverter : NamesReqTypeConverter
	{
		protected override object FromNames(string[] names)
		{
			return new MultiSymbolRequest() { Symbols = names };
		}

		protected override string[] ToNames(object value)
		{
			var r = value as MultiSymbolRequest;
			return r == null ? null : r.Symbols;
		}
	}

	public class ClusterIdReqTypeConverter : NamesReqTypeConverter
	{
		protected override object FromNames(string[] names)
		{
			return new MultiClusterIdRequest(names);
		}

		protected override string[] ToNames(object value)
		{
			var r = value as MultiClusterIdRequest;
			return r == null ? null : r.Clusters;
		}
	}
}
