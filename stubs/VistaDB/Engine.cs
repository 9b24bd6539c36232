// Stand-in for the database engine: a database is a file in this stand-in's own format (a serialized
// object graph), read when it is opened and written when it is disposed after a change. Both open
// modes are exclusive: a file that is open is refused to a second open until it is disposed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using VistaDB.Diagnostic;

namespace VistaDB.DDA
{
    public static class VistaDBEngine
    {
        public static class Connections
        {
            public static IVistaDBDDA OpenDDA()
            {
                return new DirectDataAccess();
            }
        }
    }

    /// <summary>
    /// Named informations of a table, enumerated in the order they were made
    /// </summary>
    [Serializable]
    public class VistaDBInformationCollection<T> : IEnumerable<T> where T : class
    {
        private readonly Dictionary<string, T> items = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);

        public int Count => this.items.Count;

        public ICollection<T> Values => this.items.Values;

        /// <summary>
        /// The information of that name, or null when there is none
        /// </summary>
        public T this[string name]
        {
            get
            {
                T item;
                this.items.TryGetValue(name, out item);
                return item;
            }
        }

        internal void Add(string name, T item)
        {
            if (this.items.ContainsKey(name))
                throw new VistaDBException(name + " exists already");
            this.items.Add(name, item);
        }

        public IEnumerator<T> GetEnumerator() => this.items.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    internal class DirectDataAccess : IVistaDBDDA
    {
        public IVistaDBDatabase CreateDatabase(string fileName, bool stayOpen, string password, int pageSize, int lcid, bool caseSensitive)
        {
            return new Database(fileName, password, pageSize, lcid, caseSensitive);
        }

        public IVistaDBDatabase OpenDatabase(string fileName, VistaDBDatabaseOpenMode mode, string password)
        {
            Database db;
            using (FileStream stream = File.OpenRead(fileName))
                db = (Database)new BinaryFormatter().Deserialize(stream);
            db.Open(fileName, mode == VistaDBDatabaseOpenMode.ExclusiveReadOnly, password);
            return db;
        }
    }

    [Serializable]
    internal class Database : IVistaDBDatabase
    {
        private static readonly Regex CreateStatement = new Regex(
            @"^\s*(?:set\s+check\s+view\s+off\s*;\s*)?(CREATE\s+(VIEW|FUNCTION|PROCEDURE)\s+(?:(?:\[[^\]]*\]|\w+)\.)?(?:\[([^\]]+)\]|(\w+))[\s\S]*)$",
            RegexOptions.IgnoreCase);

        private static readonly HashSet<string> OpenFiles = new HashSet<string>();

        private readonly List<TableSchema> tables = new List<TableSchema>();
        // Views, functions and procedures: kind, name and statement.
        private readonly List<string[]> objects = new List<string[]>();
        private readonly string password;
        private readonly int pageSize;
        private readonly int lcid;
        private readonly bool caseSensitive;
        private string description;
        [NonSerialized]
        private string fileName;
        [NonSerialized]
        private bool readOnly;
        [NonSerialized]
        private bool changed;
        [NonSerialized]
        private bool closed;
        [NonSerialized]
        private bool opened;

        internal Database(string fileName, string password, int pageSize, int lcid, bool caseSensitive)
        {
            this.fileName = fileName;
            this.password = password;
            this.pageSize = pageSize;
            this.lcid = lcid;
            this.caseSensitive = caseSensitive;
            this.changed = true;
        }

        internal void Open(string fileName, bool readOnly, string password)
        {
            if ((password ?? string.Empty) != (this.password ?? string.Empty))
                throw new VistaDBException("Invalid password for database " + fileName);
            lock (OpenFiles)
            {
                if (!OpenFiles.Add(Path.GetFullPath(fileName)))
                    throw new VistaDBException("Database " + fileName + " is open exclusively");
            }
            this.fileName = fileName;
            this.readOnly = readOnly;
            this.opened = true;
        }

        internal void Change()
        {
            if (this.readOnly)
                throw new VistaDBException("Database " + this.fileName + " is open read-only");
            this.changed = true;
        }

        public bool IsClosed => this.closed;

