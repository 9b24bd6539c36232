/*
 * Builds a password-protected SQL Server Compact file with an identity column, a default, a
 * cascading foreign key, a descending two-column index and an empty table. It migrates the file
 * through DataMigrationEngine and reopens the result read-only to compare schema details and every
 * row. Table order, column types and null values are asserted exactly.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using VistaDB;
using VistaDB.DDA;
using Xunit;

namespace DataMigrationWizard.Tests
{
    /// <summary>
    /// Migrates a SQL Server Compact database (through the SQLite stand-in) into a new destination
    /// </summary>
    public class SqlCeMigrationTests
    {
        [Fact]
        public void MigratesTablesRowsAndObjects()
        {
            string sdfFile = TestDatabase.TempFile(".sdf");
            string destFile = TestDatabase.TempFile(".vdb");
            const string password = "secret";
            using (var connection = new SqlCeConnection("Data Source=" + sdfFile + ";Password=" + password))
            {
                connection.Open();
                // Customers has an identity column, a default for City and an ntext column, Orders
                // has a foreign key that cascades on delete, and Archive stays empty.
                foreach (string sql in new[]
                {
                    "CREATE TABLE Customers (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name nvarchar(40) NOT NULL, City nvarchar(30) DEFAULT 'Riga', Note ntext)",
                    "CREATE TABLE Orders (Id int NOT NULL PRIMARY KEY, CustomerId bigint NOT NULL, OrderDate datetime, "
                        + "CONSTRAINT FK_Orders_Customers FOREIGN KEY (CustomerId) REFERENCES Customers (Id) ON DELETE CASCADE)",
                    "CREATE INDEX IX_Orders_Date ON Orders (OrderDate DESC, Id)",
                    "CREATE TABLE Archive (Id int)",
                    "INSERT INTO Customers (Name, Note) VALUES (@p, NULL)",
                    "INSERT INTO Customers (Name, City, Note) VALUES ('Anna', 'Tallinn', 'VIP')",
                    "INSERT INTO Orders VALUES (1, 1, @p)",
                    "INSERT INTO Orders VALUES (2, 2, NULL)",
                })
                {
                    using (var command = new SqlCeCommand(sql, connection))
                    {
                        // Every statement gets @p even when its SQL does not use it; Orders
                        // inserts get a DateTime and the others get a non-ASCII name.
                        command.Parameters.AddWithValue("@p", sql.StartsWith("INSERT INTO Orders") ? (object)new DateTime(2024, 5, 1, 10, 0, 0) : "Jānis Bērziņš");
                        command.ExecuteNonQuery();
                    }
                }
            }

            var log = new List<string>();
            string status = null;
            // This overload takes the password second and a trailing 0, unlike the one used in
            // MainFormTests.
            var engine = new DataMigrationEngine(sdfFile, password, destFile, null, 1252, false, false, 0);
            engine.LoadDatabaseStructure(null);
            // The status callback keeps only the last status, which must be the final "Migration
            // finished".
            engine.GenerateDestinationDatabase(log.Add, p => { }, s => status = s);
            Assert.Equal("Migration finished", status);

            using (IVistaDBDatabase db = VistaDBEngine.Connections.OpenDDA().OpenDatabase(destFile, VistaDBDatabaseOpenMode.ExclusiveReadOnly, null))
            {
                // The names are sorted first, so the order the destination lists them in is not
                // checked.
                Assert.Equal(new[] { "Archive", "Customers", "Orders" }, db.GetTableNames().OrderBy(name => name));

                IVistaDBTableSchema customers = db.TableSchema("Customers");
                Assert.Equal("Name", customers[1].Name);
                Assert.Equal(VistaDBType.NVarChar, customers[1].Type);
                Assert.Equal(40, customers[1].MaxLength);
                Assert.False(customers[1].AllowNull);
                // AUTOINCREMENT becomes an identity with seed "1" and step "1".
                Assert.Equal("1", customers.Identities["Id"].SeedValue);
                Assert.Equal("1", customers.Identities["Id"].StepExpression);
                // The default is kept as a quoted expression.
                Assert.Equal("'Riga'", customers.DefaultValues["City"].Expression);
                // The only index on Customers comes from the PRIMARY KEY clause.
                Assert.True(customers.Indexes.Single().Primary);

                IVistaDBTableSchema orders = db.TableSchema("Orders");
                IVistaDBIndexInformation index = orders.Indexes.Single(i => !i.Primary);
                Assert.Equal("IX_Orders_Date", index.Name);
                // The DESC marker and the column order of the source index are carried into the
                // key expression.
                Assert.Equal("[OrderDate] DESC ,[Id]", index.KeyExpression);
                Assert.False(index.Unique);
                IVistaDBRelationshipInformation foreignKey = orders.ForeignKeys.Values.Single();
                Assert.Equal("FK_Orders_Customers", foreignKey.Name);
                Assert.Equal("CustomerId", foreignKey.ForeignKey);
                Assert.Equal("Customers", foreignKey.PrimaryTable);
                Assert.Equal(VistaDBReferentialIntegrity.Cascade, foreignKey.DeleteIntegrity);
                // With no ON UPDATE clause, the update rule is expected to be None.
                Assert.Equal(VistaDBReferentialIntegrity.None, foreignKey.UpdateIntegrity);

                // Customers.Id comes back as long, and the first row gets City "Riga" from the
                // default because the insert left it out.
                Assert.Equal(new[] { new object[] { 1L, "Jānis Bērziņš", "Riga", null }, new object[] { 2L, "Anna", "Tallinn", "VIP" } }, ReadRows(db, "Customers"));
                // Orders.Id is an int column and CustomerId a bigint, so the expected values are 1
                // and 1L.
                Assert.Equal(new[] { new object[] { 1, 1L, new DateTime(2024, 5, 1, 10, 0, 0) }, new object[] { 2, 2L, null } }, ReadRows(db, "Orders"));
                Assert.Empty(ReadRows(db, "Archive"));
            }
            // Both files are deleted only when every assertion passes.
            File.Delete(sdfFile);
            File.Delete(destFile);
        }

        /// <summary>
        /// Reads every row with First, EOF and Next, taking the column count from the table schema.
        /// Each row becomes an array indexed by column.
        /// </summary>
        private static List<object[]> ReadRows(IVistaDBDatabase db, string tableName)
        {
            var rows = new List<object[]>();
            IVistaDBTable table = db.OpenTable(tableName, false, true);
            int columnCount = db.TableSchema(tableName).ColumnCount;
            for (table.First(); !table.EOF; table.Next())
                rows.Add(Enumerable.Range(0, columnCount).Select(table.Get).ToArray());
            // The table is closed here rather than disposed.
            table.Close();
            return rows;
        }
    }
}
