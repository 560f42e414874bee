using System;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;

namespace TblCopy
{
    /// <summary>
    /// Holds the command-line switches. Defaults are schema copy on, data copy off and row counts
    /// off, so a run with only /S, /T and /E creates structure without rows.
    /// </summary>
    internal class Parameters
    {
        public Parameters()
        {
            this.CopySchema = true;
            this.CopyData = false;
            this.ProvideRowCount = false;
        }

        /// <summary>
        /// Source connection string
        /// </summary>
        public string SourceConnectionString { get; set; }

        /// <summary>
        /// Target connection string
        /// </summary>
        public string TargetConnectionString { get; set; }

        /// <summary>
        /// Regular expression used to match table names.
        /// </summary>
        public string Expression { get; set; }

        /// <summary>
        /// Flag indicating if schema is to be copied. Defaults to true
        /// </summary>
        public bool CopySchema { get; set; }

        /// <summary>
        /// Flag indicating if data is to be copied. Defaults to false
        /// </summary>
        public bool CopyData { get; set; }

        /// <summary>
        /// Configuration File Name
        /// </summary>
        public string ConfigFileName { get; set; }

        /// <summary>
        /// Execution Step of the configuration file to run
        /// </summary>
        public string ExecutionStep { get; set; }

        public int? SourceCommandTimeout { get; set; }

        public string[] Options { get; set; }

        public bool ProvideRowCount { get; set; }

        public string LogFile { get; set; }

        public string LogConsoleFile { get; set; }

        public string AuthorizeDatabase { get; set; }

        /// <summary>
        /// Read parameters and returns empty parameters on error.
        /// </summary>
        public static Parameters ParseArguments(string[] arguments)
        {
            Parameters parameters = new Parameters();

            foreach (string argument in arguments)
            {
                // Every switch is the first two characters, matched without regard to case, and
                // its value is the rest of the argument. An argument shorter than two characters
                // is an unknown switch.
                switch (argument.Length < 2 ? argument : argument.Substring(0, 2).ToUpperInvariant())
                {
                    // Source connection string
                    case "/S":
                        parameters.SourceConnectionString = argument.Substring(2).Trim();
                        break;

                    // Target connection string
                    case "/T":
                        parameters.TargetConnectionString = argument.Substring(2).Trim();
                        break;

                    // Table Expression
                    case "/E":
                        parameters.Expression = argument.Substring(2).Trim();
                        break;

                    // Do not copy schema
                    case "/X":
                        parameters.CopySchema = false;
                        break;

                    // Copy data
                    case "/C":
                        parameters.CopyData = true;
                        break;

                    // Config file name
                    case "/F":
                        parameters.ConfigFileName = argument.Substring(2).Trim();
                        break;

                    // Execution Step
                    case "/P":
                        parameters.ExecutionStep = argument.Substring(2).Trim();
                        break;

                    // Source Command Timeout
                    case "/Q":
                        // A value that does not parse leaves SourceCommandTimeout null rather than
                        // storing -1.
                        var time = -1;
                        if (int.TryParse(argument.Substring(2).Trim(), out time))
                            parameters.SourceCommandTimeout = time;
                        break;

                    case "/O":
                        var option = argument.Substring(2).Trim();
                        // Splits on commas only, so "/Oa, b" yields "a" and " b" with the space
                        // kept. A later /O replaces the earlier list.
                        parameters.Options = option.Split(new [] { ',' });
                        break;
                    case "/R":
                        parameters.ProvideRowCount = true;
                        break;

                    case "/L":
                        // A bare "/L" logs to "tblcopy". Program appends ".txt" and ".sql" to this
                        // base name.
                        if (argument.Length > 2)
                        {
                            // The name is lower-cased before the suffix test, so ".TXT" is matched
                            // as well.
                            parameters.LogFile = argument.Substring(2).Trim().ToLowerInvariant();
                            // The suffix and its dot are removed: "run.txt" becomes "run" and
                            // Program then builds "run.txt" and "run.sql".
                            if (parameters.LogFile.EndsWith(".txt") || parameters.LogFile.EndsWith(".sql"))
                                parameters.LogFile = parameters.LogFile.Substring(0, parameters.LogFile.Length - 4);
                        }
                        else
                        {
                            parameters.LogFile = "tblcopy";
                        }
                        break;
                    case "/A":
                        parameters.AuthorizeDatabase = argument.Substring(2).Trim();
                        break;

                    // Incorrect switch
                    default:
                        // One unknown switch rejects the whole command line, and the caller shows
                        // the help text.
                        return null;
                }
            }

            return parameters;
        }

        /// <summary>
        /// Checks only that required values are present and that the config file exists.
        /// Connections are not opened here, and an Expression and a ConfigFileName may both be
        /// given.
        /// </summary>
        public bool Validate()
        {
            if (string.IsNullOrEmpty(SourceConnectionString))
            {
                Logger.WriteLine("Source connection string not provided");
                return false;
            }

            if (string.IsNullOrEmpty(TargetConnectionString))
            {
                Logger.WriteLine("Target connection string not provided");
                return false;
            }

            if (string.IsNullOrEmpty(Expression) && string.IsNullOrEmpty(ConfigFileName))
            {
                Logger.WriteLine("Neither expression nor configuration file provided.");
                return false;
            }

            // ConfigFileName wins over Expression in Program, so only its file is checked.
            if (!string.IsNullOrEmpty(ConfigFileName) && !File.Exists(ConfigFileName))
            {
                Logger.WriteLine("Config file does not exists.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens and closes a connection just to see whether the server is reachable. On failure it
        /// logs the server name and the error message.
        /// </summary>
        private static bool ValidateSqlConnection(string connectionString)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                }
            }
            catch (Exception ex)
            {
                string server;
                try
                {
                    // A malformed connection string also throws here, so the log line falls back
                    // to a placeholder instead of hiding the first error.
                    server = new SqlConnectionStringBuilder(connectionString).DataSource;
                }
                catch (Exception)
                {
                    server = "(unknown)";
                }

                Logger.WriteLine(string.Format(CultureInfo.InvariantCulture, "Could not connect to the server:{0}", server));
                Logger.WriteLine(ex.Message);
                return false;
            }

            return true;
        }
    }
}
