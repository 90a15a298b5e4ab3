/*
 * Drives a Windows Forms installer. It reads the registry to see whether the application is
 * already installed, and can extract and silently run a bundled SQL Server setup package. It then
 * runs the client setup for a chosen architecture and connects to SQL Server to write the
 * application's config connection string and create and seed its database. Settings entered for
 * the SQL install are kept in lastNastaveni and reused for the client setup arguments and the
 * database dialog. The SQL setup's exit code and summary log land in static fields that the result
 * dialog shows afterwards, and InstallInfo only reflects the machine after CheckInstalledApp has
 * run.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Instalace
{
    /// <summary>
    /// Process-wide singleton reached through Instance; most state is static, so every flow in one
    /// run sees the same SQL results, connection strings and install info.
    /// </summary>
    public class MainController
    {
        #region Fields

        private static MainController _instance = null;
        /// <summary>
        /// Created lazily by the InstallInfo property and refilled by each CheckInstalledApp call.
        /// </summary>
        private static InstallInfoDTO _installInfo = null;

        /// <summary>
        /// Server-level connection string with no catalog, set by CheckDatabase; it is used to test
        /// for and create the database, which does not exist yet when the schema script runs.
        /// </summary>
        private static string connectionString = "";
        /// <summary>
        /// Same connection with the database as initial catalog; written to the config and used for
        /// the seed script.
        /// </summary>
        private static string connectionStringWithDatabase = "";
        /// <summary>
        /// Target database name for the existence check, both scripts and the catalog part of
        /// connection strings.
        /// </summary>
        private static string databaseName = "PartnerLink";
        
        /// <summary>
        /// Records the edition last passed to ProvedInstalaci.
        /// </summary>
        private static SqlEdiceEnum lastSelectedSqlEdice = SqlEdiceEnum.None;
        /// <summary>
        /// SQL settings from the last confirmed settings dialog; stays null when no SQL install was
        /// attempted in this run, and CheckDatabase then falls back to the installed application's
        /// config file.
        /// </summary>
        private NastaveniSql lastNastaveni;

        /// <summary>
        /// Text of the SQL setup summary log, filled by SpustitSqlAHlidatVystup and shown in the
        /// result dialog; it keeps its previous value when no summary log is found.
        /// </summary>
        private static string vystup = "";
        /// <summary>
        /// Stays -1 until a SQL setup process has exited and been read.
        /// </summary>
        private static int exitCode = -1;

        private static InstallInfoDTO InstallInfo
        {
            get
            {
                if (_installInfo == null)
                {
                    _installInfo = new InstallInfoDTO();
                }

                return _installInfo;
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Creates the controller on first read and returns the same object afterwards.
        /// </summary>
        public static MainController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new MainController();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Version of the running installer assembly, read once when the controller is built.
        /// </summary>
        public string InstallerVersionNumber { get; } = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        #endregion

        #region Public methods
        /// <summary>
        /// Client-only flow: stop if the application is already installed, otherwise ask for the
        /// architecture and run that client setup. If the registry then shows the application, the
        /// database is configured with writeToConfig true.
        /// </summary>
        public void ProvedKlientskouInstalaci(Form formProOvladani)
        {
            this.CheckInstalledApp();
            // Records whether an installation existed before this flow started.
            InstallInfo.AppWasInstalled = InstallInfo.ApplicationExists;

            if (InstallInfo.ApplicationExists == true)
            {
                MessageBox.Show($"Aplikace PartnerLink 2.0 {InstallInfo.Architecture} ve verzi {InstallInfo.CurrentVersion} je již nainstalovaná.", "Aplikace již existuje");
                return;
            }

            // Null means the architecture dialog was cancelled; the control form stays visible
            // because it has not been hidden yet.
            string arch = this.GetAppArchitecture();
            if (arch == null)
            {
                return;
            }

            // The client setup gets no database arguments here, unlike in the complete flow.
            string arguments = "";

            formProOvladani.Visible = false;
            // The client setups sit beside the installer's folder; with arch "x64" the path is the
            // current directory plus ..\Klient_x64\setup.exe.
            string cestaExe = Path.Combine(Directory.GetCurrentDirectory(), $@"..\Klient_{arch}\setup.exe");
            string pracovniCesta = Path.GetDirectoryName(cestaExe);
            // Blocks until the setup exits; its result is not checked, and the registry re-read
            // below decides what happens next.
            SpustAplikaci(cestaExe, pracovniCesta, arguments, true);

            this.CheckInstalledApp();
            if (InstallInfo.ApplicationExists == true)
            {
                // Writes the connection into the freshly installed config, then creates the
                // database if it is missing.
                this.CheckDatabase(true);
            }

            // Finish
            formProOvladani.Close();
        }

        /// <summary>
        /// Returns "x86" on a 32-bit OS without asking, the dialog's choice on a 64-bit OS, or null
        /// when the dialog is not confirmed with OK.
        /// </summary>
        private string GetAppArchitecture()
        {
            bool is64 = Wow.Is64BitOperatingSystem;
            // Overwritten in both branches below.
            string arch = Program.X64; // default hodnota

            if (is64)
            {
                // dotaz klientskou aplikaci o typ instalace (x86/x64)
                FormAppArchitectureSelection frmArch = new FormAppArchitectureSelection();
                DialogResult archRes = frmArch.ShowDialog();
                if (!archRes.Equals(DialogResult.OK))
                {
                    return null;
                }
                arch = frmArch.SelectedArchitecture;
            }
            else
            {
                arch = Program.X86;
            }
            return arch;
        }
        
        /// <summary>
        /// Lets the user pick an edition; None means no choice was made and gives false, otherwise
        /// the result of ProvedInstalaci is returned.
        /// </summary>
        private bool VybratInstalaciSql()
        {
            FormVyberSql frmVyberSql = new FormVyberSql();
            frmVyberSql.ShowDialog();

            if (frmVyberSql.sqlEdice == SqlEdiceEnum.None)
            {
                return false;
            }

            return ProvedInstalaci(frmVyberSql.sqlEdice);
        }

        /// <summary>
        /// Asks for instance name and sa password, extracts the package for the edition to a temp
        /// folder, runs its setup.exe silently and deletes the temp folder. True means setup
        /// started and exited without an exception, not that SQL Server installed; the exit code is
        /// kept in exitCode. A cancelled settings dialog or a failed extraction returns false.
        /// </summary>
        private bool ProvedInstalaci(SqlEdiceEnum sqlEdice)
        {
            lastSelectedSqlEdice = sqlEdice;

            string cestaExeSQL, pracovniCestaSQL;
            string parametryInstalator = "";
            FormNastaveniSql frmNastaveni = new FormNastaveniSql();
            DialogResult res = frmNastaveni.ShowDialog();
            if (!res.Equals(DialogResult.OK))
            {
                return false;
            }
            // Kept for later: the client setup arguments and the database dialog reuse these
            // values.
            this.lastNastaveni = frmNastaveni.Nastaveni;

            // Only SQL2019_64 is handled; any other edition throws after the settings dialog has
            // already been confirmed.
            if (sqlEdice == SqlEdiceEnum.SQL2019_64)
            {
                cestaExeSQL = $@"{Program.PL_INSTD_LOKAC_SQL}2019\{Program.X_64}\SQLEXPR_x64_ENU.exe";
                // Silent install of a named instance with mixed authentication, the current user
                // as administrator and the sa password from the dialog, each quoted value kept as
                // one argument.
                parametryInstalator = @" /QUIETSIMPLE /IACCEPTSQLSERVERLICENSETERMS /ADDCURRENTUSERASSQLADMIN /ACTION=install /enableranu=1 /sqlsvcaccount=""NT Authority\Network Service"" /skiprules=RebootRequiredCheck " +
                                      @"/INSTANCENAME=" + lastNastaveni.instance + @" /SECURITYMODE=SQL /SAPWD=""" + lastNastaveni.heslo + @"""";
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(sqlEdice));
            }

            // For SQL2019_64 the relative path becomes ..\SQL\2019\64\SQLEXPR_x64_ENU.exe,
            // resolved against the current directory.
            cestaExeSQL = @"..\" + cestaExeSQL;
            cestaExeSQL = Path.Combine(Directory.GetCurrentDirectory(), cestaExeSQL);
            pracovniCestaSQL = Path.GetDirectoryName(cestaExeSQL);

            string pathDoTempu;
            Console.WriteLine("bude se rozbalovat");
            // Shown modelessly; Refresh paints it before the blocking extraction starts.
            FormPrubeh frmPrubehRozbalovani = new FormPrubeh();
            frmPrubehRozbalovani.Show();
            frmPrubehRozbalovani.Refresh();
            pathDoTempu = RozbalitDoTempu(cestaExeSQL, pracovniCestaSQL);
            Console.WriteLine($"rozbaleno do {pathDoTempu}");

            frmPrubehRozbalovani.Close();
            frmPrubehRozbalovani.Dispose();

            // An empty path is the failure signal from RozbalitDoTempu, which has already shown
            // the error.
            if (pathDoTempu != "")
            {
                string cestaSetupExe = Path.Combine(pathDoTempu, @"setup.exe");
                Console.WriteLine($"spustime {cestaSetupExe}v {pathDoTempu}");
                // Waits for setup to finish and fills exitCode and vystup.
                bool jeSpustenaSqlInstalace = SpustitSqlAHlidatVystup(cestaSetupExe, pathDoTempu, parametryInstalator, true);

                FormPrubeh frmPrubehMazaniTemp = new FormPrubeh();
                frmPrubehMazaniTemp.SetText("Odstraňují se dočasné soubory balíčku SQL.\nProsíme čekejte...");
                frmPrubehMazaniTemp.Show();
                frmPrubehMazaniTemp.Refresh();
                // Deletion errors are swallowed inside SmazatTemp.
                SmazatTemp(pathDoTempu);
                // Keeps the cleanup message on screen for a second after deletion.
                Thread.Sleep(1000);
                frmPrubehMazaniTemp.Close();
                frmPrubehMazaniTemp.Dispose();

                return jeSpustenaSqlInstalace;
            }
            else
            {
                return false;
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Starts a program through the shell and optionally waits for it. Returns false only when
        /// starting or waiting throws, after showing the message; the program's exit code is never
        /// looked at.
        /// </summary>
        private static bool SpustAplikaci(string cestaExe, string pracovniCesta, string parametry, bool waitForExit)
        {
            try
            {
                ProcessStartInfo processInfo = new ProcessStartInfo();
                processInfo.FileName = cestaExe;
                processInfo.CreateNoWindow = false;
                processInfo.UseShellExecute = true;
                processInfo.WorkingDirectory = pracovniCesta;
                processInfo.Arguments = parametry;
                using (Process process = Process.Start(processInfo))
                {
                    if (waitForExit)
                    {
                        process.WaitForExit();
                    }
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates a uniquely named folder under the user's temp path and runs the package with
        /// quiet extraction switches into it. Returns the folder path, or an empty string after
        /// showing a message when the folder cannot be created or the package fails to start.
        /// </summary>
        public static string RozbalitDoTempu(string cestaExe, string pracovniCesta)
        {
            // GetRandomFileName gives a fresh name on each call, so repeated runs never share an
            // extraction folder.
            string pathDoTempu = Path.Combine(Path.GetTempPath(), "tempPartnerLink_2.0_" + Path.GetRandomFileName());

            try
            {
                Directory.CreateDirectory(pathDoTempu);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
                MessageBox.Show(@"Nepodařilo se rozbalit instalační balíček SQL!");
                return "";
            }

            // The target is quoted so a temp path with spaces stays one argument.
            string parametryRozbalit = @" /q /x:""" + pathDoTempu + @"""";
            if (!SpustAplikaci(cestaExe, pracovniCesta, parametryRozbalit, true))
            {
                MessageBox.Show(@"Nepodařilo se rozbalit instalační balíček SQL!");
                return "";
            }

            return pathDoTempu;
        }

        /// <summary>
        /// Removes the folder and everything in it; any error yields false instead of an exception.
        /// </summary>
        public static Boolean SmazatTemp(string cestaSmazat) 
        {
            try
            {
                Directory.Delete(cestaSmazat, true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Runs SQL setup, waits for it, stores its exit code in exitCode and copies the setup
        /// summary log into vystup. Any exception shows its message together with the current
        /// vystup and returns false.
        /// </summary>
        public static Boolean SpustitSqlAHlidatVystup(string cestaExe, string pracovniCesta, string parametry, bool waitForExit)
        {
            try
            {
                // The summary log is deleted first, so a log found after the run comes from this
                // run; a failed delete is ignored.
                string cestaSummaryTxt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft SQL Server\150\Setup Bootstrap\Log\Summary.txt");
                if (File.Exists(cestaSummaryTxt))
                {
                    try
                    {
                        File.Delete(cestaSummaryTxt);
                    }
                    catch (Exception)
                    {
                    }

                }

                ProcessStartInfo processInfo = new ProcessStartInfo();
                processInfo.FileName = cestaExe;
                processInfo.CreateNoWindow = false;
                processInfo.UseShellExecute = true;
                processInfo.WorkingDirectory = pracovniCesta;
                processInfo.Arguments = parametry;

                // Start the process
                Process process = Process.Start(processInfo);

                process.WaitForExit();
                // ExitCode has to be read before Close releases the process.
                exitCode = process.ExitCode;
                process.Close();

                // Without a summary log, vystup keeps its previous content.
                if (File.Exists(cestaSummaryTxt))
                {
                    StreamReader reader = File.OpenText(cestaSummaryTxt);
                    vystup = reader.ReadToEnd();

                    reader.Close();

                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message + "\n" + vystup);
                return false;
            }
            return true; 
        }

        /// <summary>
        /// Appends one output line to vystup, shaped as a DataReceived handler.
        /// </summary>
        private static void SortOutputHandler(object sendingProcess, DataReceivedEventArgs outLine)
        { 
            vystup = vystup + outLine.Data + "\n";
        }
        #endregion

        #region Application main installation

        /// <summary>
        /// Complete flow: stop if already installed, install SQL Server, show its exit code and
        /// summary and ask whether to continue. It then runs the client setup with the SQL settings
        /// as arguments and configures the database. Cancelling at any step shows the control form
        /// again.
        /// </summary>
        public void ProvedKompletniInstalaci(Form formProOvladani)
        {
            this.CheckInstalledApp();
            InstallInfo.AppWasInstalled = InstallInfo.ApplicationExists;
            if (InstallInfo.ApplicationExists == true)
            {
                MessageBox.Show($"Aplikace PartnerLink 2.0 {InstallInfo.Architecture} ve verzi {InstallInfo.CurrentVersion} je již nainstalovaná.", "Aplikace již existuje");
                return;
            }

            formProOvladani.Visible = false;

            // False covers no edition chosen, a cancelled settings dialog and a failed extraction
            // or setup start.
            if (this.VybratInstalaciSql() == false)
            {
                formProOvladani.Visible = true;
                return;
            }

            formProOvladani.Visible = false;

            FormVysledekInstalaceSql frm = new FormVysledekInstalaceSql();
            // exitCode and vystup were just set by the SQL setup run.
            frm.SetDotazNaPokracovani(true, $"ExitCode: {exitCode}\n\n{vystup}");

            DialogResult chceSePokracovat = frm.ShowDialog();

            // Only Yes continues; any other answer returns to the control form.
            if (chceSePokracovat.Equals(DialogResult.Yes))
            {

                // Install the application itself
                string arch = this.GetAppArchitecture();
                if (arch == null)
                {
                    formProOvladani.Visible = true;
                    return;
                }

                string arguments = "";
                // Passes instance, login and password from the SQL settings to the client setup as
                // quoted name=value pairs.
                if (lastNastaveni != null)
                {
                    arguments += $" instanceDbPartnerLink=\"{lastNastaveni.instance}\" loginDbPartnerLink=\"{lastNastaveni.login}\" passwordDbPartnerLink=\"{lastNastaveni.heslo}\"";
                }

                string cestaExe = Path.Combine(Directory.GetCurrentDirectory(), $@"..\Klient_{arch}\setup.exe");
                string pracovniCesta = Path.GetDirectoryName(cestaExe);
                SpustAplikaci(cestaExe, pracovniCesta, arguments, true);

                // Re-reads the registry; only a found application executable leads to database
                // setup.
                this.CheckInstalledApp();
                if (InstallInfo.ApplicationExists == true)
                {
                    this.CheckDatabase(true);
                }


                // Finish
                formProOvladani.Close();
            }
            else
            {
                formProOvladani.Visible = true;
            }
        }

        /// <summary>
        /// SQL-only flow: install SQL Server, show the result without offering to continue, then
        /// run CheckDatabase without touching any config file. Cancelling shows the control form
        /// again.
        /// </summary>
        public void ProvedInstalaciSqlOnly(Form formProOvladani)
        {
            formProOvladani.Visible = false;
            
            if (this.VybratInstalaciSql() == true)
            {
                FormVysledekInstalaceSql frm = new FormVysledekInstalaceSql();
                frm.SetDotazNaPokracovani(false, $"ExitCode: {exitCode}\n\n{vystup}");
                frm.ShowDialog();

                // Check/Install database...
                this.CheckDatabase(false);
                formProOvladani.Close();
            }
            else
            {
                formProOvladani.Visible = true;
            }
        }

        /// <summary>
        /// Presets the connection dialog, optionally writes the connection into the application
        /// config, then creates the database from the schema script. It seeds the database only if
        /// it did not exist; an existing database is left untouched. Cancelling the dialog ends
        /// here, with nothing written or created.
        /// </summary>
        private void CheckDatabase(bool writeToConfig)
        {
            // Check that the program database [PartnerLink] exists and install it only if needed
            string installDirectory = this.GetInstallDirectory();
            // Preset order: settings from an SQL install in this run, addressed as the local named
            // instance .\instance, else values from the installed config, else fixed defaults.
            FormPredvolbyAplikace frmPredvolby = new FormPredvolbyAplikace();
            if (this.lastNastaveni != null)
            {
                frmPredvolby.PreSetNastaveni(@".\" + this.lastNastaveni.instance, this.lastNastaveni.login, this.lastNastaveni.heslo, databaseName);
            }
            else
            {
                var nastaveni = this.GetNastaveniSQLFromConfigFile(installDirectory);
                frmPredvolby.PreSetNastaveni(nastaveni.DbSource, nastaveni.DbUserId, nastaveni.DbPassword, nastaveni.DbName);
            }
            DialogResult res = frmPredvolby.ShowDialog();
            if (!res.Equals(DialogResult.OK))
            {
                return;
            }
            FormPrubeh frmPrubeh = new FormPrubeh();

            frmPredvolby.GetNastaveni();


            string dataOperaceTxt = "Prováděné operace s daty:\n\n";

            // Create DB && run the install script
            connectionString = frmPredvolby.GetConnectionString(false);
            // The catalog-free string can connect before the database exists; the one with the
            // catalog is what the application itself uses.
            connectionStringWithDatabase = frmPredvolby.GetConnectionString(true);
            bool isOk = true;
            bool newDatabase = false;

            if (writeToConfig)
            {
                dataOperaceTxt += "Probíhá aktualizace konfiguračního souboru aplikace... ";
                frmPrubeh.SetText(dataOperaceTxt);
                frmPrubeh.Show();
                frmPrubeh.Refresh();
                // Relies on InstallInfo.InstallDirectory from the CheckInstalledApp call the
                // callers make just before this.
                string appConfigFile = Path.Combine(InstallInfo.InstallDirectory, "PartnerLink.Win.exe.config");
                if (File.Exists(appConfigFile))
                {
                    WriteToConfig(appConfigFile, connectionStringWithDatabase);
                    dataOperaceTxt += " dokončeno.\n\n";
                    frmPrubeh.SetText(dataOperaceTxt);
                    frmPrubeh.Refresh();
                }
                else
                {
                    dataOperaceTxt += " dokončeno s chybou.\n\n";
                    frmPrubeh.SetText(dataOperaceTxt);
                    frmPrubeh.Refresh();
                    // A missing config is reported but does not stop database creation.
                    MessageBox.Show($"Nepodařilo se najít konfigurační soubor aplikace PartnerLink 2.0.{Environment.NewLine}{Environment.NewLine}Cesta k souboru: {appConfigFile}", "Chyba");
                }
            }

            // Existence is tested at server level; an existing database skips both scripts.
            if (!SqlManager.DatabaseExists(connectionString, databaseName))
            {
                // create new database and call DDL script
                dataOperaceTxt += "Probíhá instalace databáze PartnerLink... ";
                frmPrubeh.SetText(dataOperaceTxt);
                frmPrubeh.Refresh();
                // Scripts are looked up in ..\SQL relative to the current directory, next to the
                // setup folders.
                string sqlScriptPath = Path.Combine(Directory.GetCurrentDirectory(), @"..\SQL\PartnerLinkSchema.sql");
                try
                {
                    SqlManager.CallFileScript(connectionString, sqlScriptPath, false, databaseName);
                    isOk = true;
                    dataOperaceTxt += " dokončeno.\n\n";
                    frmPrubeh.SetText(dataOperaceTxt);
                    newDatabase = true;
                }
                catch (Exception ex)
                {
                    // A failed schema script closes the progress form and, through isOk, ends the
                    // method before seeding.
                    MessageBox.Show("Založení databáze se nezdařilo!\n\nDůvod problému: " + ex.Message, "Chyba");
                    frmPrubeh.Close();
                    frmPrubeh.Dispose();
                    isOk = false;
                }
            }
            else
            {
                dataOperaceTxt += "Databáze PartnerLink již existuje.\n\n";
                frmPrubeh.SetText(dataOperaceTxt);
                frmPrubeh.Refresh();
            }

            if (!isOk)
            {
                return;
            }

            // Change db schema
            if(newDatabase)
            { 
                // Seed data runs only right after the database was created here, and against the
                // new catalog.
                string sqlScriptPathChanges = Path.Combine(Directory.GetCurrentDirectory(), @"..\SQL\PartnerLinkSeedData.sql");
                try
                {
                    dataOperaceTxt += "Aktualizování datových struktur PartnerLink... ";
                    frmPrubeh.SetText(dataOperaceTxt);
                    frmPrubeh.Refresh();
                    SqlManager.CallFileScript(connectionStringWithDatabase, sqlScriptPathChanges, true, databaseName);
                    dataOperaceTxt += " dokončeno.\n";
                    frmPrubeh.SetText(dataOperaceTxt);
                    frmPrubeh.Refresh();
                }
                catch (Exception ex)
                {
                    dataOperaceTxt += "nezdařilo se.\n";
                    frmPrubeh.SetText(dataOperaceTxt);
                    frmPrubeh.Refresh();
                    MessageBox.Show("Aplikace databázových změn se nezdařila.\nDůvod: " + ex.Message, "Chyba");
                    frmPrubeh.Close();
                    frmPrubeh.Dispose();
                    isOk = false;
                }
            }

            // The error branches have closed the progress form already.
            if (isOk)
            {
                frmPrubeh.Close();
                frmPrubeh.Dispose();
            }
        }

        /// <summary>
        /// Reads Data Source, User ID, Password and Initial Catalog from the first connection
        /// string entry in the config under installDirectory. A key absent from the string keeps
        /// the Nastaveni default; a missing file gives the local SQLEXPRESS instance, sa, an empty
        /// password and the default database name.
        /// </summary>
        private Nastaveni GetNastaveniSQLFromConfigFile(string installDirectory)
        {
            Nastaveni nastaveni = new Nastaveni();
            string appConfigFile = Path.Combine(installDirectory, "PartnerLink.Win.exe.config");
            if (File.Exists(appConfigFile))
            {
                XDocument appConfigDoc = XDocument.Load(appConfigFile);
                // Only the first add element under connectionStrings is read.
                var connection = appConfigDoc.Document.Root.Element("connectionStrings").Element("add").Attribute("connectionString");

                // Keys are searched anywhere in the attribute, so they are found inside the quoted
                // provider connection string that WriteToConfig stores.
                nastaveni.DbSource = this.GetCSPropertyValue("Data Source", connection.Value, nastaveni.DbSource);
                nastaveni.DbUserId = this.GetCSPropertyValue("User ID", connection.Value, nastaveni.DbUserId);
                nastaveni.DbPassword = this.GetCSPropertyValue("Password", connection.Value, nastaveni.DbPassword);
                nastaveni.DbName = this.GetCSPropertyValue("Initial Catalog", connection.Value, nastaveni.DbName);
            }
            else
            {
               nastaveni.DbSource = ".\\SQLEXPRESS";
               nastaveni.DbUserId = "sa";
               nastaveni.DbPassword = string.Empty;
               nastaveni.DbName = "PartnerLink";
            }

            return nastaveni;
        }

        /// <summary>
        /// Case-insensitive lookup of one key. Example: for cs "Data Source=.\X; User ID=sa;
        /// Password=p;" and propertyName "User ID", cutting after "User ID=" leaves "sa;
        /// Password=p;", and cutting at the first ';' gives "sa". An absent key returns
        /// defaultValue, and so does a key with no ';' after it, because Substring then throws.
        /// </summary>
        private string GetCSPropertyValue(string propertyName, string cs, string defaultValue)
        {
            try
            {
                // Indices come from the lowered copy, but Substring works on the original, so the
                // value keeps its case.
                int startIndex = cs.ToLower().IndexOf(propertyName.ToLower() + "=");
                if (startIndex == -1)
                {
                    return defaultValue;
                }

                // The +1 skips the '='.
                cs = cs.Substring(startIndex + propertyName.Length + 1);
                startIndex = cs.IndexOf(";");
                cs = cs.Substring(0, startIndex);
            }
            catch
            {
                cs = defaultValue;
            }
            return cs;
        }

        /// <summary>
        /// Replaces the first connection string in the config with an Entity Framework string
        /// wrapping dbConnectionString. MultipleActiveResultSets and App are appended directly
        /// after it, so dbConnectionString should end with ';'. Errors are shown, not thrown.
        /// </summary>
        private void WriteToConfig(string configFilePath, string dbConnectionString)
        {
            try
            {
                XDocument appConfigDoc = XDocument.Load(configFilePath);
                // Use LINQ to XML to update the value
                appConfigDoc.Document.Root.Element("connectionStrings").Element("add").Attribute("connectionString").Value =
                    $@"metadata=res://*/Model.Data.DataModel.csdl|res://*/Model.Data.DataModel.ssdl|res://*/Model.Data.DataModel.msl;provider=System.Data.SqlClient;provider connection string=""{dbConnectionString}MultipleActiveResultSets=True;App=EntityFramework""";
                appConfigDoc.Save(configFilePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Nepodařilo se zapsat kofigurační soubor: {configFilePath}{Environment.NewLine}Chyba: {ex.Message}", "Chyba");
            }
        }

        /// <summary>
        /// Reads InstallDirectory from the application's registry key; a missing key leaves the
        /// empty string and a missing value gives null.
        /// </summary>
        private string GetInstallDirectory()
        {
            string installDirectory = string.Empty;

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\ZallaDor\PartnerLink 2.0\"))
                {
                    installDirectory = (string)key.GetValue("InstallDirectory");
                }
            }
            catch (Exception)
            {
            }

            return installDirectory;
        }

        /// <summary>
        /// Joins server and instance with no separator, so one of them must carry the backslash.
        /// SQL authentication is used only when both login and password are non-blank, otherwise
        /// integrated security. Example: ".\", "SQLEXPRESS", "sa", "p", true gives "Data
        /// Source=.\SQLEXPRESS; User ID=sa; Password=p; Initial Catalog=" followed by databaseName
        /// and ';'. The result always ends with ';'.
        /// </summary>
        public string CreateConnectionString(string server, string instance, string login, string password, bool withDatabase)
        {
            string dbSource = $"{(string.IsNullOrEmpty(server) ? string.Empty : server.Trim())}{(string.IsNullOrEmpty(instance) ? string.Empty : instance.Trim())}";
            string cs = "";
            if (!string.IsNullOrEmpty(login) && login.Trim().Length > 0 &&
                !string.IsNullOrEmpty(password) && password.Trim().Length > 0)
            {
                // SQL user password authentication
                cs = $"Data Source={dbSource}; User ID={login.Trim()}; Password={password.Trim()};{(withDatabase ? " Initial Catalog=" + databaseName + ";" : string.Empty)}";
            }
            else
            {
                // Windows Authentication
                cs = $"Data Source={dbSource}; Integrated Security=True;{(withDatabase ? " Initial Catalog=" + databaseName + ";" : string.Empty)}";
            }
            return cs;
        }

        /// <summary>
        /// Opens a server-level connection built by CreateConnectionString and returns true only if
        /// Open succeeds. A failure is shown with the instance name from lastNastaveni; an open
        /// connection is closed either way.
        /// </summary>
        private bool TestSQLServerConnection(string server, string instance, string login, string password)
        {
            bool result = false;
            SqlConnection conn = null;
            try
            {
                conn = new SqlConnection(this.CreateConnectionString(server, instance, login, password, false));
                conn.Open();
                result = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Připojení k SQL serveru ({this.lastNastaveni.instance}) se nezdařilo!\nDůvod: {ex.Message}", "Test připojení k SQL serveru.");
            }
            finally
            {
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Lists databases with the sp_databases procedure and compares each DATABASE_NAME with
        /// databaseName, ignoring case. Fill opens and closes the connection itself, and any error
        /// returns false.
        /// </summary>
        private bool TestDatabaseExists(string server, string instance, string login, string password)
        {
            try
            {
                SqlCommand cmd = new SqlCommand("sp_databases", new SqlConnection(this.CreateConnectionString(server, instance, login, password, false)));
                cmd.CommandType = CommandType.StoredProcedure;
                using (SqlDataAdapter sda = new SqlDataAdapter(cmd))
                {
                    using (DataTable dt = new DataTable())
                    {
                        sda.Fill(dt);
                        if (dt.Rows.Count > 0)
                        {
                            foreach (DataRow row in dt.Rows)
                            {
                                if (row["DATABASE_NAME"].ToString().ToLower().Equals(databaseName.ToLower()))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }
        #endregion

        #region Check installed app
        /// <summary>
        /// Clears InstallInfo, reads the native registry key and then, only if no executable was
        /// found there, the WOW6432Node key. If the first key exists but its executable is missing
        /// and the second key is absent, the first key's values stay with ApplicationExists false.
        /// </summary>
        private void CheckInstalledApp()
        {
            ClearInstalledAppInfo();
            this.CheckInstalledAppx64();
            if (InstallInfo.ApplicationExists == false)
            {
                this.CheckInstalledAppx86();
            }
        }

        /// <summary>
        /// Resets every registry-derived field so a previous check cannot leak into this one;
        /// AppWasInstalled is left as it is.
        /// </summary>
        private static void ClearInstalledAppInfo()
        {
            InstallInfo.ApplicationPath = string.Empty;
            InstallInfo.InstallDirectory = string.Empty;
            InstallInfo.CurrentVersion = string.Empty;
            InstallInfo.Architecture = string.Empty;
            InstallInfo.ApplicationExists = false;
        }

        private void CheckInstalledAppx64()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\ZallaDor\PartnerLink 2.0\"))
                {
                    if (key != null)
                    {
                        InstallInfo.ApplicationPath = this.GetRegValue(key, "ApplicationPath");
                        InstallInfo.InstallDirectory = this.GetRegValue(key, "InstallDirectory");
                        InstallInfo.CurrentVersion = this.GetRegValue(key, "CurrentVersion");
                        InstallInfo.Architecture = this.GetRegValue(key, "Architecture");
                        // Installed means the registered executable file is present, not just that
                        // the key exists.
                        InstallInfo.ApplicationExists = File.Exists(InstallInfo.ApplicationPath);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same reads under WOW6432Node; when this key exists its values overwrite those from the
        /// native key.
        /// </summary>
        private void CheckInstalledAppx86()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\ZallaDor\PartnerLink 2.0\"))
                {
                    if (key != null)
                    {

                        InstallInfo.ApplicationPath = this.GetRegValue(key, "ApplicationPath");
                        InstallInfo.InstallDirectory = this.GetRegValue(key, "InstallDirectory");
                        InstallInfo.CurrentVersion = this.GetRegValue(key, "CurrentVersion");
                        InstallInfo.Architecture = this.GetRegValue(key, "Architecture");
                        InstallInfo.ApplicationExists = File.Exists(InstallInfo.ApplicationPath);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Null when the value is missing; a non-string value makes the cast throw, which the
        /// callers' catch blocks swallow.
        /// </summary>
        private string GetRegValue(RegistryKey key, string valueName)
        {
            return (string)key.GetValue(valueName);
        }
        #endregion
    }

    /// <summary>
    /// Values from the SQL settings dialog; heslo goes into the SQL setup command line and the
    /// client setup arguments.
    /// </summary>
    public class NastaveniSql
    {
        public string instance = "SQLEXPRESS";
        public string login = "sa";
        public string heslo = "";
    }

    /// <summary>
    /// Connection values used to preset the database dialog when no SQL settings exist from this
    /// run.
    /// </summary>
    public class Nastaveni
    {
        public string DbSource = "SQLEXPRESS";
        public string DbUserId = "sa";
        public string DbPassword = "";
        public string DbName = "PartnerLink";
    }

    /// <summary>
    /// Registry view of the installed application, filled by CheckInstalledApp; AppWasInstalled
    /// holds the state from before the flow ran.
    /// </summary>
    public class InstallInfoDTO
    {
        public bool AppWasInstalled { get; set; }
        public bool ApplicationExists { get; set; }
        public string InstallDirectory { get; set; }
        public string ApplicationPath { get; set; }
        public string Architecture { get; set; }
        public string CurrentVersion { get; set; }
    }
}
