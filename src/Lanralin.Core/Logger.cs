/*
 * Routes messages to System.Diagnostics.Trace at information, warning or error level, so output
 * goes to the configured trace listeners; exceptions are written as errors with their full text,
 * optionally after a message.
 */
namespace Lanralin.Core
{
	using System;
	using System.Diagnostics;

	public static class Logger
	{
		public static void WriteInfo(string format, params object[] args)
		{
			Trace.TraceInformation(format, args);
		}

		public static void WriteWarning(string format, params object[] args)
		{
			Trace.TraceWarning(format, args);
		}

		public static void WriteError(string format, params object[] args)
		{
			Trace.TraceError(format, args);
		}

		public static void WriteException(Exception ex)
		{
			Trace.TraceError("{0}", ex);
		}

		public static void WriteException(Exception ex, string message)
		{
			Trace.TraceError("{0}: {1}", message, ex);
		}
	}
}
