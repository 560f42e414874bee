/*
 * Runs the command-line tool that copies tables between two SQL Server databases. Main parses the
 * switches and then either writes a license file and stops, or validates the switches, loads table
 * metadata for both databases, checks that one of them is licensed, and copies through
 * DatabaseCopier. With /E it builds one ProcessingFilter from the regular expression. With /F it
 * deserializes a ConfigurationSetting, selects the requested steps, and builds each step's filter
 * from its expression group or, without one, from a schema and data comparison of the two
 * databases, then copies step by step. Logger.LogFile, DatabaseCopier.LogTargetCalls and
 * MetadataProvider.CommandTimeout are static settings that must be assigned before the work that
 * reads them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using TblCopy.Comparer;
using TblCopy.DataTransfer;
using TblCopy.Filter;
using TblCopy.License;
using TblCopy.Metadata;
using TypeFilter = TblCopy.Filter.TypeFilter;

namespace TblCopy
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            // Check for correct arguments
            if (args.Length == 0)
            {
                ShowHelpText();
                return;
            }

            // Check for valid parameters
            Parameters param = Parameters.ParseArguments(args);

            // ParseArguments returns null for any unknown switch, including "/?", so help is shown
            // before any validation or logging setup.
            if (param == null)
            {
                ShowHelpText();
                return;
            }

            // The /A switch only writes a license file for the named database and ends the run. No
            // copy happens, and the shown code reads no other switch on this path.
            if (param.AuthorizeDatabase != null && param.AuthorizeDatabase.Length > 0)
            {
                if (File.Exists("license/tblcopy_private.xml"))
                {
                    LicenseManager.GenerateLicenseFile("license/tblcopy_private.xml", new[] { param.AuthorizeDatabase });
                }
                else
                {
                    ConsoleLogger.WriteErrorLine("Could not open the required 'license\\tblcopy_private.xml' file.");
                }

                return;
            }

            // The finally block prints "Done" on every exit from here. That includes the early
            // returns for failed validation or a missing license, and the path after an exception
            // is logged and rethrown.
            try
            {
                if (param.LogFile != null)
                {
                    // Must come before Validate, whose messages are the first use of ConsoleLogger
                    // on this path. Its static constructor reads LogFile only once.
                    Logger.LogFile = param.LogFile + ".txt";
                }

                if (!param.Validate())
                {
                    ShowHelpText();
                    return;
                }

                // Beyond validation, at least three arguments are required, such as /S, /T and one
                // of /E or /F. Fewer arguments only show help.
                if (args[0] == "/?" || args.Length < 3)
                {
                    ShowHelpText();
                    return;
                }

                // These values serve the /E path directly. The configuration path replaces the
                // thread count and timeout and sets both batch counts for each step.
                DatabaseCopier dbCopier = new DatabaseCopier
                                 {
                                     NumberOfThreads = 5,
                                     SourceCommandTimeout = param.SourceCommandTimeout,
                                     ProvideRecordCount = param.ProvideRowCount
                                 };
                if (param.LogFile != null)
                {
                    DatabaseCopier.LogTargetCalls = param.LogFile + ".sql";
                    try
                    {
                        if (File.Exists(DatabaseCopier.LogTargetCalls))
                        {
                            File.Delete(DatabaseCopier.LogTargetCalls);
                        }
                    }
                    catch
                    {
                    }
                }


                Logger.WriteLine(AssemblyVersionHelper.GetVersionBanner());
                Logger.WriteLine("Started on " + DateTime.Now.ToString(CultureInfo.InvariantCulture));

                // Assigned before the metadata loads below so that they use the copier's source
                // timeout. Per-step timeouts set later do not update it.
                MetadataProvider.CommandTimeout = dbCopier.InternalSourceCommandTimeout;
                Stopwatch sw = Stopwatch.StartNew();
                // Each action stores one connection string on the copier and loads that database's
                // table metadata.
                MetadataProvider.RunInParallel(
                    () =>
                        {
                            dbCopier.SourceConnectionString = param.SourceConnectionString;
                            MetadataProvider.LoadTableMetadata(param.SourceConnectionString);
                        },
                    () =>
                        {
                            dbCopier.TargetConnectionString = param.TargetConnectionString;
                            MetadataProvider.LoadTableMetadata(param.TargetConnectionString);
                        });

                if (// a license for either the source or the target database is sufficient
                     !LicenseManager.ValidateLicense(ConnStringParser.GetConnectionInfo(param.SourceConnectionString).InitialCatalog) &&
                    !LicenseManager.ValidateLicense(ConnStringParser.GetConnectionInfo(param.TargetConnectionString).InitialCatalog))
                {
                    Logger.LogError("Could not find a valid license for the database been copied");
                    return;
                }

                // Without /F, the /E expression drives a single copy pass. Validate guarantees
                // Expression is non-empty in this branch, because it rejects runs that give
                // neither.
                if (string.IsNullOrEmpty(param.ConfigFileName))
                {
                    ProcessingFilter processingFilter = new ProcessingFilter();
                    // The schema flag, which /X turns off, governs tables, clustered indexes and
                    // constraints. /C governs data plus triggers, other indexes and foreign keys.
                    // Example: with neither switch, the run creates tables, clustered indexes and
                    // constraints but copies no rows.
                    TableFilterDetail regExExpression = new TableFilterDetail
                                            {
                                                CreateTable = param.CopySchema,
                                                CreateClusteredIndex = param.CopySchema,
                                                CreateConstraints = param.CopySchema,

                                                CreateTriggers = param.CopyData,
                                                CreateNonClusteredIndexes = param.CopyData,
                                                CreateFulltextIndex = param.CopyData,
                                                CopyData = param.CopyData,

                                                // Foreign Key depends on clustered index, so it needs to be after data is copied.
                                                CreateForeignKeys = param.CopyData,
                                            };

                    // A leading "!" inverts the selection. "/E!dbo.temp_" registers dbo.temp_ with
                    // DenyAll and makes the settings above the default expression for other
                    // tables.
                    if (param.Expression.StartsWith("!"))
                    {
                        processingFilter.AddRegexExpression(param.Expression.Substring(1),
                                                            TableFilterDetail.DenyAll);
                        processingFilter.AddDefaultExpression(regExExpression);
                    }
                    else
                    {
                        processingFilter.AddRegexExpression(param.Expression, regExExpression);
                    }

                    // Each filter is precomputed against the source connection just before it is
                    // used for copying, here and in the step loop.
                    processingFilter.PrecomputeFilter(param.SourceConnectionString);
                    dbCopier.CopyDatabase(processingFilter);
                }
                else
                {
                    ConfigurationSetting configurationSettings;
                    // Steps is null when the file is missing or could not be deserialized. In that
                    // case nothing is copied, and the run still reports its elapsed time.
                    IEnumerable<MigrationStep> steps = GetMigrationStepsFromConfiguration(param, out configurationSettings);
                    // execute migration step(s)
                    if (steps != null)
                    {
                        // An empty sequence means /P named no existing step. The available names
                        // are listed, and the loop below then does nothing.
                        if (steps.Count() == 0)
                        {
                            Logger.LogError("Could not find the step in the configuration: " + param.ExecutionStep
                                    + "  (" + string.Join(", ", configurationSettings.Configuration.Select(t => t.Name)) + ")");
                        }

                        foreach (MigrationStep step in steps)
                        {
                            // Fills step.Filter, which the copy below reads, so this call has to
                            // come first.
                            BuildFilterFromStep(param, step, configurationSettings);
                            dbCopier.NumberOfThreads = step.ThreadCount;

                            // The step's timeout replaces the /Q value for this and later steps,
                            // including with null when the step has no CommandTimeout.
                            dbCopier.SourceCommandTimeout = step.SourceCommandTimeout;
                            dbCopier.RegularBatchCount = step.RegularTableBatchCount;
                            dbCopier.BLOBBatchCount = step.BLOBTableBatchCount;

                            step.Filter.PrecomputeFilter(param.SourceConnectionString);
                            dbCopier.CopyDatabase(step.Filter);
                        }
                    }
                }
                Logger.WriteLine("Completed in " + sw.Elapsed.ToString());
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.ToString());
                throw;
            }
            finally
            {
                Logger.WriteLine("Done");
            }
        }

        /// <summary>
        /// Returns null when the file cannot be read. Otherwise it returns the steps whose Name
        /// equals /P ignoring case, in file order, so several steps with the same name all run. The
        /// query is lazy, and each Any, Count or foreach re-runs the name match.
        /// </summary>
        private static IEnumerable<MigrationStep> GetMigrationStepsFromConfiguration(Parameters param, out ConfigurationSetting setting)
        {
            setting = ReadFromFile<ConfigurationSetting>(param.ConfigFileName);
            if (setting == null) return null;

            // find step you want to run
            IEnumerable<MigrationStep> steps = setting.Configuration.Where(row => string.Compare(row.Name, param.ExecutionStep, StringComparison.OrdinalIgnoreCase) == 0);
            // if you do not specify a step, the first one will be chosen.
            if (string.IsNullOrEmpty(param.ExecutionStep) && !steps.Any() && setting.Configuration.Length != 0)
            {
                // Example: without /P, a file with steps named Schema and Data runs only Schema. A
                // step without a Name matches an absent /P, since comparing null with null gives
                // 0, and then runs instead of the first step. With /P given but unmatched, the
                // empty sequence is returned for Main to report.
                steps = new Collection<MigrationStep>();
                ((Collection<MigrationStep>)steps).Add(setting.Configuration.First());
            }
            return steps;
        }

        /// <summary>
        /// Chooses how a step selects tables: by its expression group when that group exists and
        /// has items, otherwise by comparing the two databases.
        /// </summary>
        private static void BuildFilterFromStep(Parameters param, MigrationStep step, ConfigurationSetting setting)
        {
            if (step == null)
                return;

            // find expression associated to migration step
            ExpressionGroup group = setting.Expressions.FirstOrDefault(row => row.ID == step.ExpressionGroupID);
            ProcessingFilter filterByExpression;
            // A null ExpressionGroupID never equals an int ID. So a step without the attribute, or
            // one pointing at a missing group, uses the comparison filter.
            if (group == null || group.Items.Count() == 0)
            {
                filterByExpression = GenerateRegexFilterBySchemaComparison(step, param);
            }
            else
            {
                filterByExpression = new ProcessingFilter();
                foreach (ExpressionItem item in group.Items)
                {
                    // Include="false" registers the pattern with DenyAll and ignores every other
                    // attribute on that item.
                    if (!item.Include)
                    {
                        filterByExpression.AddRegexExpression(item.Value, TableFilterDetail.DenyAll);
                        continue;
                    }

                    // Missing or non-boolean Allow flags fall back to Schema or Data. Example:
                    // Schema="true" Data="false" Index="true" creates tables, clustered indexes,
                    // nonclustered and fulltext indexes, but no data, constraints, triggers or
                    // foreign keys.
                    TableFilterDetail filter = new TableFilterDetail
                                                   {
                                                       CreateTable = step.Schema,

                                                       CreateClusteredIndex = step.AllowClusteredIndex ?? step.Schema,
                                                       CopyData = step.Data,
                                                       CreateNonClusteredIndexes = step.AllowIndex ?? step.Data,
                                                       CreateConstraints = step.AllowForeignKey ?? step.Data,
                                                       CreateTriggers = step.AllowTrigger ?? step.Data,
                                                       CreateFulltextIndex = step.AllowIndex ?? step.Data,

                                                       // Foreign Key depends on clustered index, so it needs to be after data is copied.
                                                       CreateForeignKeys = step.AllowForeignKey ?? step.Data,

                                                       Where = item.Where,
                                                       Select = item.Select,
                                                       KeepIdentity = item.KeepIdentity == null || bool.Parse(item.KeepIdentity),
                                                       KeepNulls = item.KeepNulls == null || bool.Parse(item.KeepNulls)
                                                   };

                    // Items are registered in file order, each with its own Where, Select and Keep
                    // settings.
                    filterByExpression.AddRegexExpression(item.Value, filter);
                }
            }
            // Stored on the step rather than returned; Main reads it right after this call.
            step.Filter = filterByExpression;
        }

        /// <summary>
        /// Copy schema and/or data for a given table
        /// </summary>
        private static ProcessingFilter GenerateRegexFilterBySchemaComparison(MigrationStep step, Parameters param)
        {
            // Keyed by table name, with one filter detail per table, filled in by the
            // TableComparer calls below.
            Dictionary<string, TableFilterDetail> tableComparisons = new Dictionary<string, TableFilterDetail>();

            ProcessingFilter processingFilter = new ProcessingFilter();

            // With neither Schema nor Data, both comparers are skipped. Only the explicit Index,
            // ForeignKey and Trigger flags then decide what the default expression creates, and
            // absent flags count as false.
            if (!step.Schema && !step.Data)
            {
                processingFilter.AddDefaultExpression(new TableFilterDetail()
                {
                    CreateNonClusteredIndexes = step.AllowIndex ?? false,
                    CreateConstraints = step.AllowForeignKey ?? false,
                    CreateTriggers = step.AllowTrigger ?? false,
                    CreateForeignKeys = step.AllowForeignKey ?? false,
                });

            }

            // Both comparers write into the same dictionary, schema first and data second.
            if (step.Schema)
            {
                TableComparer.CompareSchema(param.SourceConnectionString, param.TargetConnectionString, tableComparisons);
            }
            if (step.Data)
            {
                TableComparer.CompareData(param.SourceConnectionString, param.TargetConnectionString, tableComparisons);
            }

            foreach (var regExExpression in tableComparisons)
            {
                // Step flags can only add work, because each value is ORed with the comparer's
                // own. Example: a table with CopyData true and CreateNonClusteredIndexes false
                // gets indexes when Index is absent, while Index="false" cannot clear an index the
                // comparer already asked for.
                TableFilterDetail tableComparison = regExExpression.Value;

                // override
                tableComparison.CreateClusteredIndex = tableComparison.CreateClusteredIndex || (step.AllowClusteredIndex ?? tableComparison.CreateTable);
                tableComparison.CreateNonClusteredIndexes = tableComparison.CreateNonClusteredIndexes || (step.AllowIndex ?? tableComparison.CopyData);
                tableComparison.CreateFulltextIndex = tableComparison.CreateFulltextIndex || (step.AllowIndex ?? tableComparison.CopyData);
                tableComparison.CreateForeignKeys = tableComparison.CreateForeignKeys || (step.AllowForeignKey ?? tableComparison.CopyData);
                tableComparison.CreateConstraints = tableComparison.CreateConstraints || (step.AllowForeignKey ?? tableComparison.CopyData);

                // Each table is registered as a whole-word expression on its name key, rather than
                // as a regular expression as in the group path.
                processingFilter.AddWholeWordExpression(regExExpression.Key, regExExpression.Value);
            }

            // Schema-level objects follow the Schema flag alone, while users, views, functions and
            // procedures are never created by a comparison step.
            TypeFilter generateAllDDL = processingFilter.DatabaseLevelFilter;
            generateAllDDL.CreateSchema = step.Schema;
            generateAllDDL.CreateFullTextCatalog = step.Schema;
            generateAllDDL.CreateFullTextStopList = step.Schema;
            generateAllDDL.CreateUDTs = step.Schema;

            generateAllDDL.CreateUser = false;
            generateAllDDL.CreateViews = false;
            generateAllDDL.CreateUDF = false;
            generateAllDDL.CreateProcedure = false;

            // Notes the comparers left on each table are printed as warnings, one line per note,
            // tagged with the table name.
            if (tableComparisons != null)
            {
                foreach (var tableDictionaryEntry in tableComparisons)
                {
                    if (tableDictionaryEntry.Value.Comments != null)
                    {
                        foreach (string comment in tableDictionaryEntry.Value.Comments)
                        {
                            ConsoleLogger.WriteLine(string.Format(CultureInfo.InvariantCulture, "WARNING [{0}]: {1}", tableDictionaryEntry.Key, comment));
                        }
                    }
                }
            }

            // DenyAll is added as a default expression after every table entry has been
            // registered.
            processingFilter.AddDefaultExpression(TableFilterDetail.DenyAll);
            return processingFilter;
        }

        /// <summary>
        /// Show help
        /// </summary>
        private static void ShowHelpText()
        {
            ConsoleLogger.WriteLine(AssemblyVersionHelper.GetVersionBanner());
            ConsoleLogger.WriteLine("Utility to transfer tables (schema/data) from source to destination SQL Server (2000 and onwards)");
            ConsoleLogger.WriteLine("");
            ConsoleLogger.WriteLine("e.g.");
            ConsoleLogger.WriteLine("\"/Sconnection string\" \"/Tconnection string\" \"/Edbo.temp_\" /C");
            ConsoleLogger.WriteLine("\"/Sconnection string\" \"/Tconnection string\" \"/Fc:\\ConfigurationSettings.xml\" \"/PfirstStep\"");
            ConsoleLogger.WriteLine(@"""/SData Source=sourceserver.example;Initial Catalog=database1;user id=user1;password=password1;Packet Size=32764;Application Name=TblCopy""");
            ConsoleLogger.WriteLine(@"""/TData Source=(local);Initial Catalog=database1;Integrated Security=SSPI;Application Name=TblCopy""");
            ConsoleLogger.WriteLine(@"""/FDynamicTableExpression.xml"" ""/PStep1"" ""/Ltblcopy_database1""");
            ConsoleLogger.WriteLine("");
            ConsoleLogger.WriteLine("/S<source connection string>");
            ConsoleLogger.WriteLine("/T<target connection string>");
            ConsoleLogger.WriteLine("/E<regular expression>. In order to exclude matching items, use !<regular expression>");
            ConsoleLogger.WriteLine("/X => do not copy schema. Default is to copy schema.");
            ConsoleLogger.WriteLine("/C => copy data to tables. Default is to NOT copy data.");
            ConsoleLogger.WriteLine("/F => config file name. Config file will override all other paramaters");
            ConsoleLogger.WriteLine("/P => migration phase should be provided in case of config file selection. If not then the first configuration setting is used.");
            ConsoleLogger.WriteLine("/Q => Optional command timeout in seconds for the source select query");
            ConsoleLogger.WriteLine("/R => Optional switch -> executes rowcount to validate the actual number of records in the source and the target tables");
            ConsoleLogger.WriteLine("/L<logFileName> => Optional switch -> log all sql call executed in the target database and the progress messages shown");
            ConsoleLogger.WriteLine("/A<dbname> generate the license key needed to execute tblcopy (requires the file: license\\tblcopy_private.xml)");
            ConsoleLogger.WriteLine("");

            ConsoleLogger.WriteLine("ConfigurationSettings.xml Format");
            Stream xmlSampleStream = null;
            try
            {
                // The sample configuration is an embedded resource. Its tabs are printed as single
                // spaces.
                xmlSampleStream = Assembly.GetEntryAssembly().GetManifestResourceStream("TblCopy.ConfigurationSettings.xml");

                using (StreamReader streamReader = new StreamReader(xmlSampleStream))
                {
                    // The StreamReader now owns the stream and disposes it. Clearing the variable
                    // keeps the finally block from disposing it a second time, so that block only
                    // disposes a stream whose reader was never created.
                    xmlSampleStream = null;

                    string readLine;
                    while ((readLine = streamReader.ReadLine()) != null)
                    {
                        ConsoleLogger.WriteLine(readLine.Replace("\t", " "));
                    }
                }
            }
            finally
            {
                if (xmlSampleStream != null)
                {
                    xmlSampleStream.Dispose();
                }
            }

        }

        /// <summary>
        /// Read config file
        /// </summary>
        private static T ReadFromFile<T>(string configFileName)
        {
            // A missing file returns default(T), which for a class such as ConfigurationSetting is
            // null. Main treats null as nothing to run.
            if (!File.Exists(configFileName))
            {
                return default(T);
            }

            try
            {
                T tObject = default(T);

                XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                // DTD processing is prohibited and no XmlResolver is set, so the reader neither
                // expands DTD-defined entities nor fetches external ones.
                using (FileStream stream = new FileStream(configFileName, FileMode.Open, FileAccess.Read))
                using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    tObject = (T)xmlSerializer.Deserialize(reader);
                }

                return tObject;
            }
            catch (Exception ex)
            {
                // Any failure, including malformed XML, is reported with its message and turned
                // into default(T) instead of an exception.
                ConsoleLogger.WriteLine("Failed to read configuration file. Please check for formatting errors. " + ex.Message);
                return default(T);
            }
        }
    }
}
