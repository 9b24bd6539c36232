using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace VistaDBStructure
{
	/// <summary>
	/// VistaDBEngine.VistaDB Database data structure helper class
	/// </summary>
	public class DatabaseStructure
	{

		#region Member Variables

		private TableStructure[] tables = null;
		private ViewStructure[] views = null;
		private UserDefinedFunctionStructure[] functions = null;
		private StoredProcedureStructure[] procedures = null;
		private int lcid = 0;
		private bool caseSensitive = false;
		private string description = null;
		private int pageSize = 0;
		private bool encrypted = false;

		#endregion

		#region Constructor

		/// <summary>
		/// DatabaseStructure Constructor for a database without functions and procedures
		/// </summary>
		/// <param name="tables">database tables</param>
		/// <param name="views">database views</param>
		/// <param name="lcid">database locale</param>
		/// <param name="caseSensitive">database is case sensitive</param>
		/// <param name="description">extended information</param>
		/// <param name="pageSize">database page size</param>
		public DatabaseStructure(TableStructure[] tables, ViewStructure[] views, int lcid, bool caseSensitive,
			string description, int pageSize)
			: this(tables, views, new UserDefinedFunctionStructure[0], new StoredProcedureStructure[0], lcid,
				caseSensitive, description, pageSize)
		{
		}

		/// <summary>
		/// DatabaseStructure Constructor
		/// </summary>
		/// <param name="tables">database tables</param>
		/// <param name="views">database views</param>
		/// <param name="functions">user-defined functions</param>
		/// <param name="procedures">stored procedures</param>
		/// <param name="lcid">database locale</param>
		/// <param name="caseSensitive">database is case sensitive</param>
		/// <param name="description">extended information</param>
		/// <param name="pageSize">database page size</param>
		public DatabaseStructure(TableStructure[] tables, ViewStructure[] views, UserDefinedFunctionStructure[] functions,
			StoredProcedureStructure[] procedures, int lcid, bool caseSensitive, string description, int pageSize)
		{
			this.tables = tables;
			this.views = views;
			this.functions = functions;
			this.procedures = procedures;
			this.lcid = lcid;
			this.caseSensitive = caseSensitive;
			this.description = description;
			this.pageSize = pageSize;
		}

		#endregion

		/// <summary>
		/// Convert the database to the destination structure
		/// </summary>
		/// <param name="migrationType">migration type mode</param>
		/// <param name="lcid">destination locale</param>
		/// <returns>pass conversion object</returns>
		public DatabaseStructure Convert(int migrationType, int lcid)
		{
			return new DatabaseStructure(Array.ConvertAll(tables, table => table.Convert()),
				Array.ConvertAll(views, view => view.Convert(migrationType)),
				Array.ConvertAll(functions, function => function.Convert(migrationType)),
				Array.ConvertAll(procedures, procedure => procedure.Convert(migrationType)),
				lcid, caseSensitive, description, pageSize);
		}

		/// <summary>
		/// Save the migration script, and the log when one is given, to XmlFile
		/// </summary>
		/// <param name="fileName">script file name</param>
		/// <param name="log">migration log or null</param>
		public void Save(string fileName, string log)
		{
			XmlDocument xmlDoc = new XmlDocument();
			XmlElement root = xmlDoc.CreateElement("MigrationScript");
			xmlDoc.AppendChild(root);
			root.SetAttribute("description", description);
			root.SetAttribute("lcid", lcid.ToString());
			root.SetAttribute("caseSensitive", caseSensitive.ToString());
			root.SetAttribute("pageSize", pageSize.ToString());
			foreach (TableStructure table in tables)
			{
				XmlElement tableNode = AddItem(root, "Table", table.TableName, table.Checked);
				foreach (ColumnStructure column in table.Columns)
					AddItem(tableNode, "Column", column.ColumnName, column.Checked);
				foreach (IndexStructure index in table.Indexes)
					AddItem(tableNode, "Index", index.IndexName, index.Checked);
				foreach (ConstraintStructure constraint in table.Constraints)
					AddItem(tableNode, "Constraint", constraint.ConstraintName, constraint.Checked);
				foreach (ForeignKeyStructure foreignKey in table.ForeignKeys)
					AddItem(tableNode, "ForeignKey", foreignKey.ForeignKeyName, foreignKey.Checked);
			}
			foreach (ViewStructure view in views)
				AddItem(root, "View", view.Name, view.Checked);
			foreach (UserDefinedFunctionStructure function in functions)
				function.Save(xmlDoc, root.AppendChild(xmlDoc.CreateElement("Function")));
			foreach (StoredProcedureStructure procedure in procedures)
				procedure.Save(xmlDoc, root.AppendChild(xmlDoc.CreateElement("Procedure")));
			if (log != null)
				root.AppendChild(xmlDoc.CreateElement("Log")).InnerText = log;
			xmlDoc.Save(fileName);
		}

		/// <summary>
		/// Load the checked states of a migration script over this structure
		/// </summary>
		/// <param name="fileName">script file name</param>
		public void Load(string fileName)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.Load(fileName);
			XmlElement root = xmlDoc.DocumentElement;
			// Objects are found by name; an object the file does not name keeps its state.
			foreach (TableStructure table in tables)
			{
				XmlElement tableNode = FindItem(root, "Table", table.TableName);
				if (tableNode == null)
					continue;
				table.Checked = bool.Parse(tableNode.GetAttribute("checked"));
				foreach (ColumnStructure column in table.Columns)
					column.Checked = IsChecked(tableNode, "Column", column.ColumnName, column.Checked);
				foreach (IndexStructure index in table.Indexes)
					index.Checked = IsChecked(tableNode, "Index", index.IndexName, index.Checked);
				foreach (ConstraintStructure constraint in table.Constraints)
					constraint.Checked = IsChecked(tableNode, "Constraint", constraint.ConstraintName, constraint.Checked);
				foreach (ForeignKeyStructure foreignKey in table.ForeignKeys)
					foreignKey.Checked = IsChecked(tableNode, "ForeignKey", foreignKey.ForeignKeyName, foreignKey.Checked);
			}
			foreach (ViewStructure view in views)
				view.Checked = IsChecked(root, "View", view.Name, view.Checked);
			foreach (UserDefinedFunctionStructure function in functions)
				function.Load(FindItem(root, "Function", function.Name));
			foreach (StoredProcedureStructure procedure in procedures)
				procedure.Load(FindItem(root, "Procedure", procedure.Name));
		}

		private static XmlElement AddItem(XmlNode parent, string itemType, string name, bool check)
		{
			XmlElement item = parent.OwnerDocument.CreateElement(itemType);
			item.SetAttribute("name", name);
			item.SetAttribute("checked", check.ToString());
			parent.AppendChild(item);
			return item;
		}

		private static XmlElement FindItem(XmlNode parent, string itemType, string name)
		{
			foreach (XmlElement item in parent.SelectNodes(itemType))
			{
				if (item.GetAttribute("name") == name)
					return item;
			}
			return null;
		}

		private static bool IsChecked(XmlNode parent, string itemType, string name, bool check)
		{
			XmlElement item = FindItem(parent, itemType, name);
			return item == null ? check : bool.Parse(item.GetAttribute("checked"));
		}

		#region Properties

		/// <summary>
		/// Number of tables
		/// </summary>
		public int TableCount
		{
			get { return tables.Length; }
		}

		/// <summary>
		/// Table by position
		/// </summary>
		public TableStructure this[int index]
		{
			get { return tables[index]; }
		}

		/// <summary>
		/// Database views
		/// </summary>
		public ViewCollection Views
		{
			get { return new ViewCollection(views); }
		}

		/// <summary>
		/// User-defined functions
		/// </summary>
		public UserDefinedFunctionStructure[] UserDefinedFunctions
		{
			get { return functions; }
		}

		/// <summary>
		/// Stored procedures
		/// </summary>
		public StoredProcedureStructure[] StoredProcedures
		{
			get { return procedures; }
		}

		/// <summary>
		/// Number of user-defined functions
		/// </summary>
		public int UdfCount
		{
			get { return functions.Length; }
		}

		/// <summary>
		/// Number of stored procedures
		/// </summary>
		public int SprocCount
		{
			get { return procedures.Length; }
		}

		/// <summary>
		/// Extended information
		/// </summary>
		public string Description
		{
			get { return description; }
		}

		/// <summary>
		/// Database page size
		/// </summary>
		public int ClusterSize
		{
			get { return pageSize; }
		}

		/// <summary>
		/// Database locale
		/// </summary>
		public int LCID
		{
			get { return lcid; }
		}

		/// <summary>
		/// Database is case sensitive
		/// </summary>
		public bool CaseSensitive
		{
			get { return caseSensitive; }
		}

		/// <summary>
		/// Get/Set whether the database is encrypted
		/// </summary>
		public bool DatabaseEncrypted
		{
			get { return encrypted; }
			set { encrypted = value; }
		}

		#endregion

		/// <summary>
		/// Views of a database
		/// </summary>
		public class ViewCollection : ReadOnlyCollection<ViewStructure>
		{
			internal ViewCollection(IList<ViewStructure> views)
				: base(views)
			{
			}
		}
	}
}
