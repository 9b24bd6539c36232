/*
 * Reads an Access database's structure and rows for the migration through OLE DB.
 * GetDatabaseStructure opens its own connection and walks the tables, views and procedures schema
 * rowsets. GetTableStructure builds each table's columns, foreign keys and indexes, and it builds
 * the foreign keys first so that relationship indexes can be dropped. Copying rows is a separate
 * phase: OpenDatabase opens the shared connection that OpenTable and GetTableRowCount need, and
 * CloseDatabase releases it. Type codes go through GetVistaDBType, and referential rule texts go
 * through SQLReader.GetRule.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Text;
using DataMigrationWizard;
using SQLDataReader;
using VistaDB;
using VistaDBStructure;

namespace AccessDataReader
{
    /// <summary>
    /// Reads an Access database through System.Data.OleDb and its schema rowsets
    /// </summary>
    public class AccessReader : IMigrationDatabaseReader
    {
        /// <summary>
        /// DBCOLUMNFLAGS_ISLONG: set for Memo and OLE Object columns
        /// </summary>
        private const long IsLongFlag = 0x80;

        private string connectionString;
        private bool removeOleHeaders;
        /// <summary>
        /// May be null, in which case no progress is reported.
        /// </summary>
        private ThreadCallBack callBack;
        /// <summary>
        /// Null until OpenDatabase runs and again after CloseDatabase; OpenTable and
        /// GetTableRowCount use it, so OpenDatabase must come first.
        /// </summary>
        private OleDbConnection connection;

        public AccessReader(string connectionString, bool removeOleHeaders, ThreadCallBack callBack)
        {
            this.connectionString = connectionString;
            this.removeOleHeaders = removeOleHeaders;
            this.callBack = callBack;
        }

        /// <summary>
        /// Returns database structure: user tables, saved select queries as views and the other
        /// saved queries as stored procedures
        /// </summary>
        public DatabaseStructure GetDatabaseStructure()
        {
            // A private connection, disposed at the end and separate from the one OpenDatabase
            // opens, so the structure can be read without that connection being open.
            using (OleDbConnection conn = new OleDbConnection(this.connectionString))
            {
                conn.Open();
                // The fourth restriction filters on the table type, so only user tables come back
                // and system tables and links are left out.
                DataRowCollection rows = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" }).Rows;
                TableStructure[] tables = new TableStructure[rows.Count];
                for (int i = 0; i < rows.Count; i++)
                {
                    string name = (string)rows[i]["TABLE_NAME"];
                    // Progress is the share of tables finished before this one: with 4 tables it
                    // reports 0, 25, 50 and 75. An empty database never enters the loop, so Count
                    // is never zero at the division.
                    if (this.callBack != null)
                        this.callBack(i * 100 / rows.Count, "Reading table " + name);
                    tables[i] = GetTableStructure(conn, name);
                }

                // Names starting with "~" are Access' hidden queries (record sources of forms).
                List<ViewStructure> views = new List<ViewStructure>();
                foreach (DataRow row in conn.GetOleDbSchemaTable(OleDbSchemaGuid.Views, null).Rows)
                {
                    string name = (string)row["TABLE_NAME"];
                    if (!name.StartsWith("~"))
                        views.Add(new ViewStructure(name, row["VIEW_DEFINITION"] as string, string.Empty));
                }

                List<StoredProcedureStructure> procedures = new List<StoredProcedureStructure>();
                foreach (DataRow row in conn.GetOleDbSchemaTable(OleDbSchemaGuid.Procedures, null).Rows)
                {
                    string name = (string)row["PROCEDURE_NAME"];
                    if (!name.StartsWith("~"))
                        procedures.Add(new StoredProcedureStructure(string.Empty, name, row["PROCEDURE_DEFINITION"] as string, string.Empty, true, true));
                }

                // Access has no user defined functions, hence the empty array. The locale is the
                // current culture's, and the case-sensitivity flag is false.
                return new DatabaseStructure(tables, views.ToArray(), new UserDefinedFunctionStructure[0], procedures.ToArray(),
                    CultureInfo.CurrentCulture.LCID, false, string.Empty, 8);
            }
        }

        public void OpenDatabase()
        {
            // Replaces the field without closing an earlier connection, so each call must be
            // paired with CloseDatabase.
            this.connection = new OleDbConnection(this.connectionString);
            this.connection.Open();
        }

        public void CloseDatabase()
        {
            // A second call, or a call without OpenDatabase, does nothing.
            if (this.connection != null)
                this.connection.Dispose();
            this.connection = null;
        }

        public IMigrationTableReader OpenTable(string tableName)
        {
            // The name is wrapped in brackets here, unlike in SQLReader.OpenTable. The command is
            // not disposed here: DbTableReader takes it and disposes it together with the reader
            // in Close.
            OleDbCommand command = new OleDbCommand("SELECT * FROM [" + tableName + "]", this.connection);
            return new DbTableReader(command, command.ExecuteReader(), this.removeOleHeaders);
        }

        public long GetTableRowCount(string tableName)
        {
            using (OleDbCommand command = new OleDbCommand("SELECT COUNT(*) FROM [" + tableName + "]", this.connection))
            {
                // Convert.ToInt64 accepts whatever integer type the provider returns for COUNT(*).
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Maps an OLE DB type code (an OleDbType value) to a VistaDBType value. isLong tells Memo
        /// from Text and OLE Object from Binary; unknown codes become NText.
        /// </summary>
        internal static int GetVistaDBType(int oleDbType, bool isLong)
        {
            // Example: a Memo column reports WChar with the long flag and becomes NText, while a
            // Text column reports WChar without the flag and becomes NVarChar.
            switch ((OleDbType)oleDbType)
            {
                case OleDbType.UnsignedTinyInt: return (int)VistaDBType.TinyInt;
                case OleDbType.TinyInt:
                case OleDbType.SmallInt: return (int)VistaDBType.SmallInt;
                case OleDbType.Integer: return (int)VistaDBType.Int;
                case OleDbType.BigInt: return (int)VistaDBType.BigInt;
                case OleDbType.Single: return (int)VistaDBType.Real;
                case OleDbType.Double: return (int)VistaDBType.Float;
                case OleDbType.Currency: return (int)VistaDBType.Money;
                case OleDbType.Decimal:
                case OleDbType.Numeric: return (int)VistaDBType.Decimal;
                case OleDbType.Boolean: return (int)VistaDBType.Bit;
                case OleDbType.Date:
                case OleDbType.DBTimeStamp: return (int)VistaDBType.DateTime;
                case OleDbType.DBDate: return (int)VistaDBType.Date;
                case OleDbType.DBTime: return (int)VistaDBType.Time;
                case OleDbType.Guid: return (int)VistaDBType.UniqueIdentifier;
                case OleDbType.Char:
                case OleDbType.VarChar: return isLong ? (int)VistaDBType.Text : (int)VistaDBType.VarChar;
                case OleDbType.LongVarChar: return (int)VistaDBType.Text;
                case OleDbType.WChar:
                case OleDbType.VarWChar: return isLong ? (int)VistaDBType.NText : (int)VistaDBType.NVarChar;
                case OleDbType.Binary:
                case OleDbType.VarBinary: return isLong ? (int)VistaDBType.Image : (int)VistaDBType.VarBinary;
                case OleDbType.LongVarBinary: return (int)VistaDBType.Image;
                default: return (int)VistaDBType.NText;
            }
        }

        /// <summary>
        /// Builds one table from four lookups on the same connection: the reader's schema for
        /// AutoNumber columns, then the Columns, Foreign_Keys and Indexes rowsets, each sorted
        /// through Schema.
        /// </summary>
        private static TableStructure GetTableStructure(OleDbConnection conn, string tableName)
        {
            // The schema rowsets do not tell AutoNumber columns: the reader's schema does.
            HashSet<string> autoIncrement = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // SchemaOnly returns column metadata without reading any rows; KeyInfo asks for key
            // details as well.
            using (OleDbCommand command = new OleDbCommand("SELECT * FROM [" + tableName + "]", conn))
            using (OleDbDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo))
            {
                foreach (DataRow row in reader.GetSchemaTable().Rows)
                {
                    // true.Equals gives false for DBNull as well as for false, so a missing value
                    // means the column is not an AutoNumber.
                    if (true.Equals(row["IsAutoIncrement"]))
                        autoIncrement.Add((string)row["ColumnName"]);
                }
            }

            List<ColumnStructure> columns = new List<ColumnStructure>();
            // Sorted by ORDINAL_POSITION so the columns keep the table's order, which
            // DbTableReader relies on when it reads values by position.
            foreach (DataRow row in Schema(conn, OleDbSchemaGuid.Columns, new object[] { null, null, tableName, null }, "ORDINAL_POSITION"))
            {
                string name = (string)row["COLUMN_NAME"];
                // The set's comparer matches the name without regard to case.
                bool identity = autoIncrement.Contains(name);
                int type = GetVistaDBType(Convert.ToInt32(row["DATA_TYPE"]), (Convert.ToInt64(row["COLUMN_FLAGS"]) & IsLongFlag) != 0);
                // Non-character columns have no maximum length and get width 0.
                int width = row["CHARACTER_MAXIMUM_LENGTH"] is DBNull ? 0 : Convert.ToInt32(row["CHARACTER_MAXIMUM_LENGTH"]);
                // AutoNumber columns get a seed and increment of "1"; other columns pass null for
                // both.
                columns.Add(new ColumnStructure(name, string.Empty, type, width, 0, identity, identity ? "1" : null, identity ? "1" : null,
                    row["COLUMN_DEFAULT"] as string, string.Empty, false, true.Equals(row["IS_NULLABLE"]), string.Empty, false, false, false, false));
            }

            List<ForeignKeyStructure> foreignKeys = new List<ForeignKeyStructure>();
            StringBuilder foreignColumns = new StringBuilder(), primaryColumns = new StringBuilder();
            // The sixth restriction is the foreign key table, so only keys defined on this table
            // come back. Sorting by FK_NAME and ORDINAL puts each key's columns next to each
            // other, in order.
            DataRow[] rows = Schema(conn, OleDbSchemaGuid.Foreign_Keys, new object[] { null, null, null, null, null, tableName }, "FK_NAME, ORDINAL");
            for (int i = 0; i < rows.Length; i++)
            {
                foreignColumns.Append('[').Append(rows[i]["FK_COLUMN_NAME"]).Append("],");
                primaryColumns.Append('[').Append(rows[i]["PK_COLUMN_NAME"]).Append("],");
                // A key ends at the last row or where the next row has another FK_NAME. Example:
                // key R with rows a to x and b to y builds "[a],[b]" and "[x],[y]", and ToString
                // drops the trailing comma.
                if (i == rows.Length - 1 || !Equals(rows[i + 1]["FK_NAME"], rows[i]["FK_NAME"]))
                {
                    foreignKeys.Add(new ForeignKeyStructure((string)rows[i]["FK_NAME"], (string)rows[i]["PK_TABLE_NAME"], tableName,
                        primaryColumns.ToString(0, primaryColumns.Length - 1), foreignColumns.ToString(0, foreignColumns.Length - 1),
                        string.Empty, SQLReader.GetRule(rows[i]["UPDATE_RULE"]), SQLReader.GetRule(rows[i]["DELETE_RULE"])));
                    // Cleared so that the next key starts with empty column lists.
                    foreignColumns.Length = 0;
                    primaryColumns.Length = 0;
                }
            }

            // One row a key column: an index ends where the next row's name differs. The index
            // Access keeps for a relationship has the relationship's name and is left out, as the
            // foreign key makes its own.
            List<IndexStructure> indexes = new List<IndexStructure>();
            StringBuilder keys = new StringBuilder();
            // The fifth restriction is the table name. Sorting by INDEX_NAME and then
            // ORDINAL_POSITION keeps each index's columns adjacent and in key order.
            rows = Schema(conn, OleDbSchemaGuid.Indexes, new object[] { null, null, null, null, tableName }, "INDEX_NAME, ORDINAL_POSITION");
            for (int i = 0; i < rows.Length; i++)
            {
                keys.Append('[').Append(rows[i]["COLUMN_NAME"]).Append("] ");
                // A COLLATION of "2" appends DESC; any other value, DBNull included, leaves the
                // column ascending.
                if (rows[i]["COLLATION"].ToString() == "2")
                    keys.Append("DESC ");
                keys.Append(',');
                if (i == rows.Length - 1 || !Equals(rows[i + 1]["INDEX_NAME"], rows[i]["INDEX_NAME"]))
                {
                    // Each column adds "[name] ", then possibly "DESC ", then a comma, so removing
                    // the last two characters drops the final " ,". Example: a, then b descending,
                    // give "[a] ,[b] DESC ," and the key "[a] ,[b] DESC".
                    string name = (string)rows[i]["INDEX_NAME"], key = keys.Remove(keys.Length - 2, 2).ToString();
                    keys.Length = 0;
                    // This test needs the complete foreignKeys list, which is why the foreign key
                    // loop runs before this one.
                    if (!foreignKeys.Exists(fk => fk.ForeignKeyName == name))
                        indexes.Add(new IndexStructure(name, true, key, key, string.Empty,
                            true.Equals(rows[i]["UNIQUE"]), true.Equals(rows[i]["PRIMARY_KEY"]), false, false, false));
                }
            }

            // No check constraints are read from Access.
            return new TableStructure(columns.ToArray(), indexes.ToArray(), foreignKeys.ToArray(), new ConstraintStructure[0], tableName, string.Empty);
        }

        /// <summary>
        /// Returns a schema rowset's rows sorted
        /// </summary>
        private static DataRow[] Schema(OleDbConnection conn, Guid schema, object[] restrictions, string sort)
        {
            // DataTable.Select with a null filter returns every row, in the given sort order.
            return conn.GetOleDbSchemaTable(schema, restrictions).Select(null, sort);
        }
    }
}
