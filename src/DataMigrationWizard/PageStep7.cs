/*
 * Final wizard page, shown after a migration. The constructor shows or hides the open-database
 * button and label from parent.HideOpenDatabaseButton and picks the closing hint to match.
 * InitPage pulls the default log and script file names from the parent, so it must run before
 * either save button is used. Both save buttons go through SaveFile: the user picks a path,
 * missing folders are created, the destination structure is saved with optional log text, and a
 * confirmation is shown. Only Finish is enabled on this page.
 */
using System;

using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace DataMigrationWizard
{
	public class PageStep7 : UserControl, IPage
	{
        #region Fields

        private MainForm parent;

		private string logFile;
		private string scriptFile;

        private Label labelFinshed;
		private Label labelToClose;
		private Label labelOpenDatabase;
		private Button btOpenDatabase;

        #endregion

        #region Constructors

        public PageStep7(MainForm parent)
		{
            this.parent = parent;
			this.logFile = null;
			this.scriptFile = null;
			this.InitializeComponent();
			// A null parent takes the else branch, so the button stays visible.
			if (parent != null && parent.HideOpenDatabaseButton)
			{
				this.btOpenDatabase.Visible = false;
				this.labelOpenDatabase.Visible = false;
				this.labelToClose.Text = "Press the Finish button to close this wizard and open the migrated database in Data Builder";
			}
			else
			{
				this.btOpenDatabase.Visible = true;
				this.labelOpenDatabase.Visible = true;
				this.labelToClose.Text = "Press the Finish button to close this wizard.";
			}

		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Re-read each time the page is shown, so the save dialogs suggest names for the latest
		/// migration.
		/// </summary>
		public void InitPage()
		{
			this.logFile = this.parent.GetLogFileName();
			this.scriptFile = this.parent.GetScriptFileName();
		}

		#endregion

        #region Properties

        public string OperationName => "Finished!";

		public bool IsNextEnabled => false;

		public bool IsBackEnabled => false;

		public bool IsFinishEnabled => true;

		public string StepName => "7";

		public bool IsCancelEnabled => false;

        #endregion

        #region Private and Protected Methods

        private void btOpenDatabase_Click(object sender, EventArgs e)
		{
			try
			{
				// Opens the destination database path with Process.Start. Any failure is shown in
				// an error box instead of being thrown.
				Process.Start(this.parent.DestinationDatabase);
			}
			catch (Exception exception)
			{
				MessageBox.Show(exception.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void SaveFile(string fileName, string log, string message)
		{
			using (var dlgFile = new SaveFileDialog())
			{
				// The dialog asks before it lets an existing file be replaced.
				dlgFile.OverwritePrompt = true;
				dlgFile.Filter = "VistaDB Data Migration Script (*.vdm6)|*.vdm6;*.vdm5;*.vdm4|All files (*.*)|*.*";
				dlgFile.FileName = fileName;
				// Cancelling the dialog saves nothing and shows no message.
				if (dlgFile.ShowDialog() != DialogResult.OK)
				{
					return;
				}

				fileName = dlgFile.FileName;
			}

			// The folder is created if missing, because the chosen path may point to a folder that
			// does not exist yet.
			var folder = Path.GetDirectoryName(fileName);

			if (!Directory.Exists(folder))
			{
				Directory.CreateDirectory(folder);
			}

			// The same Save call writes both files. The script passes null as the log, and the log
			// passes the parent's Log text.
			this.parent.Engine.DestinationDbStructure.Save(fileName, log);

			// The message text ends with a line break, so the saved path appears on its own line.
			MessageBox.Show(message + fileName, this.parent.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		private void btnSaveScript_Click(object sender, EventArgs e)
		{
			this.SaveFile(this.scriptFile, null, "Data Migration Script has been saved to:\r\n");
		}

		private void btnSaveLog_Click(object sender, EventArgs e)
		{
			this.SaveFile(this.logFile, this.parent.Log, "Data Migration Log has been saved to:\r\n");
		}
		private Button btnSaveScript;
		private Button btnSaveLog;
		private Label lbSaveLog;
		private Label lbSaveScript;
		private Label labelNewMigration;
		private Button buttonNewMigration;

        private void buttonNewMigration_Click(object sender, EventArgs e)
		{
			// Hands control back to the parent to start over.
			this.parent.NewMigration();
		}

		#endregion

		private System.ComponentModel.IContainer components;
		#region Component Designer generated code

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.labelFinshed = new System.Windows.Forms.Label();
			this.labelToClose = new System.Windows.Forms.Label();
			this.labelOpenDatabase = new System.Windows.Forms.Label();
			this.btOpenDatabase = new System.Windows.Forms.Button();
			this.lbSaveScript = new System.Windows.Forms.Label();
			this.btnSaveScript = new System.Windows.Forms.Button();
			this.btnSaveLog = new System.Windows.Forms.Button();
			this.lbSaveLog = new System.Windows.Forms.Label();
			this.labelNewMigration = new System.Windows.Forms.Label();
			this.buttonNewMigration = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelFinshed
			// 
			this.labelFinshed.AutoSize = true;
			this.labelFinshed.Location = new System.Drawing.Point(12, 33);
			this.labelFinshed.Name = "labelFinshed";
			this.labelFinshed.Size = new System.Drawing.Size(112, 13);
			this.labelFinshed.TabIndex = 0;
			this.labelFinshed.Text = "Migration has finished.";
			// 
			// labelToClose
			// 
			this.labelToClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.labelToClose.AutoSize = true;
			this.labelToClose.Location = new System.Drawing.Point(12, 358);
			this.labelToClose.Name = "labelToClose";
			this.labelToClose.Size = new System.Drawing.Size(209, 13);
			this.labelToClose.TabIndex = 1;
			this.labelToClose.Text = "Press the Finish button to close this wizard.";
			// 
			// labelOpenDatabase
			// 
			this.labelOpenDatabase.AutoSize = true;
			this.labelOpenDatabase.Location = new System.Drawing.Point(166, 67);
			this.labelOpenDatabase.Name = "labelOpenDatabase";
			this.labelOpenDatabase.Size = new System.Drawing.Size(388, 13);
			this.labelOpenDatabase.TabIndex = 2;
			this.labelOpenDatabase.Text = "Open the new VistaDB database containing the migrated data using Data Builder";
			// 
			// btOpenDatabase
			// 
			this.btOpenDatabase.Location = new System.Drawing.Point(15, 62);
			this.btOpenDatabase.Name = "btOpenDatabase";
			this.btOpenDatabase.Size = new System.Drawing.Size(134, 25);
			this.btOpenDatabase.TabIndex = 3;
			this.btOpenDatabase.Text = "Open Database";
			this.btOpenDatabase.UseVisualStyleBackColor = true;
			this.btOpenDatabase.Click += new System.EventHandler(this.btOpenDatabase_Click);
			// 
			// lbSaveScript
			// 
			this.lbSaveScript.AutoSize = true;
			this.lbSaveScript.Location = new System.Drawing.Point(166, 105);
			this.lbSaveScript.Name = "lbSaveScript";
			this.lbSaveScript.Size = new System.Drawing.Size(211, 13);
			this.lbSaveScript.TabIndex = 4;
			this.lbSaveScript.Text = "Save this migration script for use again later";
			// 
			// btnSaveScript
			// 
			this.btnSaveScript.Location = new System.Drawing.Point(15, 100);
			this.btnSaveScript.Name = "btnSaveScript";
			this.btnSaveScript.Size = new System.Drawing.Size(134, 23);
			this.btnSaveScript.TabIndex = 5;
			this.btnSaveScript.Text = "Save Migration Script";
			this.btnSaveScript.UseVisualStyleBackColor = true;
			this.btnSaveScript.Click += new System.EventHandler(this.btnSaveScript_Click);
			// 
			// btnSaveLog
			// 
			this.btnSaveLog.Location = new System.Drawing.Point(15, 139);
			this.btnSaveLog.Name = "btnSaveLog";
			this.btnSaveLog.Size = new System.Drawing.Size(134, 23);
			this.btnSaveLog.TabIndex = 7;
			this.btnSaveLog.Text = "Save Migration Log";
			this.btnSaveLog.UseVisualStyleBackColor = true;
			this.btnSaveLog.Click += new System.EventHandler(this.btnSaveLog_Click);
			// 
			// lbSaveLog
			// 
			this.lbSaveLog.AutoSize = true;
			this.lbSaveLog.Location = new System.Drawing.Point(166, 144);
			this.lbSaveLog.Name = "lbSaveLog";
			this.lbSaveLog.Size = new System.Drawing.Size(113, 13);
			this.lbSaveLog.TabIndex = 6;
			this.lbSaveLog.Text = "Save this migration log";
			// 
			// labelNewMigration
			// 
			this.labelNewMigration.AutoSize = true;
			this.labelNewMigration.Location = new System.Drawing.Point(166, 186);
			this.labelNewMigration.Name = "labelNewMigration";
			this.labelNewMigration.Size = new System.Drawing.Size(257, 13);
			this.labelNewMigration.TabIndex = 8;
			this.labelNewMigration.Text = "Start the process over, and perform another migration";
			// 
			// buttonNewMigration
			// 
			this.buttonNewMigration.Location = new System.Drawing.Point(15, 181);
			this.buttonNewMigration.Name = "buttonNewMigration";
			this.buttonNewMigration.Size = new System.Drawing.Size(134, 23);
			this.buttonNewMigration.TabIndex = 9;
			this.buttonNewMigration.Text = "New Migration";
			this.buttonNewMigration.UseVisualStyleBackColor = true;
			this.buttonNewMigration.Click += new System.EventHandler(this.buttonNewMigration_Click);
			// 
			// PageStep7
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.buttonNewMigration);
			this.Controls.Add(this.labelNewMigration);
			this.Controls.Add(this.btnSaveLog);
			this.Controls.Add(this.lbSaveLog);
			this.Controls.Add(this.btnSaveScript);
			this.Controls.Add(this.lbSaveScript);
			this.Controls.Add(this.btOpenDatabase);
			this.Controls.Add(this.labelOpenDatabase);
			this.Controls.Add(this.labelToClose);
			this.Controls.Add(this.labelFinshed);
			this.Name = "PageStep7";
			this.Size = new System.Drawing.Size(638, 393);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
