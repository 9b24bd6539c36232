using System.Text;
using System.Xml;

namespace VistaDBStructure
{
	/// <summary>
	/// VistaDBEngine.VistaDB StoredProcedure data structure helper class
	/// </summary>
	public class StoredProcedureStructure
	{

		#region Member Variables

		private string schemaName = null;
		private string procedureName = null;
		private string sqlStatement = null;
		private string description = null;
		private bool usesAnsiNulls = false;
		private bool usesQuotedIdentifiers = false;
		private bool check = false;
		private bool compatible = false;

		#endregion

		#region Constructor

		/// <summary>
		/// StoredProcedureStructure Constructor
		/// </summary>
		/// <param name="schemaName">StoredProcedure owner name</param>
		/// <param name="procedureName">StoredProcedure object's name</param>
		/// <param name="sqlState">sql syntax</param>
		/// <param name="description">extended information</param>
		/// <param name="usesAnsiNulls">are used AnsiNulls</param>
		/// <param name="usesQuotedIdentifiers">are used QuotedIdentifiers</param>
		public StoredProcedureStructure(string schemaName, string procedureName, string sqlState, string description, 
			bool usesAnsiNulls, bool usesQuotedIdentifiers)
		{
			this.schemaName = schemaName;
			this.procedureName = procedureName;
			this.sqlStatement = sqlState;
			this.description = description;
			this.usesAnsiNulls = usesAnsiNulls;
			this.usesQuotedIdentifiers = usesQuotedIdentifiers;
			// Only objects with both ANSI_NULLS and QUOTED_IDENTIFIER on start selected and marked
			// compatible. If either is off, the object starts unchecked.
			this.check = usesAnsiNulls && usesQuotedIdentifiers;
			this.compatible = usesAnsiNulls && usesQuotedIdentifiers;
		}

		#endregion

		/// <summary>
		/// Convert StoredProcedure to compatible SQL Syntax
		/// </summary>
		/// <param name="migrationType">migration type mode</param>
		/// <returns>pass conversion object</returns>
		public StoredProcedureStructure Convert(int migrationType)
		{
			// The copy is built through the constructor, so Checked and Compatible are recomputed
			// from the two flags rather than copied from this object.
			return new StoredProcedureStructure(schemaName, TableStructure.ConvertTblName(procedureName),
				migrationType == 2 ? ParseToSqlSyntax() : sqlStatement, description, usesAnsiNulls, usesQuotedIdentifiers);
		}

		/// <summary>
		/// Prepare SQL Script for StoredProcedure object
		/// </summary>
		/// <returns>StoredProcedure object's SQL T-SQL Syntax</returns>
		private string ParseToSqlSyntax()
		{
			// Example: name P1 and description d give "CREATE PROCEDURE [P1] DESCRIPTION [d]",
			// then "AS" on its own line, then the body. The header uses the name before
			// ConvertTblName is applied.
			StringBuilder sb = new StringBuilder("CREATE PROCEDURE [");
			sb.Append(this.procedureName);
			sb.Append("] ");
			if (!string.IsNullOrEmpty(this.description))
			{
				sb.Append("DESCRIPTION ");
				sb.Append("[" + this.description + "]");
			}
			sb.Append("\r\nAS\r\n");
			sb.Append(this.sqlStatement);
			// The wrapped text also replaces this object's own statement.
			this.sqlStatement = sb.ToString();
			return sqlStatement;
		}

