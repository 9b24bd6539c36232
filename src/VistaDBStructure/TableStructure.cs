using System;
using System.Collections.Generic;

namespace VistaDBStructure
{
	/// <summary>
	/// VistaDBEngine.VistaDB Table data structure helper class
	/// </summary>
	public class TableStructure
	{

		#region Member Variables

		private ColumnStructure[] columns = null;
		private IndexStructure[] indexes = null;
		private ForeignKeyStructure[] foreignKeys = null;
		private ConstraintStructure[] constraints = null;
		private string tableName = null;
		private string fullSQLName = null;
		private string description = null;
		private bool check = true;

		#endregion

		#region Constructor

		/// <summary>
		/// TableStructure Constructor
		/// </summary>
		/// <param name="columns">table columns</param>
		/// <param name="indexes">table indexes</param>
		/// <param name="foreignKeys">table foreign keys</param>
		/// <param name="constraints">table constraints</param>
		/// <param name="tableName">Table name</param>
		/// <param name="description">extended information</param>
		public TableStructure(ColumnStructure[] columns, IndexStructure[] indexes, ForeignKeyStructure[] foreignKeys,
			ConstraintStructure[] constraints, string tableName, string description)
		{
			this.columns = columns;
			this.indexes = indexes;
			this.foreignKeys = foreignKeys;
			this.constraints = constraints;
			this.tableName = tableName;
			this.fullSQLName = "[" + tableName + "]";
			this.description = description;
		}

		#endregion

		/// <summary>
		/// Convert a source name to one the destination holds inside the [ ] of its statements
		/// </summary>
		/// <param name="name">source object name</param>
		/// <returns>destination object name</returns>
		public static string ConvertTblName(string name)
		{
			// A bracket would end or open the quoted name early, so each becomes an underscore.
			return name.Replace('[', '_').Replace(']', '_');
		}

		/// <summary>
		/// Destination copy of the table, under its converted name
		/// </summary>
		internal TableStructure Convert()
		{
			return new TableStructure(Array.ConvertAll(columns, column => column.Copy()),
				Array.ConvertAll(indexes, index => index.Copy()),
				Array.ConvertAll(foreignKeys, foreignKey => foreignKey.Convert()),
				Array.ConvertAll(constraints, constraint => constraint.Copy()),
				ConvertTblName(tableName), description);
		}

		#region Properties

		/// <summary>
		/// Table Name
		/// </summary>
		public string TableName
		{
			get { return tableName; }
		}

		/// <summary>
		/// Get/Set the name a foreign reader opens the table by, e.g. "[schema].[name]"
		/// </summary>
		public string FullSQLName
		{
			get { return fullSQLName; }
			set { fullSQLName = value; }
		}

		/// <summary>
		/// Extended information
		/// </summary>
		public string Description
		{
			get { return description; }
		}

		/// <summary>
		/// Get/Set checked state
		/// </summary>
		public bool Checked
		{
			get { return check; }
			set { check = value; }
		}

		/// <summary>
		/// Table columns in table order
		/// </summary>
		public IList<ColumnStructure> Columns
		{
			get { return columns; }
		}

		/// <summary>
		/// Table indexes
		/// </summary>
		public IList<IndexStructure> Indexes
		{
			get { return indexes; }
		}

		/// <summary>
		/// Table constraints
		/// </summary>
		public IList<ConstraintStructure> Constraints
		{
			get { return constraints; }
		}

		/// <summary>
		/// Table foreign keys
		/// </summary>
		public IList<ForeignKeyStructure> ForeignKeys
		{
			get { return foreignKeys; }
		}

		#endregion
	}
}
