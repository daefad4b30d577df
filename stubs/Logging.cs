/*
 * Stand-in for the host's logger: every line is handed to the Logged event with its level, so the
 * example can print it and tests can read it. Nothing is written to a file.
 */
using System;

namespace Curse.Logging
{
	public sealed record LogEntry(string Level, string Message, object Data, Exception Exception);

	public static class Logger
	{
		public static event Action<LogEntry> Logged;

		public static void Debug(string message, object data = null)
		{
			Write("Debug", message, data, null);
		}

		public static void Info(string message, object data = null)
		{
			Write("Info", message, data, null);
		}

		public static void Warn(string message, object data = null)
		{
			Write("Warn", message, data, null);
		}

		public static void Warn(Exception exception, string message = null)
		{
			Write("Warn", message, null, exception);
		}

		public static void Error(Exception exception, string message = null, object data = null)
		{
			Write("Error", message, data, exception);
		}

		private static void Write(string level, string message, object data, Exception exception)
		{
			Logged?.Invoke(new LogEntry(level, message, data, exception));
		}
	}
}
