/*
 * Runs the built program against a database with no active ODBC connection and checks its start-up
 * paths: bad arguments, a missing Access provider, and a copy of the .accde one folder up. Each
 * test also checks what the run must leave alone, comparing the file's bytes before and after.
 */
using System.IO;
using Xunit;

namespace AlroNix.Tests
{
    public class StartTests
    {
        /// <summary>
        /// One connection row, Status 0, so none is active; MSysObjects is empty.
        /// </summary>
        private const string NoActiveConnection =
            "CREATE TABLE MSysObjects(Name TEXT, Connect TEXT);" +
            "CREATE TABLE ODBCConnections(ODBC TEXT, uid TEXT, pwd TEXT, Status BOOLEAN);" +
            "INSERT INTO ODBCConnections VALUES('ODBC;DRIVER=SQL Server;SERVER=sql', 'uid', 'pwd', 0);";

        [Fact]
        public void RefusesMissingArgumentsAndUnknownApp()
        {
            using (AppFolder folder = new AppFolder(NoActiveConnection))
            {
                byte[] before = File.ReadAllBytes(folder.Accde);

                // One argument is too few; an unknown app must be logged without a driver check or
                // any change to the file.
                Assert.Contains("Invalid arguments", folder.Run("TIMAS"));

                Assert.Contains("App not found in parameters: NOPE", folder.Run("NOPE", folder.Accde));
                Assert.Contains("App not found in parameters: NOPE", folder.Log);
                Assert.DoesNotContain("Verify Access driver", folder.Log);
                Assert.Equal(before, File.ReadAllBytes(folder.Accde));
            }
        }

        [Fact]
        public void MissingDriverLaunchesInstallerThenNoActiveConnectionStops()
        {
            // A fixed path outside the test folder; the first run is expected to start the
            // installer copied here.
            string installers = "/Program Files (x86)/TIMAS/AlroNix";
            Directory.CreateDirectory(installers);
            File.Copy(Path.Combine(AppFolder.Bin, "AccessDatabaseEngine2016_32.exe"), Path.Combine(installers, "AccessDatabaseEngine2016_32.exe"), true);
            using (AppFolder folder = new AppFolder(NoActiveConnection))
            {
                byte[] before = File.ReadAllBytes(folder.Accde);

                // The fresh registry has no provider yet, so this run stops at the driver check,
                // before fetching a connection string.
                string output = folder.Run("TIMAS", folder.Accde);
                Assert.Contains("Missing appropriate driver", output);
                Assert.DoesNotContain("Fetching connection string", output);

                // the installer has registered the provider
                output = folder.Run("TIMAS", folder.Accde);
                Assert.Contains("Access driver found", output);
                Assert.Contains("Error retrieving connection string. Exiting update.", output);
                Assert.Equal(before, File.ReadAllBytes(folder.Accde));
                Assert.False(File.Exists(folder.Accde + ".BAK"));
            }
        }

        [Fact]
        public void PrexistingCopyAboveTheAppFolderReplacesTheFile()
        {
            using (AppFolder folder = new AppFolder(NoActiveConnection))
            {
                string prexisting = Path.Combine(folder.Root, "top", "app.accde");
                // Same name, one folder above app.accde; the run is expected to copy it over
                // app.accde and keep the old bytes as app.accde.BAK.
                AppFolder.Execute(prexisting, "CREATE TABLE Prexisting(Id INTEGER);");
                byte[] before = File.ReadAllBytes(folder.Accde);

                string output = folder.Run("TIMAS", folder.Accde);

                Assert.Contains("Prexisting file was found at: " + prexisting, output);
                Assert.Equal(File.ReadAllBytes(prexisting), File.ReadAllBytes(folder.Accde));
                Assert.Equal(before, File.ReadAllBytes(folder.Accde + ".BAK"));
                Assert.Contains("Launching application: " + folder.Accde, folder.Log);
            }
        }
    }
}
