/*
 * Runs the program's copy path inside the test process. Run swaps Console.Out and the current
 * directory, parses the arguments and hands them to Copy, then restores both even if the copy
 * throws. Copy builds a DatabaseCopier and loads metadata for source and target. It then either
 * builds one filter from the /E expression or, when a configuration file is given, calls Program's
 * private step methods through reflection and copies once per migration step. A static lock makes
 * runs take turns, because the console, the current directory and DatabaseCopier.LogTargetCalls
 * are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TblCopy.DataTransfer;
using TblCopy.Filter;
using TblCopy.Metadata;
using Xunit;

namespace TblCopy.Tests
{
    /// <summary>
    /// Runs what Main runs after its licence check, with the same classes joined the same way, in
    /// a working folder of the test's own; returns what the run printed.
    /// </summary>
    internal static class CopyRunner
    {
        /// <summary>
        /// Console.Out and the current directory belong to the whole process, so concurrent Run
        /// calls would capture each other's output without this lock.
        /// </summary>
        private static readonly object consoleLock = new object();

        /// <summary>
        /// Finds a private static method of Program by name; GetMethod returns null when no method
        /// matches, so the Invoke calls below would then throw NullReferenceException.
        /// </summary>
        private static MethodInfo ProgramStep(string name) => typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);

        public static string Run(string workFolder, params string[] args)
        {
            lock (consoleLock)
            {
                var output = new StringWriter();
                var console = Console.Out;
                string folder = Directory.GetCurrentDirectory();
                Console.SetOut(output);
                // Changed after the console swap and undone in the finally block, so relative
                // names such as SchemaMapping.xml and the /L log file resolve inside workFolder.
                Directory.SetCurrentDirectory(workFolder);
                try
                {
                    Copy(Parameters.ParseArguments(args));
                }
                finally
                {
                    Directory.SetCurrentDirectory(folder);
                    Console.SetOut(console);
                    // LogTargetCalls is static, so clearing it stops a log path set by a run with
                    // /L from reaching the next run.
                    DatabaseCopier.LogTargetCalls = null;
                }
                // Reached only when the copy returns normally; an exception leaves Run after the
                // finally block has put the console and folder back.
                return output.ToString();
            }
        }

        private static void Copy(Parameters param)
        {
            // A failed validation fails the test instead of passing bad arguments on to the
            // copier.
            Assert.True(param.Validate());
            // Made in the run's folder, as Main makes it, so it reads that folder's SchemaMapping.xml.
            var dbCopier = new DatabaseCopier();
            if (param.LogFile != null)
            {
                // The console logger has started already in this process: add the file it adds when /L is given.
                LogConsole.logger.RegisterAppender(new LogConsole.Appenders.FileAppender(Path.GetFullPath(param.LogFile + ".txt")));
                // Target calls go to a ".sql" file named like the ".txt" log.
                DatabaseCopier.LogTargetCalls = param.LogFile + ".sql";
            }
            // Fixed thread count for the single-expression path; the configuration path sets its
            // own per step.
            dbCopier.NumberOfThreads = 5;
            dbCopier.SourceCommandTimeout = param.SourceCommandTimeout;
            dbCopier.ProvideRecordCount = param.ProvideRowCount;
            // Read after SourceCommandTimeout is assigned, and before either metadata load, so
            // both loads use it.
            MetadataProvider.CommandTimeout = dbCopier.InternalSourceCommandTimeout;
            dbCopier.SourceConnectionString = param.SourceConnectionString;
            MetadataProvider.LoadTableMetadata(param.SourceConnectionString);
            dbCopier.TargetConnectionString = param.TargetConnectionString;
            MetadataProvider.LoadTableMetadata(param.TargetConnectionString);

            if (string.IsNullOrEmpty(param.ConfigFileName))
            {
                var processingFilter = new ProcessingFilter();
                // Table, clustered index and constraints follow CopySchema; triggers, the other
                // indexes, fulltext index, foreign keys and data follow CopyData.
                var regExExpression = new TableFilterDetail
                {
                    CreateTable = param.CopySchema,
                    CreateClusteredIndex = param.CopySchema,
                    CreateConstraints = param.CopySchema,
                    CreateTriggers = param.CopyData,
                    CreateNonClusteredIndexes = param.CopyData,
                    CreateFulltextIndex = param.CopyData,
                    CopyData = param.CopyData,
                    CreateForeignKeys = param.CopyData,
                };
                // A leading "!" inverts the filter: tables matching the rest get DenyAll and every
                // other table falls to the default detail. For example "!dbo\..*" skips dbo tables
                // and copies the rest.
                if (param.Expression.StartsWith("!"))
                {
                    processingFilter.AddRegexExpression(param.Expression.Substring(1), TableFilterDetail.DenyAll);
                    processingFilter.AddDefaultExpression(regExExpression);
                }
                else
                {
                    processingFilter.AddRegexExpression(param.Expression, regExExpression);
                }
                processingFilter.PrecomputeFilter(param.SourceConnectionString);
                dbCopier.CopyDatabase(processingFilter);
                return;
            }

            // The second slot receives the method's out parameter, so arguments[1] holds the
            // ConfigurationSetting once Invoke returns.
            var arguments = new object[] { param, null };
            var steps = (IEnumerable<MigrationStep>)ProgramStep("GetMigrationStepsFromConfiguration").Invoke(null, arguments);
            var setting = (ConfigurationSetting)arguments[1];
            // An empty but non-null list means the requested step was not found, so the names of
            // all configured steps are logged. A null list logs nothing and copies nothing.
            if (steps != null && steps.Count() == 0)
            {
                Logger.LogError("Could not find the step in the configuration: " + param.ExecutionStep
                    + "  (" + string.Join(", ", setting.Configuration.Select(t => t.Name)) + ")");
            }
            foreach (MigrationStep step in steps ?? new MigrationStep[0])
            {
                // The return value is ignored; the filter used below is read from step.Filter
                // after this call.
                ProgramStep("BuildFilterFromStep").Invoke(null, new object[] { param, step, setting });
                // Copier settings persist between steps, so each step overwrites all four before
                // its copy.
                dbCopier.NumberOfThreads = step.ThreadCount;
                dbCopier.SourceCommandTimeout = step.SourceCommandTimeout;
                dbCopier.RegularBatchCount = step.RegularTableBatchCount;
                dbCopier.BLOBBatchCount = step.BLOBTableBatchCount;
                step.Filter.PrecomputeFilter(param.SourceConnectionString);
                dbCopier.CopyDatabase(step.Filter);
            }
        }
    }
}
