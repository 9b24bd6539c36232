/*
 * Tests how DatabaseStructure converts and how it round-trips through Save and Load. Source builds
 * a new two-table structure with a view, a function and a procedure on every call, so no test sees
 * another's changes. Each test converts the structure first and then checks names, SQL, LCID or
 * the Checked flags. The save tests write to temp files and load them into a second, freshly
 * converted structure.
 */
using System.IO;
using VistaDBStructure;
using Xunit;

namespace DataMigrationWizard.Tests
{
    public class StructureTests
    {
        /// <summary>
        /// The table names "T[1]" and "Other]" contain brackets so the tests can check how Convert
        /// rewrites them. The foreign key points from T[1] to Other].
        /// </summary>
        private static DatabaseStructure Source()
        {
            var columns = new[]
            {
                new ColumnStructure("Id", null, 8, 0, 0, true, "1", "1", null, null, false, false, null, false, false, false, false),
                new ColumnStructure("Name", null, 3, 20, 0, false, null, null, "'x'", null, false, true, null, false, false, false, false)
            };
            var index = new IndexStructure("IX", true, "Id", "[Id] DESC ", null, false, false, false, false, false);
            var constraint = new ConstraintStructure("CK", "Id > 0", null, true, true, true);
            var foreignKey = new ForeignKeyStructure("FK", "Other]", "T[1]", "[Id]", "[Id]", null, 1, 0);
            var tables = new[]
            {
                new TableStructure(columns, new[] { index }, new[] { foreignKey }, new[] { constraint }, "T[1]", null),
                new TableStructure(new ColumnStructure[0], new IndexStructure[0], new ForeignKeyStructure[0], new ConstraintStructure[0], "Other]", null)
            };
            var views = new[] { new ViewStructure("Q", "SELECT * FROM T", null) };
            var functions = new[] { new UserDefinedFunctionStructure("dbo", "F", "RETURN 1", null, false, true) };
            var procedures = new[] { new StoredProcedureStructure("dbo", "P", "SELECT 1", null, true, true) };
            return new DatabaseStructure(tables, views, functions, procedures, 1033, false, "d", 8);
        }

        [Fact]
        public void ConvertWrapsAccessQueriesAndSetsTheLcid()
        {
            // By the assertions, a first argument of 2 replaces brackets in table names and
            // foreign-key references with underscores (T[1] becomes T_1_, Other] becomes Other_)
            // and puts a CREATE header before view and procedure bodies. A first argument of 0
            // leaves the bodies as they are. Both calls set LCID to the second argument.
            DatabaseStructure access = Source().Convert(2, 1031);
            DatabaseStructure vistaDB = Source().Convert(0, 1031);

            Assert.Equal(1031, access.LCID);
            Assert.Equal("T_1_", access[0].TableName);
            Assert.Equal("Other_", access[0].ForeignKeys[0].PrimaryTable);
            Assert.Equal("CREATE VIEW [Q] \r\nAS\r\nSELECT * FROM T", access.Views[0].SqlState);
            Assert.Equal("CREATE PROCEDURE [P] \r\nAS\r\nSELECT 1", access.StoredProcedures[0].SqlState);
            Assert.Equal("SELECT * FROM T", vistaDB.Views[0].SqlState);
            Assert.Equal("SELECT 1", vistaDB.StoredProcedures[0].SqlState);
        }

        [Fact]
        public void ALoadedScriptUnchecksWhatWasSavedUnchecked()
        {
            // A column, an index, a table, a view and a procedure are unchecked and a procedure
            // body is edited, so the round trip covers each kind of item.
            DatabaseStructure saved = Source().Convert(0, 1033);
            saved[0].Columns[1].Checked = false;
            saved[0].Indexes[0].Checked = false;
            saved[1].Checked = false;
            saved.Views[0].Checked = false;
            saved.StoredProcedures[0].Checked = false;
            saved.StoredProcedures[0].SqlState = "SELECT 2";
            string fileName = TestDatabase.TempFile(".vdm6");
            saved.Save(fileName, null);

            // Load is applied to a fresh structure whose items are all checked, so any false flag
            // afterwards can only come from the file.
            DatabaseStructure loaded = Source().Convert(0, 1033);
            loaded.Load(fileName);

            Assert.True(loaded[0].Checked);
            Assert.True(loaded[0].Columns[0].Checked);
            Assert.False(loaded[0].Columns[1].Checked);
            Assert.False(loaded[0].Indexes[0].Checked);
            // The foreign key was never unchecked and stays true: loading unchecks only what was
            // saved unchecked.
            Assert.True(loaded[0].ForeignKeys[0].Checked);
            Assert.False(loaded[1].Checked);
            Assert.False(loaded.Views[0].Checked);
            Assert.False(loaded.StoredProcedures[0].Checked);
            Assert.Equal("SELECT 2", loaded.StoredProcedures[0].SqlState);
            // Saving the loaded structure again must produce identical text, which shows that Load
            // restores everything Save wrote.
            string again = TestDatabase.TempFile(".vdm6");
            loaded.Save(again, null);
            Assert.Equal(File.ReadAllText(fileName), File.ReadAllText(again));
        }

        [Fact]
        public void ASavedLogHoldsTheLogAndStillLoads()
        {
            DatabaseStructure saved = Source().Convert(0, 1033);
            saved[1].Checked = false;
            string fileName = TestDatabase.TempFile(".log");
            // The second argument of Save is log text. The structure is still written alongside
            // it, so the Load below can read it back.
            saved.Save(fileName, "Migration finished <ok> & done");

            DatabaseStructure loaded = Source().Convert(0, 1033);
            loaded.Load(fileName);

            // The log is stored with <, > and & escaped as XML entities.
            Assert.Contains("Migration finished &lt;ok&gt; &amp; done", File.ReadAllText(fileName));
            Assert.False(loaded[1].Checked);
        }
    }
}
