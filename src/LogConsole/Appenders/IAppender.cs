/*
 * One formatted log line and its level, which logger passes to every registered appender.
 */
namespace LogConsole.Appenders
{
	public interface IAppender
	{
		void Append(string line, logger.LogLevel level);
	}
}
