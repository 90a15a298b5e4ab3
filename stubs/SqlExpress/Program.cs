// Stand-in for the SQL Server 2019 Express package SQLEXPR_x64_ENU.exe and the setup.exe that it
// extracts; it installs nothing of SQL Server. "/q /x:folder" extracts the setup (this same
// program) into the folder. The setup takes the quiet install arguments, creates the named
// instance with its sa password for the SQL Server stand-in (stubs/SqlServer), writes Summary.txt
// where the installer reads it and exits with its code.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SqlExpressStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string extract = Argument(args, "/x:");
            if (extract != null)
            {
                Directory.CreateDirectory(extract);
                File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(extract, "setup.exe"), true);
                return 0;
            }

            string instance = (Argument(args, "/INSTANCENAME=") ?? "MSSQLSERVER").ToUpperInvariant();
            string instanceFolder = Path.Combine(Path.GetTempPath(), "sqlserver-standin", instance);
            int exitCode = 0;
            string result = "Passed";
            if (File.Exists(Path.Combine(instanceFolder, "sa.pwd")))
            {
                exitCode = 1;
                result = $"Failed: the instance {instance} exists already.";
            }
            else
            {
                Directory.CreateDirectory(instanceFolder);
                File.WriteAllText(Path.Combine(instanceFolder, "sa.pwd"), Argument(args, "/SAPWD=") ?? "");
            }

            // The installer reads the summary below Program Files, which under Mono is "": its
            // own current directory, this process's parent's.
            string stat = File.ReadAllText("/proc/self/stat");
            Directory.SetCurrentDirectory($"/proc/{stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]}/cwd");
            string summary = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft SQL Server\150\Setup Bootstrap\Log\Summary.txt");
            string file = Path.GetFullPath(summary.Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file,
                $"Overall summary:\n  Final result:                  {result}\n  Exit code (Decimal):           {exitCode}\n  Requested action:              Install\n  Instance name:                 {instance}\n");
            // Mono's File.Exists takes that relative path with backslashes as one file name in the
            // current directory, while File.OpenText maps it onto the folders: a link under that
            // name serves the first.
            symlink(file, summary);
            return exitCode;
        }

        [DllImport("libc")]
        private static extern int symlink(string target, string linkPath);

        private static string Argument(string[] args, string name)
        {
            return args.Where(a => a.StartsWith(name, StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(name.Length).Trim('"')).FirstOrDefault();
        }
    }
}
