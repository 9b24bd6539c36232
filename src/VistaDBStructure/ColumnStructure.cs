namespace VistaDBStructure
{
	/// <summary>
	/// VistaDBEngine.VistaDB Column data structure helper class
	/// </summary>
	public class ColumnStructure
	{

		#region Member Variables

		private string columnName = null;
		private string caption = null;
		private int type = 0;
		private int width = 0;
		private bool identity = false;
		private string seedExpression = null;
		private string incrementStep = null;
		private string defaultValue = null;
		private bool useDefaultInUpdate = false;
		private bool allowNull = true;
		private string description = null;
		private bool readOnly = false;
		private bool compressed = false;
		private bool check = true;

		#endregion

		#region Constructor

		/// <summary>
		/// ColumnStructure Constructor
		/// </summary>
		/// <param name="columnName">Column name</param>
		/// <param name="caption">Column caption</param>
		/// <param name="type">VistaDBType of the column</param>
		/// <param name="width">maximum length</param>
		/// <param name="codePage">source code page</param>
		/// <param name="identity">column is an identity</param>
		/// <param name="seedExpression">identity seed</param>
		/// <param name="incrementStep">identity step</param>
		/// <param name="defaultValue">default value expression</param>
		/// <param name="defaultDescription">default value description</param>
		/// <param name="useDefaultInUpdate">default value used in update</param>
		/// <param name="allowNull">column is nullable</param>
		/// <param name="description">extended information</param>
		/// <param name="readOnly">column is read only</param>
		/// <param name="defaultInInsert">default value used in insert</param>
		/// <param name="encrypted">column is encrypted</param>
		/// <param name="compressed">column is compressed</param>
		public ColumnStructure(string columnName, string caption, int type, int width, int codePage,
			bool identity, string seedExpression, string incrementStep, string defaultValue, string defaultDescription,
			bool useDefaultInUpdate, bool allowNull, string description, bool readOnly, bool defaultInInsert,
			bool encrypted, bool compressed)
		{
			// The code page, default description, insert flag and encryption are not kept: the
			// migration takes them from its own settings.
			this.columnName = columnName;
			this.caption = caption;
			this.type = type;
			this.width = width;
			this.identity = identity;
			this.seedExpression = seedExpression;
			this.incrementStep = incrementStep;
			this.defaultValue = defaultValue;
			this.useDefaultInUpdate = useDefaultInUpdate;
			this.allowNull = allowNull;
			this.description = description;
			this.readOnly = readOnly;
			this.compressed = compressed;
		}

		#endregion

		internal ColumnStructure Copy()
		{
			return (ColumnStructure)this.MemberwiseClone();
		}

		#region Properties

		/// <summary>
		/// Column Name
		/// </summary>
		public string ColumnName
		{
			get { return columnName; }
		}

		/// <summary>
		/// Column caption
		/// </summary>
		public string Caption
		{
			get { return caption; }
		}

		/// <summary>
		/// VistaDBType of the column
		/// </summary>
		public int Type
		{
			get { return type; }
		}

		/// <summary>
		/// Maximum length
		/// </summary>
		public int Width
		{
			get { return width; }
		}

		/// <summary>
		/// Column is an identity
		/// </summary>
		public bool Identity
		{
			get { return identity; }
		}

		/// <summary>
		/// Identity seed
		/// </summary>
		public string SeedExpr
		{
			get { return seedExpression; }
		}

		/// <summary>
		/// Identity step
		/// </summary>
		public string IncrementStep
		{
			get { return incrementStep; }
		}

		/// <summary>
		/// Default value expression
		/// </summary>
		public string DefaultValue
		{
			get { return defaultValue; }
		}

		/// <summary>
		/// Default value used in update
		/// </summary>
		public bool UseDefaultInUpdate
		{
			get { return useDefaultInUpdate; }
		}

		/// <summary>
		/// Column is nullable
		/// </summary>
		public bool AllowNull
		{
			get { return allowNull; }
		}

		/// <summary>
		/// Extended information
		/// </summary>
		public string Description
		{
			get { return description; }
		}

		/// <summary>
		/// Column is read only
		/// </summary>
		public bool ReadOnly
		{
			get { return readOnly; }
		}

		/// <summary>
		/// Column is compressed
		/// </summary>
		public bool Compressed
		{
			get { return compressed; }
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
