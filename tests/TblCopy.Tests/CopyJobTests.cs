using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TblCopy.DataTransfer;
using TblCopy.Metadata;
using Xunit;

namespace TblCopy.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these jobs never run in
    /// parallel with other tests of the "Copier" collection.
    /// </summary>
    [Collection("Copier")]
    public class CopyJobTests
    {
        /// <summary>
        /// Each row is filled by GetValues, so database NULLs come back as DBNull.Value. The query
        /// may also be an INSERT, as in the row-count test, in which case no rows are returned.
        /// </summary>
        private static List<object[]> Rows(string connectionString, string sql)
        {
            var rows = new List<object[]>();
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (var command = new SqlCommand(sql, conn))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>A connection string the metadata caches have not seen, to read the target as it is now.</summary>
        private static string Fresh(string connectionString) => connectionString + ";Application Name=check" + System.Guid.NewGuid().ToString("N");

        [Fact]
        public void ExpressionCopyCreatesSchemaTablesRowsIndexesAndKeys()
        {
            // The extra script recreates FK_Order_Customer with ON DELETE CASCADE and NOT FOR
            // REPLICATION, so the copied key's two flags can be checked below.
            using var standIn = new StandIn(StandIn.Example("source.sql"), @"USE [SalesSource]
ALTER TABLE [sales].[Order] DROP CONSTRAINT [FK_Order_Customer]
ALTER TABLE [sales].[Order] ADD CONSTRAINT [FK_Order_Customer] FOREIGN KEY ([CustomerId]) REFERENCES [dbo].[Customer] ([CustomerId]) ON DELETE CASCADE NOT FOR REPLICATION");
            // A second copier made the way Main makes one must not add the ORDER hint twice.
            new DatabaseCopier();
            string source = standIn.ConnectionString("SalesSource"), target = standIn.ConnectionString("SalesTarget");
            string folder = ProgramRunner.NewWorkFolder();
            // The index script lies under Scripts/SalesSource/NonClusteredIndexes and is named
            // schema.table.[index].sql; the test expects IX_Customer_Name to turn up on the target
            // as a non-clustered index.
            string scripts = Directory.CreateDirectory(Path.Combine(folder, "Scripts", "SalesSource", "NonClusteredIndexes")).FullName;
            File.WriteAllText(Path.Combine(scripts, "dbo.Customer.[IX_Customer_Name].sql"), "CREATE NONCLUSTERED INDEX [IX_Customer_Name] ON [dbo].[Customer] ([Name] ASC) INCLUDE ([Email])");

            string output = CopyRunner.Run(folder, "/S" + source, "/T" + target, @"/E^(dbo\.Customer|sales\.Order)$", "/C", "/Lrun.txt");

            string check = Fresh(target);
            var tables = MetadataProvider.LoadTableMetadata(check);
            Assert.Equal(new[] { "dbo.Customer", "sales.Order" }, tables.Keys.OrderBy(k => k));
            // The target must keep the source's identity seed of 100 and the default ((1)); the
            // newest order, OrderId 102, must arrive with NULL Shipped and its long note intact.
            Assert.Equal(100m, tables["sales.Order"].Columns[0].IdentitySeed);
            Assert.Equal("((1))", tables["sales.Order"].Columns.Single(c => c.Name == "Quantity").DefaultValue);
            Assert.Equal(new object[] { 102, 2, 99.99m, (short)5, System.DBNull.Value, "a long note" },
                Rows(target, "SELECT * FROM [sales].[Order] ORDER BY [OrderId] DESC")[0]);
            Assert.Equal(System.DBNull.Value, Rows(target, "SELECT [Email] FROM [dbo].[Customer] WHERE [CustomerId] = 2")[0][0]);

            var indexes = MetadataProvider.LoadIndexMetadata(check);
            Assert.Contains(indexes[tables["sales.Order"].Id], i => i.IndexName == "PK_Order" && i.IsClustered);
            Assert.Contains(indexes[tables["dbo.Customer"].Id], i => i.IndexName == "IX_Customer_Name" && !i.IsClustered);
            Assert.Contains(MetadataProvider.LoadConstraintMetadata(check)[tables["sales.Order"].Id], c => c.ConstraintName == "CK_Order_Quantity");
            var fk = MetadataProvider.LoadForeignKeyMetadata(check)[tables["dbo.Customer"].Id].Single();
            Assert.Equal(("FK_Order_Customer", true, true), (fk.FKName, fk.OnDelete, fk.NotForReplication));

            // The SQL log is expected beside run.txt with the same base name. Equal counts of
            // "insert bulk" and "ORDER(" prove that each bulk statement carries exactly one ORDER
            // hint, even though a second DatabaseCopier was made above.
            string sql = File.ReadAllText(Path.Combine(folder, "run.sql"));
            Assert.Contains("insert bulk [sales].[Order]", sql);
            Assert.Contains("ORDER([OrderId] DESC))", sql);
            Assert.Equal(Regex.Matches(sql, "insert bulk").Count, Regex.Matches(sql, @"ORDER\(").Count);
            Assert.Contains("Copied", File.ReadAllText(Path.Combine(folder, "run.txt")));
            Assert.DoesNotContain("ERROR", output);
        }

        /// <summary>
        /// This is a ready-made target sales.Order with identity seed 100 and one existing row (7,
        /// 9, 'old'), which takes OrderId 100. Later tests reuse it as is or with text replaced.
        /// </summary>
        private const string TargetTables = @"USE [SalesTarget]
GO
CREATE SCHEMA [sales]
GO
CREATE TABLE [sales].[Order]([OrderId] [int] IDENTITY(100, 1) NOT NULL, [CustomerId] [int] NOT NULL, [Amount] [decimal](10, 2) NULL,
    [Quantity] [smallint] NOT NULL, [Shipped] [bit] NULL DEFAULT ((0)), [Notes] [varchar](max) NULL)
INSERT INTO [sales].[Order] ([CustomerId], [Quantity], [Notes]) VALUES (7, 9, 'old')
";

        [Fact]
        public void ExcludingExpressionCopiesEveryOtherTable()
        {
            // A leading "!" in the expression excludes the matching table, so only AuditLog may be
            // left out.
            using var standIn = new StandIn(StandIn.Example("source.sql"));
            string target = standIn.ConnectionString("SalesTarget");

            CopyRunner.Run(ProgramRunner.NewWorkFolder(), "/S" + standIn.ConnectionString("SalesSource"), "/T" + target, @"/E!^dbo\.AuditLog$", "/C");

            Assert.Equal(new[] { "dbo.Customer", "sales.Order" }, MetadataProvider.LoadTableMetadata(Fresh(target)).Keys.OrderBy(k => k));
            Assert.Equal(3, Rows(target, "SELECT COUNT(*) FROM [dbo].[Customer]")[0][0]);
        }

        [Fact]
        public void ExistingHeapTableGetsTheSourceClusteredIndex()
        {
            // The target already has Customer as a heap with no primary key; the copy is expected
            // to add the source's clustered PK_Customer and report "Cluster index".
            using var standIn = new StandIn(StandIn.Example("source.sql"), @"USE [SalesTarget]
GO
CREATE TABLE [dbo].[Customer]([CustomerId] [int] IDENTITY(1, 1) NOT NULL, [Name] [nvarchar](100) NOT NULL, [Email] [varchar](200) NULL, [Created] [datetime] NOT NULL)
");
            string target = standIn.ConnectionString("SalesTarget");

            string output = CopyRunner.Run(ProgramRunner.NewWorkFolder(), "/S" + standIn.ConnectionString("SalesSource"), "/T" + target, @"/E^dbo\.Customer$", "/C");

            var tables = MetadataProvider.LoadTableMetadata(Fresh(target));
            Assert.Contains(MetadataProvider.LoadIndexMetadata(Fresh(target))[tables["dbo.Customer"].Id], i => i.IndexName == "PK_Customer" && i.IsClustered);
            Assert.Equal(3, Rows(target, "SELECT COUNT(*) FROM [dbo].[Customer]")[0][0]);
            Assert.Contains("Cluster index", output);
        }

        [Fact]
        public void NoSchemaSwitchCreatesNothingAndFillsExistingTablesWithData()
        {
            using var standIn = new StandIn(StandIn.Example("source.sql"));
            string source = "/S" + standIn.ConnectionString("SalesSource"), target = standIn.ConnectionString("SalesTarget");
            string folder = ProgramRunner.NewWorkFolder(), expression = @"/E^dbo\.Customer$";

            // The three runs share one folder: first /X alone must create no tables, then a run
            // without switches must leave an empty Customer table, then /X with /C must fill it.
            // Fresh keeps the later runs from reusing metadata cached while the target looked
            // different.
            CopyRunner.Run(folder, source, "/T" + target, expression, "/X");
            Assert.Empty(MetadataProvider.LoadTableMetadata(Fresh(target)));

            CopyRunner.Run(folder, source, "/T" + Fresh(target), expression);
            Assert.Equal(0, Rows(target, "SELECT COUNT(*) FROM [dbo].[Customer]")[0][0]);

            CopyRunner.Run(folder, source, "/T" + Fresh(target), expression, "/X", "/C");
            Assert.Equal(new object[] { 3, "Chen" }, Rows(target, "SELECT [CustomerId], [Name] FROM [dbo].[Customer] WHERE [Email] LIKE 'chen%'")[0]);
        }

        [Fact]
        public void RowCountSwitchReportsTheRowsReallyCopied()
        {
            using var standIn = new StandIn(StandIn.Example("source.sql"));
            string source = standIn.ConnectionString("SalesSource"), folder = ProgramRunner.NewWorkFolder();
            // The source metadata is loaded before Dora is inserted, so any figure cached then
            // still says three customers. With /R the report must show the four rows really
            // copied, and without it the earlier three.
            MetadataProvider.LoadTableMetadata(source);
            Rows(source, "INSERT INTO [dbo].[Customer] ([Name], [Created]) VALUES (N'Dora', '2024-02-02')");

            string counted = CopyRunner.Run(folder, "/S" + source, "/T" + standIn.ConnectionString("Counted"), @"/E^dbo\.Customer$", "/C", "/R");
            string estimated = CopyRunner.Run(folder, "/S" + source, "/T" + standIn.ConnectionString("Estimated"), @"/E^dbo\.Customer$", "/C");

            Assert.Matches(@"\[dbo\]\.\[Customer\]\s+Table\s+4 Rows .*Copied", counted);
            Assert.Matches(@"\[dbo\]\.\[Customer\]\s+Table\s+3 Rows .*Copied", estimated);
        }

        [Fact]
        public void ConfigurationStepAppliesItsExpressionGroup()
        {
            using var standIn = new StandIn(StandIn.Example("source.sql"), TargetTables);
            string folder = ProgramRunner.NewWorkFolder(), target = standIn.ConnectionString("SalesTarget");
            // Group 1 excludes AuditLog, copies sales.Order rows with Quantity over 1 using only
            // the selected columns, and copies every other dbo table. Step First uses group 1 and
            // step Second uses group 2, which names AuditLog.
            File.WriteAllText(Path.Combine(folder, "steps.xml"), @"<DynamicMigration>
  <Expressions>
    <Group ID=""1"">
      <Expression Include=""false"">^dbo\.AuditLog$</Expression>
      <Expression Where=""[Quantity] &gt; 1"" Select=""[CustomerId], [Amount], [Quantity], [Shipped]"" KeepIdentity=""false"" KeepNulls=""false"">^sales\.Order$</Expression>
      <Expression>^dbo\.</Expression>
    </Group>
    <Group ID=""2""><Expression>^dbo\.AuditLog$</Expression></Group>
  </Expressions>
  <Configuration>
    <Step Name=""First"" ExpressionGroupID=""1"" Data=""true"" Threads=""1"" BatchCount=""1"" />
    <Step Name=""Second"" ExpressionGroupID=""2"" Data=""true"" />
  </Configuration>
</DynamicMigration>");
            string[] args = { "/S" + standIn.ConnectionString("SalesSource"), "/T" + target, "/Fsteps.xml" };

            string output = CopyRunner.Run(folder, args);

            Assert.Equal(new[] { "dbo.Customer", "sales.Order" }, MetadataProvider.LoadTableMetadata(Fresh(target)).Keys.OrderBy(k => k));
            var orders = Rows(target, "SELECT [OrderId], [CustomerId], [Quantity], [Shipped], [Notes] FROM [sales].[Order] ORDER BY [OrderId]");
            // The existing row keeps OrderId 100, while the copied rows take 101 and 102 from the
            // target identity because KeepIdentity is false. Notes is not in Select, so it stays
            // NULL and shows as an empty field in the joined string.
            Assert.Equal(new[] { "100,7,9,False,old", "101,2,5,False,", "102,1,2,True," }, orders.Select(r => string.Join(",", r)));
            Assert.Contains("Rows transferred", output);

            // /P picks a step by name; an unknown name must give a message listing the configured
            // step names.
            output = CopyRunner.Run(folder, args.Append("/PNoSuchStep").ToArray());
            Assert.Contains("Could not find the step in the configuration: NoSuchStep  (First, Second)", output);
        }

        [Fact]
        public void ComparisonStepRecreatesMismatchedTablesAndFillsEmptyOnes()
        {
            // The target has a two-column sales.Order against the source's six, an AuditLog
            // already holding one row, and an Extra table the source lacks. Customer is absent
            // from the target.
            using var standIn = new StandIn(StandIn.Example("source.sql"), @"USE [SalesTarget]
GO
CREATE SCHEMA [sales]
GO
CREATE TABLE [sales].[Order]([OrderId] [int] NOT NULL, [Total] [int] NULL)
CREATE TABLE [dbo].[AuditLog]([LogId] [bigint] NOT NULL, [Message] [nvarchar](max) NULL, [Score] [float] NULL)
INSERT INTO [dbo].[AuditLog] VALUES (9, N'kept', NULL)
CREATE TABLE [dbo].[Extra]([Id] [int] NULL)
");
            string folder = ProgramRunner.NewWorkFolder(), target = standIn.ConnectionString("SalesTarget");
            File.WriteAllText(Path.Combine(folder, "compare.xml"), @"<DynamicMigration><Expressions /><Configuration>
  <Step Name=""Compare"" Schema=""true"" Data=""true"" /></Configuration></DynamicMigration>");

            string output = CopyRunner.Run(folder, "/S" + standIn.ConnectionString("SalesSource"), "/T" + target, "/Fcompare.xml");

            Assert.Contains("WARNING [sales.Order]: Mismatch in the column count of origin(6) and target(2) schema", output);
            Assert.Contains("WARNING [dbo.Extra]: Table deleted from origin", output);
            Assert.Equal(3, Rows(target, "SELECT COUNT(*) FROM [sales].[Order] WHERE [Quantity] > 0")[0][0]);
            Assert.Equal(3, Rows(target, "SELECT COUNT(*) FROM [dbo].[Customer]")[0][0]);
            // AuditLog already had a row, so it must be left as it was; LogId comes back as a long
            // because the column is bigint.
            Assert.Equal(new object[] { 9L }, Rows(target, "SELECT [LogId] FROM [dbo].[AuditLog]").Single());
        }

        [Fact]
        public void SchemaMappingSendsRowsToTheMappedSchema()
        {
            // The replacement turns the schema and table of TargetTables into archive, and
            // SchemaMapping.xml in the work folder maps sales to archive.
            using var standIn = new StandIn(StandIn.Example("source.sql"), TargetTables.Replace("[sales]", "[archive]"));
            string folder = ProgramRunner.NewWorkFolder(), target = standIn.ConnectionString("SalesTarget");
            File.WriteAllText(Path.Combine(folder, "SchemaMapping.xml"), "<SchemaMapping><Map><Original>sales</Original><New>archive</New></Map></SchemaMapping>");

            CopyRunner.Run(folder, "/S" + standIn.ConnectionString("SalesSource"), "/T" + target, @"/E^sales\.Order$", "/C");

            Assert.Equal(3, Rows(target, "SELECT COUNT(*) FROM [archive].[Order]")[0][0]);
            Assert.Equal(0, Rows(target, "SELECT COUNT(*) FROM [sales].[Order]")[0][0]);
        }

        [Fact]
        public void FailedTableIsTruncatedAndTriedFiveTimesThenTheRunGoesOn()
        {
            // Making Notes NOT NULL makes every row with NULL Notes fail with SqlClient's DBNull
            // message.
            using var standIn = new StandIn(StandIn.Example("source.sql"), TargetTables.Replace("[Notes] [varchar](max) NULL", "[Notes] [varchar](max) NOT NULL"));
            string target = standIn.ConnectionString("SalesTarget");

            string output = CopyRunner.Run(ProgramRunner.NewWorkFolder(), "/S" + standIn.ConnectionString("SalesSource"), "/T" + target,
                @"/E^(dbo\.Customer|sales\.Order)$", "/C");

            // The test expects five failed tries with four truncations among them, no order rows
            // left, and Customer still copied afterwards.
            Assert.Equal(5, Regex.Matches(output, @"\[sales\]\.\[Order\]\s+Retry \d\s+Error: Column 'Notes' does not allow DBNull.Value.").Count);
            Assert.Equal(4, Regex.Matches(output, @"\[sales\]\.\[Order\]\s+Truncated").Count);
            Assert.Equal(0, Rows(target, "SELECT COUNT(*) FROM [sales].[Order]")[0][0]);
            Assert.Equal(3, Rows(target, "SELECT COUNT(*) FROM [dbo].[Customer]")[0][0]);
        }
    }
}
