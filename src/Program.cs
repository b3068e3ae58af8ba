/*
 * Updates a local Access application file named on the command line, using an app key to pick its
 * download link. If a file of the same name lies two folders up, that copy replaces the local file
 * after a backup and is launched. Otherwise, once the ACE OLE DB provider is found, Main runs
 * these steps in order: read the connection string, rename the file to .BAK, download and unzip
 * the new file under the old name, copy ODBCConnections rows from the backup, relink the ODBC
 * tables, compact, and launch. Each step reports failure through the shared NeedsRollback flag,
 * which Main checks after it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Net;
using System.Data;
using System.Linq;
using Microsoft.Office.Interop.Access.Dao;
using Ionic.Zip;
using System.Collections.Generic;
using System.Data.OleDb;

namespace AlroNix
{
    class Program
    {
        /// <summary>
        /// Path of log.txt in the target file's folder, set early in Main; every step writes to it,
        /// so it must be set before any step runs.
        /// </summary>
        public static string LogPath = "";
        /// <summary>
        /// Starts as the target's folder plus a trailing backslash, and Main appends the last
        /// segment of the download link, e.g. C:\App\ plus file.zip gives C:\App\file.zip.
        /// </summary>
        public static string ZipFileName = "";
        /// <summary>
        /// Empty until Main appends the link chosen from appDownloadLinks.
        /// </summary>
        public static string ZipFileDownloadLink = "";
        /// <summary>
        /// File name only, with no folder; UnzipFile renames the .accde entries to it so the
        /// extracted file lands at the old file's path.
        /// </summary>
        public static string OriginalAccessFileName = "";
        /// <summary>
        /// Full path returned by UnzipFile, or empty if unzipping failed; the link, compact and
        /// launch steps all work on it.
        /// </summary>
        public static string NewAccessFileName = "";
        /// <summary>
        /// Shared failure flag: steps set it to true instead of throwing, and Main tests it after
        /// each step. Nothing sets it back to false.
        /// </summary>
        public static bool NeedsRollback = false;

        /// <summary>
        /// Expects at least two arguments, an app key and the path to the Access file; with fewer
        /// it prints a notice, waits three seconds and exits.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Invalid arguments");
                // sleep
                System.Threading.Thread.Sleep(3000);
                return;
            }

            // Quotes and commas are stripped from both arguments, so "abc", becomes abc.
            string currentApp = args[0].Trim();
            if (currentApp.Contains("\""))
            {
                currentApp = currentApp.Replace("\"", "");
            }
            if (currentApp.Contains(","))
            {
                currentApp = currentApp.Replace(",", "");
            }

            string filePath = args[1].Trim();
            if (filePath.Contains("\""))
            {
                filePath = filePath.Replace("\"", "");
            }
            if (filePath.Contains(","))
            {
                filePath = filePath.Replace(",", "");
            }

            // The log and the zip both go in the target's folder; GetDirectoryName drops the file
            // name, e.g. C:\App\db.accde gives C:\App.
            LogPath = Path.GetDirectoryName(filePath) + "\\log.txt";
            ZipFileName = Path.GetDirectoryName(filePath) + "\\";

            Console.WriteLine("Parameters: " + currentApp + " | " + filePath);
            LogWriter LogMe = new LogWriter();
            LogMe.Log("Parameters: " + currentApp + " | " + filePath, "", LogPath);

            // Keys are upper case and the lookup upper-cases the argument, so the key match
            // ignores case; the zip's local name is the last segment of the chosen link.
            Dictionary<string, string> appDownloadLinks = new Dictionary<string, string>
            {
                { "TIMAS", "https://updates.example/updates/IA_SQL.zip" },
                { "EZPRO", "https://updates.example/updates/ezpro.zip" },
                { "EZPROAM", "https://updates.example/updates/ezproam.zip" },
                { "EZPROHR", "https://updates.example/updates/ezprohr.zip" },
                { "EZPROMD", "https://updates.example/updates/ezpromd.zip" },
                { "EZPRO64", "https://updates.example/updates/EZPRO64.zip" },
                { "EZPROHR64", "https://updates.example/updates/EZPROHR64.zip" },
                { "EZPROAM64", "https://updates.example/updates/EZPROAM64.zip" },
                { "EZPROMD64", "https://updates.example/updates/EZPROMD64.zip" }
            };


            // Check for key existence
            if (appDownloadLinks.ContainsKey(currentApp.ToUpper()))
            {
                ZipFileName = ZipFileName + Path.GetFileName(appDownloadLinks[currentApp.ToUpper()]);
                ZipFileDownloadLink = ZipFileDownloadLink + appDownloadLinks[currentApp.ToUpper()];
                OriginalAccessFileName = Path.GetFileName(filePath);
            }
            else
            {
                // An unknown key ends the run before any file other than the log is touched.
                Console.WriteLine("App not found in parameters: " + currentApp + " | " + filePath);
                LogMe.Log("App not found in parameters: " + currentApp + " | " + filePath, "", LogPath);
                
                System.Threading.Thread.Sleep(3000);
                return;
            }

            // Beginning step #1: Check for prexisting file
            DirectoryInfo parentDirFrom = System.IO.Directory.GetParent(System.IO.Directory.GetParent(filePath).ToString());
            
            // Null when the target sits in a drive root, in which case the check for a same-named
            // file is skipped.
            if(parentDirFrom != null)
            {
                // Get the name of the target file
                string targetFileName = Path.GetFileName(filePath);

                // Combine the parent directory with the target file name
                string pathToTargetInParentDir = Path.Combine(parentDirFrom.FullName, targetFileName);

                // Check if the target file exists in the parent directory
                if (File.Exists(pathToTargetInParentDir))
                {
                    LogMe.Log("Prexisting file was found at: " + pathToTargetInParentDir, "", LogPath);
                    Console.WriteLine("Prexisting file was found at: " + pathToTargetInParentDir);
                    LogMe.Log("Making backup before copying prexisting app", "", LogPath);
                    Console.WriteLine("Making backup before copying prexisting app");

                    System.Threading.Thread.Sleep(3000);

                    // MakeBackup runs only when the local file exists, so with no local file
                    // NeedsRollback stays false and the copy still goes ahead.
                    if (File.Exists(filePath)) MakeBackup(filePath);

                    if(NeedsRollback)
                    {
                        Console.WriteLine("Error making backup.  Rolling back.");
                        
                        Rollback(filePath);
                        // This failure path waits for Enter before returning, while the other
                        // failure paths wait three seconds.
                        Console.ReadLine();
                        return;
                    }

                    LogMe.Log("Copy prexisting file to: " + filePath, "", LogPath);
                    Console.WriteLine("Copy prexisting file to: " + filePath);
                    File.Copy(pathToTargetInParentDir, filePath, true);
                    Console.WriteLine("File Copied Successfully.");

                    LogMe.Log("Launching application: " + filePath, "", LogPath);
                    Console.WriteLine("Launching application: " + filePath);
                    // Process.Start with a file path opens the file with its associated program
                    // through the shell.
                    System.Diagnostics.Process.Start(filePath);

                    System.Threading.Thread.Sleep(4000);

                    // Exit code 0 ends the process here, so the driver check and the update steps
                    // never run after a copy.
                    Environment.Exit(0);
                }
            }
           
            // Step #2: Check for Access driver presence
            if (!AceOleDb12Present())
            {
                // Without the ACE provider the OLE DB and DAO steps cannot run, so the installer
                // is started with elevation and the update goes no further on this run.
                Console.WriteLine("Missing appropriate driver.  Driver installation will begin.  Please install the driver and try again. ");
                LogMe.Log("Missing appropriate driver.  Driver installation will begin.  Please install the driver and try again.", "", LogPath);
                LogMe.Log("Launching Installation.", "C:\\Program Files(x86)\\TIMAS\\AlroNix\\AccessDatabaseEngine2016_32.exe", LogPath);

                // launch the executable with admin rights to install the access driver
                Process process = new Process();
                process.StartInfo.Verb = "runas"; // Required for UAC prompt and admin rights
                process.StartInfo.UseShellExecute = true; // Required for UAC prompt and admin rights
                process.StartInfo.FileName = @"C:\Program Files (x86)\TIMAS\AlroNix\AccessDatabaseEngine2016_32.exe";
                // Main does not wait for the installer; after three seconds it reaches the end and
                // exits.
                process.Start();

                System.Threading.Thread.Sleep(3000);
            }
            else
            {
                // Step #3: Get the SQL conenction string from the access table
                String sqlNewConnectionString = FetchConnectionDAO(filePath);

                // An empty string comes back when the read threw or no row had Status true; in
                // either case no file has been changed yet.
                if (sqlNewConnectionString != "")
                {
                    // Step #4: make backup
                    MakeBackup(filePath);
                    // Rollback is not called after a failed backup; Main only waits and exits.
                    if (NeedsRollback)
                    {
                        System.Threading.Thread.Sleep(3000);
                        return;
                    }

                    // Step #5: download the zip file from the server
                    DownloadZipFile(ZipFileDownloadLink, ZipFileName);
                    // From here on each failure calls Rollback, which deletes the new file and
                    // moves the .BAK back over it.
                    if (NeedsRollback)
                    {
                        Rollback(filePath);
                        System.Threading.Thread.Sleep(3000);
                        return;
                    }

                    // Step #6: unzip the downloaded file to the destination folder
                    NewAccessFileName = UnzipFile(ZipFileName, Path.GetDirectoryName(filePath));
                    if (NeedsRollback)
                    {
                        Rollback(filePath);
                        System.Threading.Thread.Sleep(3000);
                        return;
                    }

                    // Step #7: update the new access database from the backup database
                    GetODBCTable(NewAccessFileName);
                    // The ODBCConnections copy just above reads the .BAK from step 4 and writes
                    // into the file from step 6, so it must follow both.
                    if (NeedsRollback)
                    {
                        Rollback(filePath);
                        System.Threading.Thread.Sleep(3000);
                        return;
                    }
                    
                    // Step #8: Link table in downloaded accde file using the connection string in the backup
                    LinkTableManager(NewAccessFileName, sqlNewConnectionString);
                    // Relinking uses the connection string read from the old file in step 3,
                    // before that file was renamed.
                    if (NeedsRollback)
                    {
                        Rollback(filePath);
                        System.Threading.Thread.Sleep(3000);
                        return;
                    }

                    // Step #9: Optimize the access database
                    CompactAndRepair(NewAccessFileName, Path.GetDirectoryName(filePath) + "\\tmpApp.accde");
                    if (NeedsRollback)
                    {
                        Rollback(filePath);
                        System.Threading.Thread.Sleep(3000);
                        return;
                    }

                    // Step #10: Open the new database
                    System.Diagnostics.Process.Start(NewAccessFileName);
                    System.Threading.Thread.Sleep(3000);
                }
                else
                {
                    Console.WriteLine("Error retrieving connection string. Exiting update. ");
                    LogMe.Log("Error retrieving connection string. Exiting update.", "", LogPath);
                    System.Threading.Thread.Sleep(3000);
                    return;
                }
            }
        }

        /// <summary>
        /// Lists the OLE DB providers through OleDbEnumerator and returns true only if some row's
        /// SOURCES_NAME contains the ACE 12.0 name and some row's SOURCES_CLSID contains the given
        /// class id; the two matches need not be in the same row.
        /// </summary>
        private static bool AceOleDb12Present()
        {
            OleDbEnumerator instance = new OleDbEnumerator();
            DataTable dataTable = instance.GetElements();

            bool foundSourceName = false;
            bool foundCLS = false;

            LogWriter writer = new LogWriter();
            Console.WriteLine("Verify Access driver");
            writer.Log("Verify Access driver", "", LogPath);
            foreach (DataRow dataRow in dataTable.Rows)
            {
                foreach (DataColumn dataColumn in dataTable.Columns)
                {
                    // Columns are matched by a substring of their names, and each cell of each row
                    // is tested against both checks.
                    if (dataColumn.ColumnName.Contains("SOURCES_NAME") && dataRow[dataColumn].ToString().Contains("Microsoft.ACE.OLEDB.12.0")) foundSourceName = true;
                    if (dataColumn.ColumnName.Contains("SOURCES_CLSID") && dataRow[dataColumn].ToString().Contains("{3BE786A0-0366-4F5C-9434-25CF162E475E}")) foundCLS = true;
                }
            }

            if (foundSourceName && foundCLS)
            {
                Console.WriteLine("Access driver found");
                // The value logged with the result is the name flag alone.
                writer.Log("Access driver found", foundSourceName.ToString(), LogPath);
                return true;
            }
            else
            {
                Console.WriteLine("Access driver not found");
                writer.Log("Access driver not found", foundSourceName.ToString(), LogPath);
                return false;
            }
        }

        /// <summary>
        /// Moves the file to the same path plus .BAK, first deleting any older .BAK, since MoveTo
        /// throws when the target exists. Failure is reported only through NeedsRollback, set when
        /// the file is missing or any step throws.
        /// </summary>
        public static void MakeBackup(string filePath)
        {
            try
            {
                LogWriter LogMe = new LogWriter();

                Console.WriteLine("Begin backup ");
                LogMe.Log("Begin backup", "", LogPath);
                if (File.Exists(filePath + ".BAK"))
                {
                    Console.WriteLine("Backup already exists, so deleting it");
                    LogMe.Log("Backup already exists, so deleting it", "", LogPath);
                    File.Delete(filePath + ".BAK");
                    System.Threading.Thread.Sleep(2000);
                }

                FileInfo fileInfo = new FileInfo(filePath);

                if (fileInfo.Exists)
                {
                    fileInfo.MoveTo(filePath + ".BAK");
                    Console.WriteLine("Backup successful");
                    LogMe.Log("Backup successful", "", LogPath);
                }
                else
                {
                    Console.WriteLine("Backup failed. Exiting update.");
                    LogMe.Log("Backup failed. Exiting update.", "", LogPath);
                    NeedsRollback = true;
                }
            }
            catch (Exception ex)
            {
                NeedsRollback = true;
                LogWriter LogMe = new LogWriter();
                // The console line carries the exception message and path, while the log gets only
                // the fixed text.
                Console.WriteLine("Backup failed. Exiting update: " + ex.Message + " File path writing to: " + filePath);
                LogMe.Log("Backup failed. Exiting update", "", LogPath);
            }
        }

        /// <summary>
        /// Downloads the link to fileTarget with WebClient; any exception sets NeedsRollback and is
        /// logged with its message.
        /// </summary>
        public static void DownloadZipFile(string downloadLink, string fileTarget)
        {
            try
            {
                Console.WriteLine("Downloading zip file");
                LogWriter LogMe = new LogWriter();
                LogMe.Log("Downloading zip file", "", LogPath);


                // Allow TLS 1.0, 1.1 and 1.2
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(downloadLink, fileTarget);
                }

                // Success is printed to the console but not logged.
                Console.WriteLine("Downloading zip file successful");
            }
            catch (Exception ex)
            {
                NeedsRollback = true;
                Console.WriteLine("Downloading zip file failed");
                LogWriter LogMe = new LogWriter();
                LogMe.Log("Downloading zip file failed", ex.Message, LogPath);
            }
        }

        /// <summary>
        /// DAO CompactDatabase writes a compacted copy to targetDBPath, and that copy then replaces
        /// the source, so the caller's path stays the same. Any older target is deleted first
        /// because CompactDatabase will not write over an existing file.
        /// </summary>
        public static void CompactAndRepair(string sourceDBPath, string targetDBPath)
        {
            DBEngine objEngine = new DBEngine();

            LogWriter LogMe = new LogWriter();

            try
            {
                Console.WriteLine("Begin compacting database ");
                LogMe.Log("Begin compacting database", "", LogPath);

                if (File.Exists(targetDBPath))
                {
                    File.Delete(targetDBPath);
                    System.Threading.Thread.Sleep(2000);
                }

                objEngine.CompactDatabase(sourceDBPath, targetDBPath);
                System.Threading.Thread.Sleep(2000);

                // If a step fails between this delete and the move, the new file is gone; the
                // NeedsRollback set below makes Main's Rollback restore the .BAK.
                File.Delete(sourceDBPath);
                System.Threading.Thread.Sleep(2000);

                File.Move(targetDBPath, sourceDBPath);
                System.Threading.Thread.Sleep(2000);

                Console.WriteLine("Compacting database successful ");
                LogMe.Log("Compacting database successful", "", LogPath);
            } catch (Exception ex)
            {
                NeedsRollback = true;
                Console.WriteLine("Error compacting: " + ex.Message);
                LogMe.Log("Compacting database failed", "", LogPath);
            }
        }

        /// <summary>
        /// Opens the Access file through DAO, shared and read-only, and builds ODBC;UID=...;PWD=...
        /// from the ODBC, uid and pwd fields of each ODBCConnections row whose Status is true. With
        /// several such rows the last one read wins; with none, the result is empty.
        /// </summary>
        public static String FetchConnectionDAO(String pathToAccess)
        {
            Console.WriteLine("Fetching connection string");
            LogWriter LogMe = new LogWriter();
            LogMe.Log("Fetching connection string: ", "", LogPath);

            string sql = "SELECT * FROM ODBCConnections WHERE [Status] = True";
            
            string returnedConnectionString = "";

            try
            {
                DBEngine dbEngine = new DBEngine();
                Workspace wk = dbEngine.Workspaces[0];

                Database db = wk.OpenDatabase(pathToAccess, false, true, ";pwd=");
                Recordset rec = db.OpenRecordset(sql);
                while (!rec.EOF)
                {
                    // E.g. ODBC DSN=X, uid u and pwd p give DSN=X;UID=u;PWD=p.
                    returnedConnectionString = string.Format("{0};UID={1};PWD={2}", rec.Fields["ODBC"].Value.ToString(), rec.Fields["uid"].Value.ToString(), rec.Fields["pwd"].Value.ToString());
                    rec.MoveNext();
                }
                rec.Close();
                db.Close();

                LogMe.Log("Fetching connection string successful: ", "", LogPath);
                Console.WriteLine("Fetching connection string successful");
                return returnedConnectionString;
            }
            catch (Exception e)
            {
                // On failure the string is still empty, which is what Main tests; NeedsRollback is
                // also set, but Main does not check it at this point.
                NeedsRollback = true;
                Console.WriteLine("Fetching connection string failed: " + e.Message);
                LogMe.Log("Fetching connection string failed: ", e.Message, LogPath);
                return returnedConnectionString;
            }
        }

        /// <summary>
        /// Points every linked table whose Connect begins with ODBC at the new connection string,
        /// refreshes its link, then retries each failure once. NeedsRollback is set when every
        /// attempted table fails on the first pass, when five or more still fail after the retry,
        /// or when opening the database throws.
        /// </summary>
        public static void LinkTableManager(string currentDatabasePath, string sqlNewConnectionString)
        {
            try
            {
                Console.WriteLine("Begin linking tables ");

                // Create instances for objects of Database and TableDefs
                DBEngine objEngine = new DBEngine();
                Microsoft.Office.Interop.Access.Dao.Database objDb;
                Microsoft.Office.Interop.Access.Dao.TableDefs objTableDefs;

                LogWriter LogMe = new LogWriter();

                // Open Database in objDB
                objDb = objEngine.OpenDatabase(currentDatabasePath);

                // Get the collection of TableDefs for objDB
                objTableDefs = objDb.TableDefs;

                // Loop through TableDefs
                List<string> failedImportStep1 = new List<string>();
                List<string> totalImportAttemptStep1 = new List<string>();
                foreach (TableDef objTable in objTableDefs)
                {
                    if (objTable.Connect.Contains("ODBC") && objTable.Connect.StartsWith("ODBC"))
                    {
                        totalImportAttemptStep1.Add(objTable.Name);
                        try
                        {
                            // change the connection
                            objTable.Connect = sqlNewConnectionString;
                            objTable.RefreshLink();
                            LogMe.Log("Linking table: ", objTable.Name, LogPath);
                            Console.WriteLine("Linking table: " + objTable.Name);
                        }
                        catch (Exception ex)
                        {
                            LogMe.Log("Linking table failed: ", objTable.Name, LogPath);
                            Console.WriteLine("Linking table failed: " + objTable.Name);
                            failedImportStep1.Add(objTable.Name);
                        }
                    }
                }

                // With no ODBC tables both counts are zero, so this branch is skipped and the
                // method ends by reporting success.
                if (failedImportStep1.Count == totalImportAttemptStep1.Count && totalImportAttemptStep1.Count > 0)
                {
                    NeedsRollback = true;
                    LogMe.Log("All table links failed on first attempt. No retry will be attempted.", "", LogPath);
                    Console.WriteLine("All table links failed on first attempt. No retry will be attempted.");
                    objDb.Close();
                    return;
                }

                List<string> failedImportStep2 = new List<string>();

                // retry the failed imports
                foreach (string failed in failedImportStep1)
                {
                    try
                    {
                        // change the connection
                        Microsoft.Office.Interop.Access.Dao.TableDef objTable = objTableDefs[failed];
                        // The TableDef is looked up again by name in the same collection; its
                        // connection is set and, after a one-second pause, the link is refreshed.
                        objTable.Connect = sqlNewConnectionString;
                        Thread.Sleep(1000);

                        // for each table where there is a connection, refresh
                        objTable.RefreshLink();

                        LogMe.Log("Retry linking table: ", objTable.Name, LogPath);
                        Console.WriteLine("Retry linking table: " + objTable.Name);
                    }
                    catch (Exception ex)
                    {
                        LogMe.Log("Retry linking table failed: ", failed, LogPath);
                        Console.WriteLine("Retry linking table failed: " + failed);
                        failedImportStep2.Add(failed);
                        continue;
                    }
                }

                // Up to four tables may still fail and the run goes on as a success, e.g. four
                // failing twice passes but five cause a rollback.
                if (failedImportStep2.Count >= 5)
                {
                    NeedsRollback = true;
                    LogMe.Log("Linking tables failed. Exceeded number of attempts after retry.", "", LogPath);
                    Console.WriteLine("Linking tables failed. Exceeded number of attempts after retry.");
                }
                else
                {
                    LogMe.Log("Linking tables successful: ", "", LogPath);
                    Console.WriteLine("Linking tables successful ");
                }


                // Close Db
                objDb.Close();
            } catch (Exception ex)
            {
                NeedsRollback = true;
                LogWriter LogMe = new LogWriter();
                LogMe.Log("Connecting to SQL failed ", ex.ToString(), LogPath);
                Console.WriteLine("Connecting to SQL failed: " + ex.ToString());
            }
        }

        /// <summary>
        /// Renames each .accde entry in the zip to OriginalAccessFileName and saves, extracts all
        /// entries into ExtractionFolder, then deletes the zip. Returns the zip's folder plus that
        /// name, which is the extracted path when ExtractionFolder is the zip's own folder, as in
        /// Main. On any error it sets NeedsRollback, deletes the zip and returns empty.
        /// </summary>
        public static string UnzipFile(string ZipFile, string ExtractionFolder, string Password = "")
        {
            try
            {
                Console.WriteLine("Unzipping file");
                using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile(ZipFile))
                {
                    if (Password.Length > 0) zip.Password = Password;

                    // Find entries that match the pattern "*.accde"
                    ICollection<ZipEntry> entriesToRename = zip.SelectEntries("name = *.accde");

                    // Iterate through each matching file
                    foreach (ZipEntry e in entriesToRename)
                    {
                        // Change the entry name to the application name
                        e.FileName = OriginalAccessFileName;
                         zip.Save();
                    }

                    // OverwriteSilently replaces any file already at an extracted path without
                    // throwing.
                    zip.ExtractAll(ExtractionFolder, ExtractExistingFileAction.OverwriteSilently);
                    zip.Dispose();
                }

                if (System.IO.File.Exists(ZipFile))
                {
                    System.IO.File.Delete(ZipFile);
                    System.Threading.Thread.Sleep(2000);
                }

                Console.WriteLine("Unzipped file successful");
                LogWriter LogMe = new LogWriter();
                LogMe.Log("Unzipped file successful ", Path.GetFullPath(ZipFile) + " to " + OriginalAccessFileName, LogPath);

                // E.g. zip C:\App\file.zip and name db.accde give C:\App\db.accde.
                return Path.GetDirectoryName(ZipFile) + "\\" + OriginalAccessFileName;
            } catch (Exception ex)
            {
                NeedsRollback = true;
                Console.WriteLine("Unzipping file failed");
                LogWriter LogMe = new LogWriter();
                LogMe.Log("Unzipping file failed", ex.Message, LogPath);

                if (System.IO.File.Exists(ZipFile))
                {
                    System.IO.File.Delete(ZipFile);
                    System.Threading.Thread.Sleep(2000);
                }
                return "";
            }
        }

        /// <summary>
        /// Replaces the ODBCConnections rows of the new file with those of its .BAK: it deletes
        /// every row in the new file, then inserts each backup row under the same column names with
        /// parameters. Both files are opened through the ACE 12.0 OLE DB provider. A missing
        /// backup, a null reader or any exception sets NeedsRollback; rows already changed stay
        /// changed, and Rollback then discards the new file.
        /// </summary>
        public static void GetODBCTable(string AccessFileName)
        {
            string targetConnection = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + AccessFileName;
            string backupFileName = AccessFileName + ".BAK";
            Console.WriteLine("Retrieving ODBCConnections");
            LogWriter LogMe = new LogWriter();
            LogMe.Log("Retrieving ODBCConnections ", "", LogPath);
            try
            {
                // Checked before any connection opens, so a missing backup leaves the new file's
                // table as it was.
                if (!File.Exists(backupFileName))
                {
                    NeedsRollback = true;
                    Console.WriteLine("Backup file not found: " + backupFileName);
                    LogMe.Log("Backup file not found", backupFileName, LogPath);
                    return;
                }

                using (OleDbConnection FreshAccessConnection = new OleDbConnection(targetConnection))
                {
                    FreshAccessConnection.Open();

                    // delete everything in destination
                    using (OleDbCommand cmdClear = new OleDbCommand("DELETE FROM ODBCConnections", FreshAccessConnection))
                    {
                        cmdClear.CommandType = CommandType.Text;
                        cmdClear.ExecuteNonQuery();
                    }

                    // configure the backup connection
                    string backupConnection = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + backupFileName;
                    using (OleDbConnection BackupAccessConnection = new OleDbConnection(backupConnection))
                    {
                        BackupAccessConnection.Open();

                        using (OleDbCommand cmdRead = new OleDbCommand("SELECT * FROM ODBCConnections", BackupAccessConnection))
                        {
                            using (OleDbDataReader reader = cmdRead.ExecuteReader())
                            {
                                if (reader == null)
                                {
                                    NeedsRollback = true;
                                    LogMe.Log("No reader returned from backup select", backupFileName, LogPath);
                                    Console.WriteLine("No data reader returned from backup.");
                                    return;
                                } 

                                while (reader.Read())
                                {
                                    // insert data into target table
                                    int fieldCount = reader.FieldCount;

                                    // Build column list dynamically, quoting names with brackets just in case
                                    var columns = new List<string>(fieldCount);
                                    // Names are read from the reader for each row, e.g. columns
                                    // ODBC and uid give [ODBC],[uid] with placeholders ?,?.
                                    for (int i = 0; i < fieldCount; i++)
                                        columns.Add("[" + reader.GetName(i) + "]");

                                    string columnsSql = string.Join(",", columns);
                                    string paramsSql = string.Join(",", Enumerable.Range(0, fieldCount).Select(_ => "?"));

                                    string insertSql = $"INSERT INTO ODBCConnections ({columnsSql}) VALUES ({paramsSql})";

                                    using (OleDbCommand cmdInsert = new OleDbCommand(insertSql, FreshAccessConnection))
                                    {
                                        for (int i = 0; i < fieldCount; i++)
                                        {
                                            var val = reader.GetValue(i);
                                            // Ensure nulls are handled properly
                                            cmdInsert.Parameters.AddWithValue("p" + i, val ?? DBNull.Value);
                                        }
                                        cmdInsert.ExecuteNonQuery();
                                    }
                                }
                            }
                        }
                    }

                    FreshAccessConnection.Close();
                    Console.WriteLine("Retrieving ODBCConnections successful");
                    LogMe.Log("Retrieving ODBCConnections successful", "", LogPath);
                }

               
            } catch (Exception ex)
            {
                NeedsRollback = true;
                Console.WriteLine("Retrieving ODBCConnections failed");
                LogMe.Log("Retrieving ODBCConnections failed", ex.ToString(), LogPath);
            }
        }

        /// <summary>
        /// Deletes the Access lock file and the file at fileName, then moves fileName.BAK back to
        /// fileName if it exists. The lock path replaces each occurrence of accde with laccdb, e.g.
        /// db.accde gives db.laccdb. Exceptions are only printed and logged, and Main is not told
        /// whether the restore worked.
        /// </summary>
        public static void Rollback(string fileName)
        {
            try
            {
                LogWriter LogMe = new LogWriter();

                // Delete local file  
                string lockFile = fileName.Replace("accde", "laccdb");
                if (File.Exists(lockFile))
                {
                    File.Delete(lockFile);
                }

                System.Threading.Thread.Sleep(2000);

                // Delete local file  
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                System.Threading.Thread.Sleep(2000);

                // Move local file
                if (File.Exists(fileName + ".BAK"))
                {
                    File.Move(fileName + ".BAK", fileName);
                }

                System.Threading.Thread.Sleep(2000);

                Console.WriteLine("Rollback successful. Exiting update. ");
                LogMe.Log("Rollback successful. Exiting update. ", "", LogPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Rollback failed: " + ex.Message);
                LogWriter LogMe = new LogWriter();
                LogMe.Log("Rollback failed: ", ex.Message, LogPath);
            }
        }
    }
}
