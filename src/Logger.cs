/*
 * Routes all console and log-file output through the LogConsole logger. ConsoleLogger sets that
 * logger up once, in its static constructor, adding a console appender and, when Logger.LogFile is
 * set, a file appender for that path. Logger.LogFile must therefore be assigned before anything
 * first touches ConsoleLogger, because later changes are not seen. Logger is the public front: it
 * splits, formats and lays out messages, then hands each line to ConsoleLogger as a plain, success
 * or error line.
 */
#region Includes

using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;

#endregion

namespace TblCopy
{
    using LogConsole;
    using LogConsole.Appenders;

    internal static class ConsoleLogger
    {
        static ConsoleLogger()
        {
            logger.SetLogParameters(false, false);
            logger.SetLogLevel(
                logger.LogLevel.DebugFile
                | logger.LogLevel.All
                , true);
            // Without a log file only the console appender exists. With one, the console banner
            // also shows the file path.
            if (Logger.LogFile == null)
            {
                logger.RegisterAppender(
                    new FastConsoleProcessAppender(AssemblyVersionHelper.GetVersionBanner()));
            }
            else
            {
                logger.RegisterAppender(
                    new FastConsoleProcessAppender(AssemblyVersionHelper.GetVersionBanner() + " - " + Logger.LogFile));

                logger.RegisterAppender(new FileAppender(Logger.LogFile));

                logger.datePattern = "hh:mm tt";
            }

        }

        public static void WriteLine(string value)
        {
            logger.info(value);
        }

        /// <summary>
        /// Success lines are appended at Debug level rather than going through info like ordinary
        /// lines.
        /// </summary>
        public static void WriteSuccessLine(string value)
        {
            logger.Append(value, logger.LogLevel.Debug, false);
        }

        public static void WriteErrorLine(string value)
        {
            logger.error(value);
        }
    }

    public static class Logger
    {
        /// <summary>
        /// Read only once, by ConsoleLogger's static constructor. Program sets it to the /L name
        /// plus ".txt".
        /// </summary>
        public static string LogFile { get; set; }

        /// <summary>
        /// Log error message
        /// </summary>
        public static void LogError(string message)
        {
            // Multi-line message are displayed in multiple lines
            // This is done for better tracking of the error message
            foreach (string errorMessage in message.Split('\n'))
            {
                // Splitting on '\n' alone means "a\nb\n" yields three error lines, the last one
                // empty.
                ConsoleWriteError(errorMessage);
            }
        }

        public static void WriteLine()
        {
            // Routes through the params overload with no arguments, so the empty text never
            // reaches string.Format.
            WriteLine("");
        }

        public static void WriteLine(string message, params object[] args)
        {
            ConsoleWriteLine(message, args);
        }

        /// <summary>
        /// Each string becomes its own line with no formatting applied, so braces are kept as
        /// written.
        /// </summary>
        public static void WriteLines(params string[] messages)
        {
            foreach (string line in messages)
            {
                ConsoleWriteLine(line);
            }
        }

        public static void WriteProgressUpdate(string objectName, string message, string status, double percentageComplete)
        {
            string percentage = string.Empty;
            // A negative percentage means no progress suffix. Example: 7 becomes "7.0", padded by
            // PadLeft(4) to " 7.0", giving " ( 7.0%)"; 100 gives "100.0", five characters, so it
            // is left unpadded.
            if (percentageComplete >= 0)
            {
                percentage = " (" + percentageComplete.ToString("F1", CultureInfo.InvariantCulture).PadLeft(4) + "%)";
            }

            WriteProgressUpdate(objectName, message, status, percentage);
        }

        public static void WriteProgressUpdate(string objectName, string message, string status)
        {
            // Same layout with an empty progress column.
            WriteProgressUpdate(objectName, message, status, String.Empty);
        }

        /// <summary>
        /// Show progress update
        /// </summary>
        private static void WriteProgressUpdate(string objectName, string message, string status, string progress)
        {
            // The name is padded to 60, then name, message and spaces are padded to 110, then
            // status to 20, then progress follows. PadRight never truncates, so a longer name or
            // message pushes the later columns right.
            string displayMessage = (objectName.PadRight(60) + " " + message + " ").PadRight(110)
                + (status + " ").PadRight(20) + progress;

            // Check if the message is an error
            if (status.StartsWith("Error"))
            {
                ConsoleWriteError(displayMessage);
                return;
            }

            // Check if the message is a success
            if (status == "Copied" || status == "Success")
            {
                ConsoleWriteSuccess(displayMessage);
                return;
            }

            ConsoleWriteLine(displayMessage);
        }

        /// <summary>
        /// Write message with possible message formatting tokens
        /// </summary>
        private static void ConsoleWriteLine(string message, params object[] args)
        {
            // Formatting only when arguments are given lets text containing literal braces pass
            // through unchanged instead of raising a FormatException.
            if (args.Length == 0)
            {
                ConsoleLogger.WriteLine(message);
                return;
            }

            ConsoleLogger.WriteLine(string.Format(message, args));
        }

        /// <summary>
        /// Write message with possible message formatting tokens
        /// </summary>
        private static void ConsoleWriteSuccess(string message, params object[] args)
        {
            if (args.Length == 0)
            {
                ConsoleLogger.WriteSuccessLine(message);
                return;
            }

            ConsoleLogger.WriteSuccessLine(string.Format(message, args));
        }

        /// <summary>
        /// Write error message
        /// </summary>
        private static void ConsoleWriteError(string message)
        {
            ConsoleLogger.WriteErrorLine(message);
        }
    }
}
