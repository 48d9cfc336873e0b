/*
 * Writes each message as one console line: local time to the millisecond, level, log name in
 * brackets, then the message.
 */
namespace Lib.Log
{
using System;

	public static class Logger
	{
		public static void Info(string logName, string message)
		{
			Write("INFO", logName, message, null);
		}

		public static void Warning(string logName, string message)
		{
			Write("WARNING", logName, message, null);
		}

		public static void Error(string logName, string message)
		{
			Write("ERROR", logName, message, null);
		}

		public static void Error(string logName, string message, Exception exception)
		{
			Write("ERROR", logName, message, exception);
		}

		private static void Write(string level, string logName, string message, Exception exception)
		{
			// Appending the exception uses its ToString, which gives its type, message and stack
			// trace.
			Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{logName}] {message}{(exception == null ? "" : " " + exception)}");
		}
	}
}
