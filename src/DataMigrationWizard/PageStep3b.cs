/*
 * Confirmation wizard page that, each time it is shown, reads the destination database path from
 * the owning MainForm and rewrites its warning, intro, location and explanation text. It asks
 * either to create a missing directory or to overwrite an existing file. InitPage needs the parent
 * passed to the MainForm constructor, and it writes into controls that InitializeComponent
 * creates. Navigation is fixed: Next, Back and Cancel are enabled and Finish is not.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace DataMigrationWizard
{
    /// <summary>
    /// Step 3b: Confirm overwriting an existing destination database file
    /// or creating a missing destination directory
    /// </summary>
    public class PageStep3b : UserControl, IPage
    {
        /// <summary>
        /// Source of DestinationDatabase; stays null when the default constructor is used.
        /// </summary>
        private MainForm parent;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label labelWarning;
        private System.Windows.Forms.Label labelIntro;
        private System.Windows.Forms.Label labelExplanation;
        private System.Windows.Forms.Label labelBack;
        private System.Windows.Forms.TextBox txtLocation;
        /// <summary>
        /// Holds "Confirm" until InitPage first picks a branch, then the text of the last branch
        /// taken.
        /// </summary>
        private string operationName = "Confirm";

        /// <summary>
        /// Primary constructor
        /// </summary>
        /// <param name="parent"></param>
        public PageStep3b(MainForm parent)
            : this()
        {
            this.parent = parent;
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public PageStep3b()
        {
            // Builds the labels and text box that InitPage later overwrites.
            InitializeComponent();
        }

        #region IPage Members

        /// <summary>
        /// Called when the page is brought into view.
        /// </summary>
        public void InitPage() 
        {
            // prepare to ask for confimation of either
            // overwriting a database file or creating a missing directory
            string databasePath = parent.DestinationDatabase;
            // Returns null or an empty string when the path has no directory part, so such paths
            // go to the overwrite branch.
            string directoryPath = Path.GetDirectoryName(databasePath);
            // The directory case wins whenever the folder is missing; the else branch does not
            // itself check that the file exists.
            if (!String.IsNullOrEmpty(directoryPath) && 
                !Directory.Exists(directoryPath))
            {
                //its missing directories confimation needed...
                databasePath = Path.GetFileName(databasePath);
                //set labels
                operationName = "Confirm creation of missing directory";
                labelWarning.Text = "Directory for Destination Database Will Be Created";
                // Color is set in both branches because the page can be shown again after Back
                // with a different path, and the previous branch's color would otherwise remain.
                labelWarning.ForeColor = System.Drawing.Color.RoyalBlue;
                labelIntro.Text = "The destination database directory does not exist:";
                // Example: "C:\data\new\db.sdf" with C:\data\new missing shows "C:\data\new\"
                // here, with a trailing separator marking it as a folder.
                txtLocation.Text = directoryPath + Path.DirectorySeparatorChar;
                // With that example, databasePath now holds only "db.sdf", taken from
                // Path.GetFileName above.
                labelExplanation.Text = String.Format("The missing directory will be CREATED into which to create new database file:  {0}", databasePath );
            }
            else
            {
                //its overwriting of database file confirmation needed
                operationName = "Confirm overwriting existing database file";
                labelWarning.Text = "Existing Destination Database File Will Be Overwritten";
                labelWarning.ForeColor = System.Drawing.Color.Red;
                labelIntro.Text = "The destination database file already exists:";
                // The full path is shown unchanged, since no directory will be created.
                txtLocation.Text = databasePath;
                labelExplanation.Text = "The existing file will be DELETED and overwritten from scratch.";
            }
        }


        /// <summary>
        /// Name of the operation being confirmed
        /// </summary>
        public string OperationName
        {
            get
            {
                return operationName;
            }
        }


        /// <summary>
        /// Enables/disables next
        /// </summary>
        public bool IsNextEnabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Enables/disables back
        /// </summary>
        public bool IsBackEnabled
        {
            get 
            {
                return true;
            }
        }

        /// <summary>
        /// Enables/disables finish
        /// </summary>
        public bool IsFinishEnabled
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The name of this step
        /// </summary>
        public string StepName
        {
            get
            {
                // Fixed identifier of this step, independent of which confirmation is shown.
                return "3b";
            }
        }

        /// <summary>
        /// Enables/disables cancel
        /// </summary>
        public bool IsCancelEnabled
        {
            get { return true; }
        }
        #endregion //iPage


        #region Component Designer generated code

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Container-owned components are released only on explicit disposal, not from a
            // finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelWarning = new System.Windows.Forms.Label();
            this.labelIntro = new System.Windows.Forms.Label();
            this.labelExplanation = new System.Windows.Forms.Label();
            this.labelBack = new System.Windows.Forms.Label();
            this.txtLocation = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // labelWarning
            // 
            this.labelWarning.AutoSize = true;
            this.labelWarning.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelWarning.ForeColor = System.Drawing.Color.Red;
            this.labelWarning.Location = new System.Drawing.Point(11, 20);
            this.labelWarning.Name = "labelWarning";
            this.labelWarning.Size = new System.Drawing.Size(442, 20);
            this.labelWarning.TabIndex = 1;
            this.labelWarning.Text = "Existing Destination Database File Will Be Overwritten";
            // 
            // labelIntro
            // 
            this.labelIntro.AutoSize = true;
            this.labelIntro.Location = new System.Drawing.Point(30, 81);
            this.labelIntro.Name = "labelIntro";
            this.labelIntro.Size = new System.Drawing.Size(212, 13);
            this.labelIntro.TabIndex = 2;
            this.labelIntro.Text = "The destination database file already exists:";
            // 
            // labelExplanation
            // 
            this.labelExplanation.AutoSize = true;
            this.labelExplanation.Location = new System.Drawing.Point(30, 162);
            this.labelExplanation.Name = "labelExplanation";
            this.labelExplanation.Size = new System.Drawing.Size(305, 13);
            this.labelExplanation.TabIndex = 4;
            this.labelExplanation.Text = "The existing file will be DELETED and overwritten from scratch.";
            // 
            // labelBack
            // 
            this.labelBack.AutoSize = true;
            this.labelBack.Location = new System.Drawing.Point(30, 243);
            this.labelBack.Name = "labelBack";
            this.labelBack.Size = new System.Drawing.Size(359, 13);
            this.labelBack.TabIndex = 5;
            this.labelBack.Text = "Click Back to change the destination database, or click Next to proceed....";
            // 
            // txtLocation
            // 
            this.txtLocation.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtLocation.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtLocation.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtLocation.Location = new System.Drawing.Point(48, 114);
            this.txtLocation.Multiline = true;
            this.txtLocation.Name = "txtLocation";
            this.txtLocation.ReadOnly = true;
            this.txtLocation.Size = new System.Drawing.Size(486, 42);
            this.txtLocation.TabIndex = 3;
            this.txtLocation.Text = "<full path file name or directory name--which can get extremely long and may have" +
                " to wrap onto a second line or go on and on even further onto a yet a third line" +
                " if that\'s even possible--goes here>";
            // 
            // PageStep3b
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelBack);
            this.Controls.Add(this.labelExplanation);
            this.Controls.Add(this.txtLocation);
            this.Controls.Add(this.labelIntro);
            this.Controls.Add(this.labelWarning);
            this.Name = "PageStep3b";
            this.Size = new System.Drawing.Size(564, 292);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

    }
}
