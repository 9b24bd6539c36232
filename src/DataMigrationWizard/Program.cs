/*
 * Turns the command line into a configured MainForm and runs it, or shows the usage text when the
 * arguments do not fit. The first three arguments are the migration type, the source and the
 * destination. The remaining arguments are switches, copied onto the form's settings properties
 * before the form loads.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace DataMigrationWizard
{
	/// <summary>
	/// Starts the wizard for the migration named on the command line
	/// </summary>
	internal static class Program
	{
		private const string Usage =
			"DataMigrationWizard.exe <VistaDB|SQL|Access|SqlServerCe> <source> <destination> [switches]\r\n\r\n" +
			"source: a database file for VistaDB and SqlServerCe, a connection string for SQL and Access\r\n" +
			"/sourcepassword:<password>  source password (VistaDB, SqlServerCe)\r\n" +
			"/maxsize:<MB>  maximum source database size (SqlServerCe)\r\n" +
			"/password:<password>  destination password\r\n" +
			"/codepage:<code page>  code page of ANSI columns\r\n" +
			"/unicode  migrate ANSI columns as Unicode\r\n" +
			"/append  append to an existing destination\r\n" +
			"/removeoleheaders  remove OLE headers from binary values (SQL, Access)\r\n" +
			"/script:<file>  migration script deciding which objects are included\r\n" +
			"/hideopen  hide the Open Database button";

		/// <summary>
		/// Windows Forms needs a single-threaded apartment.
		/// </summary>
		[STAThread]
		private static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			MainForm mainForm = CreateMainForm(args);
			if (mainForm == null)
			{
				MessageBox.Show(Usage, "Data Migration Wizard", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			Application.Run(mainForm);
		}

		/// <summary>
		/// Builds the wizard from the command line, or returns null when it does not fit the usage
		/// </summary>
		internal static MainForm CreateMainForm(string[] args)
		{
			MigrationType migrationType;
			int number;
			// Enum.TryParse also accepts numbers such as "42", so IsDefined rejects values outside
			// the enum, and Unknown is refused as well; the type name is matched without regard to
			// case.
			if (args.Length < 3 || !Enum.TryParse(args[0], true, out migrationType) || !Enum.IsDefined(typeof(MigrationType), migrationType) || migrationType == MigrationType.Unknown)
				return null;
			MainForm mainForm = new MainForm(migrationType, args[1], args[2]);
			// Set before the switches are read, so that /codepage can override it.
			mainForm.CodePage = CultureInfo.CurrentCulture.TextInfo.ANSICodePage;
			// A switch given twice keeps its last value.
			for (int i = 3; i < args.Length; i++)
			{
				// Splits at the first colon: "/password:a:b" gives the name "/password" and the
				// value "a:b". A switch without a colon gets a null value, so /maxsize on its own
				// fails TryParse.
				int colon = args[i].IndexOf(':');
				string value = colon < 0 ? null : args[i].Substring(colon + 1);
				switch ((colon < 0 ? args[i] : args[i].Substring(0, colon)).ToLowerInvariant())
				{
					case "/sourcepassword":
						mainForm.SourcePassword = value;
						break;
					case "/maxsize":
						if (!int.TryParse(value, out number))
							return null;
						mainForm.MaxSize = number;
						break;
					case "/password":
						mainForm.Password = value;
						break;
					case "/codepage":
						if (!int.TryParse(value, out number))
							return null;
						mainForm.CodePage = number;
						break;
					case "/unicode":
						mainForm.UseUnicode = true;
						break;
					case "/append":
						mainForm.AppendData = true;
						break;
					case "/removeoleheaders":
						mainForm.RemoveOleHeaders = true;
						break;
					case "/script":
						mainForm.ScriptFile = value;
						break;
					case "/hideopen":
						mainForm.HideOpenDatabaseButton = true;
						break;
					default:
						// An unknown switch makes the whole command line invalid, so Main shows
						// the usage text.
						return null;
				}
			}
			return mainForm;
		}
	}
}
