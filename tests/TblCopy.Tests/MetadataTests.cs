/*
 * Tests metadata loading against StandIn servers seeded from examples/source.sql: tables, columns,
 * indexes, constraints and foreign keys. Other tests cover a retry after a failed load, Oracle
 * connection-string parsing, the error text of a failing target statement, a scripted table
 * rebuilt in an empty database, and a run of the built program. The tests share static state in
 * MetadataProvider and DatabaseCopier, such as CommandTimeout and LogTargetCalls.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.SqlServer.Management.Smo;
using TblCopy.DataTransfer;
using TblCopy.Metadata;
using Xunit;

namespace TblCopy.Tests
{
    /// <summary>
    /// xUnit runs tests of classes in the same collection one after another, never in parallel.
    /// </summary>
    [Collection("Copier")]
    public class MetadataTests
    {
        [Fact]
        public void TablesAndColumnsLoadWithTypesIdentityAndRowCounts()
        {
            using var standIn = new StandIn(StandIn.Example("source.sql"));

            var tables = MetadataProvider.LoadTableMetadata(standIn.ConnectionString("SalesSource"));

            // Keys are "schema.table"; sorting keeps the check independent of load order.
            Assert.Equal(new[] { "dbo.AuditLog", "dbo.Customer", "sales.Order" }, tables.Keys.OrderBy(k => k));
            var order = tables["sales.Order"];
            Assert.Equal(3, order.RowCount);
            Assert.True(order.DataSpaceUsed > 0);
            var id = order.Columns[0];
            // Identity seed and increment come back as decimals, here 100 and 1.
            Assert.Equal(("OrderId", "int", 100m, 1m, false), (id.Name, id.DataType, id.IdentitySeed.Value, id.IdentityIncrement.Value, id.IsNullable));
            var amount = order.Columns[2];
            // A decimal(10,2) column reports precision 10, scale 2 and radix 10.
            Assert.Equal(("decimal", 10, 2, (int?)10), (amount.DataType, amount.NumericPrecision.Value, amount.NumericScale.Value, amount.NumericPrecisionRadix));
            // SQL Server reports -1 as the length of max-length columns.
            Assert.Equal(-1, order.Columns.Single(c => c.Name == "Notes").MaxLength);
            // The default comes back as SQL Server stores it, wrapped in double parentheses.
            Assert.Equal("((1))", order.Columns.Single(c => c.Name == "Quantity").DefaultValue);
            var name = tables["dbo.Customer"].Columns[1];
            Assert.Equal((200, "SQL_Latin1_General_CP1_CI_AS"), (name.MaxLength.Value, name.CollationName));
            // Numbered from 1 in every table, the first one read (dbo.AuditLog) as well as the later ones.
            Assert.Equal(new[] { 1, 2, 3 }, tables["dbo.AuditLog"].Columns.Select(c => c.Order));
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, order.Columns.Select(c => c.Order));
        }

        [Fact]
        public async Task FailedLoadLetsTheNextCallerLoadAgain()
        {
            // Disposing the server at once leaves a connection string to a closed port; the short
            // timeout bounds each failing attempt.
            var standIn = new StandIn();
            string gone = standIn.ConnectionString("Gone") + ";Connect Timeout=2";
            standIn.Dispose();

            Assert.ThrowsAny<Exception>(() => MetadataProvider.LoadTableMetadata(gone));
            // Run on another task so a load that waits on the failed one shows up as a 60 second
            // timeout instead of hanging the test.
            var second = Task.Run(() => MetadataProvider.LoadTableMetadata(gone));

            Assert.True(await Task.WhenAny(second, Task.Delay(TimeSpan.FromSeconds(60))) == second, "the second load waits for the failed one forever");
            // The retry must fail by itself rather than return anything left from the first
            // attempt.
            await Assert.ThrowsAnyAsync<Exception>(() => second);
        }

        [Theory]
        [InlineData("Provider=Oracle;User Id=u;data source=orcl;Initial Catalog=SALES", "data source=orcl;Initial Catalog=SALES")]
        [InlineData("Provider=Oracle;Initial Catalog=SALES;User Id=u", "Initial Catalog=SALES;User Id=u")]
        public void OracleConnectionStringIsParsedWhateverTheDataSourceKey(string connectionString, string oracleConnectionString)
        {
            // The two cases expect different cuts: with a data source key the expected string
            // starts at that key, and without one it starts after the Provider part.
            var info = ConnStringParser.GetConnectionInfo(connectionString);

            Assert.Equal(("Oracle", "SALES", oracleConnectionString), (info.Provider, info.InitialCatalog, info.ProviderConnectionString));
        }

        [Fact]
        public void FailedStatementShowsTheSchemaErrorAsItsMessage()
        {
            using var standIn = new StandIn();
            // The Empty database has no dbo.Missing, so the ALTER TABLE is bound to fail.
            var copier = new DatabaseCopier(true) { TargetConnectionString = standIn.ConnectionString("Empty") };

            Exception error = Assert.ThrowsAny<Exception>(() => copier.ExecuteSql("dbo", "Missing", "Checks", "ALTER TABLE [dbo].[Missing] ADD CONSTRAINT [CK_A] CHECK ([A] > 0)"));

            // The message carries both the marker and the script that failed.
            Assert.Contains("SCHEMA ERROR", error.Message);
            Assert.Contains("Script: ALTER TABLE [dbo].[Missing]", error.Message);
        }

        [Fact]
        public void IndexesConstraintsAndForeignKeysLoad()
        {
            using var standIn = new StandIn(StandIn.Example("source.sql"));
            string source = standIn.ConnectionString("SalesSource");
            var tables = MetadataProvider.LoadTableMetadata(source);
            // The index, constraint and foreign key maps are keyed by the table Id taken from the
            // table metadata.
            int orderId = tables["sales.Order"].Id, customerId = tables["dbo.Customer"].Id;

            var orderIndexes = MetadataProvider.LoadIndexMetadata(source)[orderId];
            var pk = orderIndexes.Single(i => i.IndexName == "PK_Order");
            Assert.Equal(("PK", true, true), (pk.Type, pk.IsClustered, pk.IsDescending));
            var filtered = orderIndexes.Single(i => i.IndexName == "IX_Order_Shipped");
            Assert.Equal(("([Shipped] = 1)", false), (filtered.Filter, filtered.IsClustered));
            Assert.Contains(MetadataProvider.LoadIndexMetadata(source)[customerId], i => i.IndexName == "IX_Customer_Name" && i.ColumnName == "Email" && i.ColumnOrder == 0);

            var constraints = MetadataProvider.LoadConstraintMetadata(source)[orderId];
            // Constraint types are SQL Server's two-character codes, so check and default
            // constraints carry a trailing space.
            Assert.Contains(constraints, c => c.ConstraintName == "CK_Order_Quantity" && c.ConstraintType == "C " && c.Definition == "([Quantity] > 0)");
            Assert.Contains(constraints, c => c.ConstraintName == "DF_Order_Quantity" && c.ConstraintType == "D " && c.ColumnName == "Quantity");

            // Foreign keys are listed under the referenced table, Customer, not under the
            // referencing Order table.
            var keys = MetadataProvider.LoadForeignKeyMetadata(source)[customerId];
            var fk = Assert.Single(keys);
            Assert.Equal(("FK_Order_Customer", "[sales].[Order]", "[dbo].[Customer]", "CustomerId"), (fk.FKName, fk.TableAndSchemaName, fk.RefTableName, fk.Columns[0].ColName));
        }

        [Fact]
        public void ScriptedTableCreatedElsewhereHasEqualMetadata()
        {
            using var standIn = new StandIn(StandIn.Example("source.sql"));
            string source = standIn.ConnectionString("SalesSource"), target = standIn.ConnectionString("Empty");
            var order = MetadataProvider.LoadTableMetadata(source)["sales.Order"];
            var scripts = PreloadedScripts.GetInstance(source);
            var copier = new DatabaseCopier(true) { TargetConnectionString = target };

            // The sales schema must exist before the table script that refers to it can run.
            copier.ExecuteSql("", "", "schemas", "IF NOT EXISTS (SELECT * FROM sys.schemas WHERE name = N'sales') EXEC sys.sp_executesql N'CREATE SCHEMA [sales] AUTHORIZATION [dbo]'");
            var options = new ScriptingOptions { ScriptDrops = true, IncludeIfNotExists = true };
            // Column defaults are scripted separately and appended to the table script as one
            // batch.
            copier.ExecuteSql(order, string.Concat(scripts.ScriptTable(order, options).Cast<string>()) + scripts.ScriptTableDefaults(order, true), "Table");
            copier.ExecuteSql(order, scripts.ScriptClusteredIndex(new ScriptingOptions(), order), "ClusteredIndex");

            var copy = MetadataProvider.LoadTableMetadata(target)["sales.Order"];
            // All compared column properties are joined into one string, so any difference shows
            // in the assertion message.
            string Describe(TableMetadata t) => string.Join("|", t.Columns.Select(c => string.Join(",", c.Name, c.DataType, c.MaxLength, c.NumericPrecision,
                c.NumericScale, c.IsNullable, c.IdentitySeed, c.IdentityIncrement, c.CollationName, c.DefaultValue)));
            Assert.Equal(Describe(order), Describe(copy));
            // Only the clustered index was scripted, so the copy must have exactly one index.
            var index = MetadataProvider.LoadIndexMetadata(target)[copy.Id].Single();
            Assert.Equal(("PK_Order", "PK", true, true), (index.IndexName, index.Type, index.IsClustered, index.IsDescending));
        }

        [Fact]
        public void ProgramLoadsBothDatabasesThenRefusesWithoutLicence()
        {
            using var standIn = new StandIn(StandIn.Example("source.sql"));

            // Runs the built program in a new empty folder against the seeded source and an empty
            // target.
            string output = ProgramRunner.Run(ProgramRunner.NewWorkFolder(), "/S" + standIn.ConnectionString("SalesSource"),
                "/T" + standIn.ConnectionString("SalesTarget"), "/E.*", "/C");

            // Both metadata loads are logged under their database names before the licence check
            // stops the run.
            Assert.Contains("[SalesSource]      Processed 13 columns", output);
            Assert.Contains("[SalesTarget]      Processed 0 columns", output);
            Assert.Contains("Could not find a valid license for the database been copied", output);
            Assert.DoesNotContain("Exception", output);
            // The refused run leaves the target without tables.
            Assert.Empty(MetadataProvider.LoadTableMetadata(standIn.ConnectionString("SalesTarget")));
        }
    }
}
