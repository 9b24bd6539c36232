// Stand-in for System.Data.SqlServerCe's SqlCeConnection: the .sdf file is an SQLite database.
namespace System.Data.SqlServerCe
{
    using System.Data.Common;
    using System.Text.RegularExpressions;
    using Mono.Data.Sqlite;

    /// <summary>
    /// A connection to a database file; a new file gets the connection's password. The
    /// INFORMATION_SCHEMA views are an in-memory database filled from SQLite's catalog on Open.
    /// SQLite keeps no foreign key names: they are read from the CONSTRAINT clauses of the CREATE
    /// TABLE text, which pragma_foreign_key_list numbers from the last; unnamed ones get FK_table_id.
    /// </summary>
    public class SqlCeConnection : IDisposable
    {
        private const string ForeignKey = @"(?:CONSTRAINT\s+(\[.+?\]|\S+)\s+)?(?:FOREIGN\s+KEY\s*\([^)]*\)\s*)?REFERENCES\b";
        private const string Catalog = @"CREATE TABLE INFORMATION_SCHEMA.TABLES AS SELECT name TABLE_NAME, CASE name WHEN '__SysPassword' THEN 'SYSTEM TABLE' ELSE 'TABLE' END TABLE_TYPE
 FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%';
CREATE TABLE INFORMATION_SCHEMA.COLUMNS AS SELECT TABLE_NAME, COLUMN_NAME, ORDINAL_POSITION, COLUMN_HASDEFAULT, COLUMN_DEFAULT, IS_NULLABLE,
 CASE b WHEN 'integer' THEN 'bigint' ELSE b END DATA_TYPE, CASE WHEN b LIKE '%char' OR b LIKE '%binary' THEN CAST(substr(ty, instr(ty, '(') + 1) AS INT) END CHARACTER_MAXIMUM_LENGTH,
 a AUTOINC_SEED, a AUTOINC_INCREMENT
 FROM (SELECT TABLE_NAME, c.name COLUMN_NAME, c.cid + 1 ORDINAL_POSITION, c.dflt_value IS NOT NULL COLUMN_HASDEFAULT, c.dflt_value COLUMN_DEFAULT,
 CASE WHEN c.""notnull"" OR c.pk THEN 'NO' ELSE 'YES' END IS_NULLABLE, c.type ty, lower(trim(substr(c.type, 1, instr(c.type || '(', '(') - 1))) b,
 CASE WHEN c.pk AND c.type LIKE 'integer' AND m.sql LIKE '%autoincrement%' THEN 1 END a
 FROM INFORMATION_SCHEMA.TABLES, main.sqlite_master m, pragma_table_info(TABLE_NAME) c WHERE m.name = TABLE_NAME);
CREATE TABLE INFORMATION_SCHEMA.INDEXES AS
 SELECT TABLE_NAME, 'PK_' || TABLE_NAME INDEX_NAME, 1 PRIMARY_KEY, 1 ""UNIQUE"", c.name COLUMN_NAME, c.pk ORDINAL_POSITION, 1 COLLATION
 FROM INFORMATION_SCHEMA.TABLES, pragma_table_info(TABLE_NAME) c WHERE c.pk
 UNION ALL SELECT TABLE_NAME, l.name, 0, l.""unique"", x.name, x.seqno + 1, x.""desc"" + 1
 FROM INFORMATION_SCHEMA.TABLES, pragma_index_list(TABLE_NAME) l, pragma_index_xinfo(l.name) x WHERE l.origin <> 'pk' AND x.key;
CREATE TABLE INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS SELECT ifnull((SELECT NAME FROM INFORMATION_SCHEMA.FOREIGN_KEY_NAMES n
 WHERE n.TABLE_NAME = t.TABLE_NAME AND n.ID = f.id), 'FK_' || TABLE_NAME || '_' || f.id) CONSTRAINT_NAME, TABLE_NAME, f.""from"" COLUMN_NAME, f.seq + 1 ORDINAL_POSITION,
 f.""table"" UNIQUE_CONSTRAINT_TABLE_NAME, f.on_update UPDATE_RULE, f.on_delete DELETE_RULE FROM INFORMATION_SCHEMA.TABLES t, pragma_foreign_key_list(TABLE_NAME) f;
CREATE TABLE INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS AS SELECT DISTINCT CONSTRAINT_NAME, TABLE_NAME CONSTRAINT_TABLE_NAME, UNIQUE_CONSTRAINT_TABLE_NAME, UPDATE_RULE, DELETE_RULE
 FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE";

        private string fileName;
        private string password;

        public SqlCeConnection(string connectionString)
        {
            // Max Database Size is accepted and ignored.
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            object value;
            this.fileName = (string)builder["Data Source"];
            this.password = builder.TryGetValue("Password", out value) ? (string)value : string.Empty;
        }

        internal SqliteConnection Connection { get; private set; }

        /// <summary>
        /// SQL Server Compact fails on a missing file, but SQLite makes a new one here. Open also
        /// writes a __SysPassword table into every file it opens, which the library never does.
        /// </summary>
        public void Open()
        {
            this.Connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = this.fileName }.ConnectionString);
            SqlCeException.Run(() => { this.Connection.Open(); return 0; });
            using (var command = new SqlCeCommand(@"CREATE TABLE IF NOT EXISTS __SysPassword (Password ntext);
INSERT INTO __SysPassword SELECT @password WHERE NOT EXISTS (SELECT * FROM __SysPassword);
SELECT COUNT(*) FROM __SysPassword WHERE Password = @password", this))
            {
                command.Parameters.AddWithValue("@password", this.password);
                if ((long)command.ExecuteScalar() == 0)
                {
                    this.Close();
                    throw new SqlCeException("The specified password does not match the database password.", null);
                }
            }
            this.Execute("ATTACH ':memory:' AS INFORMATION_SCHEMA; CREATE TABLE INFORMATION_SCHEMA.FOREIGN_KEY_NAMES (TABLE_NAME, ID, NAME)");
            using (var command = new SqlCeCommand("SELECT name, sql FROM main.sqlite_master WHERE type = 'table'", this))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var matches = Regex.Matches(reader.GetString(1), ForeignKey, RegexOptions.IgnoreCase);
                    for (int i = 0; i < matches.Count; i++)
                    {
                        if (matches[i].Groups[1].Success)
                            this.Execute("INSERT INTO INFORMATION_SCHEMA.FOREIGN_KEY_NAMES VALUES (@p0, @p1, @p2)", reader.GetString(0), matches.Count - 1 - i, matches[i].Groups[1].Value.Trim('[', ']'));
                    }
                }
            }
            // These INFORMATION_SCHEMA tables are copies made at Open, so tables or keys created
            // later on this connection do not appear in them, whereas the library's views always
            // show the current schema.
            this.Execute(Catalog);
        }

        private void Execute(string commandText, params object[] values)
        {
            using (var command = new SqlCeCommand(commandText, this))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }

        public void Close()
        {
            if (this.Connection != null)
                this.Connection.Close();
        }

        public void Dispose()
        {
            this.Close();
        }
    }
}
