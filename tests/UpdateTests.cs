/*
 * Drives a full update: the fixture starts the server script once for the test class over its own
 * folder, a test zips a release database into its updates directory, and the program runs with the
 * provider registered. One test checks that the release replaces app.accde with the live ODBC
 * credentials in its linked tables and the old file kept as backup; the other, that a missing zip
 * rolls back.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace AlroNix.Tests
{
    // The stand-in update server (stubs/update-server.sh) on a folder of its own.
    public sealed class UpdateServer : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "alronix-server-" + Guid.NewGuid().ToString("N"));

        public UpdateServer()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "updates"));
            // A stubs folder four levels above the build output.
            string script = Path.GetFullPath(Path.Combine(AppFolder.Bin, "../../../../stubs/update-server.sh"));
            string output = AppFolder.Start(Folder, "bash", script, Folder);
            // Any output from the script fails the fixture, with that output as the message.
            Assert.True(output == "", output);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }

    public class UpdateTests : IClassFixture<UpdateServer>
    {
        /// <summary>
        /// Two rows are active; the test expects the second, SERVER=live with u2 and p2, to win,
        /// and SERVER=off to be ignored.
        /// </summary>
        private const string Current =
            "CREATE TABLE MSysObjects(Name TEXT, Connect TEXT);" +
            "INSERT INTO MSysObjects VALUES('Customers', 'ODBC;DRIVER=SQL Server;SERVER=old');" +
            "CREATE TABLE ODBCConnections(ODBC TEXT, uid TEXT, pwd TEXT, Status BOOLEAN);" +
            "INSERT INTO ODBCConnections VALUES('ODBC;DRIVER=SQL Server;SERVER=first', 'u1', 'p1', 1);" +
            "INSERT INTO ODBCConnections VALUES('ODBC;DRIVER=SQL Server;SERVER=live', 'u2', 'p2', 1);" +
            "INSERT INTO ODBCConnections VALUES('ODBC;DRIVER=SQL Server;SERVER=off', 'u3', 'p3', 0);";

        /// <summary>
        /// Links of several kinds: two ODBC tables, one already carrying UID=dev, one table with a
        /// NULL Connect and one MS Access link.
        /// </summary>
        private const string Release =
            "CREATE TABLE MSysObjects(Name TEXT, Connect TEXT);" +
            "INSERT INTO MSysObjects VALUES('Customers', 'ODBC;DRIVER=SQL Server;SERVER=dev');" +
            "INSERT INTO MSysObjects VALUES('Orders', 'ODBC;DRIVER=SQL Server;SERVER=dev;UID=dev');" +
            "INSERT INTO MSysObjects VALUES('Settings', NULL);" +
            "INSERT INTO MSysObjects VALUES('Archive', 'MS Access;DATABASE=archive.accdb');" +
            "CREATE TABLE ODBCConnections(ODBC TEXT, uid TEXT, pwd TEXT, Status BOOLEAN);" +
            "INSERT INTO ODBCConnections VALUES('ODBC;DRIVER=SQL Server;SERVER=dev', 'dev', 'dev', 1);" +
            "CREATE TABLE Release(Version TEXT); INSERT INTO Release VALUES('2.0');";

        private readonly UpdateServer server;

        public UpdateTests(UpdateServer server)
        {
            this.server = server;
        }

        [Fact]
        public void UpdatesToTheReleaseAndRelinksItsOdbcTables()
        {
            using (AppFolder folder = new AppFolder(Current))
            {
                string release = Path.Combine(folder.Root, "Release.accde");
                AppFolder.Execute(release, Release);
                using (ZipArchive zip = ZipFile.Open(Path.Combine(server.Folder, "updates", "IA_SQL.zip"), ZipArchiveMode.Create))
                {
                    // The entry's name differs from app.accde; the test expects it installed under
                    // app.accde all the same.
                    zip.CreateEntryFromFile(release, "Release 2.0.accde");
                }
                folder.RegisterProvider();

                folder.Run("TIMAS", folder.Accde);

                string backup = folder.Accde + ".BAK";
                Assert.Equal(new[] { "2.0" }, AppFolder.Query(folder.Accde, "SELECT Version FROM Release"));
                // Both ODBC links become the live row's string plus ;UID=u2;PWD=p2, Orders losing
                // its own UID=dev rather than keeping both; Settings stays NULL, read as empty,
                // and Archive keeps its MS Access link.
                Assert.Equal(new[] {
                    "Customers|ODBC;DRIVER=SQL Server;SERVER=live;UID=u2;PWD=p2",
                    "Orders|ODBC;DRIVER=SQL Server;SERVER=live;UID=u2;PWD=p2",
                    "Settings|",
                    "Archive|MS Access;DATABASE=archive.accdb" }, AppFolder.Query(folder.Accde, "SELECT Name, Connect FROM MSysObjects"));
                // The release's SERVER=dev row is gone: the file holds the pre-update rows, the
                // same as in the backup.
                Assert.Equal(AppFolder.Query(backup, "SELECT * FROM ODBCConnections"), AppFolder.Query(folder.Accde, "SELECT * FROM ODBCConnections"));
                Assert.Equal(new[] { "Customers|ODBC;DRIVER=SQL Server;SERVER=old" }, AppFolder.Query(backup, "SELECT Name, Connect FROM MSysObjects"));
                string[] files = Array.ConvertAll(Directory.GetFiles(Path.GetDirectoryName(folder.Accde)), Path.GetFileName);
                Array.Sort(files);
                // Only the database, its backup and the log remain; the zip and the extracted
                // Release 2.0.accde must be gone.
                Assert.Equal(new[] { "app.accde", "app.accde.BAK", "log.txt" }, files);
                string log = folder.Log;
                foreach (string step in new[] { "Backup successful", "Unzipped file successful", "Retrieving ODBCConnections successful", "Linking tables successful", "Compacting database successful" })
                {
                    Assert.Contains(step, log);
                }
            }
        }

        [Fact]
        public void RollsBackWhenTheServerLacksTheZip()
        {
            using (AppFolder folder = new AppFolder(Current))
            {
                byte[] before = File.ReadAllBytes(folder.Accde);
                folder.RegisterProvider();

                // This test puts no zip on the server and expects the download to fail for EZPRO;
                // rollback must restore the exact bytes and leave no backup.
                string output = folder.Run("EZPRO", folder.Accde);

                Assert.Contains("Downloading zip file failed", output);
                Assert.Contains("Rollback successful", output);
                Assert.Equal(before, File.ReadAllBytes(folder.Accde));
                Assert.False(File.Exists(folder.Accde + ".BAK"));
            }
        }
    }
}
