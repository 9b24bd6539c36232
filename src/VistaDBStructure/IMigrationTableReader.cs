namespace VistaDBStructure
{
	/// <summary>
	/// Reads the rows of one source table
	/// </summary>
	public interface IMigrationTableReader
	{
		/// <summary>
		/// Reads the next row
		/// </summary>
		/// <param name="table">destination table structure</param>
		/// <returns>the values of the table's checked columns in column order, or null after the last row</returns>
		object[] GetRecord(TableStructure table);

		void Close();
	}
}
