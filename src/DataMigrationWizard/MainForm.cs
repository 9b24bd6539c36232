/*
 * Hosts the wizard's pages in one window and runs the migration behind them. Program sets the
 * settings properties after construction. OnLoad then builds the three pages, and NewMigration
 * fills the page list. ShowPage swaps the current page into the panel and refreshes the header and
 * buttons from that page's flags. Migrate builds a DataMigrationEngine for the source type and
 * runs it on a background thread that reaches the controls through Invoke, and OnFormClosing
 * aborts that thread and waits for it to end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace DataMigrationWizard
{
	/// <summary>
	/// Wizard window: shows the pages of the migration named on the command line and their
	/// navigation buttons.
	/// </summary>
	public class MainForm : Form
	{
		#region Fields

		private readonly MigrationType migrationType;
		private readonly string source;
		/// <summary>
		/// Pages in display order; pageIndex points into this list, and NewMigration rebuilds it.
		/// </summary>
		private readonly List<IPage> pages = new List<IPage>();
		private PageStep3b pageStep3b;
		private PageStep6 pageStep6;
		private PageStep7 pageStep7;
		private int pageIndex;
		/// <summary>
		/// Set by Migrate and kept after the run; Engine exposes it, and OnFormClosing aborts it.
		/// </summary>
		private DataMigrationEngine engine;
		private Thread migrationThread;

		private System.ComponentModel.IContainer components;
		private Panel panelHeader;
		private Label labelOperation;
		private Label labelStep;
		private Panel panelPage;
		private Button btnBack;
		private Button btnNext;
		private Button btnFinish;
		private Button btnCancel;

		#endregion

		#region Constructors

		internal MainForm(MigrationType migrationType, string source, string destination)
		{
			this.migrationType = migrationType;
			this.source = source;
			this.DestinationDatabase = destination;
			this.InitializeComponent();
		}

		#endregion

		#region Properties

		public string DestinationDatabase { get; }

		public bool HideOpenDatabaseButton { get; internal set; }

		internal string SourcePassword { get; set; }

		internal int MaxSize { get; set; }

		internal string Password { get; set; }

		internal int CodePage { get; set; }

		internal bool UseUnicode { get; set; }

		internal bool AppendData { get; set; }

		internal bool RemoveOleHeaders { get; set; }

		internal string ScriptFile { get; set; }

		internal DataMigrationEngine Engine => this.engine;

		/// <summary>
		/// The log of the last migration
		/// </summary>
		public string Log => this.pageStep6.Log;

		/// <summary>
		/// Throws while pages is empty, so it is only valid after NewMigration.
		/// </summary>
		private IPage CurrentPage => this.pages[this.pageIndex];

		#endregion

		#region Public Methods

		public string GetLogFileName()
		{
			// The log gets the destination's path and name with the extension replaced: a
			// destination of "data.db" gives "data.log".
			return Path.ChangeExtension(this.DestinationDatabase, ".log");
		}

		public string GetScriptFileName()
		{
			return Path.ChangeExtension(this.DestinationDatabase, ".vdm6");
		}

		/// <summary>
		/// Shows the header and enables the buttons as the current page says
		/// </summary>
		public void CheckPageSettings()
		{
			this.labelOperation.Text = this.CurrentPage.OperationName;
			this.labelStep.Text = "Step " + this.CurrentPage.StepName;
			// Runs on the UI thread, so the buttons are set directly.
			this.SetButtons(this.SetButtonProperty);
		}

		/// <summary>
		/// Enables the buttons as the current page says, from any thread
		/// </summary>
		public void CheckPageSettingsThreadSafe()
		{
			// Refreshes only the buttons, not the labels. Each Invoke blocks the calling thread
			// until the UI thread has set that button.
			SetButtonProperyDelegate setButtonProperty = this.SetButtonProperty;
			this.SetButtons((button, enabled) => this.Invoke(setButtonProperty, button, enabled));
		}

		/// <summary>
		/// Starts over at the first page; page 3b is shown again when the destination needs it
		/// </summary>
		public void NewMigration()
		{
			this.pages.Clear();
			string directory = Path.GetDirectoryName(this.DestinationDatabase);
			// Page 3b is shown when an existing destination would be overwritten (no /append) or
			// when its directory is missing. A bare file name has an empty directory and counts as
			// existing.
			if ((File.Exists(this.DestinationDatabase) && !this.AppendData) ||
				(!string.IsNullOrEmpty(directory) && !Directory.Exists(directory)))
			{
				this.pages.Add(this.pageStep3b);
			}
			this.pages.Add(this.pageStep6);
			this.pages.Add(this.pageStep7);
			// Index 0 is page 3b or page 6, depending on the test above.
			this.ShowPage(0);
		}

		/// <summary>
		/// Builds the engine for the source type and runs the migration on a background thread
		/// </summary>
		internal void Migrate(AddMessageDelegate addMessage, ProgressBarDelegate progressBar, ProgressStatusDelegate progressStatus)
		{
			// Each source kind uses its own engine constructor: VistaDB and SqlServerCe take a
			// source password, SqlServerCe also takes MaxSize, and the others take
			// RemoveOleHeaders and the type.
			switch (this.migrationType)
			{
				case MigrationType.VistaDB:
					this.engine = new DataMigrationEngine(this.source, this.SourcePassword, 0, this.DestinationDatabase, this.Password, this.CodePage, this.UseUnicode, this.AppendData);
					break;
				case MigrationType.SqlServerCe:
					this.engine = new DataMigrationEngine(this.source, this.SourcePassword, this.DestinationDatabase, this.Password, this.CodePage, this.UseUnicode, this.AppendData, this.MaxSize);
					break;
				default:
					this.engine = new DataMigrationEngine(this.source, this.DestinationDatabase, this.Password, this.CodePage, this.UseUnicode, this.RemoveOleHeaders, this.migrationType, this.AppendData);
					break;
			}
			this.engine.ScriptFile = this.ScriptFile;

			DataMigrationEngine migration = this.engine;
			// The thread uses the local copy, not the field, so it keeps the engine it was started
			// with.
			this.migrationThread = new Thread(() =>
			{
				try
				{
					// Only the status text of the structure callback is passed on; its progress
					// value is dropped.
					migration.LoadDatabaseStructure((process, text) => progressStatus(text));
				}
				catch (Exception ex)
				{
					// A failure while loading the structure ends the thread here, before
					// GenerateDestinationDatabase; that later call's exceptions are not caught
					// here.
					addMessage(ex.Message);
					progressStatus("Migration failed");
					return;
				}
				migration.GenerateDestinationDatabase(addMessage, progressBar, progressStatus);
			});
			// A background thread does not keep the process alive once the form has closed.
			this.migrationThread.IsBackground = true;
			this.migrationThread.Start();
		}

		#endregion

		#region Private and Protected Methods

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// The pages are made once the command line's settings are set: page 7 reads
			// HideOpenDatabaseButton when it is made.
			this.pageStep3b = new PageStep3b(this);
			this.pageStep6 = new PageStep6(this);
			this.pageStep7 = new PageStep7(this);
			this.NewMigration();
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// A running migration is aborted first. Messages are pumped while it stops, because
			// it reports its progress through Invoke.
			if (this.migrationThread != null && this.migrationThread.IsAlive)
			{
				this.engine.Abort();
				// Joining 50 ms at a time lets DoEvents run the Invoke calls the thread waits on;
				// a plain Join would wait for a thread that is itself waiting for the UI.
				while (!this.migrationThread.Join(50))
					Application.DoEvents();
			}
			base.OnFormClosing(e);
		}

		private void ShowPage(int index)
		{
			this.pageIndex = index;
			// Every page must be a Control, or this cast throws.
			Control page = (Control)this.CurrentPage;
			page.Dock = DockStyle.Fill;
			this.panelPage.Controls.Clear();
			this.panelPage.Controls.Add(page);
			// The first call shows the new page's header and buttons while InitPage runs; the
			// second picks up whatever InitPage changed.
			this.CheckPageSettings();
			this.CurrentPage.InitPage();
			this.CheckPageSettings();
		}

		private void SetButtons(SetButtonProperyDelegate setButtonProperty)
		{
			// Back is always disabled on the first page, whatever the page's own flag says.
			setButtonProperty(this.btnBack, this.CurrentPage.IsBackEnabled && this.pageIndex > 0);
			setButtonProperty(this.btnNext, this.CurrentPage.IsNextEnabled);
			setButtonProperty(this.btnFinish, this.CurrentPage.IsFinishEnabled);
			setButtonProperty(this.btnCancel, this.CurrentPage.IsCancelEnabled);
		}

		private void SetButtonProperty(Button button, bool enabled)
		{
			button.Enabled = enabled;
		}

		private void btnBack_Click(object sender, EventArgs e)
		{
			// There is no range check here; the pages' Back and Next flags are what keep the index
			// inside the list.
			this.ShowPage(this.pageIndex - 1);
		}

		private void btnNext_Click(object sender, EventArgs e)
		{
			this.ShowPage(this.pageIndex + 1);
		}

		private void btnFinish_Click(object sender, EventArgs e)
		{
			// Finish and Cancel both close the form, so both go through OnFormClosing and abort a
			// running migration.
			this.Close();
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		#endregion

		#region Windows Form Designer generated code

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer layout: a header with the operation and step labels at the top, the page panel
		/// below it, and four buttons anchored to the bottom right.
		/// </summary>
		private void InitializeComponent()
		{
			this.panelHeader = new System.Windows.Forms.Panel();
			this.labelOperation = new System.Windows.Forms.Label();
			this.labelStep = new System.Windows.Forms.Label();
			this.panelPage = new System.Windows.Forms.Panel();
			this.btnBack = new System.Windows.Forms.Button();
			this.btnNext = new System.Windows.Forms.Button();
			this.btnFinish = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.panelHeader.SuspendLayout();
			this.SuspendLayout();
			// 
			// panelHeader
			// 
			this.panelHeader.BackColor = System.Drawing.SystemColors.Window;
			this.panelHeader.Controls.Add(this.labelStep);
			this.panelHeader.Controls.Add(this.labelOperation);
			this.panelHeader.Dock = System.Windows.Forms.DockStyle.Top;
			this.panelHeader.Location = new System.Drawing.Point(0, 0);
			this.panelHeader.Name = "panelHeader";
			this.panelHeader.Size = new System.Drawing.Size(684, 56);
			this.panelHeader.TabIndex = 0;
			// 
			// labelOperation
			// 
			this.labelOperation.AutoSize = true;
			this.labelOperation.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.labelOperation.Location = new System.Drawing.Point(12, 9);
			this.labelOperation.Name = "labelOperation";
			this.labelOperation.Size = new System.Drawing.Size(0, 20);
			this.labelOperation.TabIndex = 0;
			// 
			// labelStep
			// 
			this.labelStep.AutoSize = true;
			this.labelStep.Location = new System.Drawing.Point(14, 34);
			this.labelStep.Name = "labelStep";
			this.labelStep.Size = new System.Drawing.Size(0, 13);
			this.labelStep.TabIndex = 1;
			// 
			// panelPage
			// 
			this.panelPage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			| System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.panelPage.Location = new System.Drawing.Point(0, 56);
			this.panelPage.Name = "panelPage";
			this.panelPage.Size = new System.Drawing.Size(684, 425);
			this.panelPage.TabIndex = 1;
			// 
			// btnBack
			// 
			this.btnBack.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnBack.Location = new System.Drawing.Point(354, 490);
			this.btnBack.Name = "btnBack";
			this.btnBack.Size = new System.Drawing.Size(75, 23);
			this.btnBack.TabIndex = 2;
			this.btnBack.Text = "< Back";
			this.btnBack.UseVisualStyleBackColor = true;
			this.btnBack.Click += new System.EventHandler(this.btnBack_Click);
			// 
			// btnNext
			// 
			this.btnNext.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnNext.Location = new System.Drawing.Point(435, 490);
			this.btnNext.Name = "btnNext";
			this.btnNext.Size = new System.Drawing.Size(75, 23);
			this.btnNext.TabIndex = 3;
			this.btnNext.Text = "Next >";
			this.btnNext.UseVisualStyleBackColor = true;
			this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
			// 
			// btnFinish
			// 
			this.btnFinish.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnFinish.Location = new System.Drawing.Point(516, 490);
			this.btnFinish.Name = "btnFinish";
			this.btnFinish.Size = new System.Drawing.Size(75, 23);
			this.btnFinish.TabIndex = 4;
			this.btnFinish.Text = "Finish";
			this.btnFinish.UseVisualStyleBackColor = true;
			this.btnFinish.Click += new System.EventHandler(this.btnFinish_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnCancel.Location = new System.Drawing.Point(597, 490);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 5;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(684, 525);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnFinish);
			this.Controls.Add(this.btnNext);
			this.Controls.Add(this.btnBack);
			this.Controls.Add(this.panelPage);
			this.Controls.Add(this.panelHeader);
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Data Migration Wizard";
			this.panelHeader.ResumeLayout(false);
			this.panelHeader.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion
	}
}
