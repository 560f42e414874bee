using System;
using System.Globalization;
using System.IO;

namespace LogConsole.Appenders
{
	/// <summary>
	/// Appends each line, time-stamped with logger.datePattern, to a text file.
	/// </summary>
	public class FileAppender : IAppender
	{
		private readonly string fileName;

		public FileAppender(string fileName)
		{
			this.fileName = fileName;
		}

		public void Append(string line, logger.LogLevel level)
		{
			lock (this)
			{
				File.AppendAllText(fileName, DateTime.Now.ToString(logger.datePattern, CultureInfo.InvariantCulture) + " " + line + Environment.NewLine);
			}
		}
	}
}
