using System;

namespace LogConsole.Appenders
{
	/// <summary>
	/// Writes to the console: errors in red, debug (success) lines in green. The title names the
	/// process in the terminal window.
	/// </summary>
	public class FastConsoleProcessAppender : IAppender
	{
		public FastConsoleProcessAppender(string title)
		{
			if (!Console.IsOutputRedirected)
			{
				Console.Title = title;
			}
		}

		public void Append(string line, logger.LogLevel level)
		{
			var color = level == logger.LogLevel.Error ? ConsoleColor.Red
				: level == logger.LogLevel.Debug ? ConsoleColor.Green : Console.ForegroundColor;
			var previous = Console.ForegroundColor;
			Console.ForegroundColor = color;
			Console.Out.WriteLine(line);
			Console.ForegroundColor = previous;
		}
	}
}