        public CultureInfo Culture => CultureInfo.GetCultureInfo(this.lcid);

        public bool CaseSensitive => this.caseSensitive;

        public int PageSize => this.pageSize;

        public string Description
        {
            get { return this.description; }
            set
            {
                this.Change();
                this.description = value;
            }
        }

        public IEnumerable<string> GetTableNames() => this.tables.ConvertAll(table => table.Name);

        internal TableSchema FindTable(string tableName)
        {
            return this.tables.Find(table => string.Equals(table.Name, tableName, StringComparison.OrdinalIgnoreCase));
        }

        public IVistaDBTableSchema TableSchema(string tableName)
        {
            TableSchema schema = this.FindTable(tableName);
            if (schema == null)
                throw new VistaDBException("Table " + tableName + " does not exist");
            return schema;
        }

        public IVistaDBTableSchema NewTable(string tableName) => new TableSchema(tableName);

        public IVistaDBTable CreateTable(IVistaDBTableSchema schema, bool exclusive, bool readOnly)
        {
            TableSchema tableSchema = (TableSchema)schema;
            if (this.FindTable(tableSchema.Name) != null)
                throw new VistaDBException("Table " + tableSchema.Name + " exists already");
            this.Change();
            this.tables.Add(tableSchema);
            return new Table(this, tableSchema, readOnly);
        }

        public IVistaDBTable OpenTable(string tableName, bool exclusive, bool readOnly)
        {
            return new Table(this, (TableSchema)this.TableSchema(tableName), readOnly || this.readOnly);
        }

        /// <summary>
        /// Runs a CREATE VIEW (optionally after "set check view off;"), CREATE FUNCTION or CREATE
        /// PROCEDURE statement: the statement is kept under the object's name.
        /// </summary>
        internal void Execute(string commandText)
        {
            // Only the statement's outline is matched; the body is stored unchecked and never
            // compiled, whereas the library parses the SQL and rejects errors.
            Match match = CreateStatement.Match(commandText ?? string.Empty);
            if (!match.Success)
                throw new VistaDBException("Statement not supported: " + commandText);
            this.Change();
            string name = match.Groups[3].Success ? match.Groups[3].Value : match.Groups[4].Value;
            this.objects.Add(new[] { match.Groups[2].Value.ToUpperInvariant(), name, match.Groups[1].Value });
        }

        /// <summary>
        /// One name and statement a view
        /// </summary>
        internal IEnumerable<string[]> GetViews()
        {
            return this.objects.FindAll(item => item[0] == "VIEW").ConvertAll(item => new[] { item[1], item[2] });
        }

        public void Dispose()
        {
            if (this.changed && !this.closed)
            {
                using (FileStream stream = File.Create(this.fileName))
                    new BinaryFormatter().Serialize(stream, this);
            }
            if (this.opened && !this.closed)
            {
                lock (OpenFiles)
                    OpenFiles.Remove(Path.GetFullPath(this.fileName));
            }
            this.closed = true;
        }
    }

    [Serializable]
    internal class TableSchema : IVistaDBTableSchema
    {
        private readonly List<Column> columns = new List<Column>();

        internal TableSchema(string name)
        {
            this.Name = name;
        }

        internal string Name { get; }

        internal List<object[]> Rows { get; } = new List<object[]>();

        public string Description { get; set; }

        public int ColumnCount => this.columns.Count;

        public IVistaDBColumnAttributes this[int index] => this.columns[index];

        public VistaDBInformationCollection<IVistaDBIdentityInformation> Identities { get; } = new VistaDBInformationCollection<IVistaDBIdentityInformation>();

        public VistaDBInformationCollection<IVistaDBDefaultValueInformation> DefaultValues { get; } = new VistaDBInformationCollection<IVistaDBDefaultValueInformation>();

        public VistaDBInformationCollection<IVistaDBIndexInformation> Indexes { get; } = new VistaDBInformationCollection<IVistaDBIndexInformation>();

        public VistaDBInformationCollection<IVistaDBConstraintInformation> Constraints { get; } = new VistaDBInformationCollection<IVistaDBConstraintInformation>();

