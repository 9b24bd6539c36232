using System.Text;
using System.Xml;

namespace VistaDBStructure
{
	/// <summary>
	/// VistaDBEngine.VistaDB UserDefinedFunction data structure helper class
	/// </summary>
	public class UserDefinedFunctionStructure
	{

		#region Member Variables

		private string schemaName = null;
		private string functionName = null;
		private string sqlStatement = null;
		private string description = null;
		private bool usesAnsiNulls = false;
		private bool usesQuotedIdentifiers = false;
		private bool check = false;
		private bool compatible = false;

		#endregion

		#region Constructor

		/// <summary>
		/// UserDefinedFunctionStructure Constructor
		/// </summary>
		/// <param name="schemaName">UserDefinedFunction owner name</param>
		/// <param name="functionName">UserDefinedFunction object's name</param>
		/// <param name="sqlState">sql syntax</param>
		/// <param name="description">extended information</param>
		/// <param name="usesAnsiNulls">are used AnsiNulls</param>
		/// <param name="usesQuotedIdentifiers">are used QuotedIdentifiers</param>
		public UserDefinedFunctionStructure(string schemaName, string functionName, string sqlState, string description, 
			bool usesAnsiNulls, bool usesQuotedIdentifiers)
		{
			this.schemaName = schemaName;
			this.functionName = functionName;
			this.sqlStatement = sqlState;
			this.description = description;
			this.usesAnsiNulls = usesAnsiNulls;
			this.usesQuotedIdentifiers = usesQuotedIdentifiers;
			// Only functions with both ANSI_NULLS and QUOTED_IDENTIFIER on start selected and
			// marked compatible. If either is off, the function starts unchecked.
			this.check = usesAnsiNulls && usesQuotedIdentifiers;
			this.compatible = usesAnsiNulls && usesQuotedIdentifiers;
		}

		#endregion

		/// <summary>
		/// Convert UserDefinedFunction to compatible SQL Syntax
		/// </summary>
		/// <param name="migrationType">migration type mode</param>
		/// <returns>pass conversion object</returns>
		public UserDefinedFunctionStructure Convert(int migrationType)
		{
			// The copy goes through the constructor, so Checked and Compatible are recomputed from
			// the two flags rather than copied from this object.
			return new UserDefinedFunctionStructure(schemaName, TableStructure.ConvertTblName(functionName), 
				migrationType == 2 ? ParseToSqlSyntax() : sqlStatement, description, usesAnsiNulls, usesQuotedIdentifiers);
		}

		/// <summary>
		/// Prepare SQL Script for UserDefinedFunction object
		/// </summary>
		/// <returns>UserDefinedFunction object's SQL T-SQL Syntax</returns>
		private string ParseToSqlSyntax()
		{
			// Example: name F1 and description d give "CREATE FUNCTION [F1] DESCRIPTION [d]", then
			// "AS" on its own line, then the body. The header uses the name before ConvertTblName
			// is applied.
			StringBuilder sb = new StringBuilder("CREATE FUNCTION [");
			sb.Append(this.functionName);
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
		/// Save UserDefinedFunction object to XmlFile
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
			xmlAttr.Value = this.functionName;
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
		/// Load UserDefinedFunction structure from XmlFile object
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
			functionName = col["name"].Value;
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
		/// UserDefinedFunction Name
		/// </summary>
		public string Name
		{
			get { return functionName; }
			set { functionName = value; }
		}

		/// <summary>
		/// Get/Set sql execute statement for UserDefinedFunction 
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
