namespace Lanralin.Core
{
	using System;
	using System.Globalization;

	/// <summary>
	/// Applies a .NET custom format string to a value and reads numbers back from its text
	/// </summary>
	public class LanralinFormat
	{
		private readonly string m_Format;

		public LanralinFormat(string format)
		{
			m_Format = format;
		}

		public string ApplyTo(int width, object value)
		{
			IFormattable formattable = value as IFormattable;
			string text = formattable != null ? formattable.ToString(m_Format, CultureInfo.InvariantCulture) : value.ToString();
			return text.Length > width ? text.Substring(0, width) : text;
		}

		public bool TryParse(string text, ref double value)
		{
			double d;
			if (text == null || !double.TryParse(text.Replace("%", ""), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out d))
			{
				return false;
			}
			value = m_Format.Contains("%") ? d / 100 : d;
			return true;
		}
	}
}
