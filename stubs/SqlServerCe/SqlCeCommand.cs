// Stand-in for System.Data.SqlServerCe's SqlCeCommand and SqlCeParameterCollection, run by SQLite.
namespace System.Data.SqlServerCe
{
    using System.Data.Common;
    using Mono.Data.Sqlite;

    /// <summary>
    /// A statement on an open SqlCeConnection; values go in as @ parameters.
    /// </summary>
    public class SqlCeCommand : IDisposable
    {
        private SqliteCommand command;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            this.command = new SqliteCommand(commandText, connection.Connection);
            this.Parameters = new SqlCeParameterCollection(this.command.Parameters);
        }

        public SqlCeParameterCollection Parameters { get; private set; }

        public DbDataReader ExecuteReader()
        {
            return SqlCeException.Run(() => this.command.ExecuteReader());
        }

        public object ExecuteScalar()
        {
            return SqlCeException.Run(() => this.command.ExecuteScalar());
        }

        public int ExecuteNonQuery()
        {
            return SqlCeException.Run(() => this.command.ExecuteNonQuery());
        }

        public void Dispose()
        {
            this.command.Dispose();
        }
    }

    /// <summary>
    /// The parameters of a SqlCeCommand.
    /// </summary>
    public class SqlCeParameterCollection
    {
        private SqliteParameterCollection parameters;

        internal SqlCeParameterCollection(SqliteParameterCollection parameters)
        {
            this.parameters = parameters;
        }

        /// <summary>
        /// Returns nothing in this stub, while the library's AddWithValue returns the
        /// SqlCeParameter it adds.
        /// </summary>
        public void AddWithValue(string parameterName, object value)
        {
            this.parameters.AddWithValue(parameterName, value);
        }
    }
}
