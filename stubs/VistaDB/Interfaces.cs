// Stand-in for the database engine's direct data access interfaces: only the members the wizard calls.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VistaDB.DDA
{
    public delegate void OperationCallbackDelegate(IVistaDBOperationCallbackStatus status);

    public interface IVistaDBOperationCallbackStatus
    {
        int Operation { get; }

        string Message { get; }
    }

    public interface IVistaDBDDA
    {
        IVistaDBDatabase CreateDatabase(string fileName, bool stayOpen, string password, int pageSize, int lcid, bool caseSensitive);

        IVistaDBDatabase OpenDatabase(string fileName, VistaDBDatabaseOpenMode mode, string password);
    }

    public interface IVistaDBDatabase : IDisposable
    {
        bool IsClosed { get; }

        CultureInfo Culture { get; }

        bool CaseSensitive { get; }

        int PageSize { get; }

        string Description { get; set; }

        IEnumerable<string> GetTableNames();

        IVistaDBTableSchema TableSchema(string tableName);

        IVistaDBTableSchema NewTable(string tableName);

        IVistaDBTable CreateTable(IVistaDBTableSchema schema, bool exclusive, bool readOnly);

        IVistaDBTable OpenTable(string tableName, bool exclusive, bool readOnly);
    }

    public interface IVistaDBTableSchema
    {
        string Description { get; set; }

        int ColumnCount { get; }

        IVistaDBColumnAttributes this[int index] { get; }

        VistaDBInformationCollection<IVistaDBIdentityInformation> Identities { get; }

        VistaDBInformationCollection<IVistaDBDefaultValueInformation> DefaultValues { get; }

        VistaDBInformationCollection<IVistaDBIndexInformation> Indexes { get; }

        VistaDBInformationCollection<IVistaDBConstraintInformation> Constraints { get; }

        VistaDBInformationCollection<IVistaDBRelationshipInformation> ForeignKeys { get; }

        void AddColumn(string name, VistaDBType type);

        void AddColumn(string name, VistaDBType type, int maxLength);

        void AddColumn(string name, VistaDBType type, int maxLength, int codePage);

        void DefineColumnAttributes(string name, bool allowNull, bool readOnly, bool encrypted, bool compressed, string caption, string description);
    }

    public interface IVistaDBTable : IDisposable
    {
        long RowCount { get; }

        bool EOF { get; }

        void First();

        void Next();

        object Get(int columnIndex);

        void Insert();

        void Put(int columnIndex, object value);

        void Post();

        void Close();

        void CreateIdentity(string columnName, string seedValue, string stepExpression);

        void CreateDefaultValue(string columnName, string expression, bool useInUpdate, string description);

        void CreateIndex(string name, string keyExpression, bool primary, bool unique);

        void CreateConstraint(string name, string expression, string description, bool insertion, bool update, bool delete);

        void CreateForeignKey(string name, string foreignKey, string primaryTable, VistaDBReferentialIntegrity updateIntegrity, VistaDBReferentialIntegrity deleteIntegrity, string description);
    }

    public interface IVistaDBColumnAttributes
    {
        string Name { get; }

        string Caption { get; }

        VistaDBType Type { get; }

        int MaxLength { get; }

        int CodePage { get; }

        bool AllowNull { get; }

        bool ReadOnly { get; }

        bool Encrypted { get; }

        string Description { get; }
    }

    public interface IVistaDBIdentityInformation
    {
        string SeedValue { get; }

        string StepExpression { get; }
    }

    public interface IVistaDBDefaultValueInformation
    {
        string Expression { get; }

        string Description { get; }

        bool UseInUpdate { get; }
    }

    public interface IVistaDBKeyColumn
    {
        int RowIndex { get; }

        bool Descending { get; }
    }

    public interface IVistaDBIndexInformation
    {
        string Name { get; }

        string KeyExpression { get; }

        IVistaDBKeyColumn[] KeyStructure { get; }

        bool Primary { get; }

        bool Unique { get; }

        bool FullTextSearch { get; }

        bool FKConstraint { get; }
    }

    public interface IVistaDBConstraintInformation
    {
        string Name { get; }

        string Expression { get; }

        string Description { get; }

        bool AffectsInsertion { get; }

        bool AffectsUpdate { get; }

        bool AffectsDelete { get; }
    }

    public interface IVistaDBRelationshipInformation
    {
        string Name { get; }

        string ForeignTable { get; }

        /// <summary>
        /// The foreign key columns, separated by ';'
        /// </summary>
        string ForeignKey { get; }

        string PrimaryTable { get; }

        string Description { get; }

        VistaDBReferentialIntegrity UpdateIntegrity { get; }

        VistaDBReferentialIntegrity DeleteIntegrity { get; }
    }
}
