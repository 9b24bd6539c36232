/*
 * Drives the wizard form from the command line, pumping the message loop until a migration ends,
 * and checks the log, the page shown and the destination file afterwards. Some tests skip the form
 * and call DataMigrationEngine directly to build a script or to abort. Page state is read by
 * control name: labelStep holds the page text and the Next button's Enabled flag signals
 * completion. A timer answers the modal dialogs that page 7 opens while a button click is blocked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using VistaDB;
using VistaDB.DDA;
using Xunit;

namespace DataMigrationWizard.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Searches all nested children; indexing [0] throws IndexOutOfRangeException when no
        /// control has that name, so a renamed control fails the test at this point.
        /// </summary>
        private static Control Find(Form form, string name)
        {
            return form.Controls.Find(name, true)[0];
        }

        private static IEnumerable<Button> Buttons(Control control)
        {
            // Recurses depth-first, so buttons inside nested containers come before the control's
            // own direct buttons.
            return control.Controls.Cast<Control>().SelectMany(child => Buttons(child)).Concat(control.Controls.OfType<Button>());
        }

        /// <summary>
        /// Polls every 10 ms and calls Application.DoEvents so that work the form posts to the UI
        /// thread can run while the test waits; the test fails after 60 seconds.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Starts the wizard as the command line does and waits on page 6 until the migration ends
        /// </summary>
        private static MainForm Run(params string[] args)
        {
            MainForm form = Program.CreateMainForm(args);
            form.Show();
            // A complete command line opens the wizard directly on page 6 and starts the migration
            // there.
            Assert.Equal("Step 6", Find(form, "labelStep").Text);
            WaitFor(() => Find(form, "btnNext").Enabled);
            return form;
        }

        [Fact]
        public void MigratesADatabaseFileThroughPages6And7()
        {
            string destination = TestDatabase.TempFile(".vdb");
            // The source is created with password "secret"; /password sets the destination
            // password that the reopen below uses, and /hideopen is checked below through the
            // hidden btOpenDatabase button.
            using (MainForm form = Run("VistaDB", TestDatabase.Create("secret"), destination, "/sourcepassword:secret", "/password:new", "/hideopen"))
            {
                Assert.Contains("Migration finished", form.Log);
                ((Button)Find(form, "btnNext")).PerformClick();
                Assert.Equal("Step 7", Find(form, "labelStep").Text);
                Assert.True(Find(form, "btnFinish").Enabled);
                Assert.False(Find(form, "btOpenDatabase").Visible);

                // A new migration of the same source opens it again.
                ((Button)Find(form, "buttonNewMigration")).PerformClick();
                // The destination now exists after the first run, and a new migration starts from
                // page 3b rather than page 6.
                Assert.Equal("Step 3b", Find(form, "labelStep").Text);
                ((Button)Find(form, "btnNext")).PerformClick();
                WaitFor(() => Find(form, "btnNext").Enabled);
                Assert.Contains("Migration finished", form.Log);
            }

            // Opening with "new" confirms that the destination got the password from /password and
            // not the source password.
            using (IVistaDBDatabase db = VistaDBEngine.Connections.OpenDDA().OpenDatabase(destination, VistaDBDatabaseOpenMode.ExclusiveReadOnly, "new"))
            {
                Assert.Equal(new[] { "Parent", "Child" }, db.GetTableNames());
                IVistaDBTableSchema parent = db.TableSchema("Parent");
                // The expected key expression brackets each column and puts a space before the
                // comma: "[A] DESC ,[B]".
                Assert.Equal("[A] DESC ,[B]", parent.Indexes.Single(i => i.Name == "IX_Parent").KeyExpression);
                Assert.Equal("'none'", parent.DefaultValues["Name"].Expression);
                IVistaDBTableSchema child = db.TableSchema("Child");
                Assert.Equal("A;B", child.ForeignKeys.Single().ForeignKey);
                Assert.Equal("1", child.Identities["Id"].SeedValue);
                // Views are read back through VistaDB4Reader, not through the direct data access
                // schema.
                Assert.Equal("V", new VistaDBReader.VistaDB4Reader(db).GetDatabaseStructure().Views[0].Name);
                using (IVistaDBTable table = db.OpenTable("Parent", false, true))
                {
                    Assert.Equal(3, table.RowCount);
                    table.First();
                    // Column index 2 of the first row holds non-ASCII text, which must survive the
                    // copy; the same column in the second row must stay null.
                    Assert.Equal("één", table.Get(2));
                    table.Next();
                    Assert.Null(table.Get(2));
                }
            }
        }

        [Fact]
        public void SavingTheScriptOverAnExistingFileAsksFirst()
        {
            using (MainForm form = Run("VistaDB", TestDatabase.Create(null), TestDatabase.TempFile(".vdb")))
            {
                ((Button)Find(form, "btnNext")).PerformClick();
                // The script file is created before saving, so page 7 must ask whether to replace
                // it.
                File.WriteAllText(form.GetScriptFileName(), "kept");
                bool asked = false;
                // A Windows Forms timer ticks on the UI thread, and modal dialogs keep pumping
                // messages, so its handler runs while PerformClick below is blocked.
                using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
                {
                    // Answers the dialogs that page 7 opens: Cancel to the question whether to
                    // replace the file, OK to a message, and Save in the file dialog, or Cancel
                    // there once the question was answered.
                    timer.Tick += (sender, e) =>
                    {
                        // Takes the most recently opened form other than the wizard; with no
                        // dialog open, the tick does nothing.
                        Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(open => open != form);
                        if (dialog == null)
                            return;
                        List<string> texts = Buttons(dialog).Select(button => button.Text).ToList();
                        // A dialog offering both OK and Cancel counts as the replace question, and
                        // |= keeps asked true once it has been seen.
                        bool question = texts.Contains("OK") && texts.Contains("Cancel");
                        asked |= question;
                        // A trace of the answers: a dialog with OK only gets "OK"; the question
                        // gets "Cancel"; a dialog with Save gets "Save" until the question has
                        // been seen and "Cancel" after that. If the chosen text is missing, First
                        // below throws.
                        string answer = texts.Contains("OK") && !question ? "OK" : texts.Contains("Save") && !asked ? "Save" : "Cancel";
                        // BeginInvoke queues the click on the dialog's message loop, so the click
                        // runs after the tick handler returns and not inside it.
                        dialog.BeginInvoke((Action)Buttons(dialog).First(button => button.Text == answer).PerformClick);
                    };
                    timer.Start();
                    ((Button)Find(form, "btnSaveScript")).PerformClick();
                }
                // PerformClick returns only after its modal dialogs close, so these checks run
                // once all the answers have been given.
                Assert.True(asked);
                // The content is unchanged, so answering Cancel to the question left the existing
                // file unwritten.
                Assert.Equal("kept", File.ReadAllText(form.GetScriptFileName()));
            }
        }

        [Fact]
        public void AnExistingDestinationIsConfirmedOnPage3bFirst()
        {
            string destination = TestDatabase.TempFile(".vdb");
            // An empty file is enough to make the destination count as existing.
            File.WriteAllText(destination, string.Empty);
            using (MainForm form = Program.CreateMainForm(new[] { "VistaDB", TestDatabase.Create(null), destination }))
            {
                form.Show();
                // The wizard stops on page 3b with Back disabled and Next enabled instead of
                // starting the migration.
                Assert.Equal("Step 3b", Find(form, "labelStep").Text);
                Assert.False(Find(form, "btnBack").Enabled);
                Assert.True(Find(form, "btnNext").Enabled);
            }
        }

        [Fact]
        public void AScriptWithATableUncheckedLeavesItOut()
        {
            string source = TestDatabase.Create(null);
            var engine = new DataMigrationEngine(source, null, 0, TestDatabase.TempFile(".vdb"), null, 1252, false, false);
            engine.LoadDatabaseStructure(null);
            // The log checks below expect index 1 to be the Child table.
            engine.DestinationDbStructure[1].Checked = false;
            string script = TestDatabase.TempFile(".vdm6");
            // The saved script keeps the unchecked flag, and /script passes it to the wizard.
            engine.DestinationDbStructure.Save(script, null);

            string destination = TestDatabase.TempFile(".vdb");
            using (MainForm form = Run("VistaDB", source, destination, "/script:" + script))
            {
                Assert.Contains("Skipping table Child", form.Log);
                Assert.DoesNotContain("Unexpected error", form.Log);
                // A skipped table gets no foreign key step and causes no error.
                Assert.DoesNotContain("Foreign keys for table Child", form.Log);
            }
            using (IVistaDBDatabase db = VistaDBEngine.Connections.OpenDDA().OpenDatabase(destination, VistaDBDatabaseOpenMode.ExclusiveReadOnly, null))
                Assert.Equal(new[] { "Parent" }, db.GetTableNames());
        }

        [Fact]
        public void AbortStopsTheMigrationBeforeItsTablesAreBuilt()
        {
            string destination = TestDatabase.TempFile(".vdb");
            var engine = new DataMigrationEngine(TestDatabase.Create(null), null, 0, destination, null, 1252, false, false);
            engine.LoadDatabaseStructure(null);
            var log = new List<string>();

            // Abort is called before generation begins, and the destination is then expected to
            // exist with no tables.
            engine.Abort();
            // The three callbacks take log messages, percentages and status text, in that order.
            engine.GenerateDestinationDatabase(log.Add, percents => { }, status => { });

            Assert.DoesNotContain(log, message => message.Contains("Migration finished"));
            using (IVistaDBDatabase db = VistaDBEngine.Connections.OpenDDA().OpenDatabase(destination, VistaDBDatabaseOpenMode.ExclusiveReadOnly, null))
                Assert.Empty(db.GetTableNames());
        }

        [Fact]
        public void ACommandLineOutsideTheUsageStartsNoWizard()
        {
            // CreateMainForm returns null for too few arguments, an unknown source type, or a
            // /maxsize value that is not a number.
            Assert.Null(Program.CreateMainForm(new[] { "VistaDB", "source.vdb" }));
            Assert.Null(Program.CreateMainForm(new[] { "Unknown", "source.vdb", "destination.vdb" }));
            Assert.Null(Program.CreateMainForm(new[] { "VistaDB", "source.vdb", "destination.vdb", "/maxsize:x" }));
        }
    }
}
