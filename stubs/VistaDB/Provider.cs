// Stand-in for the database engine's ADO.NET provider: it takes exactly the statements the wizard sends.
using System;
using System.Data;
using System.Text.RegularExpressions;
using VistaDB.DDA;
using VistaDB.Diagnostic;

namespace VistaDB.Provider
{
    public class VistaDBConnection : IDisposable
    {
        public VistaDBConnection(IVistaDBDatabase database)
        {
            this.Database = (Database)database;
        }

        internal Database Database { get; }

        public void Open()
        {
        }

        public void Dispose()
        {
        }
    }

    public class VistaDBCommand : IDisposable
    {
        private readonly VistaDBConnection connection;

        public VistaDBCommand(string commandText, VistaDBConnection connection)
        {
            this.CommandText = commandText;
            this.connection = connection;
        }

        public string CommandText { get; set; }

        /// <summary>
        /// Runs CREATE VIEW, CREATE FUNCTION or CREATE PROCEDURE; any other text is refused
        /// </summary>
        public int ExecuteNonQuery()
        {
            this.connection.Database.Execute(this.CommandText);
            return -1;
        }

        public void Dispose()
        {
        }
    }

    public class VistaDBDataAdapter : IDisposable
    {
        private static readonly Regex GetViews = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+GetViews\(\s*\)\s*;?\s*$", RegexOptions.IgnoreCase);
        private readonly string selectCommandText;
        private readonly VistaDBConnection connection;

        public VistaDBDataAdapter(string selectCommandText, VistaDBConnection connection)
        {
            this.selectCommandText = selectCommandText;
            this.connection = connection;
        }

        /// <summary>
        /// Fills the table from "SELECT * FROM GetViews()": one row a view, its name and its statement
        /// </summary>
        public int Fill(DataTable dataTable)
        {
            if (!GetViews.IsMatch(this.selectCommandText))
                throw new VistaDBException("Query not supported: " + this.selectCommandText);
            dataTable.Columns.Add("VIEW_NAME");
            dataTable.Columns.Add("VIEW_DEFINITION");
            foreach (string[] view in this.connection.Database.GetViews())
                dataTable.Rows.Add(view);
            return dataTable.Rows.Count;
        }

        public void Dispose()
        {
        }
    }
}