        public VistaDBInformationCollection<IVistaDBRelationshipInformation> ForeignKeys { get; } = new VistaDBInformationCollection<IVistaDBRelationshipInformation>();

        public void AddColumn(string name, VistaDBType type) => this.AddColumn(name, type, 0, 0);

        public void AddColumn(string name, VistaDBType type, int maxLength) => this.AddColumn(name, type, maxLength, 0);

        public void AddColumn(string name, VistaDBType type, int maxLength, int codePage)
        {
            this.columns.Add(new Column { Name = name, Type = type, MaxLength = maxLength, CodePage = codePage, AllowNull = true });
        }

        /// <summary>
        /// Unlike the library, which records the compressed attribute, this stub ignores the
        /// compressed argument, and Column has no place to keep it.
        /// </summary>
        public void DefineColumnAttributes(string name, bool allowNull, bool readOnly, bool encrypted, bool compressed, string caption, string description)
        {
            Column column = this.columns[this.IndexOf(name)];
            column.AllowNull = allowNull;
            column.ReadOnly = readOnly;
            column.Encrypted = encrypted;
            column.Caption = caption;
            column.Description = description;
        }

        /// <summary>
        /// Position of a column; an unknown column is refused
        /// </summary>
        internal int IndexOf(string name)
        {
            int index = this.columns.FindIndex(column => string.Equals(column.Name, name, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                throw new VistaDBException("Column " + name + " does not exist in table " + this.Name);
            return index;
        }

        /// <summary>
        /// Column names of a list such as "[A] DESC ,[B]" or "[A],[B]"
        /// </summary>
        internal static string[] SplitColumns(string columnList)
        {
            return Array.ConvertAll(columnList.Split(','), item => item.Trim());
        }

        internal static string ColumnName(string item)
        {
            return item.Trim().TrimStart('[').TrimEnd(']');
        }
    }

    internal class Table : IVistaDBTable
    {
        private static readonly Regex DescendingKey = new Regex(@"\s+DESC$", RegexOptions.IgnoreCase);
        private readonly Database db;
        private readonly TableSchema schema;
        private readonly bool readOnly;
        private int position;
        private object[] buffer;

        internal Table(Database db, TableSchema schema, bool readOnly)
        {
            this.db = db;
            this.schema = schema;
            this.readOnly = readOnly;
        }

        private void Change()
        {
            if (this.readOnly)
                throw new VistaDBException("Table " + this.schema.Name + " is open read-only");
            this.db.Change();
        }

        public long RowCount => this.schema.Rows.Count;

        public bool EOF => this.position >= this.schema.Rows.Count;

        public void First() => this.position = 0;

        public void Next() => this.position++;

        public object Get(int columnIndex) => this.schema.Rows[this.position][columnIndex];

        public void Insert()
        {
            this.Change();
            this.buffer = new object[this.schema.ColumnCount];
        }

        public void Put(int columnIndex, object value)
        {
            if (columnIndex < 0 || columnIndex >= this.buffer.Length)
                throw new VistaDBException("Column " + columnIndex + " does not exist in table " + this.schema.Name);
            this.buffer[columnIndex] = value;
        }

        /// <summary>
        /// Stores the buffer as it stands: no identity or default values are filled and no nulls,
        /// constraints or foreign keys are checked, all of which the library does on insert.
        /// </summary>
        public void Post()
        {
            this.schema.Rows.Add(this.buffer);
            this.buffer = null;
        }

        /// <summary>
        /// Does nothing in this stub, so the table can still be read after Close; the library's
        /// Close releases the table.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose() => this.Close();

        public void CreateIdentity(string columnName, string seedValue, string stepExpression)
        {
            this.schema.IndexOf(columnName);
            this.Change();
            this.schema.Identities.Add(columnName, new Identity { SeedValue = seedValue, StepExpression = stepExpression });
        }

        public void CreateDefaultValue(string columnName, string expression, bool useInUpdate, string description)
        {
            this.schema.IndexOf(columnName);
            this.Change();
            this.schema.DefaultValues.Add(columnName, new DefaultValue { Expression = expression, UseInUpdate = useInUpdate, Description = description });
        }

        public void CreateIndex(string name, string keyExpression, bool primary, bool unique)
        {
            IVistaDBKeyColumn[] keyStructure = Array.ConvertAll(TableSchema.SplitColumns(keyExpression), item => (IVistaDBKeyColumn)new KeyColumn
            {
                Descending = DescendingKey.IsMatch(item),
                RowIndex = this.schema.IndexOf(TableSchema.ColumnName(DescendingKey.Replace(item, string.Empty)))
            });
            this.Change();
            this.schema.Indexes.Add(name, new Index { Name = name, KeyExpression = keyExpression, KeyStructure = keyStructure, Primary = primary, Unique = unique || primary });
        }

        public void CreateConstraint(string name, string expression, string description, bool insertion, bool update, bool delete)
        {
            this.Change();
            this.schema.Constraints.Add(name, new Constraint { Name = name, Expression = expression, Description = description, AffectsInsertion = insertion, AffectsUpdate = update, AffectsDelete = delete });
        }

        public void CreateForeignKey(string name, string foreignKey, string primaryTable, VistaDBReferentialIntegrity updateIntegrity, VistaDBReferentialIntegrity deleteIntegrity, string description)
        {
            if (this.db.FindTable(primaryTable) == null)
                throw new VistaDBException("Foreign key " + name + " refers to table " + primaryTable + " that does not exist");
            string[] columns = Array.ConvertAll(TableSchema.SplitColumns(foreignKey), TableSchema.ColumnName);
            Array.ForEach(columns, column => this.schema.IndexOf(column));
            this.Change();
            this.schema.ForeignKeys.Add(name, new Relationship
            {
                Name = name,
                ForeignTable = this.schema.Name,
                ForeignKey = string.Join(";", columns),
                PrimaryTable = primaryTable,
                Description = description,
                UpdateIntegrity = updateIntegrity,
                DeleteIntegrity = deleteIntegrity
            });
        }
    }

    [Serializable]
    internal class Column : IVistaDBColumnAttributes
    {
        public string Name { get; set; }

        public string Caption { get; set; }

        public VistaDBType Type { get; set; }

        public int MaxLength { get; set; }

        public int CodePage { get; set; }

        public bool AllowNull { get; set; }

        public bool ReadOnly { get; set; }

        public bool Encrypted { get; set; }

        public string Description { get; set; }
    }

    [Serializable]
    internal class Identity : IVistaDBIdentityInformation
    {
        public string SeedValue { get; set; }

        public string StepExpression { get; set; }
    }

    [Serializable]
    internal class DefaultValue : IVistaDBDefaultValueInformation
    {
        public string Expression { get; set; }

        public string Description { get; set; }

        public bool UseInUpdate { get; set; }
    }

    [Serializable]
    internal class KeyColumn : IVistaDBKeyColumn
    {
        public int RowIndex { get; set; }

        public bool Descending { get; set; }
    }

    [Serializable]
    internal class Index : IVistaDBIndexInformation
    {
        public string Name { get; set; }

        public string KeyExpression { get; set; }

        public IVistaDBKeyColumn[] KeyStructure { get; set; }

        public bool Primary { get; set; }

        public bool Unique { get; set; }

        // Only standard indexes are made through this stand-in.
        public bool FullTextSearch => false;

        public bool FKConstraint => false;
    }

    [Serializable]
    internal class Constraint : IVistaDBConstraintInformation
    {
        public string Name { get; set; }

        public string Expression { get; set; }

        public string Description { get; set; }

        public bool AffectsInsertion { get; set; }

        public bool AffectsUpdate { get; set; }

        public bool AffectsDelete { get; set; }
    }

    [Serializable]
    internal class Relationship : IVistaDBRelationshipInformation
    {
        public string Name { get; set; }

        public string ForeignTable { get; set; }

        public string ForeignKey { get; set; }

        public string PrimaryTable { get; set; }

        public string Description { get; set; }

        public VistaDBReferentialIntegrity UpdateIntegrity { get; set; }

        public VistaDBReferentialIntegrity DeleteIntegrity { get; set; }
    }
}
