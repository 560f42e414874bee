using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using TblCopy.Metadata;
using Xunit;

namespace TblCopy.Tests
{
    [Collection("Copier")]
    public class CopyJobTests
    {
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
            using var standIn = new StandIn(StandIn.Example("source.sql"));
            string source = standIn.ConnectionString("SalesSource"), target = standIn.ConnectionString("SalesTarget");
            string folder = ProgramRunner.NewWorkFolder();
            string scripts = Directory.CreateDirectory(Path.Combine(folder, "Scripts", "SalesSource", "NonClusteredIndexes")).FullName;
            File.WriteAllText(Path.Combine(scripts, "dbo.Customer.[IX_Customer_Name].sql"), "CREATE NONCLUSTERED INDEX [IX_Customer_Name] ON [dbo].[Customer] ([Name] ASC) INCLUDE ([Email])");

            string output = CopyRunner.Run(folder, "/S" + source, "/T" + target, @"/E^(dbo\.Customer|sales\.Order)$", "/C", "/Lrun.txt");

            File.WriteAllText("/tmp/copyout.txt", output);
            string check = Fresh(target);
            var tables = MetadataProvider.LoadTableMetadata(check);
            Assert.Equal(new[] { "dbo.Customer", "sales.Order" }, tables.Keys.OrderBy(k => k));
            Assert.Equal(100m, tables["sales.Order"].Columns[0].IdentitySeed);
            Assert.Equal("((1))", tables["sales.Order"].Columns.Single(c => c.Name == "Quantity").DefaultValue);
            Assert.Equal(new object[] { 102, 2, 99.99m, (short)5, System.DBNull.Value, "a long note" },
                Rows(target, "SELECT * FROM [sales].[Order] ORDER BY [OrderId] DESC")[0]);
            Assert.Equal(System.DBNull.Value, Rows(target, "SELECT [Email] FROM [dbo].[Customer] WHERE [CustomerId] = 2")[0][0]);

            var indexes = MetadataProvider.LoadIndexMetadata(check);
            Assert.Contains(indexes[tables["sales.Order"].Id], i => i.IndexName == "PK_Order" && i.IsClustered);
            Assert.Contains(indexes[tables["dbo.Customer"].Id], i => i.IndexName == "IX_Customer_Name" && !i.IsClustered);
            Assert.Contains(MetadataProvider.LoadConstraintMetadata(check)[tables["sales.Order"].Id], c => c.ConstraintName == "CK_Order_Quantity");
            Assert.Equal("FK_Order_Customer", MetadataProvider.LoadForeignKeyMetadata(check)[tables["dbo.Customer"].Id].Single().FKName);

            Assert.Contains("insert bulk [sales].[Order]", File.ReadAllText(Path.Combine(folder, "run.sql")));
            Assert.Contains("ORDER([OrderId] DESC))", File.ReadAllText(Path.Combine(folder, "run.sql")));
            Assert.Contains("Copied", File.ReadAllText(Path.Combine(folder, "run.txt")));
            Assert.DoesNotContain("ERROR", output);
        }
    }
}
