/*
 * An exception whose message is given as is or built by string.Format.
 */
namespace Lanralin.Core
{
	using System;

	public class AceException : Exception
	{
		public AceException(string message)
			: base(message)
		{
		}

		public AceException(string format, params object[] args)
			: base(string.Format(format, args))
		{
		}
	}
}
