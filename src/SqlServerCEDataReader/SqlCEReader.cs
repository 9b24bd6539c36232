/*
 * Builds the migration's description of a SQL Server Compact file from its INFORMATION_SCHEMA
 * views. GetDatabaseStructure opens a connection, reads each user table's columns, indexes and
 * foreign keys, and closes the connection again. Every catalog read goes through Query, which
 * binds one @value parameter and copies all rows into object arrays. Group then splits the rows of
 * multi-column indexes and keys into one run per name. OpenTable and GetTableRowCount share the
 * single connection field, so OpenDatabase must be called before them and CloseDatabase after.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.Globalization;
using DataMigrationWizard;
using SQLDataReader;
using VistaDBStructure;

namespace SqlServerCEDataReader
{
    /// <summary>
    /// Reads a SQL Server Compact database through its INFORMATION_SCHEMA views
    /// </summary>
    public class SqlCEReader : IMigrationDatabaseReader
    {
        /// <summary>
        /// Built once by the constructor and reused by every OpenDatabase call.
        /// </summary>
        private string connectionString;
        /// <summary>
        /// May be null, in which case GetDatabaseStructure reports no progress.
        /// </summary>
        private ThreadCallBack callBack;
        /// <summary>
        /// Null until OpenDatabase runs and again after CloseDatabase; every query and table reader
        /// runs on it.
        /// </summary>
        private SqlCeConnection connection;

        /// <summary>
        /// A null or empty password, or a maxSize of zero or less, leaves that key out, so
        /// ("a.sdf", null, 0) yields a string with Data Source alone.
        /// </summary>
        public SqlCEReader(string fileName, string password, int maxSize, ThreadCallBack callBack)
        {
            var builder = new DbConnectionStringBuilder();
            builder["Data Source"] = fileName;
            if (!string.IsNullOrEmpty(password))
                builder["Password"] = password;
            if (maxSize > 0)
                builder["Max Database Size"] = maxSize;
            this.connectionString = builder.ConnectionString;
            this.callBack = callBack;
        }

        /// <summary>
        /// Returns database structure; opens and closes its own connection
        /// </summary>
        public DatabaseStructure GetDatabaseStructure()
        {
            this.OpenDatabase();
            try
            {
                // Rows typed as system tables are left out, and the ORDER BY fixes the order in
                // which tables are reported and stored.
                List<object[]> names = this.Query("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = @value ORDER BY TABLE_NAME", "TABLE");
                var tables = new TableStructure[names.Count];
                for (int i = 0; i < tables.Length; i++)
                {
                    // Progress stays below 100: with 4 tables the calls get 0, 25, 50 and 75. With
                    // zero tables the loop body never runs, so the division never sees a zero
                    // length.
                    if (this.callBack != null)
                        this.callBack(i * 100 / tables.Length, "Reading table " + names[i][0] + " ...");
                    tables[i] = this.GetTableSchema((string)names[i][0]);
                }

                // Compact has no views, functions or procedures.
                return new DatabaseStructure(tables, new ViewStructure[0], new UserDefinedFunctionStructure[0], new StoredProcedureStructure[0],
                    CultureInfo.CurrentCulture.LCID, false, string.Empty, 4);
            }
            finally
            {
                // Runs even when a table read throws, so the connection is disposed and the field
                // is reset on every path.
                this.CloseDatabase();
            }
        }

        /// <summary>
        /// Makes a fresh connection from the stored string each time. OpenTable and
        /// GetTableRowCount need this call first, because GetDatabaseStructure closes its own
        /// connection.
        /// </summary>
        public void OpenDatabase()
        {
            this.connection = new SqlCeConnection(this.connectionString);
            this.connection.Open();
        }

        /// <summary>
        /// Does nothing when called a second time or before any open, because the field is null
        /// then.
        /// </summary>
        public void CloseDatabase()
        {
            if (this.connection != null)
            {
                this.connection.Dispose();
                this.connection = null;
            }
        }

        /// <summary>
        /// Opens a table by its bracketed name (FullSQLName)
        /// </summary>
        public IMigrationTableReader OpenTable(string tableName)
        {
            // The name is used as given, so it must carry its own brackets; GetTableRowCount adds
            // them instead.
            var command = new SqlCeCommand("SELECT * FROM " + tableName, this.connection);
            return new DbTableReader(command, command.ExecuteReader(), false);
        }

        public long GetTableRowCount(string tableName)
        {
            // Brackets are added here, so a plain name such as Order Details becomes [Order
            // Details].
            using (var command = new SqlCeCommand("SELECT COUNT(*) FROM [" + tableName + "]", this.connection))
            {
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Needs an open connection. It runs one query each for columns, indexes and foreign keys,
        /// plus one more per foreign key for the referenced primary key.
        /// </summary>
        private TableStructure GetTableSchema(string tableName)
        {
            var columns = new List<ColumnStructure>();
            foreach (object[] row in this.Query("SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, IS_NULLABLE, AUTOINC_SEED, AUTOINC_INCREMENT, "
                + "COLUMN_HASDEFAULT, COLUMN_DEFAULT FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @value ORDER BY ORDINAL_POSITION", tableName))
            {
                // As in the other readers, an identity column keeps no default.
                bool identity = row[5] != DBNull.Value;
                // A null CHARACTER_MAXIMUM_LENGTH, as for numeric types, becomes 0. Default text
                // is taken only when COLUMN_HASDEFAULT is true and the column is no identity, so
                // an identity with seed 1 and step 1 yields "1", "1" and a null default.
                columns.Add(new ColumnStructure((string)row[0],             // column name
                                        string.Empty,                       // caption
                                        SQLReader.GetVistaDBType((string)row[1]),
                                        row[2] == DBNull.Value ? 0 : Convert.ToInt32(row[2]),
                                        0,                                  // code page: Compact text is Unicode
                                        identity,
                                        identity ? row[4].ToString() : null, // identity seed
                                        identity ? row[5].ToString() : null, // identity step
                                        !identity && Convert.ToBoolean(row[6]) ? row[7].ToString() : null, // default value
                                        null,                               // default description
                                        false,                              // default used in update
                                        (string)row[3] == "YES",            // nullable
                                        string.Empty,                       // description
                                        false,                              // read only
                                        false,                              // default used in insert
                                        false,                              // encrypted
                                        false));                            // compressed
            }

            // One row for each key column of an index, descending ones with COLLATION 2; the key
            // columns take the "[A] DESC ,[B]" form.
            var indexes = new List<IndexStructure>();
            // Group needs the rows of one index to be adjacent, which ORDER BY INDEX_NAME gives;
            // ORDINAL_POSITION then keeps the key columns in key order.
            foreach (List<object[]> index in Group(this.Query("SELECT INDEX_NAME, PRIMARY_KEY, [UNIQUE], COLUMN_NAME, COLLATION FROM INFORMATION_SCHEMA.INDEXES "
                + "WHERE TABLE_NAME = @value ORDER BY INDEX_NAME, ORDINAL_POSITION", tableName)))
            {
                // Each key column gives "[name] ", plus "DESC " when COLLATION is 2. For A
                // descending and B ascending the join is "[A] DESC ,[B] ", and TrimEnd drops the
                // last space to give "[A] DESC ,[B]".
                string keys = string.Join(",", index.ConvertAll(row => "[" + row[3] + "] " + (Convert.ToInt32(row[4]) == 2 ? "DESC " : string.Empty))).TrimEnd(' ');
                // The primary and unique flags are read from the first row only, since every row
                // of one index repeats them.
                indexes.Add(new IndexStructure((string)index[0][0], true, keys, keys, string.Empty,
                    Convert.ToBoolean(index[0][2]), Convert.ToBoolean(index[0][1]), false, false, false));
            }

            // One row for each column of a foreign key; the referenced columns are the primary
            // key of the referenced table.
            var foreignKeys = new List<ForeignKeyStructure>();
            // Joining on both constraint name and table keeps out columns of a same-named
            // constraint in another table. Sorting by constraint name lets Group gather each
            // foreign key's columns.
            foreach (List<object[]> foreignKey in Group(this.Query("SELECT r.CONSTRAINT_NAME, r.UNIQUE_CONSTRAINT_TABLE_NAME, r.UPDATE_RULE, r.DELETE_RULE, k.COLUMN_NAME "
                + "FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS r INNER JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE k "
                + "ON k.CONSTRAINT_NAME = r.CONSTRAINT_NAME AND k.TABLE_NAME = r.CONSTRAINT_TABLE_NAME "
                + "WHERE r.CONSTRAINT_TABLE_NAME = @value ORDER BY r.CONSTRAINT_NAME, k.ORDINAL_POSITION", tableName)))
            {
                string primaryTable = (string)foreignKey[0][1];
                // If the referenced table has no primary key, this list is empty and the
                // referenced column text becomes an empty string.
                List<object[]> primaryColumns = this.Query("SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.INDEXES "
                    + "WHERE TABLE_NAME = @value AND PRIMARY_KEY = 1 ORDER BY ORDINAL_POSITION", primaryTable);
                foreignKeys.Add(new ForeignKeyStructure((string)foreignKey[0][0], primaryTable, tableName,
                    string.Join(",", primaryColumns.ConvertAll(row => "[" + row[0] + "]")),
                    string.Join(",", foreignKey.ConvertAll(row => "[" + row[4] + "]")),
                    string.Empty, SQLReader.GetRule(foreignKey[0][2]), SQLReader.GetRule(foreignKey[0][3])));
            }

            // Compact has no check constraints.
            return new TableStructure(columns.ToArray(), indexes.ToArray(), foreignKeys.ToArray(), new ConstraintStructure[0], tableName, string.Empty);
        }

        /// <summary>
        /// Returns the rows of a query that takes one value as @value
        /// </summary>
        private List<object[]> Query(string commandText, string value)
        {
            // All rows are copied before the reader closes, so callers can run further queries on
            // the same connection while walking a result, as GetTableSchema does for foreign keys.
            var rows = new List<object[]>();
            using (var command = new SqlCeCommand(commandText, this.connection))
            {
                command.Parameters.AddWithValue("@value", value);
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        // Null columns arrive as DBNull.Value, which is what the callers test for.
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Splits rows into runs that share their first value
        /// </summary>
        private static List<List<object[]>> Group(List<object[]> rows)
        {
            // Only neighbouring rows are merged, comparing first values with Equals. First values
            // A, A, B, A give three groups [A, A], [B], [A], and an empty input gives an empty
            // list.
            var groups = new List<List<object[]>>();
            foreach (object[] row in rows)
            {
                if (groups.Count == 0 || !groups[groups.Count - 1][0][0].Equals(row[0]))
                    groups.Add(new List<object[]>());
                groups[groups.Count - 1].Add(row);
            }
            return groups;
        }
    }
}
