/*
 * Builds a throwaway environment under the temp folder: the constructor creates top/app and fills
 * app.accde from a SQL script, the built executables run under mono with output and errors
 * captured, and Dispose deletes it all. Runs from one folder share its registry folder, so a
 * provider the installer registers stays visible to later runs in the same test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Mono.Data.Sqlite;

namespace AlroNix.Tests
{
    // A folder of its own (top/app/app.accde) and a registry of its own, in which the built program runs as a user runs it.
    sealed class AppFolder : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A new GUID per instance, so no two instances share files or registry.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "alronix-" + Guid.NewGuid().ToString("N"));

        public string Accde => Path.Combine(Root, "top", "app", "app.accde");
        public string Log => File.ReadAllText(Path.Combine(Root, "top", "app", "log.txt"));

        public AppFolder(string sql)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Accde));
            Execute(Accde, sql);
        }

        // An .accde here: a SQLite file with MSysObjects(Name, Connect) and ODBCConnections(ODBC, uid, pwd, Status).
        public static void Execute(string path, string sql)
        {
            // Without FailIfMissing, SQLite creates a missing file, which is how the constructor
            // makes a new database.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        public static List<string> Query(string path, string sql)
        {
            List<string> rows = new List<string>();
            // FailIfMissing makes a missing file throw rather than come back as an empty database.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + path + ";FailIfMissing=True"))
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                connection.Open();
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        // Columns are joined by |, a NULL giving an empty column: a row Settings
                        // with a NULL Connect reads Settings|.
                        rows.Add(string.Join("|", values));
                    }
                }
            }
            return rows;
        }

        public string Run(params string[] args)
        {
            return Mono("AlroNix.exe", args);
        }

        public void RegisterProvider()
        {
            Mono("AccessDatabaseEngine2016_32.exe");
        }

        public static string Start(string registry, string fileName, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, "\"" + string.Join("\" \"", args) + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // MONO_IOMAP lets Windows-style paths resolve on Unix; MONO_REGISTRY_PATH sends Mono's
            // registry to the given folder.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (Process process = Process.Start(info))
            {
                // With stdin closed, a console read ends at once instead of blocking.
                process.StandardInput.Close();
                // Stderr is read asynchronously while stdout is drained, so neither pipe can fill
                // and stall the child.
                var errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output + errors.Result;
            }
        }

        private string Mono(string exe, params string[] args)
        {
            string[] arguments = new string[args.Length + 1];
            arguments[0] = Path.Combine(Bin, exe);
            args.CopyTo(arguments, 1);
            return Start(Path.Combine(Root, "registry"), "mono", arguments);
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
