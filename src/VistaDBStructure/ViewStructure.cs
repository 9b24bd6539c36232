using System.Text;

namespace VistaDBStructure
{
	/// <summary>
	/// VistaDBEngine.VistaDB View data structure helper class
	/// </summary>
	public class ViewStructure
	{

		#region Member Variables

		private string viewName = null;
		private string sqlStatement = null;
		private string description = null;
		private bool check = true;

		#endregion

		#region Constructor

		/// <summary>
		/// ViewStructure Constructor
		/// </summary>
		/// <param name="viewName">View object's name</param>
		/// <param name="sqlState">sql syntax</param>
		/// <param name="description">extended information</param>
		public ViewStructure(string viewName, string sqlState, string description)
		{
			this.viewName = viewName;
			this.sqlStatement = sqlState;
			this.description = description;
		}

		#endregion

		/// <summary>
		/// Convert View to compatible SQL Syntax
		/// </summary>
		/// <param name="migrationType">migration type mode</param>
		/// <returns>pass conversion object</returns>
		public ViewStructure Convert(int migrationType)
		{
			return new ViewStructure(TableStructure.ConvertTblName(viewName),
				migrationType == 2 ? ParseToSqlSyntax() : sqlStatement, description);
		}

		/// <summary>
		/// Prepare SQL Script for a saved Access query
		/// </summary>
		/// <returns>View object's SQL T-SQL Syntax</returns>
		private string ParseToSqlSyntax()
		{
			// Example: name V1 and description d give "CREATE VIEW [V1] DESCRIPTION [d]", then
			// "AS" on its own line, then the query.
			StringBuilder sb = new StringBuilder("CREATE VIEW [");
			sb.Append(TableStructure.ConvertTblName(this.viewName));
			sb.Append("] ");
			if (!string.IsNullOrEmpty(this.description))
			{
				sb.Append("DESCRIPTION ");
				sb.Append("[" + this.description + "]");
			}
			sb.Append("\r\nAS\r\n");
			sb.Append(this.sqlStatement);
			return sb.ToString();
		}

		#region Properties

		/// <summary>
		/// View Name
		/// </summary>
		public string Name
		{
			get { return viewName; }
		}

		/// <summary>
		/// Get sql statement that creates the View
		/// </summary>
		public string SqlState
		{
			get { return sqlStatement; }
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
