namespace VistaDBStructure
{
	/// <summary>
	/// Reads a source database for the migration
	/// </summary>
	public interface IMigrationDatabaseReader
	{
		/// <summary>
		/// Reads the structure of the whole source database
		/// </summary>
		DatabaseStructure GetDatabaseStructure();

		void OpenDatabase();

		void CloseDatabase();

		/// <summary>
		/// Opens a source table to read its rows
		/// </summary>
		IMigrationTableReader OpenTable(string tableName);

		long GetTableRowCount(string tableName);
	}
}
