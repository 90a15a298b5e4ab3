/*
 * Exercises SqlManager against a SQL Server instance that the StandIns collection fixture starts
 * and that the constructor installs once per test run. Each test creates its own database through
 * SqlManager.CallScriptAll or a script file, then checks row counts and file names with
 * StandIns.Scalar. All tests belong to the "StandIns" collection, so xUnit runs them one at a
 * time, which the shared static flag and single temp script file rely on.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using Xunit;

namespace Instalace.Tests
{
    [Collection("StandIns")]
    public class SqlManagerTests
    {
        private const string Instance = "SQLMANAGERTEST";
        private const string Cs = @"Data Source=.\" + Instance + "; User ID=sa; Password=Heslo.123;";
        /// <summary>
        /// xUnit builds a new class instance per test, so only this static flag keeps the instance
        /// from being reinstalled before every test.
        /// </summary>
        private static bool installed;

        public SqlManagerTests()
        {
            if (!installed)
            {
                StandIns.InstallInstance(Instance, "Heslo.123");
                installed = true;
            }
        }

        private static string Script(string text)
        {
            // Every call overwrites the same file, which works only because tests in this
            // collection never run in parallel.
            string file = Path.Combine(Path.GetTempPath(), "instalace-test.sql");
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void CallFileScript_RunsGoBatchesAndTheTextAfterTheLast_SummingRows()
        {
            // Expected 3 is the two rows inserted in the second batch plus the one row of text
            // after the last separator, so separators must match in lowercase and with padding.
            int rows = SqlManager.CallFileScript(Cs, Script("CREATE DATABASE [Davky]\ngo\nUSE [Davky]\nCREATE TABLE Polozka (Id INT)\nINSERT INTO Polozka VALUES (1), (2)\n  GO  \nINSERT INTO Polozka VALUES (3)\n"), false, null);

            Assert.Equal(3, rows);
            Assert.Equal(3, Convert.ToInt32(StandIns.Scalar(Cs, "USE [Davky] SELECT COUNT(*) FROM Polozka")));
        }

        [Fact]
        public void CallFileScript_CollectsBatchErrors_AndUsesTheDatabaseBeforeEachBatch()
        {
            SqlManager.CallScriptAll(Cs, "CREATE DATABASE [Chyby]");

            // Batch two switches to master and fails, yet batch three still inserts into Chyby
            // because the given database is selected before each batch and errors are collected
            // instead of stopping the run.
            Exception e = Assert.Throws<Exception>(() => SqlManager.CallFileScript(Cs, Script("CREATE TABLE Polozka (Id INT)\nGO\nUSE [master]\nSELECT * FROM Neexistuje\nGO\nINSERT INTO Polozka VALUES (1)\n"), true, "Chyby"));

            Assert.EndsWith("Celkem 1 problémů.", e.Message.Trim());
            Assert.Equal(1, Convert.ToInt32(StandIns.Scalar(Cs, "USE [Chyby] SELECT COUNT(*) FROM Polozka")));
        }

        [Fact]
        public void CallFileScriptAll_SendsTheWholeFileAsOneBatch()
        {
            SqlManager.CallScriptAll(Cs, "CREATE DATABASE [Cely]");

            Assert.Equal(2, SqlManager.CallFileScriptAll(Cs, Script("USE [Cely]\nCREATE TABLE T (Id INT)\nINSERT INTO T VALUES (1), (2)\n")));
            // Without splitting, GO reaches the server inside the batch and is rejected as a
            // syntax error.
            Assert.Throws<SqlException>(() => SqlManager.CallFileScriptAll(Cs, Script("USE [Cely]\nCREATE TABLE U (Id INT)\nGO\n")));
        }

        [Fact]
        public void CallScriptAll_RunsTheScriptAsOneBatch()
        {
            // Three is the 1 + 2 inserted rows; DELETE matches no row and adds nothing.
            Assert.Equal(3, SqlManager.CallScriptAll(Cs, "CREATE DATABASE [Skript]\nUSE [Skript]\nCREATE TABLE T (Id INT)\nINSERT INTO T VALUES (1)\nINSERT INTO T VALUES (2), (3)\nDELETE FROM T WHERE Id > 5"));
        }

        [Fact]
        public void DatabaseExists_ComparesNamesWithoutCase()
        {
            SqlManager.CallScriptAll(Cs, "CREATE DATABASE [Velka]");

            Assert.True(SqlManager.DatabaseExists(Cs, "VELKA"));
            Assert.False(SqlManager.DatabaseExists(Cs, "Neexistuje"));
        }

        [Fact]
        public void ReserveTempFileName_GivesEachCallItsOwnFolder()
        {
            string first = SqlManager.ReserveTempFileName("zaloha.bak");
            string second = SqlManager.ReserveTempFileName("zaloha.bak");

            Assert.NotEqual(first, second);
            Assert.EndsWith("_dir\\zaloha.bak", first);
            Assert.True(Directory.Exists(first.Substring(0, first.Length - "\\zaloha.bak".Length)));
        }

        [Fact]
        public void CopyDatabaseToDatabase_RestoresTheRowsUnderTheDestinationsFileNames()
        {
            SqlManager.CallScriptAll(Cs, "CREATE DATABASE [Zdroj]\nUSE [Zdroj]\nCREATE TABLE T (Id INT)\nINSERT INTO T VALUES (1), (2)");
            string folder = Path.GetTempPath();

            // The copy goes through a backup file in the given folder, which must be removed
            // afterwards, and restores with logical files renamed after the destination while the
            // source keeps its names.
            SqlManager.CopyDatabaseToDatabase(Cs, "Zdroj", "Kopie", folder);

            Assert.Equal(2, Convert.ToInt32(StandIns.Scalar(Cs, "USE [Kopie] SELECT COUNT(*) FROM T")));
            Assert.Equal("Kopie", StandIns.Scalar(Cs, "USE [Kopie] SELECT TOP 1 [name] FROM sysfiles WHERE [fileid]=1"));
            Assert.Equal("Kopie_log", StandIns.Scalar(Cs, "USE [Kopie] SELECT TOP 1 [name] FROM sysfiles WHERE [fileid]=2"));
            Assert.Equal("Zdroj", StandIns.Scalar(Cs, "USE [Zdroj] SELECT TOP 1 [name] FROM sysfiles WHERE [fileid]=1"));
            Assert.False(File.Exists(Path.Combine(folder, "tempZdroj.bak")));
        }
    }
}
