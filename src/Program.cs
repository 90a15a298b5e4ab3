/*
 * Starts the installer's main form and defines the folder and architecture strings that
 * MainController builds setup paths from, such as ..\Klient_x64\setup.exe.
 */
using System;
using System.Windows.Forms;

namespace Instalace
{
    static class Program
    {
        public const string PL_INSTD_LOKAC_SQL = @"SQL\";

        /// <summary>
        /// Suffixes for the Klient_ setup folders.
        /// </summary>
        public const string X86 = "x86";
        public const string X64 = "x64";

        public const string X_64 = "64";

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormMainEx());
        }
    }
}
