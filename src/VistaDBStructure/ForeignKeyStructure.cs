namespace VistaDBStructure
{
	/// <summary>
	/// VistaDBEngine.VistaDB Foreign Key data structure helper class
	/// </summary>
	public class ForeignKeyStructure
	{

		#region Member Variables

		private string foreignKeyName = null;
		private string primaryTable = null;
		private string foreignColumns = null;
		private string description = null;
		private int updateRule = 0;
		private int deleteRule = 0;
		private bool check = true;

		#endregion

		#region Constructor

		/// <summary>
		/// ForeignKeyStructure Constructor
		/// </summary>
		/// <param name="foreignKeyName">Foreign key name</param>
		/// <param name="primaryTable">referenced table</param>
		/// <param name="foreignTable">table holding the foreign key</param>
		/// <param name="primaryColumns">referenced columns, e.g. "[A],[B]"</param>
		/// <param name="foreignColumns">foreign key columns, e.g. "[A],[B]"</param>
		/// <param name="description">extended information</param>
		/// <param name="updateRule">referential integrity on update</param>
		/// <param name="deleteRule">referential integrity on delete</param>
		public ForeignKeyStructure(string foreignKeyName, string primaryTable, string foreignTable, string primaryColumns,
			string foreignColumns, string description, int updateRule, int deleteRule)
		{
			// The foreign table and the referenced columns are not kept: the key is created on its
			// own table against the primary key of the referenced one.
			this.foreignKeyName = foreignKeyName;
			this.primaryTable = primaryTable;
			this.foreignColumns = foreignColumns;
			this.description = description;
			this.updateRule = updateRule;
			this.deleteRule = deleteRule;
		}

		#endregion

		/// <summary>
		/// Copy that refers to the referenced table by its converted name
		/// </summary>
		internal ForeignKeyStructure Convert()
		{
			ForeignKeyStructure foreignKey = (ForeignKeyStructure)this.MemberwiseClone();
			foreignKey.primaryTable = TableStructure.ConvertTblName(primaryTable);
			return foreignKey;
		}

		#region Properties

		/// <summary>
		/// Foreign key Name
		/// </summary>
		public string ForeignKeyName
		{
			get { return foreignKeyName; }
		}

		/// <summary>
		/// Foreign key columns
		/// </summary>
		public string ForeignKeyColumns
		{
			get { return foreignColumns; }
		}

		/// <summary>
		/// Referenced table
		/// </summary>
		public string PrimaryTable
		{
			get { return primaryTable; }
		}

		/// <summary>
		/// Referential integrity on update
		/// </summary>
		public int UpdateRule
		{
			get { return updateRule; }
		}

		/// <summary>
		/// Referential integrity on delete
		/// </summary>
		public int DeleteRule
		{
			get { return deleteRule; }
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

		#endregion
	}
}
