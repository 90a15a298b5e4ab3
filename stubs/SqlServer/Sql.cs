// Part of the SQL Server stand-in (see Program.cs): T-SQL batches, split into statements. The
// statements that only SQL Server has (USE, CREATE DATABASE, BACKUP, RESTORE, ALTER DATABASE,
// DECLARE / SET / PRINT, IF) are carried out here; the rest goes to SQLite, with T-SQL's TOP,
// dbo., N'' and the database lists turned into SQLite's forms.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public partial class Session
    {
        private static readonly string[] Verbs = { "USE", "CREATE", "ALTER", "DROP", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "PRINT", "BACKUP", "RESTORE", "IF", "SELECT" };

        private SqliteConnection database;
        private string currentDatabase;
        private Dictionary<string, object> variables = new Dictionary<string, object>();

        private class SqlError : Exception
        {
            public readonly int Number;

            public SqlError(int number, string message) : base(message)
            {
                Number = number;
            }
        }

        private void ExecuteBatch(string sql)
        {
            variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                bool skip = false;
                foreach (List<string> statement in Split(Lex(sql)))
                {
                    string verb = statement[0].ToUpperInvariant();
                    if (skip)
                    {
                        skip = false;
                    }
                    else if (verb == "IF")
                    {
                        // The condition is evaluated by SQLite inside a CASE expression, so it
                        // must be valid SQLite. A false IF here only skips the one statement after
                        // it, unlike SQL Server, where IF can govern a BEGIN…END block and have an
                        // ELSE.
                        skip = Convert.ToInt64(Scalar(new[] { "CASE", "WHEN" }.Concat(statement.Skip(1)).Concat(new[] { "THEN", "1", "ELSE", "0", "END" }))) == 0;
                    }
                    else
                    {
                        Execute(verb, statement);
                    }
                }
                Done(0xFD, 0, 0, 0);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"{e.Message}\n{sql}");
                // Any failure ends the whole batch and is reported once. Exceptions other than
                // SqlError all get number 50000. SQL Server, by contrast, reports each error's own
                // number and goes on after statement-level errors.
                Error((e as SqlError)?.Number ?? 50000, e.Message, 16);
                Done(0xFD, 0x02, 0, 0);
            }
        }

        private void Execute(string verb, List<string> t)
        {
            string second = t.Count > 1 ? t[1].ToUpperInvariant() : "";
            if (verb == "USE")
            {
                OpenDatabase(Name(t[1]));
            }
            else if (verb == "CREATE" && second == "DATABASE")
            {
                CreateDatabase(Name(t[2]));
            }
            else if (verb == "ALTER" && second == "DATABASE")
            {
                using (SqliteConnection c = Connect(Name(t[2])))
                {
                    // Every ALTER DATABASE is treated as a logical file rename from NAME to
                    // NEWNAME; its other options are not carried out, unlike in SQL Server.
                    Run(c, "UPDATE sysfiles SET name = @new WHERE name = @old", Scalar(After(t, "NEWNAME")), Scalar(After(t, "NAME")));
                }
            }
            else if (verb == "BACKUP")
            {
                Connect(Name(t[2])).Dispose();
                // BACKUP writes no backup format: it copies the SQLite file to the DISK path and
                // overwrites any file there. SQL Server by default appends a backup set to an
                // existing file.
                File.Copy(DatabaseFile(Name(t[2])), (string)Scalar(After(t, "DISK")), true);
            }
            else if (verb == "RESTORE")
            {
                File.Copy((string)Scalar(After(t, "DISK")), DatabaseFile(Name(t[2])), true);
                using (SqliteConnection c = Connect(Name(t[2])))
                {
                    for (int i = t.FindIndex(x => x.Equals("MOVE", StringComparison.OrdinalIgnoreCase)); i >= 0 && i + 3 < t.Count; i = t.FindIndex(i + 1, x => x.Equals("MOVE", StringComparison.OrdinalIgnoreCase)))
                    {
                        Run(c, "UPDATE sysfiles SET filename = @new WHERE name = @old", Scalar(new[] { t[i + 3] }), Scalar(new[] { t[i + 1] }));
                    }
                }
            }
            else if (verb == "DECLARE")
            {
                variables[t[1]] = t.Contains("=") ? Scalar(t.Skip(t.IndexOf("=") + 1)) : null;
            }
            else if (verb == "SET" && t[1].StartsWith("@"))
            {
                // Only SET @variable = expression is handled. Any other SET, such as SET NOCOUNT
                // ON, falls through every branch below and does nothing, unlike in SQL Server.
                variables[t[1]] = Scalar(t.Skip(3));
            }
            else if (verb == "PRINT")
            {
                Error(0, Convert.ToString(Scalar(t.Skip(1))), 0);
            }
            else if (verb != "SET")
            {
                // A statement in parentheses, e.g. (SELECT TOP 1 [name] FROM sysfiles), is a query.
                using (SqliteCommand command = Command(database, Translate(verb == "(" && t[t.Count - 1] == ")" ? t.GetRange(1, t.Count - 2) : t)))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.FieldCount > 0)
                    {
                        List<object[]> rows = new List<object[]>();
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                        ResultSet(Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray(), rows);
                        Done(0xFD, 0x11, 0xC1, rows.Count);
                    }
                    else if (verb == "INSERT" || verb == "UPDATE" || verb == "DELETE")
                    {
                        Done(0xFD, 0x11, 0xC3, reader.RecordsAffected);
                    }
                }
            }
        }

        /// <summary>
        /// The value after "KEY =", e.g. the path of TO DISK = N'...'.
        /// </summary>
        private static IEnumerable<string> After(List<string> t, string key)
        {
            return t.Skip(t.FindIndex(x => x.Equals(key, StringComparison.OrdinalIgnoreCase)) + 2).Take(1);
        }

        private object Scalar(IEnumerable<string> expression)
        {
            using (SqliteCommand command = Command(database, "SELECT " + Translate(expression)))
            {
                object value = command.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        private SqliteCommand Command(SqliteConnection connection, string text)
        {
            SqliteCommand command = new SqliteCommand(text, connection);
            foreach (KeyValuePair<string, object> variable in variables.Where(v => text.IndexOf(v.Key, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                command.Parameters.AddWithValue(variable.Key, variable.Value ?? DBNull.Value);
            }
            return command;
        }

        private static void Run(SqliteConnection connection, string text, params object[] values)
        {
            using (SqliteCommand command = new SqliteCommand(text, connection))
            {
                string[] names = { "@new", "@old", "@file", "@log" };
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue(names[i], values[i] ?? DBNull.Value);
                }
                command.ExecuteNonQuery();
            }
        }

        private string DatabaseFile(string name)
        {
            return Directory.GetFiles(instanceFolder, "*.mdf").FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? Path.Combine(instanceFolder, name + ".mdf");
        }

        private SqliteConnection Connect(string name)
        {
            if (!File.Exists(DatabaseFile(name)))
            {
                throw new SqlError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
            }
            SqliteConnection connection = new SqliteConnection($"Data Source={DatabaseFile(name)};Mode=ReadWrite;Pooling=False");
            connection.Open();
            return connection;
        }

        private void OpenDatabase(string name)
        {
            SqliteConnection connection = Connect(name);
            database?.Dispose();
            database = connection;
            string old = currentDatabase ?? "";
            currentDatabase = Path.GetFileNameWithoutExtension(DatabaseFile(name));
            EnvChange(1, Encoding.Unicode.GetBytes(currentDatabase), Encoding.Unicode.GetBytes(old));
        }

        /// <summary>
        /// A database is name.mdf; its table sysfiles holds the logical names of its data and log file.
        /// </summary>
        private void CreateDatabase(string name)
        {
            if (File.Exists(DatabaseFile(name)))
            {
                throw new SqlError(1801, $"Database '{name}' already exists. Choose a different database name.");
            }
            // Only the database name is read. ON, LOG ON, COLLATE and the other clauses of CREATE
            // DATABASE are ignored, and both file names always point into the instance folder.
            string file = Path.Combine(instanceFolder, name + ".mdf");
            using (SqliteConnection connection = new SqliteConnection($"Data Source={file};Pooling=False"))
            {
                connection.Open();
                Run(connection, "CREATE TABLE sysfiles (fileid INT, name NVARCHAR(128), filename NVARCHAR(260)); INSERT INTO sysfiles VALUES (1, @new, @file), (2, @new || '_log', @log)",
                    name, null, file, Path.Combine(instanceFolder, name + "_log.ldf"));
            }
        }

        private static string Name(string token)
        {
            return token.StartsWith("[") ? token.Substring(1, token.Length - 2).Replace("]]", "]") : token.Trim('"');
        }

        private string Translate(IEnumerable<string> statement)
        {
            List<string> t = statement.ToList();
            for (int i = 0; i + 1 < t.Count; i++)
            {
                if (Name(t[i]).ToUpperInvariant() == "DBO" && t[i + 1] == ".")
                {
                    t[i] = t[i + 1] = "\0";
                }
            }
            t.RemoveAll(x => x == "\0");
            for (int i = 0; i < t.Count; i++)
            {
                string u = t[i].ToUpperInvariant();
                string third = i + 2 < t.Count && t[i + 1] == "." ? Name(t[i + 2]).ToUpperInvariant() : "";
                if ((Name(u) == "SYS" && third == "DATABASES") || (Name(u) == "MASTER" && third == "SYSDATABASES"))
                {
                    t.RemoveRange(i, 3);
                    // The catalog view becomes a list of the instance's .mdf names with a single
                    // case-insensitive name column; the other columns that SQL Server has do not
                    // exist here.
                    t.Insert(i, "(SELECT column1 COLLATE NOCASE AS name FROM (VALUES " + string.Join(", ", Directory.GetFiles(instanceFolder, "*.mdf")
                        .Select(f => "('" + Path.GetFileNameWithoutExtension(f).Replace("'", "''") + "')")) + "))");
                }
                else if (u == "SERVERPROPERTY")
                {
                    t.RemoveRange(i, 4);
                    // Any SERVERPROPERTY call yields this one fixed version string, whatever
                    // property is asked for.
                    t.Insert(i, "'15.0.2000.5'");
                }
                else if (u == "TOP" && i > 0 && t[i - 1].ToUpperInvariant() == "SELECT")
                {
                    string count = t[i + 1] == "(" ? t[i + 2] : t[i + 1];
                    t.RemoveRange(i, t[i + 1] == "(" ? 4 : 2);
                    int end = i, depth = 0;
                    for (; end < t.Count && (depth > 0 || t[end] != ")"); end++)
                    {
                        depth += t[end] == "(" ? 1 : t[end] == ")" ? -1 : 0;
                    }
                    t.InsertRange(end, new[] { "LIMIT", count });
                    i--;
                }
            }
            return string.Join(" ", t);
        }

        /// <summary>
        /// Words, numbers, @variables, 'strings' (N'' too), [names], "names" and operators;
        /// comments and white space are dropped.
        /// </summary>
        private static List<string> Lex(string sql)
        {
            List<string> tokens = new List<string>();
            for (int i = 0; i < sql.Length;)
            {
                char c = sql[i];
                char next = i + 1 < sql.Length ? sql[i + 1] : '\0';
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                if (c == '-' && next == '-' || c == '/' && next == '*')
                {
                    i = c == '-' ? sql.IndexOf('\n', i) : sql.IndexOf("*/", i, StringComparison.Ordinal) + 2;
                    i = i < 2 ? sql.Length : i;
                    continue;
                }
                if ((c == 'N' || c == 'n') && next == '\'')
                {
                    start = ++i;
                    c = '\'';
                }
                if (c == '\'' || c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : c;
                    for (i++; i < sql.Length && !(sql[i] == close && (i + 1 >= sql.Length || sql[i + 1] != close)); i += sql[i] == close ? 2 : 1)
                    {
                    }
                    i = Math.Min(i + 1, sql.Length);
                }
                else if (char.IsLetterOrDigit(c) || "_@#".IndexOf(c) >= 0)
                {
                    for (; i < sql.Length && (char.IsLetterOrDigit(sql[i]) || "_@#$".IndexOf(sql[i]) >= 0 || sql[i] == '.' && char.IsDigit(c)); i++)
                    {
                    }
                }
                else
                {
                    i += "<>!=|".IndexOf(c) >= 0 && "<>=|".IndexOf(next) >= 0 ? 2 : 1;
                }
                tokens.Add(sql.Substring(start, i - start));
            }
            return tokens;
        }

        /// <summary>
        /// A statement ends at ';' or where the next one begins: a leading keyword outside
        /// parentheses, but not SELECT within INSERT or CREATE, nor SET within UPDATE. USE takes
        /// one name; IF holds only its condition, and the statement after it is its body.
        /// </summary>
        private static List<List<string>> Split(List<string> tokens)
        {
            List<List<string>> statements = new List<List<string>>();
            List<string> current = null;
            int depth = 0;
            foreach (string token in tokens)
            {
                string u = token.ToUpperInvariant();
                string first = current?[0].ToUpperInvariant();
                if (depth == 0 && token == ";")
                {
                    current = null;
                    continue;
                }
                if (current == null || depth == 0 && (first == "USE" && current.Count == 2 || Verbs.Contains(u)
                    && !(u == "SELECT" && (first == "INSERT" || first == "CREATE" || new[] { "UNION", "ALL", "EXCEPT", "INTERSECT" }.Contains(current.Last().ToUpperInvariant())))
                    && !(u == "SET" && first == "UPDATE")))
                {
                    statements.Add(current = new List<string>());
                }
                current.Add(token);
                depth += token == "(" ? 1 : token == ")" ? -1 : 0;
            }
            return statements;
        }
    }
}
