/*
 * Runs the migration and shows its progress on this wizard page. InitPage clears the log box and
 * progress bar, disables navigation, and then passes three callbacks to parent.Migrate. Because
 * those callbacks may be called off the UI thread, each one hands its work to a matching ...Save
 * method through a stored delegate, and only the ...Save methods touch controls. A final status of
 * "migration finished" or "migration failed" re-enables navigation and asks the parent to refresh
 * the wizard buttons.
 */
using System;
using System.Windows.Forms;

namespace DataMigrationWizard
{
	public class PageStep6 : UserControl, IPage
	{
		#region Fields

		private MainForm parent;

		private System.ComponentModel.Container components;
		private TextBox txtResult;

		private AddTextDelegate addTextDelegate;
		private ShowProcessDelegate showProcessDelegate;
		private AddTextDelegate showProcessStatusDelegate;

		private ProgressBar pbProgress;
		private Label lbProgressStatus;

		private bool navButtonsEnabled = false;
		/// <summary>
		/// Starts at -1, which no real report uses, so the first progress value (even 0) is never
		/// skipped as a repeat.
		/// </summary>
		private int currentPercents = -1;

		#endregion

		#region Constructors

		public PageStep6(MainForm parent)
		{
			this.parent = parent;
			this.navButtonsEnabled = false;
			this.addTextDelegate = new AddTextDelegate(this.AddMessageSave);
			this.showProcessDelegate = new ShowProcessDelegate(this.ProgressBarSave);
			this.showProcessStatusDelegate = new AddTextDelegate(this.ShowProgressStatusSave);

			this.InitializeComponent();
		}

		#endregion

		#region Private and Protected Methods

		/// <summary>
		/// Runs on the UI thread. The first message replaces the empty text. Each later message
		/// goes on a new line indented by four spaces, and an empty or null message adds only a
		/// line break.
		/// </summary>
		private void AddMessageSave(string s)
		{
			var indexStart = this.txtResult.SelectionStart;
			var indexLength = this.txtResult.SelectionLength;

			if (this.txtResult.TextLength > 0)
			{
				if (string.IsNullOrEmpty(s))
				{
					this.txtResult.AppendText(Environment.NewLine);
				}
				else
				{
					this.txtResult.AppendText(String.Format("{0}    {1}",
															Environment.NewLine, s));
				}
			}
			else
			{
				this.txtResult.Text = s;
			}
		}

		private void AddMessage(string s)
		{
			// BeginInvoke queues the append, so the caller does not wait for the text box to
			// update.
			this.txtResult.BeginInvoke(this.addTextDelegate, s);
		}

		private void ProgressBar(int percents)
		{
			// Repeats are dropped: reporting 40 twice calls Invoke only once.
			if (this.currentPercents == percents)
				return;

			if (this.InvokeRequired)
			{
				// Invoke waits until the bar is set, so the cache below is updated only after the
				// UI shows the value.
				this.pbProgress.Invoke(this.showProcessDelegate, percents);
			}
			else
			{
				this.showProcessDelegate.Invoke(percents);
			}

			this.currentPercents = percents;
		}

		private void ProgressBarSave(int percents)
		{
			// Out-of-range values reset the bar rather than throw. With the default 0–100 range,
			// 120 shows as 0.
			if (percents > this.pbProgress.Maximum || percents < this.pbProgress.Minimum)
			{
				this.pbProgress.Value = 0;
			}
			else
			{
				this.pbProgress.Value = percents;
			}
		}

		private void OnThreadReleased()
		{
			this.navButtonsEnabled = true;
			// Uses the thread-safe check because this can be reached from the migration's calling
			// thread.
			this.parent.CheckPageSettingsThreadSafe();
		}

		private void ProgressStatus(string s)
		{
			if (this.InvokeRequired)
			{
				this.lbProgressStatus.Invoke(this.showProcessStatusDelegate, s);
			}
			else
			{
				this.showProcessStatusDelegate.Invoke(s);
			}

			// The whole status must match one of these two texts, ignoring case. Any other status
			// keeps navigation disabled and Cancel enabled.
			if (s.ToUpperInvariant().CompareTo("MIGRATION FINISHED") == 0 ||
				s.ToUpperInvariant().CompareTo("MIGRATION FAILED") == 0)
			{
				this.OnThreadReleased();
			}
		}

		private void ShowProgressStatusSave(string s)
		{
			this.lbProgressStatus.Text = s;
		}

		#endregion

		#region Public Methods

		public void InitPage()
		{
			// Navigation is disabled before the buttons are refreshed, so only Cancel is available
			// while the migration runs.
			this.navButtonsEnabled = false;
			this.parent.CheckPageSettings();

			this.txtResult.Text = string.Empty;

			this.pbProgress.Visible = true;
			this.pbProgress.Value = 0;
			this.currentPercents = -1;

			// Called last, so callbacks see the cleared text, the zeroed bar and the -1 cache.
			this.parent.Migrate(this.AddMessage, this.ProgressBar, this.ProgressStatus);
		}

		#endregion

		#region Properties

		public string Log => this.txtResult.Text;

		public string OperationName => "Progress...";

		public string StepName => "6";

		/// <summary>
		/// Next, Back and Finish become available only after a finished or failed status. Cancel is
		/// available only before that.
		/// </summary>
		public bool IsNextEnabled => this.navButtonsEnabled;

		public bool IsBackEnabled => this.navButtonsEnabled;

		public bool IsFinishEnabled => this.navButtonsEnabled;

		public bool IsCancelEnabled => !this.navButtonsEnabled;

		#endregion

		#region Component Designer generated code

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.txtResult = new System.Windows.Forms.TextBox();
			this.pbProgress = new System.Windows.Forms.ProgressBar();
			this.lbProgressStatus = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// txtResult
			// 
			this.txtResult.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
				| System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.txtResult.BackColor = System.Drawing.SystemColors.Window;
			this.txtResult.Location = new System.Drawing.Point(7, 8);
			this.txtResult.Multiline = true;
			this.txtResult.Name = "txtResult";
			this.txtResult.ReadOnly = true;
			this.txtResult.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtResult.Size = new System.Drawing.Size(659, 365);
			this.txtResult.TabIndex = 0;
			this.txtResult.WordWrap = false;
			// 
			// pbProgress
			// 
			this.pbProgress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.pbProgress.Location = new System.Drawing.Point(7, 398);
			this.pbProgress.Name = "pbProgress";
			this.pbProgress.Size = new System.Drawing.Size(659, 17);
			this.pbProgress.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
			this.pbProgress.TabIndex = 1;
			// 
			// lbProgressStatus
			// 
			this.lbProgressStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.lbProgressStatus.AutoSize = true;
			this.lbProgressStatus.Location = new System.Drawing.Point(7, 380);
			this.lbProgressStatus.Name = "lbProgressStatus";
			this.lbProgressStatus.Size = new System.Drawing.Size(81, 13);
			this.lbProgressStatus.TabIndex = 2;
			this.lbProgressStatus.Text = "Progress Status";
			// 
			// PageStep6
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.lbProgressStatus);
			this.Controls.Add(this.pbProgress);
			this.Controls.Add(this.txtResult);
			this.Name = "PageStep5";
			this.Size = new System.Drawing.Size(673, 420);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion
	}
}
