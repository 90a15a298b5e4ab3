/*
 * Runs T-SQL against SQL Server through System.Data.SqlClient: script files split into batches on
 * GO lines, whole files or strings sent as one command, a check that a database exists, and a copy
 * of one database into another by backup and restore. The script-running methods open their own
 * connection and close it in a finally block. The copy routine works through the private helpers
 * DoCommand and DoCommandScalar, which reopen the connection when needed and allow an hour per
 * command. Statements are built by string concatenation, with names passed through
 * EscapeIdentifier for bracketed identifiers and EscapeLiteral for quoted strings.
 * Application.DoEvents runs between steps so a Windows Forms UI keeps handling messages during
 * long work.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Instalace
{
    public class SqlManager
    {
        /// <summary>
        /// Collects lines until one that is exactly GO after trimming, in any case, then runs the
        /// collected text as one batch and adds up the affected row counts. A batch that raises
        /// SqlException is recorded and the run goes on. After the whole file, one Exception
        /// carries every message, its batch text and a separator, plus a closing count line. For
        /// example, "A", "GO", "B" runs "A" and then "B" as separate batches.
        /// </summary>
        public static int CallFileScript(string connectionString, string fileScript, bool includeUseDatabase, string database)
        {
            FileInfo fi = new FileInfo(fileScript);
            StringBuilder sb_exceptions = new StringBuilder();
            string dataFile = "";
            StreamReader fs_Script = fi.OpenText();

            int exceptions_count = 0;

            SqlConnection conn = new SqlConnection(connectionString);
            int rows = 0;
            try
            {
                conn.Open();

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;

                // Text after the last GO runs as a final batch in the same way, as if a GO followed it.
                while (!fs_Script.EndOfStream || dataFile != "")
                {
                    string radek = fs_Script.EndOfStream ? "GO" : fs_Script.ReadLine();
                    // Only a bare GO splits; a line such as "GO 5" or "GO -- note" stays inside
                    // the batch text.
                    if (radek.Trim().ToUpper().Equals("GO"))
                    {
                        // The USE is sent as its own command before every batch, so each batch
                        // starts in the given database even if an earlier batch switched context.
                        // Its errors are not caught below, so a failing USE ends the whole run.
                        if (includeUseDatabase)
                        {
                            string use = "USE [" + EscapeIdentifier(database) + "]" + Environment.NewLine;

                            cmd.CommandText = use;
                            cmd.CommandTimeout = 1800;
                            cmd.ExecuteNonQuery();
                        }

                        cmd.CommandText = dataFile;
                        try
                        {
                            cmd.CommandTimeout = 1800;
                            // ExecuteNonQuery returns -1 for statements that report no row count; that
                            // adds nothing to the sum.
                            rows += Math.Max(0, cmd.ExecuteNonQuery());
                        }
                        catch (SqlException sqle)
                        {
                            exceptions_count++;
                            sb_exceptions.AppendLine(sqle.Message);
                            sb_exceptions.AppendLine(dataFile);
                            sb_exceptions.AppendLine("*****************");
                        }
                        // Cleared after success or failure, so a failed batch is never re-sent
                        // with the next one.
                        dataFile = "";

                        Application.DoEvents();
                    }
                    else
                    {
                        dataFile = dataFile + radek + Environment.NewLine;
                    }
                }
            }
            finally
            {
                fs_Script.Close();
                conn.Close();
            }

            // Errors surface only after all batches have run, so the batches that succeeded stay
            // applied.
            if (exceptions_count > 0)
            {
                sb_exceptions.AppendLine(string.Format("Celkem {0} problémů.", exceptions_count));
                throw new Exception(sb_exceptions.ToString());
            }

            return rows;
        }

        /// <summary>
        /// Sends the whole file as one command, with no splitting on GO. An empty file sends
        /// nothing and returns 0. Otherwise the result is ExecuteNonQuery's value, which is -1 when
        /// the statements report no row count.
        /// </summary>
        public static int CallFileScriptAll(string connectionString, string fileScript)
        {
            FileInfo fi = new FileInfo(fileScript);
            StreamReader fs_Script = fi.OpenText();
            string dataFile = fs_Script.ReadToEnd();
            fs_Script.Close();

            SqlConnection conn = new SqlConnection(connectionString);
            conn.Open();

            int rows = 0;
            try
            {
                if (dataFile != "")
                {
                    SqlCommand cmd = new SqlCommand(dataFile, conn)
                    {
                        CommandTimeout = 1800
                    };
                    rows = cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                conn.Close();
            }

            return rows;
        }

        /// <summary>
        /// Same as CallFileScriptAll, but takes the script text directly; only the empty string
        /// skips execution.
        /// </summary>
        public static int CallScriptAll(string connectionString, string script)
        {
            SqlConnection conn = new SqlConnection(connectionString);
            conn.Open();

            int rows = 0;
            try
            {
                if (script != "")
                {
                    SqlCommand cmd = new SqlCommand(script, conn)
                    {
                        CommandTimeout = 1800
                    };
                    rows = cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                conn.Close();
            }

            return rows;
        }

        /// <summary>
        /// Reads the server's database list from the sp_databases procedure. The adapter opens and
        /// closes the closed connection itself during Fill. Names are compared after ToLower, so
        /// "Shop" matches "SHOP". The catch only rethrows, leaving exceptions unchanged.
        /// </summary>
        public static bool DatabaseExists(string connectionString, string databaseName)
        {
            try
            {
                SqlDataAdapter da = new SqlDataAdapter(new SqlCommand("sp_databases", new SqlConnection(connectionString)) { CommandType = CommandType.StoredProcedure });

                DataTable dt = new DataTable();
                da.Fill(dt);
                if (dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        if (dr["DATABASE_NAME"].ToString().ToLower().Equals(databaseName.ToLower()))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// GetTempFileName creates an empty, uniquely named file. Appending "_dir" to that name
        /// gives a directory name that no other call gets. For example, "X.tmp" with "data.bak"
        /// yields "X.tmp_dir\data.bak". The directory is created, but the returned file is not, and
        /// the temp file itself stays on disk.
        /// </summary>
        public static string ReserveTempFileName(string fileNameOrig)
        {
            string fileName = Path.GetTempFileName();

            string ret = fileName + "_dir";
            Directory.CreateDirectory(ret);

            return ret + "\\" + fileNameOrig;
        }

        /// <summary>
        /// Copies databaseSource into databaseDestination. It backs up the source to a file in
        /// bakCesta, creates the destination if it is missing, restores the backup over it and
        /// renames the logical file names. The backup path is used by the server, so bakCesta must
        /// be a folder the server can write to.
        /// </summary>
        public static void CopyDatabaseToDatabase(string connectionString, string databaseSource, string databaseDestination, string bakCesta)
        {
            SqlTransaction transaction = null;
            SqlConnection connection = null;
            try
            {
                //Připojíme se k SQL serveru.
                connection = CreateSqlConnection(connectionString);

                StringBuilder sql = new StringBuilder();
                // For source "Shop", the file is "temptShop.bak"-free of suffixes:
                // "<bakCesta>\tempShop.bak". Reassigning bakCesta here also lets the finally block
                // delete it.
                bakCesta = Path.Combine(bakCesta, "temp" + databaseSource + ".bak");
                // Creates or empties the file and releases the handle before the server writes to
                // it. INIT then overwrites any backup sets already in it.
                File.Create(bakCesta).Close();
                //Vytvoříme bakup existující databáze.
                sql.AppendLine(@"USE [master]");
                sql.AppendLine(@"BACKUP DATABASE [" + EscapeIdentifier(databaseSource) + "]");
                sql.AppendLine(@"      TO DISK = N'" + EscapeLiteral(bakCesta) + "'");
                sql.AppendLine(@"      WITH DESCRIPTION = N'" + EscapeLiteral("kopirovaci zaloha " + databaseSource) + "', NAME = N'" + EscapeLiteral(databaseSource) + "', INIT");

                DoCommand(connection, transaction, sql.ToString());

                sql = new StringBuilder();
                // Older servers only have master.dbo.sysdatabases; later ones are queried through
                // sys.databases.
                if (IsThisSql2000(connection))
                {
                    //Vytvoříme novou databázi pro import bakupu (pokud již neexistuje).

                    sql.AppendLine(@"IF NOT EXISTS(SELECT * FROM master.dbo.sysdatabases WHERE [name] = '" + EscapeLiteral(databaseDestination) + "')");
                    sql.AppendLine(@"    CREATE DATABASE [" + EscapeIdentifier(databaseDestination) + "]");
                }
                else
                {
                    //SQL >2000
                    sql.AppendLine(@"IF NOT EXISTS(SELECT * FROM sys.databases WHERE [name] = '" + EscapeLiteral(databaseDestination) + "')");
                    sql.AppendLine(@"    CREATE DATABASE [" + EscapeIdentifier(databaseDestination) + "]");
                }

                DoCommand(connection, transaction, sql.ToString());

                sql = new StringBuilder();

                // Built as one batch because T-SQL variables live only within a batch. It reads
                // the source's logical data (fileid 1) and log (fileid 2) names and the physical
                // paths of the destination. The RESTORE with REPLACE then moves the source's files
                // onto the destination's paths, so the source's own files are not overwritten.
                sql.AppendLine(@"USE [" + EscapeIdentifier(databaseSource) + "]");
                sql.AppendLine(@"DECLARE @logicalData AS NVARCHAR(1024)");
                sql.AppendLine(@"SET @logicalData = (SELECT TOP 1 [name] FROM sysfiles WHERE [fileid]=1)");

                sql.AppendLine(@"DECLARE @logicalLog AS NVARCHAR(1024)");
                sql.AppendLine(@"SET @logicalLog = (SELECT TOP 1 [name] FROM sysfiles WHERE [fileid]=2)");

                sql.AppendLine(@"USE [" + EscapeIdentifier(databaseDestination) + "]");
                sql.AppendLine(@"DECLARE @dataPath AS NVARCHAR(1024)");
                sql.AppendLine(@"SET @dataPath = (SELECT TOP 1 [FileName] FROM sysfiles WHERE [fileid]=1)");
                sql.AppendLine(@"SET @dataPath = RTRIM(@dataPath)");

                sql.AppendLine(@"DECLARE @logPath AS NVARCHAR(1024)");
                sql.AppendLine(@"SET @logPath = (SELECT TOP 1 [FileName] FROM sysfiles WHERE [fileid]=2)");
                sql.AppendLine(@"SET @logPath = RTRIM(@logPath)");

                sql.AppendLine(@"PRINT @dataPath");

                sql.AppendLine(@"USE [master]");

                sql.AppendLine(@"RESTORE DATABASE [" + EscapeIdentifier(databaseDestination) + "]");
                sql.AppendLine(@"      FROM DISK = N'" + EscapeLiteral(bakCesta) + "' WITH FILE = 1, REPLACE,");
                sql.AppendLine(@"      MOVE @logicalData TO @dataPath,");
                sql.AppendLine(@"      MOVE @logicalLog TO @logPath");

                DoCommand(connection, transaction, sql.ToString());

                // Najdeme logické názvuy souborů .mdf .ldf
                sql = new StringBuilder();
                sql.AppendLine(@"USE [" + EscapeIdentifier(databaseDestination) + "]");
                sql.AppendLine(@"(SELECT TOP 1 [name] FROM sysfiles WHERE [fileid]=1)");

                // After the restore, the destination's logical names are still the source's; they
                // are read back here for the rename below.
                var dataName = DoCommandScalar(connection, transaction, sql.ToString()).ToString();

                sql = new StringBuilder();
                sql.AppendLine(@"USE [" + EscapeIdentifier(databaseDestination) + "]");
                sql.AppendLine(@"(SELECT TOP 1 [name] FROM sysfiles WHERE [fileid]=2)");

                var logName = DoCommandScalar(connection, transaction, sql.ToString()).ToString();

                // Předěláme prefix názvů souborů (.mdf .ldf) na název databáze
                sql = new StringBuilder();
                sql.AppendLine(@"USE [master]");
                // For destination "ShopCopy", the logical files become "ShopCopy" and
                // "ShopCopy_log".
                sql.AppendLine(@"ALTER DATABASE [" + EscapeIdentifier(databaseDestination) + @"] MODIFY FILE (NAME=N'" + EscapeLiteral(dataName.Trim()) + @"', NEWNAME=N'" + EscapeLiteral(databaseDestination) + @"')");
                sql.AppendLine(@"ALTER DATABASE [" + EscapeIdentifier(databaseDestination) + @"] MODIFY FILE (NAME=N'" + EscapeLiteral(logName.Trim()) + @"', NEWNAME=N'" + EscapeLiteral(databaseDestination) + @"_log')");

                DoCommand(connection, transaction, sql.ToString());
            }
            finally
            {
                // The connection is closed and the backup file deleted even when a step throws.
                if (connection != null)
                    CloseConnection(connection);
                // If the failure happened before the path was extended, bakCesta is still the
                // folder. File.Exists is false for a directory, so nothing is deleted.
                if (bakCesta != String.Empty && File.Exists(bakCesta))
                    File.Delete(bakCesta);
            }
        }

        /// <summary>
        /// Doubles closing brackets so the name stays inside [ ]; "a]b" becomes "a]]b". A null name
        /// stays null, which concatenates as empty.
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            return name?.Replace("]", "]]");
        }

        /// <summary>
        /// Doubles single quotes for N'...' literals; "O'Neil" becomes "O''Neil".
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Opens the connection if needed and enlists the transaction only when one is given. It
        /// allows 3600 seconds, pumps UI messages afterwards and returns the affected row count.
        /// </summary>
        private static int DoCommand(SqlConnection connection, SqlTransaction trans, string commandText)
        {
            CheckOpened(connection);
            SqlCommand cmd;
            if (trans != null)
            {
                cmd = new SqlCommand(commandText, connection, trans);
            }
            else
            {
                cmd = new SqlCommand(commandText, connection);
            }

            cmd.CommandTimeout = 3600;
            int r = cmd.ExecuteNonQuery();
            Application.DoEvents();
            return r;
        }

        /// <summary>
        /// Same setup as DoCommand, but returns the first column of the first row and does not call
        /// DoEvents.
        /// </summary>
        private static object DoCommandScalar(SqlConnection connection, SqlTransaction trans, string commandText)
        {
            CheckOpened(connection);
            SqlCommand cmd;
            if (trans != null)
            {
                cmd = new SqlCommand(commandText, connection, trans);
            }
            else
            {
                cmd = new SqlCommand(commandText, connection);
            }
            cmd.CommandTimeout = 3600;
            return cmd.ExecuteScalar();
        }

        /// <summary>
        /// Opens on any state other than Open.
        /// </summary>
        private static void CheckOpened(SqlConnection connection)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
        }

        /// <summary>
        /// Closes on any state other than Closed.
        /// </summary>
        private static void CloseConnection(SqlConnection connection)
        {
            if (connection.State != ConnectionState.Closed)
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Opens immediately, so a bad connection string or unreachable server fails before the
        /// copy writes any file.
        /// </summary>
        private static SqlConnection CreateSqlConnection(string connectionString)
        {
            SqlConnection conn = new SqlConnection(connectionString);
            conn.Open();
            return conn;
        }

        private static bool IsThisSql2000(SqlConnection connection)
        {
            StringBuilder sql2000 = new StringBuilder();

            sql2000.AppendLine(@"USE [MASTER]");
            sql2000.AppendLine(@"SELECT SERVERPROPERTY('productversion') as productversion");

            // The product version string is, for example, "8.00.194", which gives true, or
            // "10.50.1600.1", which gives false. Any non-string or null result counts as false.
            var version = DoCommandScalar(connection, null, sql2000.ToString());
            // ocekavan verze 8.x ->SQL server 2000
            if (version != null && version is string && ((string)version).StartsWith("8."))
            {
                //this version is SQL2000
                return true;
            }
            return false;
        }
    }
}
