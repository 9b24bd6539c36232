/*
 * Reads a SQL Server database's structure from the catalog views and copies its table rows for the
 * migration; it also holds helpers the Access reader shares. GetDatabaseStructure runs the fixed
 * queries through Query on its own connection. Tables come first, each built by GetTableStructure
 * from its columns, indexes, checks and foreign keys, followed by views, procedures and functions
 * and finally the collation. OpenDatabase opens the connection that OpenTable and GetTableRowCount
 * use. Each OpenTable returns a DbTableReader whose GetRecord yields one row's checked values per
 * call until it returns null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;
using DataMigrationWizard;
using VistaDB;
using VistaDBStructure;

namespace SQLDataReader
{
    /// <summary>
    /// Reads a SQL Server database through System.Data.SqlClient
    /// </summary>
    public class SQLReader : IMigrationDatabaseReader
    {
        /// <summary>
        /// Read by position: 0 is object_id, 1 the schema and 2 the table name. is_ms_shipped = 0
        /// leaves out system tables.
        /// </summary>
        private const string TablesSql = "SELECT t.object_id, s.name, t.name FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id WHERE t.is_ms_shipped = 0 ORDER BY s.name, t.name";

        /// <summary>
        /// Seed and increment are converted to nvarchar so they arrive as strings. The LEFT JOINs
        /// give NULL seed, increment and default for columns that have none.
        /// </summary>
        private const string ColumnsSql = "SELECT c.name, TYPE_NAME(c.system_type_id), c.max_length, c.is_nullable, c.is_identity, c.is_computed, "
            + "CONVERT(nvarchar(40), ic.seed_value), CONVERT(nvarchar(40), ic.increment_value), d.definition FROM sys.columns c "
            + "LEFT JOIN sys.identity_columns ic ON ic.object_id = c.object_id AND ic.column_id = c.column_id "
            + "LEFT JOIN sys.default_constraints d ON d.object_id = c.default_object_id WHERE c.object_id = @id ORDER BY c.column_id";

        /// <summary>
        /// Types 1 and 2 are clustered and nonclustered indexes. Included columns are not part of
        /// the key, and the ORDER BY keeps each index's columns together in key order.
        /// </summary>
        private const string IndexesSql = "SELECT i.name, i.is_unique, i.is_primary_key, c.name, ic.is_descending_key FROM sys.indexes i "
            + "JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id "
            + "JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id "
            + "WHERE i.object_id = @id AND i.type IN (1, 2) AND i.is_hypothetical = 0 AND ic.is_included_column = 0 ORDER BY i.index_id, ic.key_ordinal";

        private const string ChecksSql = "SELECT name, definition FROM sys.check_constraints WHERE parent_object_id = @id";

        /// <summary>
        /// Ordered by key and then column position, so each key's column pairs are adjacent; fc is
        /// the column in this table and pc the referenced column.
        /// </summary>
        private const string ForeignKeysSql = "SELECT fk.name, OBJECT_NAME(fk.referenced_object_id), fk.update_referential_action, fk.delete_referential_action, fc.name, pc.name "
            + "FROM sys.foreign_keys fk JOIN sys.foreign_key_columns k ON k.constraint_object_id = fk.object_id "
            + "JOIN sys.columns fc ON fc.object_id = k.parent_object_id AND fc.column_id = k.parent_column_id "
            + "JOIN sys.columns pc ON pc.object_id = k.referenced_object_id AND pc.column_id = k.referenced_column_id "
            + "WHERE fk.parent_object_id = @id ORDER BY fk.object_id, k.constraint_column_id";

        /// <summary>
        /// o.type is padded, so RTRIM turns "V " into "V" to match the switch cases in
        /// GetDatabaseStructure.
        /// </summary>
        private const string ModulesSql = "SELECT s.name, o.name, m.definition, m.uses_ansi_nulls, m.uses_quoted_identifier, RTRIM(o.type) FROM sys.objects o "
            + "JOIN sys.schemas s ON s.schema_id = o.schema_id JOIN sys.sql_modules m ON m.object_id = o.object_id "
            + "WHERE o.is_ms_shipped = 0 AND o.type IN ('V', 'P', 'FN', 'IF', 'TF') ORDER BY o.name";

        /// <summary>
        /// The derived table always yields exactly one row, holding the collation name and its LCID
        /// as an int.
        /// </summary>
        private const string CollationSql = "SELECT x.c, CONVERT(int, COLLATIONPROPERTY(x.c, 'LCID')) FROM (SELECT CONVERT(nvarchar(128), DATABASEPROPERTYEX(DB_NAME(), 'Collation')) AS c) x";

        private string connectionString;
        private bool removeOleHeaders;
        private ThreadCallBack callBack;
        private SqlConnection connection;

        public SQLReader(string connectionString, bool removeOleHeaders, ThreadCallBack callBack)
        {
            this.connectionString = connectionString;
            this.removeOleHeaders = removeOleHeaders;
            this.callBack = callBack;
        }

        /// <summary>
        /// Returns database structure: tables of every schema, views, functions and procedures
        /// </summary>
        public DatabaseStructure GetDatabaseStructure()
        {
            using (SqlConnection conn = new SqlConnection(this.connectionString))
            {
                conn.Open();
                // This query does not use @id, so 0 is passed.
                DataRowCollection rows = Query(conn, TablesSql, 0).Rows;
                TableStructure[] tables = new TableStructure[rows.Count];
                for (int i = 0; i < rows.Count; i++)
                {
                    string name = (string)rows[i][2];
                    // Same progress scheme as the Access reader: the share of tables done before
                    // this one.
                    if (this.callBack != null)
                        this.callBack(i * 100 / rows.Count, "Reading table " + name);
                    tables[i] = GetTableStructure(conn, (int)rows[i][0], name);
                    // Each part has every ] doubled and is wrapped in brackets: schema "dbo" and
                    // table "a]b" give "[dbo].[a]]b]", the quoted form OpenTable expects.
                    tables[i].FullSQLName = "[" + ((string)rows[i][1]).Replace("]", "]]") + "].[" + name.Replace("]", "]]") + "]";
                }

                List<ViewStructure> views = new List<ViewStructure>();
                List<UserDefinedFunctionStructure> functions = new List<UserDefinedFunctionStructure>();
                List<StoredProcedureStructure> procedures = new List<StoredProcedureStructure>();
                foreach (DataRow row in Query(conn, ModulesSql, 0).Rows)
                {
                    string schema = (string)row[0], name = (string)row[1], sql = row[2] as string;
                    bool ansiNulls = (bool)row[3], quotedIdentifiers = (bool)row[4];
                    // V is a view and P a procedure; every other type read (FN, IF, TF) is a
                    // function.
                    switch ((string)row[5])
                    {
                        case "V":
                            views.Add(new ViewStructure(name, sql, string.Empty));
                            break;
                        case "P":
                            procedures.Add(new StoredProcedureStructure(schema, name, sql, string.Empty, ansiNulls, quotedIdentifiers));
                            break;
                        default:
                            functions.Add(new UserDefinedFunctionStructure(schema, name, sql, string.Empty, ansiNulls, quotedIdentifiers));
                            break;
                    }
                }

                // The collation gives the locale, and "_CS_" in its name case sensitivity.
                DataRow collation = Query(conn, CollationSql, 0).Rows[0];
                // A NULL collation name becomes empty, so the case-sensitivity test below gives
                // false.
                string collationName = collation[0] as string ?? string.Empty;
                // A NULL LCID is not an int and falls back to the current culture.
                int lcid = collation[1] is int ? (int)collation[1] : CultureInfo.CurrentCulture.LCID;

                return new DatabaseStructure(tables, views.ToArray(), functions.ToArray(), procedures.ToArray(),
                    lcid, collationName.Contains("_CS_"), string.Empty, 8);
            }
        }

        public void OpenDatabase()
        {
            this.connection = new SqlConnection(this.connectionString);
            this.connection.Open();
        }

        public void CloseDatabase()
        {
            if (this.connection != null)
                this.connection.Dispose();
            this.connection = null;
        }

        /// <summary>
        /// Opens a table by its bracket-quoted name
        /// </summary>
        public IMigrationTableReader OpenTable(string tableName)
        {
            // No brackets are added here. The command passes to DbTableReader, which disposes it
            // in Close.
            SqlCommand command = new SqlCommand("SELECT * FROM " + tableName, this.connection);
            return new DbTableReader(command, command.ExecuteReader(), this.removeOleHeaders);
        }

        public long GetTableRowCount(string tableName)
        {
            using (SqlCommand command = new SqlCommand("SELECT COUNT_BIG(*) FROM " + tableName, this.connection))
            {
                // COUNT_BIG returns bigint, so the boxed value unboxes to long directly.
                return (long)command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Maps a SQL Server (or SQL Server Compact) type name to a VistaDBType value. MAX types come
        /// as "varchar(max)", "nvarchar(max)" and "varbinary(max)"; unknown types become NText.
        /// </summary>
        internal static int GetVistaDBType(string typeName)
        {
            // Null becomes empty and falls through to NText; matching ignores case. Example: an
            // nvarchar column with max_length -1 arrives as "nvarchar(max)" and becomes NText.
            switch ((typeName ?? string.Empty).ToLowerInvariant())
            {
                case "char": return (int)VistaDBType.Char;
                case "nchar": return (int)VistaDBType.NChar;
                case "varchar": return (int)VistaDBType.VarChar;
                case "nvarchar": return (int)VistaDBType.NVarChar;
                case "text":
                case "varchar(max)": return (int)VistaDBType.Text;
                case "ntext":
                case "nvarchar(max)":
                case "xml": return (int)VistaDBType.NText;
                case "tinyint": return (int)VistaDBType.TinyInt;
                case "smallint": return (int)VistaDBType.SmallInt;
                case "int": return (int)VistaDBType.Int;
                case "bigint": return (int)VistaDBType.BigInt;
                case "real": return (int)VistaDBType.Real;
                case "float": return (int)VistaDBType.Float;
                case "decimal":
                case "numeric": return (int)VistaDBType.Decimal;
                case "money": return (int)VistaDBType.Money;
                case "smallmoney": return (int)VistaDBType.SmallMoney;
                case "bit": return (int)VistaDBType.Bit;
                case "datetime": return (int)VistaDBType.DateTime;
                case "smalldatetime": return (int)VistaDBType.SmallDateTime;
                case "date": return (int)VistaDBType.Date;
                case "time": return (int)VistaDBType.Time;
                case "datetime2": return (int)VistaDBType.DateTime2;
                case "datetimeoffset": return (int)VistaDBType.DateTimeOffset;
                case "image":
                case "varbinary(max)": return (int)VistaDBType.Image;
                case "binary": return (int)VistaDBType.Binary;
                case "varbinary": return (int)VistaDBType.VarBinary;
                case "uniqueidentifier": return (int)VistaDBType.UniqueIdentifier;
                case "timestamp":
                case "rowversion": return (int)VistaDBType.Timestamp;
                default: return (int)VistaDBType.NText;
            }
        }

        /// <summary>
        /// Strips an Access OLE object header: a byte[] starting with 0x15 0x1C gives back the
        /// native data of its embedded OLE 1.0 object; any other value comes back unchanged.
        /// </summary>
        internal static object RemoveOleHeader(object value)
        {
            byte[] data = value as byte[];
            if (data == null || data.Length < 4 || data[0] != 0x15 || data[1] != 0x1C)
                return value;

            // Skip the Access header (its length is at offset 2), then OLEVersion and FormatID.
            int position = BitConverter.ToInt16(data, 2) + 8;
            // Skip ClassName, TopicName and ItemName: each an Int32 length and that many bytes.
            for (int i = 0; i < 3; i++)
                position += 4 + BitConverter.ToInt32(data, position);
            // The Int32 at position is the length of the native data, and the data starts right
            // after it.
            byte[] nativeData = new byte[BitConverter.ToInt32(data, position)];
            Buffer.BlockCopy(data, position + 4, nativeData, 0, nativeData.Length);
            return nativeData;
        }

        /// <summary>
        /// Maps a referential rule text (Access and Compact) to its VistaDBReferentialIntegrity value
        /// </summary>
        internal static int GetRule(object rule)
        {
            // The as cast turns DBNull into null, which maps to None, as does any other text such
            // as "NO ACTION".
            switch (rule as string)
            {
                case "CASCADE": return (int)VistaDBReferentialIntegrity.Cascade;
                case "SET NULL": return (int)VistaDBReferentialIntegrity.SetNull;
                case "SET DEFAULT": return (int)VistaDBReferentialIntegrity.SetDefault;
                default: return (int)VistaDBReferentialIntegrity.None;
            }
        }

        private static DataTable Query(SqlConnection conn, string sql, int objectId)
        {
            using (SqlCommand command = new SqlCommand(sql, conn))
            using (SqlDataAdapter adapter = new SqlDataAdapter(command))
            {
                // Every query gets @id, whether it uses it or not.
                command.Parameters.AddWithValue("@id", objectId);
                DataTable table = new DataTable();
                // Fill buffers all rows into the table and closes its reader, so the next query
                // can run on the same connection.
                adapter.Fill(table);
                return table;
            }
        }

        private static TableStructure GetTableStructure(SqlConnection conn, int objectId, string tableName)
        {
            List<ColumnStructure> columns = new List<ColumnStructure>();
            foreach (DataRow row in Query(conn, ColumnsSql, objectId).Rows)
            {
                // max_length is in bytes, and it is -1 for MAX columns.
                int width = Convert.ToInt32(row[2]);
                // A -1 adds "(max)" to the type name, which selects Text, NText or Image.
                int type = GetVistaDBType(width == -1 ? row[1] + "(max)" : row[1] as string);
                // max_length is in bytes: the N-types hold two bytes a character.
                if (type == (int)VistaDBType.NChar || type == (int)VistaDBType.NVarChar)
                    width /= 2;
                bool identity = (bool)row[4];
                // Math.Max turns the -1 of MAX columns into 0. Example: nvarchar(50) has
                // max_length 100, which is halved to 50; nvarchar(max) has -1, maps to NText, is
                // not halved and is stored as 0.
                columns.Add(new ColumnStructure((string)row[0], string.Empty, type, Math.Max(width, 0), 0,
                    identity, row[6] as string, row[7] as string, row[8] as string, string.Empty, false,
                    (bool)row[3], string.Empty, (bool)row[5], false, false, false));
            }

            // One row a key column, ordered by index: an index ends where the next name differs.
            List<IndexStructure> indexes = new List<IndexStructure>();
            StringBuilder keys = new StringBuilder();
            DataRowCollection rows = Query(conn, IndexesSql, objectId).Rows;
            for (int i = 0; i < rows.Count; i++)
            {
                keys.Append('[').Append(rows[i][3]).Append("] ");
                if ((bool)rows[i][4])
                    keys.Append("DESC ");
                keys.Append(',');
                if (i == rows.Count - 1 || !Equals(rows[i + 1][0], rows[i][0]))
                {
                    // Removing the last two characters drops the final " ,": columns a and b
                    // descending give the key "[a] ,[b] DESC".
                    string key = keys.Remove(keys.Length - 2, 2).ToString();
                    indexes.Add(new IndexStructure((string)rows[i][0], true, key, key, string.Empty,
                        (bool)rows[i][1], (bool)rows[i][2], false, false, false));
                    keys.Length = 0;
                }
            }

            List<ConstraintStructure> constraints = new List<ConstraintStructure>();
            foreach (DataRow row in Query(conn, ChecksSql, objectId).Rows)
                constraints.Add(new ConstraintStructure((string)row[0], (string)row[1], string.Empty, true, true, true));

            // Foreign key actions 0..3 (no action, cascade, set null, set default) are the
            // referential integrity values.
            List<ForeignKeyStructure> foreignKeys = new List<ForeignKeyStructure>();
            StringBuilder foreignColumns = new StringBuilder(), primaryColumns = new StringBuilder();
            rows = Query(conn, ForeignKeysSql, objectId).Rows;
            for (int i = 0; i < rows.Count; i++)
            {
                foreignColumns.Append('[').Append(rows[i][4]).Append("],");
                primaryColumns.Append('[').Append(rows[i][5]).Append("],");
                if (i == rows.Count - 1 || !Equals(rows[i + 1][0], rows[i][0]))
                {
                    // The referenced table comes from OBJECT_NAME alone, without its schema.
                    foreignKeys.Add(new ForeignKeyStructure((string)rows[i][0], (string)rows[i][1], tableName,
                        primaryColumns.ToString(0, primaryColumns.Length - 1), foreignColumns.ToString(0, foreignColumns.Length - 1),
                        string.Empty, Convert.ToInt32(rows[i][2]), Convert.ToInt32(rows[i][3])));
                    foreignColumns.Length = 0;
                    primaryColumns.Length = 0;
                }
            }

            // The table keeps its bare name; GetDatabaseStructure then sets the quoted
            // schema-qualified name.
            return new TableStructure(columns.ToArray(), indexes.ToArray(), foreignKeys.ToArray(), constraints.ToArray(), tableName, string.Empty);
        }
    }

    /// <summary>
    /// Reads the rows of one table through a command's data reader (SQL Server, Access and Compact)
    /// </summary>
    internal class DbTableReader : IMigrationTableReader
    {
        /// <summary>
        /// Owned by this reader and disposed in Close, after the reader.
        /// </summary>
        private IDisposable command;
        private DbDataReader reader;
        private bool removeOleHeaders;

        public DbTableReader(IDisposable command, DbDataReader reader, bool removeOleHeaders)
        {
            this.command = command;
            this.reader = reader;
            this.removeOleHeaders = removeOleHeaders;
        }

        public object[] GetRecord(TableStructure table)
        {
            // Null marks the end of the table; callers loop until they get it.
            if (!this.reader.Read())
                return null;

            // The reader's columns are the table's columns in the same order.
            List<object> values = new List<object>();
            // i indexes both the reader and table.Columns, so an unchecked column is left out of
            // the output but still advances i. Example: columns A, B and C with B unchecked give
            // [A, C].
            for (int i = 0; i < table.Columns.Count; i++)
            {
                if (table.Columns[i].Checked)
                    values.Add(this.removeOleHeaders ? SQLReader.RemoveOleHeader(this.reader.GetValue(i)) : this.reader.GetValue(i));
            }
            return values.ToArray();
        }

        public void Close()
        {
            // The reader is disposed first, then the command it came from.
            this.reader.Dispose();
            this.command.Dispose();
        }
    }
}
