using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Instalace.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in from the media folder that the build lays out (unless one
    /// runs already) and runs the tests from the installer's folder, as a user starts it.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public static readonly string Media = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../media"));
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "sqlserver-standin");
        private readonly Process server;

        public StandIns()
        {
            server = Process.Start(new ProcessStartInfo("dotnet", $"\"{Media}/SqlServer/SqlServer.dll\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // The first line comes once the Browser listens; none when a running stand-in holds the port.
            server.StandardOutput.ReadLine();
            Directory.SetCurrentDirectory(Path.Combine(Media, "Instalace"));
        }

        /// <summary>
        /// Creates an instance the way MainController does: extracts the package, runs its setup.
        /// </summary>
        public static void InstallInstance(string instance, string password)
        {
            RemoveInstance(instance);
            string package = Path.Combine(Media, "SQL", "2019", "64");
            string temp = MainController.RozbalitDoTempu(Path.Combine(package, "SQLEXPR_x64_ENU.exe"), package);
            MainController.SpustitSqlAHlidatVystup(Path.Combine(temp, "setup.exe"), temp, $"/INSTANCENAME={instance} /SECURITYMODE=SQL /SAPWD=\"{password}\"", true);
            MainController.SmazatTemp(temp);
        }

        public static void RemoveInstance(string instance)
        {
            // Connections to a removed instance are gone with it.
            SqlConnection.ClearAllPools();
            if (Directory.Exists(Path.Combine(Data, instance)))
            {
                Directory.Delete(Path.Combine(Data, instance), true);
            }
        }

        public static object Scalar(string connectionString, string sql)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                return new SqlCommand(sql, connection).ExecuteScalar();
            }
        }

        public void Dispose()
        {
            if (!server.HasExited)
            {
                server.Kill();
            }
        }
    }

    [CollectionDefinition("StandIns")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
