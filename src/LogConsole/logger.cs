using System;
using System.Collections.Generic;
using System.Globalization;
using LogConsole.Appenders;

namespace LogConsole
{
	/// <summary>
	/// Process-wide log: each line goes, at its level, to every registered appender whose
	/// level is switched on.
	/// </summary>
	public static class logger
	{
		[Flags]
		public enum LogLevel
		{
			None = 0,
			Debug = 1,
			Info = 2,
			Error = 4,
			DebugFile = 8,
			All = Debug | Info | Error
		}

		private static readonly List<IAppender> appenders = new List<IAppender>();

		private static LogLevel enabledLevels = LogLevel.All;

		private static bool showDate;

		private static bool showLevel;

		/// <summary>
		/// Format of the time stamp that starts each line when dates are shown, and each line of a
		/// log file.
		/// </summary>
		public static string datePattern = "HH:mm:ss";

		public static void SetLogParameters(bool showDateOnConsole, bool showLevelName)
		{
			showDate = showDateOnConsole;
			showLevel = showLevelName;
		}

		public static void SetLogLevel(LogLevel levels, bool enabled)
		{
			enabledLevels = enabled ? enabledLevels | levels : enabledLevels & ~levels;
		}

		public static void RegisterAppender(IAppender appender)
		{
			lock (appenders)
			{
				appenders.Add(appender);
			}
		}

		public static void info(string message)
		{
			Append(message, LogLevel.Info, showDate);
		}

		public static void error(string message)
		{
			Append(message, LogLevel.Error, showDate);
		}

		public static void Append(string message, LogLevel level, bool withDate)
		{
			if ((enabledLevels & level) == 0)
			{
				return;
			}

			string line = (withDate ? DateTime.Now.ToString(datePattern, CultureInfo.InvariantCulture) + " " : "")
				+ (showLevel ? level.ToString().ToUpperInvariant() + " " : "") + message;
			lock (appenders)
			{
				foreach (var appender in appenders)
				{
					appender.Append(line, level);
				}
			}
		}
	}
}
