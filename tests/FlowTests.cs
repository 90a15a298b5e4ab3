using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Instalace.Tests
{
    /// <summary>
    /// The installations as a user goes through them: FormMainEx's buttons, and the dialogs
    /// answered from a timer while they are shown.
    /// </summary>
    [Collection("StandIns")]
    public class FlowTests : IDisposable
    {
        /// <summary>
        /// Cleanup deletes both this key and its WOW6432Node counterpart, so no entry left under
        /// either registry view carries over into the next test.
        /// </summary>
        private const string Key = @"Software\ZallaDor\PartnerLink 2.0";
        private const string Key86 = @"SOFTWARE\WOW6432Node\ZallaDor\PartnerLink 2.0";
        private const string Heslo = "Heslo.123";
        /// <summary>
        /// Filled by the timer in Run with a description of each modal window that no step
        /// expected; it is checked once the click has returned.
        /// </summary>
        private readonly List<string> unexpected = new List<string>();

        public FlowTests()
        {
            // Cleaning up before the test as well means that state left by an interrupted earlier
            // run cannot leak in. DeleteSubKeyTree with false does not throw when the key is
            // absent.
            Dispose();
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Key, false);
            Registry.LocalMachine.DeleteSubKeyTree(Key86, false);
            string installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PartnerLink 2.0");
            if (Directory.Exists(installed))
            {
                Directory.Delete(installed, true);
            }
            StandIns.RemoveInstance("SQLEXPRESS");
            StandIns.RemoveInstance("SQLONLYTEST");
            // The list is copied first, because disposing a form removes it from
            // Application.OpenForms while it is being enumerated.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                form.Dispose();
            }
        }

        /// <summary>
        /// Clicks the main window's button and answers each modal window in turn; any other modal
        /// window is noted and closed.
        /// </summary>
        private FormMainEx Run(string button, params (string form, Action<Form> answer)[] steps)
        {
            FormMainEx main = new FormMainEx();
            main.Show();
            int next = 0;
            // A WinForms timer ticks on the UI thread, so it keeps firing inside the modal message
            // loops that the button click opens.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // The last visible modal form in OpenForms is the one on top, i.e. the dialog that
                // is waiting for an answer.
                Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
                if (top == null)
                {
                    return;
                }
                // The timer stays stopped while an answer runs, so no second tick can act on the
                // same or a half-closed dialog; it is restarted afterwards.
                timer.Stop();
                // Dialogs are matched by type name and in order only. A dialog that comes out of
                // order, or after all steps are used, is recorded and closed, which fails the test
                // below.
                if (next < steps.Length && top.GetType().Name == steps[next].form)
                {
                    steps[next++].answer(top);
                }
                else
                {
                    unexpected.Add($"{top.GetType().Name}: {top.Text} {string.Join(" ", top.Controls.Cast<Control>().Select(c => c.Text))}");
                    top.Close();
                }
                timer.Start();
            };
            timer.Start();
            try
            {
                // PerformClick runs the handler synchronously, so this returns only after the
                // whole flow and all its dialogs have finished.
                Click(main, button);
            }
            finally
            {
                timer.Dispose();
            }
            Assert.Empty(unexpected);
            // This fails if the flow ended before every step was used, e.g. two steps given but
            // only one dialog shown leaves next at 1.
            Assert.Equal(steps.Length, next);
            return main;
        }

        private static Action<Form> Answer(string button, params string[] textBoxValues)
        {
            return form =>
            {
                // The strings come in pairs of control name and text, e.g. "textBoxLogin", "sa".
                // Find searches nested controls too, and [0] throws if no control has that name.
                for (int i = 0; i < textBoxValues.Length; i += 2)
                {
                    form.Controls.Find(textBoxValues[i], true)[0].Text = textBoxValues[i + 1];
                }
                Click(form, button);
            };
        }

        private static void Click(Form form, string button)
        {
            ((Button)form.Controls.Find(button, true)[0]).PerformClick();
        }

        private static int Partners(string instance)
        {
            // The client install is expected to seed the Partner table with three rows; the tests
            // compare this count against that figure.
            return Convert.ToInt32(StandIns.Scalar($@"Data Source=.\{instance}; User ID=sa; Password={Heslo}; Initial Catalog=PartnerLink;", "SELECT COUNT(*) FROM Partner"));
        }

        private static string Config()
        {
            // The config file is read from the folder recorded under InstallDirectory in the
            // application's registry key.
            string directory = (string)Registry.LocalMachine.OpenSubKey(Key).GetValue("InstallDirectory");
            return File.ReadAllText(Path.Combine(directory, "PartnerLink.Win.exe.config"));
        }

        [Fact]
        public void Start_MainWindowOffersTheThreeInstallationsAndShowsTheVersion()
        {
            FormMainEx main = new FormMainEx();

            Assert.Equal(new[] { "Instalace klientské aplikace", "Kompletní instalace (SQL Server 2019 Express a klientská aplikace)", "Instalace pouze SQL Serveru" },
                new[] { "buttonKlient", "buttonKompletni", "buttonSqlOnly" }.Select(b => main.Controls.Find(b, true)[0].Text));
            Assert.EndsWith(MainController.Instance.InstallerVersionNumber, main.Controls.Find("labelVerze", true)[0].Text);
        }

        [Fact]
        public void KlientskaInstalace_RegistersTheClient_WritesItsConfig_CreatesTheDatabase_AndThenSaysItIsInstalled()
        {
            StandIns.InstallInstance("SQLEXPRESS", Heslo);

            Run("buttonKlient",
                ("FormAppArchitectureSelection", Answer("buttonOk")),
                ("FormPredvolbyAplikace", Answer("buttonOk", "textBoxServer", @".\SQLEXPRESS", "textBoxLogin", "sa", "textBoxHeslo", Heslo)));

            Assert.Equal("x64", Registry.LocalMachine.OpenSubKey(Key).GetValue("Architecture"));
            Assert.Contains($@"metadata=res://*/Model.Data.DataModel.csdl|res://*/Model.Data.DataModel.ssdl|res://*/Model.Data.DataModel.msl;provider=System.Data.SqlClient;provider connection string=&quot;Data Source=.\SQLEXPRESS; User ID=sa; Password={Heslo}; Initial Catalog=PartnerLink;MultipleActiveResultSets=True;App=EntityFramework&quot;", Config());
            Assert.Equal(3, Partners("SQLEXPRESS"));

            string message = null;
            // With the client already registered, the button shows only a message box instead of
            // the install dialogs; its title is the only thing checked.
            Run("buttonKlient", ("MessageBoxForm", form => { message = form.Text; form.Close(); }));
            Assert.Equal("Aplikace již existuje", message);
        }

        [Fact]
        public void KlientskaInstalace_LeavesAnExistingDatabaseUntouched()
        {
            StandIns.InstallInstance("SQLEXPRESS", Heslo);
            // A database with a single Partner row is created first, so a count of 1 afterwards
            // shows that the install neither recreated nor reseeded it.
            SqlManager.CallScriptAll($@"Data Source=.\SQLEXPRESS; User ID=sa; Password={Heslo};", "CREATE DATABASE [PartnerLink]\nUSE [PartnerLink]\nCREATE TABLE Partner (Id INT)\nINSERT INTO Partner VALUES (7)");

            Run("buttonKlient",
                ("FormAppArchitectureSelection", Answer("buttonOk")),
                ("FormPredvolbyAplikace", Answer("buttonOk", "textBoxServer", @".\SQLEXPRESS", "textBoxLogin", "sa", "textBoxHeslo", Heslo)));

            Assert.Equal(1, Partners("SQLEXPRESS"));
        }

        [Fact]
        public void KlientskaInstalace_ConnectionWindowClosed_WritesNoConfigAndCreatesNoDatabase()
        {
            StandIns.InstallInstance("SQLEXPRESS", Heslo);

            Run("buttonKlient",
                ("FormAppArchitectureSelection", Answer("buttonOk")),
                ("FormPredvolbyAplikace", form => form.Close()));

            // The config file is still written, but closing the connection dialog leaves it
            // without any Entity Framework connection string.
            Assert.DoesNotContain("metadata=", Config());
            Assert.False(SqlManager.DatabaseExists($@"Data Source=.\SQLEXPRESS; User ID=sa; Password={Heslo};", "PartnerLink"));
        }

        [Fact]
        public void KompletniInstalace_InstallsSqlServer_ThenTheClientAndTheDatabase()
        {
            string vysledek = null;
            // The connection dialog is confirmed without typing anything, so the server and
            // password checked in the config must come from the values the dialog already holds
            // after the SQL Server setup.
            Run("buttonKompletni",
                ("FormVyberSql", Answer("buttonOk")),
                ("FormNastaveniSql", Answer("buttonOk", "textBoxHeslo", Heslo)),
                ("FormVysledekInstalaceSql", form => { vysledek = form.Controls.Find("textBoxVysledek", true)[0].Text; Click(form, "buttonAno"); }),
                ("FormAppArchitectureSelection", Answer("buttonOk")),
                ("FormPredvolbyAplikace", Answer("buttonOk")));

            Assert.StartsWith("ExitCode: 0", vysledek);
            Assert.Contains("Final result:                  Passed", vysledek);
            Assert.Contains($@"provider connection string=&quot;Data Source=.\SQLEXPRESS; User ID=sa; Password={Heslo}; Initial Catalog=PartnerLink;MultipleActiveResultSets=True", Config());
            Assert.Equal(3, Partners("SQLEXPRESS"));
        }

        [Fact]
        public void InstalaceSqlOnly_InstallsSqlServerAndTheDatabase_WithoutTheClient()
        {
            // A separate instance name is given here; the missing registry key afterwards shows
            // that no client was registered.
            Run("buttonSqlOnly",
                ("FormVyberSql", Answer("buttonOk")),
                ("FormNastaveniSql", Answer("buttonOk", "textBoxInstance", "SQLONLYTEST", "textBoxHeslo", Heslo)),
                ("FormVysledekInstalaceSql", Answer("buttonZavrit")),
                ("FormPredvolbyAplikace", Answer("buttonOk")));

            Assert.Equal(3, Partners("SQLONLYTEST"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Key));
        }

        [Fact]
        public void VyberSqlClosedWithoutAChoice_ShowsTheMainWindowAgain_AndInstallsNothing()
        {
            // Closing the SQL choice dialog must bring back the main window without creating a
            // SQLEXPRESS data folder or a registry entry.
            FormMainEx main = Run("buttonKompletni", ("FormVyberSql", form => form.Close()));

            Assert.True(main.Visible);
            Assert.False(Directory.Exists(Path.Combine(StandIns.Data, "SQLEXPRESS")));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Key));
        }
    }
}
