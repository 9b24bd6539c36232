// Stand-in for System.Data.SqlServerCe's SqlCeException: carries SQLite's errors.
namespace System.Data.SqlServerCe
{
    using System.Data.Common;
    using Mono.Data.Sqlite;

    /// <summary>
    /// An error of the database file or of a statement.
    /// </summary>
    public class SqlCeException : DbException
    {
        public SqlCeException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Runs an SQLite call, turning its errors into SqlCeException.
        /// </summary>
        internal static T Run<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (SqliteException ex)
            {
                throw new SqlCeException(ex.Message, ex);
            }
        }
    }
}
