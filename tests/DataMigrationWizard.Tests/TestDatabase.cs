using System;
using System.IO;
using VistaDB;
using VistaDB.DDA;
using VistaDB.Provider;

namespace DataMigrationWizard.Tests
{
    /// <summary>
    /// Source databases made through the engine stand-in, and temporary file names
    /// </summary>
    internal static class TestDatabase
    {
        public static string TempFile(string extension)
        {
            return Path.Combine(Path.GetTempPath(), "dmw-" + Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>
        /// Parent (A, B, Name) with a primary key on [A],[B], a descending index "[A] DESC ,[B]" and a
        /// default on Name; Child (Id identity, A, B, Note) with a foreign key [A],[B] to Parent and a
        /// check constraint; view V; three parent rows (one Name null) and two child rows
        /// </summary>
        public static string Create(string password)
        {
            string fileName = TempFile(".vdb");
            using (IVistaDBDatabase db = VistaDBEngine.Connections.OpenDDA().CreateDatabase(fileName, true, password, 4, 1033, false))
            {
                db.Description = "test source";
                IVistaDBTableSchema schema = db.NewTable("Parent");
                schema.AddColumn("A", VistaDBType.Int);
                schema.AddColumn("B", VistaDBType.Int);
                schema.AddColumn("Name", VistaDBType.NVarChar, 20, 0);
                using (IVistaDBTable table = db.CreateTable(schema, true, false))
                {
                    table.CreateIndex("PK_Parent", "[A],[B]", true, true);
                    table.CreateIndex("IX_Parent", "[A] DESC ,[B]", false, false);
                    table.CreateDefaultValue("Name", "'none'", false, null);
                    AddRow(table, 1, 1, "één");
                    AddRow(table, 1, 2, null);
                    AddRow(table, 2, 1, "two");
                }
                schema = db.NewTable("Child");
                schema.AddColumn("Id", VistaDBType.Int);
                schema.AddColumn("A", VistaDBType.Int);
                schema.AddColumn("B", VistaDBType.Int);
                schema.AddColumn("Note", VistaDBType.VarChar, 10, 1252);
                using (IVistaDBTable table = db.CreateTable(schema, true, false))
                {
                    table.CreateIdentity("Id", "1", "1");
                    table.CreateConstraint("CK_Child", "A > 0", null, true, true, true);
                    table.CreateForeignKey("FK_Child_Parent", "[A],[B]", "Parent", VistaDBReferentialIntegrity.Cascade, VistaDBReferentialIntegrity.None, null);
                    AddRow(table, 1, 1, 1, "x");
                    AddRow(table, 2, 2, 1, null);
                }
                using (var conn = new VistaDBConnection(db))
                using (var command = new VistaDBCommand("CREATE VIEW [V] AS SELECT * FROM Parent", conn))
                {
                    command.ExecuteNonQuery();
                }
            }
            return fileName;
        }

        private static void AddRow(IVistaDBTable table, params object[] values)
        {
            table.Insert();
            for (int i = 0; i < values.Length; i++)
                table.Put(i, values[i]);
            table.Post();
        }
    }
}
