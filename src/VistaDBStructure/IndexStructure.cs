namespace VistaDBStructure
{
	/// <summary>
	/// VistaDBEngine.VistaDB Index data structure helper class
	/// </summary>
	public class IndexStructure
	{

		#region Member Variables

		private string indexName = null;
		private string expression = null;
		private bool unique = false;
		private bool primary = false;
		private bool fullText = false;
		private bool check = true;

		#endregion

		#region Constructor

		/// <summary>
		/// IndexStructure Constructor
		/// </summary>
		/// <param name="indexName">Index name</param>
		/// <param name="keyStructure">index is stored by key structure</param>
		/// <param name="keyExpression">key expression</param>
		/// <param name="keyStructureColumns">key structure columns, e.g. "[A] DESC ,[B]"</param>
		/// <param name="description">extended information</param>
		/// <param name="unique">unique index</param>
		/// <param name="primary">primary key index</param>
		/// <param name="hidden">hidden index</param>
		/// <param name="fullText">full text index</param>
		/// <param name="fkConstraint">index of a foreign key constraint</param>
		public IndexStructure(string indexName, bool keyStructure, string keyExpression, string keyStructureColumns,
			string description, bool unique, bool primary, bool hidden, bool fullText, bool fkConstraint)
		{
			this.indexName = indexName;
			// An index stored by key structure is rebuilt from its column list.
			this.expression = keyStructure ? keyStructureColumns : keyExpression;
			this.unique = unique;
			this.primary = primary;
			this.fullText = fullText;
		}

		#endregion

		internal IndexStructure Copy()
		{
			return (IndexStructure)this.MemberwiseClone();
		}

		#region Properties

		/// <summary>
		/// Index Name
		/// </summary>
		public string IndexName
		{
			get { return indexName; }
		}

		/// <summary>
		/// Index expression the destination index is created from
		/// </summary>
		public string Expression
		{
			get { return expression; }
		}

		/// <summary>
		/// Primary key index
		/// </summary>
		public bool PrimaryKey
		{
			get { return primary; }
		}

		/// <summary>
		/// Unique index
		/// </summary>
		public bool Unique
		{
			get { return unique; }
		}

		/// <summary>
		/// False for a full text index
		/// </summary>
		public bool StandardIndex
		{
			get { return !fullText; }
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
