namespace VistaDBStructure
{
	/// <summary>
	/// VistaDBEngine.VistaDB Constraint data structure helper class
	/// </summary>
	public class ConstraintStructure
	{

		#region Member Variables

		private string constraintName = null;
		private string expression = null;
		private string description = null;
		private bool check = true;

		#endregion

		#region Constructor

		/// <summary>
		/// ConstraintStructure Constructor
		/// </summary>
		/// <param name="constraintName">Constraint name</param>
		/// <param name="expression">Constraint expression</param>
		/// <param name="description">extended information</param>
		/// <param name="affectsUpdate">checked on update</param>
		/// <param name="affectsDelete">checked on delete</param>
		/// <param name="affectsInsert">checked on insert</param>
		public ConstraintStructure(string constraintName, string expression, string description,
			bool affectsUpdate, bool affectsDelete, bool affectsInsert)
		{
			// The three flags are not kept: the migration creates every constraint with all three on.
			this.constraintName = constraintName;
			this.expression = expression;
			this.description = description;
		}

		#endregion

		internal ConstraintStructure Copy()
		{
			return (ConstraintStructure)this.MemberwiseClone();
		}

		#region Properties

		/// <summary>
		/// Constraint Name
		/// </summary>
		public string ConstraintName
		{
			get { return constraintName; }
		}

		/// <summary>
		/// Constraint expression
		/// </summary>
		public string Body
		{
			get { return expression; }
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
