/*
 * Reads the schema of an already opened VistaDB database into DatabaseStructure objects for
 * migration, and creates per-table readers over the same database. GetDatabaseStructure reads the
 * database-level settings and then builds one TableStructure per table name through
 * GetTableSchema. GetTableSchema in turn asks helpers to map columns, indexes, constraints and
 * foreign keys. View definitions are read last, through a SQL query on a connection over the same
 * database object. The caller owns the database: it must be open at construction, OpenDatabase and
 * CloseDatabase do nothing, and each public entry point checks again that it is still open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using VistaDB.DDA;
using VistaDB.Diagnostic;
using VistaDB.Provider;
using VistaDBStructure;

namespace VistaDBReader
{
    /// <summary>
    /// Adapts an IVistaDBDatabase to IMigrationDatabaseReader, so every method reads through the
    /// one database handle held in db.
    /// </summary>
    public class VistaDB4Reader : IMigrationDatabaseReader
    {
        /// <summary>
        /// Shared by all methods and never opened or closed by this class, so its lifetime is up to
        /// the caller.
        /// </summary>
        private IVistaDBDatabase db;
        private OperationCallbackDelegate callback;
        /// <summary>
        /// Chains to the main constructor with a null callback.
        /// </summary>
        public VistaDB4Reader(IVistaDBDatabase db)
            : this(db, null)
        {
        }

        public VistaDB4Reader(IVistaDBDatabase db, OperationCallbackDelegate callback)
        {
            // Construction fails with ArgumentNullException when the database is missing or
            // already closed.
            if (db == null || db.IsClosed)
            {
                throw new ArgumentNullException("Database can't be null and should be opened");
            }
            this.db = db;
            this.callback = callback;
        }
        /// <summary>
        /// Returns database structure
        /// </summary>
        /// <returns></returns>
        public DatabaseStructure GetDatabaseStructure()
        {
            try
            {
                // Checked again because the caller may close the database after this reader was
                // built.
                if (db == null || db.IsClosed)
                { 
                    throw new ArgumentNullException("Database can't be null reference and should be opened"); 
                }

                ArrayList tableNames;
                TableStructure[] tblStructures = null;
                ViewStructure[] viewStructures = null;

                // These settings are read up front and only used for the DatabaseStructure built
                // at the end.
                int dbLocale = db.Culture.LCID;
                bool dbCaseSensitive = db.CaseSensitive;
                string dbDescription = db.Description;
                int dbPageSize = db.PageSize;

                // Get all table names
                tableNames = new ArrayList(new List<string>(db.GetTableNames()));

                // Slot i holds the schema of the table at position i in tableNames, so both share
                // the same order and count.
                tblStructures = new TableStructure[tableNames.Count];
                for (int i = 0, cnt = tableNames.Count; i < cnt; i++)
                {
                    tblStructures[i] = GetTableSchema(tableNames[i].ToString());
                }

                // CloseDatabase does nothing, so the database stays open for the view query that
                // follows; that query needs an open database.
                CloseDatabase();

                viewStructures = GetViewStructure();

                return new DatabaseStructure(tblStructures, viewStructures, dbLocale, dbCaseSensitive, dbDescription, dbPageSize);
            }
            catch (VistaDBException ex)
            {
                throw ex;
            }
        }

        public void OpenDatabase()
        {
            // skip this method, db already opened 
        }

        public void CloseDatabase()
        {
            // skip this method, db should be opened by user higher stack function
        }

        public IMigrationTableReader OpenTable(string tblName)
        {
            try
            {
                if (db == null || db.IsClosed)
                {
                    throw new ArgumentNullException("Database can't be null reference and should be opened");
                }

                // Each call creates a new VistaDB4TableReader bound to the shared database.
                return new VistaDB4TableReader(db, tblName);
            }
            catch (VistaDBException ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Returns views structures
        /// </summary>
        /// <returns></returns>
        private ViewStructure[] GetViewStructure()
        {
            // Stays null only if the query throws; with zero views it becomes an empty array.
            ViewStructure[] retStrs = null;

            // The connection wraps the existing database object, so no separate file or connection
            // string is needed.
            using (VistaDBConnection conn = new VistaDBConnection(db))
            {
                using (VistaDBDataAdapter adp = new VistaDBDataAdapter("SELECT * FROM GetViews()", conn))
                {
                    using (DataTable dt = new DataTable())
                    {
                        adp.Fill(dt);
                        // Sized to the result rows so that each view fills exactly one slot.
                        retStrs = new ViewStructure[dt.Rows.Count];

                        int counter = 0;
                        foreach (DataRow row in dt.Rows)
                        { 
                            // Values are read by position, taking the first result column as the
                            // name and the second as the definition; the description is always
                            // empty.
                            retStrs[counter] = new ViewStructure(row[0].ToString(), row[1].ToString(), string.Empty);
                            counter++;
                        }
                    }
                }
            }
            return retStrs;
        }

        public long GetTableRowCount(string tblName)
        {
            // The table handle is disposed by the using block as soon as RowCount has been read.
            using (IVistaDBTable table = db.OpenTable(tblName, true, true))
            {
                return table.RowCount;
            }
        }

        private TableStructure GetTableSchema(string tblName)
        {
            // The same schema object feeds the columns, indexes, constraints and foreign keys
            // below.
            IVistaDBTableSchema schema = db.TableSchema(tblName);

            int colCnt = schema.ColumnCount;
            ColumnStructure[] colsStructures = new ColumnStructure[colCnt];
            ArrayList tableColumnNames = new ArrayList();

            // get column schemas
            for (int i = 0; i < colCnt; i++)
            {
                string colName = schema[i].Name;
                // Names are stored in ordinal order, so an index key column's RowIndex can later
                // be mapped back to its name in GetIndexStructure.
                tableColumnNames.Add(colName);

                // Both lookups are by column name and may yield null when the column has no
                // identity or default; GetColumnStructure handles that.
                IVistaDBIdentityInformation identInfo = schema.Identities[colName];
                IVistaDBDefaultValueInformation defaultInfo = schema.DefaultValues[colName];

                colsStructures[i] = GetColumnStructure(schema[i], identInfo, defaultInfo);
            }

            // get indexes schema
            int fkCount = 0;
            // The first pass counts the foreign-key constraint indexes so the array can be sized
            // exactly, e.g. 5 indexes with 2 FK ones give an array of 3.
            foreach (IVistaDBIndexInformation info in schema.Indexes)
            {
                if (info.FKConstraint)
                {
                    fkCount++;
                }
            }
            IndexStructure[] indStructures = new IndexStructure[schema.Indexes.Count - fkCount];
            
            // since we use key structure instead of expression, so this is required function
            int indCount=0;
            // The second pass must use the same FKConstraint filter as the count above; otherwise
            // indCount would run past or short of the array.
            foreach(IVistaDBIndexInformation idxInfo in schema.Indexes.Values)
            {
                if(!idxInfo.FKConstraint)
                {
                    indStructures[indCount] = GetIndexStructure(idxInfo, tableColumnNames);
                    indCount++;
                }
            }

            // get constrainst schema
            ConstraintStructure[] constStructures = new ConstraintStructure[schema.Constraints.Count];

            indCount = 0;
            // Constraints map one to one, so the array size equals the constraint count.
            foreach (IVistaDBConstraintInformation constInfo in schema.Constraints.Values)
            {
                constStructures[indCount] = GetConstrintStructure(constInfo);
                indCount++;
            }

            // get foreign keys schema
            ForeignKeyStructure[] fkStructures = new ForeignKeyStructure[schema.ForeignKeys.Count];
            indCount = 0;
            foreach (IVistaDBRelationshipInformation fkInfo in schema.ForeignKeys.Values)
            {
                IVistaDBIndexInformation pkInfo=null;
                // The referenced table's own schema is loaded to find its primary key, because the
                // relationship supplies only the foreign-side columns.
                IVistaDBTableSchema pTableSchema = db.TableSchema(fkInfo.PrimaryTable);

                StringBuilder pTableColumns = new StringBuilder();

                // The first primary index found is taken and the search stops.
                foreach(IVistaDBIndexInformation idxInfo in pTableSchema.Indexes)
                {
                    if(idxInfo.Primary)
                    {
                        pkInfo = idxInfo;
                        break;
                    }
                }

                // The referenced table must have a primary index; with none, pkInfo stays null and
                // this loop throws.
                foreach (IVistaDBKeyColumn col in pkInfo.KeyStructure)
                {
                    pTableColumns.Append('[');
                    // RowIndex is the column ordinal within the referenced table, so a two-column
                    // key builds "[Id],[Code],".
                    pTableColumns.Append(pTableSchema[col.RowIndex].Name);
                    pTableColumns.Append(']');
                    pTableColumns.Append(',');
                }
                // Drops the trailing comma, e.g. "[Id],[Code]," becomes "[Id],[Code]".
                pTableColumns.Remove(pTableColumns.Length - 1, 1);

                fkStructures[indCount] = GetFKStructure(fkInfo, pTableColumns.ToString());
                indCount++;
            }

            return new TableStructure(colsStructures, indStructures, fkStructures, constStructures, tblName, schema.Description);
        }

        // Returns foreign key structure
        private ForeignKeyStructure GetFKStructure(IVistaDBRelationshipInformation fkInfo, string pTblColumns)
        {
            string col = fkInfo.ForeignKey;
            // ForeignKey holds the foreign-side column names separated by semicolons, e.g.
            // "CustId;Region" yields "[CustId],[Region]".
            string[] arrColumns = col.Split(new char[]{';'});
            
            StringBuilder sb = new StringBuilder();
            foreach(string column in arrColumns)
            {
                sb.Append('[');
                sb.Append(column);
                sb.Append(']');
                sb.Append(',');
            }
            // Each column adds at least three characters ("[]," for an empty name), so the
            // trailing comma is trimmed, e.g. "[CustId]," becomes "[CustId]".
            if(sb.Length>2)
            {
                sb.Remove(sb.Length-1,1);
            }
            col = sb.ToString();

            // The primary columns come from the referenced table's primary index, and the foreign
            // columns from the relationship itself; the integrity rules are stored as their
            // integer enum values.
            return new ForeignKeyStructure(fkInfo.Name,          // foreign key name
                                        fkInfo.PrimaryTable,     // primary table
                                        fkInfo.ForeignTable,     // foreign table
                                        pTblColumns,             // primary table column
                                        col,                     // foreign table column
                                        fkInfo.Description,      // description
                                        (int)fkInfo.UpdateIntegrity,  // update cascade
                                        (int)fkInfo.DeleteIntegrity); // delete cascade
        }
        // Returns constraint structure
        private ConstraintStructure GetConstrintStructure(IVistaDBConstraintInformation constrInfo)
        {
            // All constraint fields are passed through unchanged.
            return new ConstraintStructure(constrInfo.Name,            // constraint name
                                        constrInfo.Expression,      // constraint expression or column name
                                        constrInfo.Description,     // constraint description
                                        constrInfo.AffectsUpdate,   // affects update
                                        constrInfo.AffectsDelete,   // affects delete
                                        constrInfo.AffectsInsertion); // affects insert
        }
        /// <summary>
        /// Returns index structure
        /// </summary>
        /// <param name="idxInfo"></param>
        /// <param name="columns"></param>
        /// <returns></returns>
        private IndexStructure GetIndexStructure(IVistaDBIndexInformation idxInfo, ArrayList columns)
        {
            StringBuilder sb = new StringBuilder();
            // Each key column is written as "[Name] ", plus "DESC " when descending, then a comma;
            // Name ascending and Date descending give "[Name] ,[Date] DESC ,".
            foreach (IVistaDBKeyColumn keyCol in idxInfo.KeyStructure)
            {
                sb.Append('[');
                // Relies on columns being in ordinal order, as built in GetTableSchema.
                sb.Append(columns[keyCol.RowIndex].ToString());
                sb.Append(']');
                sb.Append(' ');
                if (keyCol.Descending)
                {
                    sb.Append("DESC");
                    sb.Append(' ');
                }
                sb.Append(',');
            }
            // Removes the final " ," pair, so the example above ends as "[Name] ,[Date] DESC".
            sb.Remove(sb.Length - 2, 2);

            // The key-structure flag is fixed to true so the column list, not only the expression,
            // describes the index; description is empty and hidden is false.
            return new IndexStructure(  idxInfo.Name,               // index name
                                        true,                       // key structure
                                        idxInfo.KeyExpression,      // key expression
                                        sb.ToString(),              // key structure columns
                                        string.Empty,               // index description
                                        idxInfo.Unique,             // unique index
                                        idxInfo.Primary,            // primary index
                                        false,                      // hidden index
                                        idxInfo.FullTextSearch,     // full text index
                                        idxInfo.FKConstraint);      // FK Constraint
        }


        /// <summary>
        /// Returns columns structure
        /// </summary>
        /// <param name="colInfo"></param>
        /// <param name="identInfo"></param>
        /// <param name="defaultInfo"></param>
        /// <returns></returns>
        private ColumnStructure GetColumnStructure(IVistaDBColumnAttributes colInfo, IVistaDBIdentityInformation identInfo, IVistaDBDefaultValueInformation defaultInfo)
        {
            bool identity = false;
            string defaultValue = null;
            string defaultDescription = null;
            bool defaultUseInUpdate = false;
            string identSeed = null;
            string identStep = null;

            // Identity takes precedence: when a column has identity info, any default value info
            // for it is ignored.
            if (identInfo != null)
            {
                identity = true;
                // When getting a column as a type of "IDENTITY"
                identStep = identInfo.StepExpression;
                identSeed = identInfo.SeedValue;
            }
            else if(defaultInfo!=null)
            {
                defaultValue = defaultInfo.Expression;
                defaultDescription = defaultInfo.Description;
                defaultUseInUpdate = defaultInfo.UseInUpdate;
            }

            // The column type is stored as its integer enum value; the insert-default flag and the
            // compressed flag are always false.
            return new ColumnStructure ( colInfo.Name, 
                                colInfo.Caption,
                                (int)colInfo.Type, 
                                colInfo.MaxLength, 
                                colInfo.CodePage, 
                                identity, 
                                identSeed, 
                                identStep, 
                                defaultValue, 
                                defaultDescription, 
                                defaultUseInUpdate, 
                                colInfo.AllowNull,  // nullable
                                colInfo.Description, 
                                colInfo.ReadOnly, 
                                false,  // default used in insert
                                colInfo.Encrypted, 
                                false); // compressed
        }
    }
}
