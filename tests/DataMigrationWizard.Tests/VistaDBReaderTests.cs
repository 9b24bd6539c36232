/*
 * Tests VistaDB4Reader against a database built by TestDatabase.Create and reopened exclusive
 * read-only through the DDA engine. One test checks the structure read back: tables, columns,
 * indexes, constraints, foreign keys and views. Another reads rows through IMigrationTableReader
 * with one column unchecked. A third checks that opening with a mismatched password fails. Each
 * test calls Create itself and opens its own file.
 */
using System;
using System.Linq;
using VistaDB;
using VistaDB.DDA;
using VistaDB.Diagnostic;
using VistaDBReader;
using VistaDBStructure;
using Xunit;

namespace DataMigrationWizard.Tests
{
    public class VistaDBReaderTests
    {
        private static IVistaDBDatabase Open(string fileName, string password)
        {
            // The password must match the one given to Create; null is used for a database created
            // without one.
            return VistaDBEngine.Connections.OpenDDA().OpenDatabase(fileName, VistaDBDatabaseOpenMode.ExclusiveReadOnly, password);
        }

        [Fact]
        public void ReadsTheStructureOfADatabaseOpenedAgain()
        {
            using (IVistaDBDatabase db = Open(TestDatabase.Create("secret"), "secret"))
            {
                DatabaseStructure structure = new VistaDB4Reader(db).GetDatabaseStructure();

                Assert.Equal(2, structure.TableCount);
                Assert.Equal("test source", structure.Description);
                Assert.Equal(1033, structure.LCID);
                TableStructure parent = structure[0];
                TableStructure child = structure[1];
                // Columns come back in definition order, and the next assertions check the type,
                // width and default of Name.
                Assert.Equal(new[] { "A", "B", "Name" }, parent.Columns.Select(c => c.ColumnName));
                Assert.Equal((int)VistaDBType.NVarChar, parent.Columns[2].Type);
                Assert.Equal(20, parent.Columns[2].Width);
                Assert.Equal("'none'", parent.Columns[2].DefaultValue);
                Assert.True(child.Columns[0].Identity);
                Assert.Equal("1", child.Columns[0].SeedExpr);
                // Index expressions write bracketed columns joined by " ," with DESC after a
                // descending column, while foreign-key column lists are joined by "," alone.
                Assert.Equal("[A] ,[B]", parent.Indexes.Single(i => i.PrimaryKey).Expression);
                Assert.Equal("[A] DESC ,[B]", parent.Indexes.Single(i => i.IndexName == "IX_Parent").Expression);
                Assert.Equal("A > 0", child.Constraints.Single().Body);
                ForeignKeyStructure foreignKey = child.ForeignKeys.Single();
                Assert.Equal("[A],[B]", foreignKey.ForeignKeyColumns);
                Assert.Equal("Parent", foreignKey.PrimaryTable);
                Assert.Equal((int)VistaDBReferentialIntegrity.Cascade, foreignKey.UpdateRule);
                Assert.Equal("V", structure.Views[0].Name);
                Assert.Equal("CREATE VIEW [V] AS SELECT * FROM Parent", structure.Views[0].SqlState);
            }
        }

        [Fact]
        public void TableReaderReturnsTheCheckedValuesThenNull()
        {
            using (IVistaDBDatabase db = Open(TestDatabase.Create(null), null))
            {
                var reader = new VistaDB4Reader(db);
                TableStructure parent = reader.GetDatabaseStructure()[0];
                // Unchecking column A leaves it out of the records GetRecord returns, so each of
                // the 3 rows holds only B and Name.
                parent.Columns[0].Checked = false;
                Assert.Equal(3, reader.GetTableRowCount("Parent"));

                IMigrationTableReader table = reader.OpenTable("Parent");
                // Rows come back in stored order and a null Name stays null. After the last row
                // GetRecord returns null instead of throwing.
                Assert.Equal(new object[] { 1, "één" }, table.GetRecord(parent));
                Assert.Equal(new object[] { 2, null }, table.GetRecord(parent));
                Assert.Equal(new object[] { 1, "two" }, table.GetRecord(parent));
                Assert.Null(table.GetRecord(parent));
                table.Close();

                // Once the database is disposed, OpenTable throws ArgumentNullException.
                db.Dispose();
                Assert.Throws<ArgumentNullException>(() => reader.OpenTable("Parent"));
            }
        }

        [Fact]
        public void AWrongPasswordIsRefused()
        {
            string fileName = TestDatabase.Create("secret");

            // When the file has a password, both a wrong password and no password fail with
            // VistaDBException.
            Assert.Throws<VistaDBException>(() => Open(fileName, "wrong"));
            Assert.Throws<VistaDBException>(() => Open(fileName, null));
        }
    }
}