		/// <summary>
		/// Save StoredProcedure object to XmlFile
		/// </summary>
		/// <param name="xmlDoc">Xml File Document</param>
		/// <param name="xmlNode">Xml File Node</param>
		public void Save(XmlDocument xmlDoc, XmlNode xmlNode)
		{
			XmlAttribute xmlAttr;
			xmlAttr = xmlDoc.CreateAttribute("schemaName");
			xmlAttr.Value = this.schemaName;
			xmlNode.Attributes.SetNamedItem(xmlAttr);
			xmlAttr = xmlDoc.CreateAttribute("name");
			xmlAttr.Value = this.procedureName;
			xmlNode.Attributes.SetNamedItem(xmlAttr);
			if (this.description != null)
			{	
				xmlAttr = xmlDoc.CreateAttribute("description");
				xmlAttr.Value = this.description;
				xmlNode.Attributes.SetNamedItem(xmlAttr);
			}
			// Both flags are written only when false. Load reads a missing attribute as true, so
			// the round trip keeps them.
			if (!this.usesAnsiNulls)
			{	
				xmlAttr = xmlDoc.CreateAttribute("ansiNulls");
				xmlAttr.Value = "false";
				xmlNode.Attributes.SetNamedItem(xmlAttr);
			}
			if (!this.usesQuotedIdentifiers)
			{	
				xmlAttr = xmlDoc.CreateAttribute("quotedIdentifiers");
				xmlAttr.Value = "false";
				xmlNode.Attributes.SetNamedItem(xmlAttr);
			}
			// Compatible is not saved, and Load leaves it unchanged.
			xmlAttr = xmlDoc.CreateAttribute("checked");
			xmlAttr.Value = check.ToString();
			xmlNode.Attributes.SetNamedItem(xmlAttr);
			xmlAttr = xmlDoc.CreateAttribute("sql");
			xmlAttr.Value = this.sqlStatement;
			xmlNode.Attributes.SetNamedItem(xmlAttr);
		}
		
		/// <summary>
		/// Load StoredProcedure structure from XmlFile object
		/// </summary>
		/// <param name="xmlNode">Xml File Node</param>
		/// <returns>XML File correctness status</returns>
		public bool Load(XmlNode xmlNode)
		{
			if (xmlNode == null)
				return false;
			XmlAttributeCollection col = xmlNode.Attributes;
			if (col == null)
				return false;
			// schemaName, name and checked must be present, or reading Value throws. bool.Parse
			// throws on any text other than true or false, in any case.
			schemaName = col["schemaName"].Value;
			procedureName = col["name"].Value;
			XmlAttribute description = col["description"];
			this.description = description == null ? null : description.Value;
			XmlAttribute usesAnsiNulls = col["ansiNulls"];
			this.usesAnsiNulls = usesAnsiNulls == null || bool.Parse(usesAnsiNulls.Value);
			XmlAttribute usesQuotedIdentifiers = col["quotedIdentifiers"];
			this.usesQuotedIdentifiers = usesQuotedIdentifiers == null || bool.Parse(usesQuotedIdentifiers.Value);
			check = bool.Parse(col["checked"].Value);
			XmlAttribute sql = col["sql"];
			// Returns false only for an unusable node or a checked item with no SQL, since an
			// unchecked item needs no statement. A missing sql attribute keeps the previous
			// statement.
			if (sql == null) 
				return !check;
			sqlStatement = sql.Value;
			return !string.IsNullOrEmpty(sqlStatement) || !check;
		}

		/// <summary>
		/// Prepare sql script statement
		/// </summary>
		/// <returns>sql statement</returns>
		public string GenerateSqlScript()
		{
			// A null statement yields just ";".
			StringBuilder sb = new StringBuilder(sqlStatement);
			sb.Append(';');
			return sb.ToString();
		}

		#region Properties

		/// <summary>
		/// StoredProcedure Name
		/// </summary>
		public string Name
		{
			get { return procedureName; }
			set { procedureName = value; }
		}

		/// <summary>
		/// Get/Set sql execute statement for StoredProcedure 
		/// </summary>
		public string SqlState
		{
			get { return sqlStatement; }
			set { sqlStatement = value; }
		}

		/// <summary>
		/// Get/Set extended information
		/// </summary>
		public string Description
		{
			get { return description; }
			set { description = value; }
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
		/// Get/Set conversion's compatible status
		/// </summary>
		public bool Compatible
		{
			get { return compatible; }
			set { compatible = value; }
		}
		
		#endregion
	}
}
