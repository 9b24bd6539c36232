/*
 * Copies a source database (a VistaDB file, an Access or SQL Server database reached by connection
 * string, or a SQL Server CE file) into a new or existing VistaDB destination file.
 * LoadDatabaseStructure must run first: it picks a reader for the migration type, reads the source
 * structure and converts it into a destination structure, which a script file may then overlay.
 * GenerateDestinationDatabase then opens a second reader, counts rows, creates the destination,
 * and for each selected table creates it, copies its rows and adds its identities, defaults,
 * indexes and constraints. After that it adds foreign keys, views, user-defined functions and
 * stored procedures. The two structures are indexed in parallel by table position, and the abort
 * flag set by Abort is polled between steps.
 */
namespace DataMigrationWizard
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using VistaDB;
    using VistaDB.DDA;
    using VistaDB.Diagnostic;
    using VistaDB.Provider;
    using VistaDBReader;
    using VistaDBStructure;

    internal class DataMigrationEngine
    {
        /// <summary>
        /// Share of all progress units between progress-bar updates, as a percentage.
        /// </summary>
        private const int PercentLimit = 2;
        private string sourceDbFileName;
        private string sourceDbPassword;
        /// <summary>
        /// Maximum size setting handed only to the SQL Server CE reader; the other two constructors
        /// leave it at 0.
        /// </summary>
        private int sourceMaxSize;
        private string scriptFileName;
        private string sourceDbConnectionString;
        private int sourceDbCypher;
        /// <summary>
        /// When true, CreateTable stores Char, Text and VarChar columns under a type value one
        /// higher and with code page 0 instead of codePage.
        /// </summary>
        private bool useUnicode;
        /// <summary>
        /// Code page given to non-Unicode character columns in CreateTable, and only while
        /// useUnicode is false.
        /// </summary>
        private int codePage;
        /// <summary>
        /// LCID passed to DatabaseStructure.Convert; it can be replaced through DestDBLcid, but
        /// only before LoadDatabaseStructure runs.
        /// </summary>
        private int destDbLcid;
        private string destDbFileName;
        private string destDbPassword;
        /// <summary>
        /// Passed only to the Access and SQL Server readers.
        /// </summary>
        private bool removeOleHeaders;
        /// <summary>
        /// When false, CreateDatabase deletes any existing destination file first; when true, an
        /// existing file is opened and the new tables go into it.
        /// </summary>
        private bool uppendData;
        /// <summary>
        /// Only Abort writes this flag, so once set it stays set for the life of the engine and
        /// every later check sees it.
        /// </summary>
        private bool abort;
        private MigrationType migrationType;
        /// <summary>
        /// Source and destination structures list tables in the same order; a tableId in
        /// GenerateDestinationDatabase and AddRows indexes both at once.
        /// </summary>
        private DatabaseStructure sourceDbStructure;
        private DatabaseStructure destDbStructure;
        /// <summary>
        /// Reader used only by LoadDatabaseStructure; GenerateDestinationDatabase creates and
        /// closes its own local reader.
        /// </summary>
        private IMigrationDatabaseReader dbReader;
        /// <summary>
        /// Assigned only by CreateVistaDB4Reader, so it stays null for the other migration types
        /// and the Dispose calls on it are skipped.
        /// </summary>
        private IVistaDBDatabase sourceDb;
        /// <summary>
        /// Progress sink for the readers; foreign readers copy its value when created, so it must
        /// be set before they are made.
        /// </summary>
        private ThreadCallBack callBack;

        /// <summary>
        /// Source is a VistaDB file with its password; the migration type is fixed to VistaDB.
        /// </summary>
        public DataMigrationEngine(string sourceFile, string sourcePwd, int cypherType, string destFile, string destFilePwd, int codePage, bool useUnicode, bool uppendData)
        {
            this.sourceDbFileName = sourceFile;
            this.sourceDbPassword = sourcePwd;
            this.sourceMaxSize = 0;
            this.sourceDbCypher = cypherType;
            this.destDbFileName = destFile;
            this.destDbPassword = destFilePwd;
            this.codePage = codePage;
            this.useUnicode = useUnicode;
            this.uppendData = uppendData;
            this.destDbLcid = CultureInfo.CurrentCulture.LCID;   // set default LCID
            this.migrationType = MigrationType.VistaDB;
        }

        /// <summary>
        /// Constructor for all foreign database systems EXCEPT VistaDB
        /// </summary>
        public DataMigrationEngine(string connectionString, string destinationFile, string destinationPwd, int codePage, bool useUnicode, bool removeOleHeaders, MigrationType type, bool uppendData)
        {
            this.sourceDbConnectionString = connectionString;
            this.sourceMaxSize = 0;
            this.destDbFileName = destinationFile;
            this.destDbPassword = destinationPwd;
            this.codePage = codePage;
            this.useUnicode = useUnicode;
            this.removeOleHeaders = removeOleHeaders;
            this.destDbLcid = CultureInfo.CurrentCulture.LCID;   // set default LCID
            this.migrationType = type;
            this.uppendData = uppendData;
        }

        /// <summary>
        /// Constructor for SQLServerCE reader - it also contains maximum size parameters to be able to specify source password
        /// </summary>
        public DataMigrationEngine(string sourceFile, string sourcePwd, string destFile, string destFilePwd, int codePage, bool useUnicode, bool uppendData, int sourceMaxSize)
        {
            this.sourceDbFileName = sourceFile;
            this.sourceDbPassword = sourcePwd;
            this.sourceMaxSize = sourceMaxSize;
            this.destDbFileName = destFile;
            this.destDbPassword = destFilePwd;
            this.codePage = codePage;
            this.destDbLcid = CultureInfo.CurrentCulture.LCID;   // set default LCID
            this.useUnicode = useUnicode;
            this.uppendData = uppendData;
            this.migrationType = MigrationType.SqlServerCe;
        }

        /// <summary>
        /// callback - do not catch internal exceptions
        /// </summary>
        private void OperationCallback(IVistaDBOperationCallbackStatus operationCallback)
        {
            // The numeric operation code goes into the progress argument of the callback, so the
            // receiver gets an operation value there rather than a percentage.
            this.OnCallback((int)operationCallback.Operation, operationCallback.Message);
        }

        private IMigrationDatabaseReader CreateVistaDB4Reader()
        {
            // The VistaDB source is opened exclusive and read-only, so nothing else can write to
            // it while it is read. The reader leaves closing it to this class.
            this.sourceDb = VistaDBEngine.Connections.OpenDDA().OpenDatabase(this.sourceDbFileName, VistaDBDatabaseOpenMode.ExclusiveReadOnly, this.sourceDbPassword);
            // The reader gets this method rather than the callBack field's value, so each report
            // goes to whatever delegate callBack holds at that moment, including none.
            return new VistaDB4Reader(this.sourceDb, OperationCallback);
        }

        private IMigrationDatabaseReader CreateAccessReader()
        {
            // Receives the callBack value current at creation time, as do the other foreign
            // readers below.
            return new AccessDataReader.AccessReader(this.sourceDbConnectionString, this.removeOleHeaders, this.callBack);
        }

        private IMigrationDatabaseReader CreateSQLServerReader()
        {
            return new SQLDataReader.SQLReader(this.sourceDbConnectionString, this.removeOleHeaders, this.callBack);
        }

        private IMigrationDatabaseReader CreateSQLServerCEReader()
        {
            return new SqlServerCEDataReader.SqlCEReader(this.sourceDbFileName, this.sourceDbPassword, this.sourceMaxSize, this.callBack);
        }

        /// <summary>
        /// Fills both structures; GenerateDestinationDatabase depends on destDbStructure and
        /// sourceDbStructure being set by this call (or by the properties).
        /// </summary>
        public void LoadDatabaseStructure(ThreadCallBack callBack)
        {
            // Stored before the readers are made, because the foreign readers take the delegate's
            // value at construction.
            this.callBack = callBack;

            // There is no default case; an unlisted type leaves dbReader as it was, and on a first
            // call the GetDatabaseStructure call below then throws NullReferenceException.
            switch (this.migrationType)
            {
                case MigrationType.VistaDB:
                    this.dbReader = CreateVistaDB4Reader();
                    break;
                case MigrationType.Access:
                    this.dbReader = CreateAccessReader();
                    break;
                case MigrationType.SQL:
                    this.dbReader = CreateSQLServerReader();
                    break;
                case MigrationType.SqlServerCe:
                    this.dbReader = this.CreateSQLServerCEReader();
                    break;
            }

            this.sourceDbStructure = this.dbReader.GetDatabaseStructure();
            // The VistaDB source is closed, so that GenerateDestinationDatabase can open it again.
            if (this.sourceDb != null)
                this.sourceDb.Dispose();

            // Convert receives the migration type as an int together with destDbLcid, so a
            // DestDBLcid change after this point has no effect on the structure.
            this.destDbStructure = this.sourceDbStructure.Convert((int)migrationType, this.destDbLcid);
            // A non-empty destination password marks the structure encrypted, and CreateTable then
            // flags every created column as encrypted.
            this.destDbStructure.DatabaseEncrypted = !string.IsNullOrEmpty(this.destDbPassword);

            // Loaded after conversion so the script's settings overlay the converted structure;
            // ScriptFile must be set before this method is called to be used.
            if (!string.IsNullOrEmpty(this.scriptFileName))
                this.destDbStructure.Load(this.scriptFileName);
        }

        /// <summary>
        /// Drops reports silently while callBack is null, which is the case throughout
        /// GenerateDestinationDatabase.
        /// </summary>
        private void OnCallback(int progress, string text)
        {
            if (this.callBack != null)
                this.callBack(progress, text);
        }

        /// <summary>
        /// Runs the whole copy and reports through the three delegates; exceptions from the main
        /// steps are turned into messages rather than thrown, except a failure in
        /// dbReader.OpenDatabase, which runs before the try.
        /// </summary>
        public void GenerateDestinationDatabase(AddMessageDelegate addMessage, ProgressBarDelegate progressBar, ProgressStatusDelegate progressStatus)
        {
            IVistaDBDatabase destinationDb = null;
            IVistaDBTable table = null;
            // Per-table row counts, indexed like the structures. A table that is skipped or fails
            // is set to -1, and the foreign-key pass only handles entries that are 0 or more.
            var destinationRowCount = new long[this.destDbStructure == null ? 0 : this.destDbStructure.TableCount];

            // Turning the callback off here affects OnCallback, which the VistaDB reader's
            // OperationCallback goes through. The foreign readers made below receive the field's
            // value when they are created, so they get null as well.
            this.callBack = null;   // for foreign formats swith off callback because of performance

            // A fresh reader for the data pass; for VistaDB this reopens the source file that
            // LoadDatabaseStructure disposed.
            IMigrationDatabaseReader dbReader = null;
            switch (this.migrationType)
            {
                case MigrationType.VistaDB:
                    dbReader = this.CreateVistaDB4Reader();
                    break;
                case MigrationType.SQL:
                    dbReader = this.CreateSQLServerReader();
                    break;
                case MigrationType.Access:
                    dbReader = this.CreateAccessReader();
                    break;
                case MigrationType.SqlServerCe:
                    dbReader = this.CreateSQLServerCEReader();
                    break;
            }
            // totalRowCount counts rows of selected tables for the summary message; rowCount holds
            // progress units (rows plus 10 per selected table); affectedRowCount holds units done
            // so far and is advanced inside AddRows by reference.
            long totalRowCount = 0, rowCount = 0, insertedRowCount = 0, affectedRowCount = 0;
            int changedTables = 0, processedTables = 0;
            // Called before the try, so if opening fails the exception reaches the caller and the
            // finally below with CloseDatabase does not run.
            dbReader.OpenDatabase();
            DateTimeOffset startTime = DateTimeOffset.Now;
            addMessage(string.Format("Starting migration at {1}", Environment.NewLine, startTime));
            try
            {
                // Counts rows for every table, selected or not, so destinationRowCount has a value
                // for each index before creation starts.
                for (int tableId = 0, tableCountLimit = this.destDbStructure.TableCount; tableId < tableCountLimit; tableId++)
                {
                    string tableName = string.Empty;

                    // SQL Server tables are counted under FullSQLName, all other types under
                    // TableName.
                    if (migrationType == MigrationType.SQL)
                        tableName = this.sourceDbStructure[tableId].FullSQLName;
                    else
                        tableName = this.sourceDbStructure[tableId].TableName;

                    destinationRowCount[tableId] = dbReader.GetTableRowCount(tableName);

                    if (this.destDbStructure[tableId].Checked)
                    {
                        changedTables += 1;
                        totalRowCount += destinationRowCount[tableId];
                        // The extra 10 units match the 10 added to affectedRowCount after
                        // CreateTableObjects, so a finished run reaches 100 percent.
                        rowCount += destinationRowCount[tableId] + 10;
                    }
                }

                // Progress units: each selected table counts its rows plus 10 for creating its
                // objects. The step is PercentLimit (2) percent of that total, so the bar moves
                // about every fiftieth of the work. Example: 1,000 rows in two tables gives 1,020
                // units and a step of 20 rows. A total under 50 gives a step of 0, which AddRows
                // raises to 1.
                long progressStep = rowCount * PercentLimit / 100;
                destinationDb = this.CreateDatabase();
                try
                {
                    addMessage(string.Format("{0}Database {1} created.{0}", Environment.NewLine, this.destDbFileName));
                    addMessage(string.Format("There are {0} tables to create and {1} total rows of data to insert.", changedTables, totalRowCount));

                    destinationDb.Description = this.destDbStructure.Description;
                    for (int tableId = 0, tableCountLimit = this.destDbStructure.TableCount; tableId < tableCountLimit; tableId++)
                    {
                        try
                        {
                            // Unselected tables get -1 so the foreign-key loop skips them.
                            if (!this.destDbStructure[tableId].Checked)
                            {
                                addMessage(string.Format("{0}Skipping table {1} which was not selected for inclusion.", Environment.NewLine, this.destDbStructure[tableId].TableName));
                                destinationRowCount[tableId] = -1;
                                continue;
                            }
                            processedTables += 1;
                            progressStatus(string.Format("Creating table {0} / {1} : {2} ({3} rows) ...", processedTables, changedTables, this.destDbStructure[tableId].TableName, destinationRowCount[tableId]));
                            // Returning here still runs the outer finally blocks, which dispose
                            // the destination and close the reader, but no finished or failed
                            // message is written.
                            if (this.abort)
                            {
                                return;
                            }

                            // CreateTable returns null only for unchecked tables, which were
                            // filtered above; a null result is still marked -1 like a skipped
                            // table.
                            table = this.CreateTable(destinationDb, tableId);
                            if (table != null)
                            {
                                try
                                {
                                    string tableName = this.destDbStructure[tableId].TableName;
                                    addMessage(string.Format("{0}Table {1} created.", Environment.NewLine, tableName));
                                    addMessage(string.Format("Inserting {0} rows into table {1} ...", destinationRowCount[tableId], tableName));

                                    if (this.abort)
                                    {
                                        return;
                                    }
                                    // rowCount, the total of progress units, is passed as the
                                    // divisor for percentages, and progressStep as the number of
                                    // units between progress updates.
                                    long affectedRows = this.AddRows(rowCount, ref affectedRowCount, progressStep, progressBar, addMessage, dbReader, table, tableId);
                                    insertedRowCount += affectedRows;
                                    addMessage(string.Format("Inserted {0} rows.", affectedRows));

                                    addMessage(string.Format("Creating objects for table {0} ...", tableName));
                                    if (this.abort)
                                    {
                                        return;
                                    }
                                    // Identities, defaults, indexes and constraints are added only
                                    // after the rows are in, so the data load runs without them.
                                    this.CreateTableObjects(table, destinationDb, tableId, addMessage);
                                    affectedRowCount += 10;
                                    // rowCount is at least 10 once any table is selected, so the
                                    // divisor is never zero. Example: 1,020 units in total, and a
                                    // first table of 600 rows finishes at 610 units, giving 100 *
                                    // 610 / 1020 = 59 percent.
                                    progressBar((int)((100 * affectedRowCount) / rowCount));
                                }
                                finally
                                {
                                    // Closes the table on every exit from the block, including an
                                    // abort return or an exception.
                                    table.Close();
                                }
                            }
                            else
                                destinationRowCount[tableId] = -1;
                        }
                        catch (Exception ex)
                        {
                            // A failure is confined to its table: it is marked -1, reported, and
                            // the loop moves on to the next table.
                            destinationRowCount[tableId] = -1;
                            addMessage(string.Format("{0}Error while building table {1}{0}{2}", Environment.NewLine, this.destDbStructure[tableId].TableName, ex.Message));
                        }
                    }

                    addMessage(string.Format("{0}Creating foreign keys ...{0}", Environment.NewLine));

                    // Create foreign keys
                    progressStatus("Creating foreign keys ...");

                    // A second loop, run after every table exists, so a key can refer to a table
                    // that the first loop created later.
                    for (int tableId = 0, tableCountLimit = this.destDbStructure.TableCount; tableId < tableCountLimit; tableId++)
                    {
                        // Only tables actually created (count 0 or more) get foreign keys; skipped
                        // and failed ones hold -1.
                        if (destinationRowCount[tableId] >= 0)
                        {
                            if (this.abort)
                            {
                                return;
                            }
                            this.CreateForeignKeys(destinationDb, tableId, addMessage);
                        }
                    }

                    // Create views
                    if (this.destDbStructure.Views.Count > 0)
                    {
                        progressStatus("Creating views...");
                        // CreateViews returns null after an unexpected exception, which is why the
                        // result is checked for null before the failures are listed.
                        var failedViews = this.CreateViews(this.destDbStructure.Views, destinationDb, addMessage);
                        if (failedViews != null && failedViews.Length > 0)
                        {
                            addMessage(string.Format("{0}{1} view{2} could not be created due to errors:", Environment.NewLine, failedViews.Length, failedViews.Length == 1 ? string.Empty : "s"));
                            foreach (var failedView in failedViews)
                                addMessage(string.Format("Could not create view:    {0}", failedView.Name));
                        }
                    }

                    // Create user-defined functions
                    UserDefinedFunctionStructure[] failedFunctions = null;
                    // Functions are created before stored procedures, so any function that was
                    // created already exists when the procedures run.
                    if (this.destDbStructure.UdfCount > 0)
                    {
                        progressStatus("Creating user-defined functions...");
                        failedFunctions = this.CreateUserDefinedFunctions(this.destDbStructure.UserDefinedFunctions, destinationDb, addMessage);
                    }

                    // Create stored procedures
                    StoredProcedureStructure[] failedSprocs = null;
                    if (this.destDbStructure.SprocCount > 0)
                    {
                        progressStatus("Creating stored procedures...");
                        failedSprocs = this.CreateStoredProcedures(this.destDbStructure.StoredProcedures, destinationDb, addMessage);
                    }

                    // An abort here skips the failure lists as well as the finished message.
                    if (this.abort)
                    {
                        return;
                    }

                    if (failedFunctions != null && failedFunctions.Length > 0)
                    {
                        addMessage(string.Format("{0}{1} user-defined function{2} could not be created due to errors:", Environment.NewLine, failedFunctions.Length, failedFunctions.Length == 1 ? string.Empty : "s"));
                        foreach (var failedFunction in failedFunctions)
                            addMessage(string.Format("Could not create user-defined function:    {0}", failedFunction.Name));
                    }

                    if (failedSprocs != null && failedSprocs.Length > 0)
                    {
                        addMessage(string.Format("{0}{1} stored procedure{2} could not be created due to errors:", Environment.NewLine, failedSprocs.Length, failedSprocs.Length == 1 ? string.Empty : "s"));
                        foreach (var failedSproc in failedSprocs)
                            addMessage(string.Format("Could not create stored procedure:    {0}", failedSproc.Name));
                    }
                }
                finally
                {
                    // Disposing the destination closes it even when the table loop or object
                    // creation throws or returns on abort.
                    if (destinationDb != null)
                        destinationDb.Dispose();
                }

                DateTimeOffset endTime = DateTimeOffset.Now;
                TimeSpan duration = endTime - startTime;

                addMessage(string.Format("{0}Migration finished at {1} (took {2}){0}", Environment.NewLine, endTime, duration));
                progressStatus("Migration finished");
            }
            catch (Exception ex)
            {
                DateTimeOffset endTime = DateTimeOffset.Now;
                TimeSpan duration = endTime - startTime;

                addMessage(string.Format("{0}Migration failed at {1} (after {2}){0}", Environment.NewLine, endTime, duration));
                addMessage(ex.Message);
                progressStatus("Migration failed");
            }
            finally
            {
                // Runs on every exit path once the reader is open; for VistaDB this also disposes
                // the source reopened by CreateVistaDB4Reader.
                dbReader.CloseDatabase();
                if (this.sourceDb != null)
                    this.sourceDb.Dispose();
            }
        }

        /// <summary>
        /// Streams one source table into the open destination table row by row and returns how many
        /// rows were posted. affectedRowCount is the run-wide unit counter shared with
        /// GenerateDestinationDatabase, so progress carries on across tables.
        /// </summary>
        private long AddRows(long totalRowCount, ref long affectedRowCount, long rowLimit, ProgressBarDelegate progressBar, AddMessageDelegate addMessage, IMigrationDatabaseReader dbReader, IVistaDBTable table, int index)
        {
            string tableName = string.Empty;

            // A step of 0 (fewer than 50 total units) would make the modulo below divide by zero,
            // so it is raised to 1, which reports after every row.
            if (rowLimit <= 0)
                rowLimit = 1;

            // Keeps the percentage division from dividing by zero.
            if (totalRowCount <= 0)
                totalRowCount = 1;

            switch (this.migrationType)
            {
                // SQL Server and SQL Server CE tables are opened by FullSQLName, others by
                // TableName.
                case MigrationType.SQL:
                case MigrationType.SqlServerCe:
                    tableName = this.sourceDbStructure[index].FullSQLName;
                    break;
                default:
                    tableName = this.sourceDbStructure[index].TableName;
                    break;
            }

            IMigrationTableReader tableReader = dbReader.OpenTable(tableName);
            long rowsFetched = 0;

            try
            {
                object[] row;

                while (true)
                {
                    // GetRecord returns null when the table has no more rows, which ends the loop.
                    row = tableReader.GetRecord(this.destDbStructure[index]);
                    if (row == null)
                    {
                        break;
                    }

                    table.Insert();
                    // Values are written by position, so the row array must follow the created
                    // table's column order; DBNull is stored as null.
                    for (int columnId = 0, lastColumn = row.Length; columnId < lastColumn; ++columnId)
                        table.Put(columnId, (row[columnId] == DBNull.Value) ? null : row[columnId]);
                    table.Post();

                    rowsFetched += 1;
                    affectedRowCount += 1;

                    // The modulo applies to the run-wide counter, which also includes the 10 units
                    // per table, so updates fall on multiples of rowLimit overall. Abort is only
                    // checked here, so up to rowLimit - 1 more rows may be copied after Abort is
                    // called.
                    if (affectedRowCount % rowLimit == 0)
                    {
                        progressBar((int)(100 * affectedRowCount / totalRowCount));
                        if (this.abort)
                            break;
                    }
                }
                return rowsFetched;

            }
            catch (Exception ex)
            {
                // An exception stops this table's copy; it is reported, and the rows already
                // counted are returned from the final line.
                addMessage(ex.Message);
            }
            finally
            {
                // The table reader is closed whether the loop ends normally, breaks on abort, or
                // throws.
                tableReader.Close();
            }

            return rowsFetched;
        }

        /// <summary>
        /// Builds a schema from the selected columns of the destination table structure and creates
        /// the table; unchecked columns are left out entirely.
        /// </summary>
        private IVistaDBTable CreateTable(IVistaDBDatabase db, int index)
        {
            var dbTable = this.destDbStructure[index];
            // Returns null for a table not selected for migration.
            if (!dbTable.Checked)
                return null;
            IVistaDBTableSchema schema = db.NewTable(dbTable.TableName);
            schema.Description = dbTable.Description;
            // Encryption is decided once for the whole database and applied to every column below.
            bool dbEncrypted = this.destDbStructure.DatabaseEncrypted;

            for (int columnId = 0, columnCountLimit = dbTable.Columns.Count; columnId < columnCountLimit; columnId++)
            {
                ColumnStructure dbColumn = dbTable.Columns[columnId];
                if (dbColumn.Checked)
                {
                    switch (dbColumn.Type)
                    {
                        // Unicode character columns keep their type and width with code page 0.
                        case (int)VistaDBType.NChar:
                        case (int)VistaDBType.NText:
                        case (int)VistaDBType.NVarChar:
                            schema.AddColumn(dbColumn.ColumnName, (VistaDBType)dbColumn.Type, dbColumn.Width, 0);
                            break;
                        case (int)VistaDBType.Char:
                        case (int)VistaDBType.Text:
                        case (int)VistaDBType.VarChar:
                            // With useUnicode the type value is moved up by one and the code page
                            // is 0; otherwise the type is kept and codePage applies.
                            schema.AddColumn(dbColumn.ColumnName, (VistaDBType)(this.useUnicode ? dbColumn.Type + 1 : dbColumn.Type), dbColumn.Width, this.useUnicode ? 0 : this.codePage);
                            break;
                        // These two type codes are added with a width but without a code page.
                        case 25:
                        case 26:
                            schema.AddColumn(dbColumn.ColumnName, (VistaDBType)dbColumn.Type, dbColumn.Width);
                            break;
                        default:
                            // All other types are added by type alone, without width.
                            schema.AddColumn(dbColumn.ColumnName, (VistaDBType)dbColumn.Type);
                            break;
                    }
                    // Null handling, read-only, compression, caption and description come from the
                    // column structure; encryption comes from the database-wide flag.
                    schema.DefineColumnAttributes(dbColumn.ColumnName, dbColumn.AllowNull, dbColumn.ReadOnly, dbEncrypted, dbColumn.Compressed, dbColumn.Caption, dbColumn.Description);
                }
            }

            return db.CreateTable(schema, true, false);
        }

        /// <summary>
        /// Adds identities and default values, then indexes, then constraints to a table that
        /// already holds its data. Each phase reports its own summary, and a failure on one object
        /// is reported and does not stop the others.
        /// </summary>
        private void CreateTableObjects(IVistaDBTable table, IVistaDBDatabase db, int index, AddMessageDelegate addMessage)
        {
            TableStructure dbTable = this.destDbStructure[index];
            try
            {
                ColumnStructure dbColumn;
                IndexStructure dbIndex;
                ConstraintStructure dbConstraint;
                bool errorOccured = false;
                bool someObjectFound = false;
                for (int columnId = 0, columnCount = dbTable.Columns.Count; columnId < columnCount; columnId++)
                {
                    dbColumn = dbTable.Columns[columnId];
                    if (dbColumn.Checked)
                    {
                        someObjectFound = true;
                        try
                        {
                            // An identity column gets no default value even if one is set;
                            // IncrementStep is passed in its string form.
                            if (dbColumn.Identity)
                                table.CreateIdentity(dbColumn.ColumnName, dbColumn.SeedExpr, dbColumn.IncrementStep.ToString());
                            else
                                if (!(dbColumn.DefaultValue == null || dbColumn.DefaultValue == ""))
                                table.CreateDefaultValue(dbColumn.ColumnName, dbColumn.DefaultValue, dbColumn.UseDefaultInUpdate, null);
                        }
                        catch (Exception ex)
                        {
                            addMessage(ex.Message);
                            errorOccured = true;
                        }
                    }
                }

                if (errorOccured)
                    addMessage("Identities and default values created with errors.");
                else
                    if (someObjectFound)
                    addMessage("Identities and default values created successfully.");
                else
                    addMessage("No identities or default values found.");

                // Abort is checked between phases, so a phase already started runs to its end.
                if (this.abort)
                {
                    return;
                }

                // Create indexes
                errorOccured = false;
                someObjectFound = false;
                for (int i = 0, indexesCount = dbTable.Indexes.Count; i < indexesCount; i++)
                {
                    dbIndex = dbTable.Indexes[i];
                    if (dbIndex.Checked)
                    {
                        // The numbering counts every index in the list, unchecked ones included.
                        addMessage("Building index " + (i + 1) + "/" + indexesCount);
                        someObjectFound = true;
                        try
                        {
                            // Only standard indexes are created; a checked non-standard index
                            // still counts as found, so the summary can say success without
                            // anything being built.
                            if (dbIndex.StandardIndex)
                            {
                                addMessage("Building standard index " + dbIndex.IndexName);
                                table.CreateIndex(dbIndex.IndexName, dbIndex.Expression, dbIndex.PrimaryKey, dbIndex.Unique);
                            }
                        }
                        catch (Exception ex)
                        {
                            addMessage(ex.Message);
                            errorOccured = true;
                        }
                    }
                }

                if (errorOccured)
                    addMessage("Indexes created with errors.");
                else
            if (someObjectFound)
                    addMessage("Indexes created successfully.");
                else
                    addMessage("No indexes found.");

                if (this.abort)
                {
                    return;
                }

                // Create constraints
                errorOccured = false;
                someObjectFound = false;
                for (int constraintId = 0, constraintCountLimit = dbTable.Constraints.Count; constraintId < constraintCountLimit; constraintId++)
                {
                    dbConstraint = dbTable.Constraints[constraintId];
                    if (dbConstraint.Checked)
                    {
                        someObjectFound = true;
                        try
                        {
                            table.CreateConstraint(dbConstraint.ConstraintName, dbConstraint.Body, dbConstraint.Description, true, true, true);
                        }
                        catch (Exception ex)
                        {
                            addMessage(ex.Message);
                            errorOccured = true;
                        }
                    }
                }
                if (errorOccured)
                    addMessage("Constraints created with errors.");
                else
                    if (someObjectFound)
                    addMessage("Constraints created successfully.");
                else
                    addMessage("No Constraints found on original table.");
            }
            catch (Exception ex)
            {
                // Catches anything outside the per-object handlers, such as a failure reading the
                // structure lists.
                addMessage(string.Format("Unexpected error, when creating table {1}{0}{2}", Environment.NewLine, dbTable.TableName, ex.Message));
            }
        }

        /// <summary>
        /// Adds the checked foreign keys of one created table. The destination table is opened at
        /// most once, on the first checked key, so tables without checked keys are never opened.
        /// </summary>
        private void CreateForeignKeys(IVistaDBDatabase db, int index, AddMessageDelegate addMessage)
        {
            var table = this.destDbStructure[index];
            ForeignKeyStructure foreignKey;
            IVistaDBTable t = null;
            try
            {
                bool errorOccured = false;
                bool someObjectFound = false;
                for (int foreignKeyId = 0, foreignKeyCountLimit = table.ForeignKeys.Count; foreignKeyId < foreignKeyCountLimit; foreignKeyId++)
                {
                    foreignKey = table.ForeignKeys[foreignKeyId];
                    if (foreignKey.Checked)
                    {
                        someObjectFound = true;
                        try
                        {
                            if (t == null)
                            {
                                // If opening fails, t stays null and each later checked key tries
                                // to open the table again, each failure being reported on its own.
                                t = db.OpenTable(table.TableName, true, false);
                            }

                            // The update and delete rules are cast straight from the structure's
                            // values to VistaDBReferentialIntegrity.
                            t.CreateForeignKey(foreignKey.ForeignKeyName, foreignKey.ForeignKeyColumns,
                                                  foreignKey.PrimaryTable, (VistaDBReferentialIntegrity)foreignKey.UpdateRule,
                                                  (VistaDBReferentialIntegrity)foreignKey.DeleteRule, foreignKey.Description);
                        }
                        catch (Exception ex)
                        {
                            addMessage(ex.Message);
                            errorOccured = true;
                        }
                    }
                }

                // No message is written when the table has no checked foreign keys.
                if (errorOccured)
                    addMessage(string.Format("Foreign keys for table {1} created with errors.", Environment.NewLine, table.TableName));
                else
                    if (someObjectFound)

                    addMessage(string.Format("Foreign keys for table {1} created successfully.", Environment.NewLine, table.TableName));

            }
            catch (Exception ex)
            {
                addMessage(string.Format("{0}Unexpected error, when creating table {1}{0}{2}", Environment.NewLine, table.TableName, ex.Message));
            }
            finally
            {
                // Closes the table opened for the keys, whether or not they all succeeded.
                if (t != null)
                {
                    t.Close();
                }
            }
        }

        /// <summary>
        /// Runs each checked view's SQL through one connection on the open destination database and
        /// returns the views that failed. Only VistaDB errors are handled per view; any other
        /// exception stops all remaining views and returns null.
        /// </summary>
        private ViewStructure[] CreateViews(DatabaseStructure.ViewCollection views, IVistaDBDatabase db, AddMessageDelegate addMessage)
        {
            var retVal = new List<ViewStructure>();
            try
            {
                int createdViewCount = 0;
                using (var conn = new VistaDBConnection(db))
                using (var command = new VistaDBCommand(string.Empty, conn))
                {
                    conn.Open();
                    addMessage(string.Format("{0}Creating Views ...{0}", Environment.NewLine));
                    for (int viewId = 0; viewId < views.Count; viewId++ )
                    {
                        ViewStructure view = views[viewId];
                        if (!view.Checked)
                        {
                            addMessage(string.Format("Skipping view {0} which was not selected for inclusion", view.Name));
                            continue;
                        }
                        try
                        {
                            // Each view's SQL is prefixed with "set check view off; " in the same
                            // command.
                            command.CommandText = "set check view off; " + view.SqlState;
                            command.ExecuteNonQuery();
                            createdViewCount += 1;
                            addMessage(string.Format("Created view {0}", view.Name));
                        }
                        catch (VistaDBException ex)
                        {
                            addMessage(string.Format("{0}Error while creating view {1}{0}{2}", Environment.NewLine, view.Name, ex.Message));
                            // The failed view is collected for the summary in
                            // GenerateDestinationDatabase.
                            retVal.Add(view);
                        }
                    }
                    // When nothing was created but some views failed, no message is written here;
                    // the caller lists the failures.
                    if (createdViewCount > 0)
                        addMessage(string.Format("{0}{1} view{2} created successfully.", Environment.NewLine, createdViewCount, createdViewCount == 1 ? string.Empty : "s"));
                    else
                        if (retVal.Count == 0)
                            addMessage("No views were selected for inclusion in migration.");
                }
                return retVal.ToArray();
            }
            catch (Exception ex)
            {
                addMessage(string.Format("{0}Unexpected exception:  {1}: {2}", Environment.NewLine, ex.GetType().Name, ex.Message));
                addMessage(string.Format("{0}Aborting creation of further views", Environment.NewLine));
                return null;
            }
        }

        /// <summary>
        /// Creates functions in repeated rounds and returns those that still fail. Each round tries
        /// every remaining function; failures form the next round's list, and rounds continue while
        /// the last one created at least one. Example: list [A, B] where A needs B: round one
        /// creates B and fails A, round two creates A, and the empty list ends the loop.
        /// </summary>
        private UserDefinedFunctionStructure[] CreateUserDefinedFunctions(UserDefinedFunctionStructure[] functions, IVistaDBDatabase db, AddMessageDelegate addMessage)
        {
            var retVal = new List<UserDefinedFunctionStructure>();

            try
            {
                using (var conn = new VistaDBConnection(db))
                using (var command = new VistaDBCommand(string.Empty, conn))
                {
                    conn.Open();
                    int createdFunctionCount = 0;
                    bool round = true;
                    addMessage(string.Format("{0}Creating User-Defined Functions ...{0}", Environment.NewLine));
                    // Ends when the list is empty or a round created nothing, so functions that
                    // can never succeed stop the loop instead of repeating forever.
                    while (round && functions.Length > 0)
                    {
                        // Each round rebuilds the failure list from scratch, so after the loop it
                        // holds only the last round's failures.
                        retVal.Clear();
                        round = false;
                        if (this.abort)
                            return functions;
                        for (int functionId = 0, functionCountLimit = functions.Length; functionId < functionCountLimit; functionId++)
                        {
                            UserDefinedFunctionStructure function = functions[functionId];
                            // Unchecked functions are not added to the failure list, so they are
                            // dropped after the first round and never returned as failures.
                            if (!function.Checked)
                            {
                                addMessage(string.Format("Skipping UDF {0} which was not selected for inclusion", function.Name));
                                continue;
                            }
                            try
                            {
                                command.CommandText = function.SqlState;
                                command.ExecuteNonQuery();
                                createdFunctionCount += 1;
                                round = true;
                                addMessage(string.Format("Created user-defined function {0}", function.Name));
                            }
                            catch (VistaDBException ex)
                            {
                                // The error itself is not reported; the function is only queued
                                // for the next round.
                                GC.KeepAlive(ex);
                                retVal.Add(function);
                            }
                        }
                        functions = retVal.ToArray();
                    }
                    // The "none selected" message appears only when nothing was created and
                    // nothing failed in the last round.
                    if (createdFunctionCount > 0)
                        addMessage(string.Format("{0}{1} user-defined function{2} created successfully.", Environment.NewLine, createdFunctionCount, createdFunctionCount == 1 ? string.Empty : "s"));
                    else
                        if (retVal.Count == 0)
                        addMessage("No user-defined functions were selected for inclusion in migration.");
                }
                return functions;
            }
            catch (Exception ex)
            {
                // Any non-VistaDB exception ends all rounds and returns null, which the caller
                // treats as no failures to list.
                addMessage(string.Format("{0}Unexpected exception:  {1}: {2}", Environment.NewLine, ex.GetType().Name, ex.Message));
                addMessage(string.Format("{0}Aborting creation of further user-defined functions", Environment.NewLine));
                return null;
            }
        }

        /// <summary>
        /// Same rounds as for user-defined functions: each round runs every remaining checked
        /// procedure, failures are retried while the previous round created at least one, and the
        /// procedures still failing are returned. Example: [P1, P2, P3] with P1 calling P3: round
        /// one creates P2 and P3, round two creates P1.
        /// </summary>
        private StoredProcedureStructure[] CreateStoredProcedures(StoredProcedureStructure[] sprocs, IVistaDBDatabase db, AddMessageDelegate addMessage)
        {
            var retVal = new List<StoredProcedureStructure>();
            try
            {
                using (var conn = new VistaDBConnection(db))
                using (var command = new VistaDBCommand(string.Empty, conn))
                {
                    conn.Open();
                    int createdSprocCount = 0;
                    bool round = true;
                    addMessage(string.Format("{0}Creating Stored Procedures ...{0}", Environment.NewLine));
                    while (round && sprocs.Length > 0)
                    {
                        retVal.Clear();
                        round = false;
                        // On abort the pending procedures are returned without further rounds.
                        if (this.abort)
                            return sprocs;
                        for (int sprocId = 0, functionCountLimit = sprocs.Length; sprocId < functionCountLimit; sprocId++)
                        {
                            var sproc = sprocs[sprocId];
                            if (!sproc.Checked)
                            {
                                addMessage(string.Format("Skipping sproc {0} which was not selected for inclusion", sproc.Name));
                                continue;
                            }
                            try
                            {
                                command.CommandText = sproc.SqlState;
                                command.ExecuteNonQuery();
                                createdSprocCount += 1;
                                round = true;
                                addMessage(string.Format("Created stored procedure {0}", sproc.Name));
                            }
                            catch (VistaDBException ex)
                            {
                                // Only the failed procedure is kept for retry; its error message
                                // is not reported.
                                GC.KeepAlive(ex);
                                retVal.Add(sproc);
                            }
                        }
                        sprocs = retVal.ToArray();
                    }
                    if (createdSprocCount > 0)
                        addMessage(string.Format("{0}{1} stored procedure{2} created successfully.", Environment.NewLine, createdSprocCount, createdSprocCount == 1 ? string.Empty : "s"));
                    else
                        if (retVal.Count == 0)
                        addMessage("No stored procedures were selected for inclusion in migration.");
                }
                // Returns an empty array when every checked procedure was created.
                return sprocs;
            }
            catch (Exception ex)
            {
                // A non-VistaDB exception returns null and skips all remaining procedures.
                addMessage(string.Format("{0}Unexpected exception:  {1}: {2}", Environment.NewLine, ex.GetType().Name, ex.Message));
                addMessage(string.Format("{0}Aborting creation of further stored procedures", Environment.NewLine));
                return null;
            }
        }


        /// <summary>
        /// Creates the destination directory if needed, removes the old file unless appending, then
        /// opens the file if it still exists or creates a new one with the structure's cluster
        /// size, LCID and case sensitivity.
        /// </summary>
        private IVistaDBDatabase CreateDatabase()
        {
            IVistaDBDDA dda = VistaDBEngine.Connections.OpenDDA();

            var directoryForDatabase = Path.GetDirectoryName(this.destDbFileName);

            // create directory if not exist
            if (!string.IsNullOrEmpty(directoryForDatabase) && Directory.Exists(directoryForDatabase) == false)
                Directory.CreateDirectory(directoryForDatabase);

            // File.Delete does not fail for a missing file, so a first run without append needs no
            // existence check.
            if (!this.uppendData)
                File.Delete(this.destDbFileName);

            // With appending and an existing file, the file is opened exclusive read-write with
            // the destination password; otherwise a new database is created.
            return File.Exists(this.destDbFileName)
                ? dda.OpenDatabase(this.destDbFileName, VistaDBDatabaseOpenMode.ExclusiveReadWrite, this.destDbPassword)
                : dda.CreateDatabase(this.destDbFileName, true, this.destDbPassword, this.destDbStructure.ClusterSize, this.destDbStructure.LCID, this.destDbStructure.CaseSensitive);
        }

        /// <summary>
        /// Asks a running migration to stop at its next check
        /// </summary>
        public void Abort()
        {
            // GenerateDestinationDatabase, AddRows, CreateTableObjects and the function and
            // procedure rounds read this flag; a running view or single row insert is not
            // interrupted.
            this.abort = true;
        }

        /// <summary>
        /// Replacing this structure must keep its table order matching the destination structure,
        /// since both are indexed by the same tableId.
        /// </summary>
        internal DatabaseStructure SourceDbStructure
        {
            get { return this.sourceDbStructure; }
            set { this.sourceDbStructure = value; }
        }

        /// <summary>
        /// The Checked flags on tables, columns, indexes, constraints, keys, views, functions and
        /// procedures in this structure decide what GenerateDestinationDatabase creates.
        /// </summary>
        internal DatabaseStructure DestinationDbStructure
        {
            get { return this.destDbStructure; }
            set { this.destDbStructure = value; }
        }

        /// <summary>
        /// Read only by LoadDatabaseStructure, which loads the script over the converted
        /// destination structure when this is non-empty.
        /// </summary>
        public string ScriptFile
        {
            get { return this.scriptFileName; }
            set { this.scriptFileName = value; }
        }

        /// <summary>
        /// Defaults to the current culture's LCID and reaches the destination only through the
        /// Convert call in LoadDatabaseStructure.
        /// </summary>
        internal int DestDBLcid
        {
            get { return this.destDbLcid; }
            set { this.destDbLcid = value; }
        }
    }
}
