/*
 * Runs ObdeLia, which dumps tornado_db into DBBackup. The main test loads that dump into a fresh
 * obdelia_check database and compares rows with the source. The others check the host and port it
 * logs for proxy options. They also check the failures on a missing database, a backup drive too
 * small, and a missing backup folder.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Backup.Tests
{
    public class ObdeLiaTests
    {
        /// <summary>
        /// Reads the same query as the expected rows, but from obdelia_check, so both sides print
        /// alike.
        /// </summary>
        private static string Rows() => Host.Sql("SELECT * FROM obdelia_a ORDER BY id; SELECT * FROM obdelia_b ORDER BY id;", "obdelia_check");

        [Fact]
        public void DumpsTheDatabaseSoThatItLoadsBack()
        {
            var host = new Host("obdelia");
            // The rows hold a quote, Chinese text, NULLs, an escaped tab and an empty string, so
            // the dump's quoting and encoding must survive the round trip.
            Host.Sql("DROP TABLE IF EXISTS obdelia_a, obdelia_b;" +
                     "CREATE TABLE obdelia_a (id INT PRIMARY KEY, name VARCHAR(40));" +
                     "CREATE TABLE obdelia_b (id INT PRIMARY KEY, at DATETIME, note TEXT);" +
                     "INSERT INTO obdelia_a VALUES (1, 'it''s'), (2, '中文'), (3, NULL);" +
                     "INSERT INTO obdelia_b VALUES (1, '2024-01-31 13:05:00', 'a\\tb'), (2, NULL, '');");
            // Read from tornado_db, the default database of Sql, before the dump runs.
            string expected = Host.Sql("SELECT * FROM obdelia_a ORDER BY id; SELECT * FROM obdelia_b ORDER BY id;");

            var run = host.Run("ObdeLia");

            Assert.Equal(0, run.ExitCode);
            var dump = Directory.GetFiles(Path.Combine(host.Backup, "DBBackup"), "tornado_db_Backup_*.sql").Single();
            // The database is "" because obdelia_check may not exist yet.
            Host.Sql("DROP DATABASE IF EXISTS obdelia_check; CREATE DATABASE obdelia_check;", "");
            // The whole dump is fed to the client as one SQL script.
            Host.Sql(File.ReadAllText(dump), "obdelia_check");
            Assert.Equal(expected, Rows());
            Assert.Contains("\"success\":true", host.Result("ObdeLia"));
        }

        [Fact]
        public void ProxyArgumentsChooseHostAndPort()
        {
            var host = new Host("obdelia-proxy");

            var run = host.Run("ObdeLia", "--proxy=True --ip=localhost --port=3306");

            Assert.Equal(0, run.ExitCode);
            // The log shows that --ip and --port replaced the default host and port.
            Assert.Contains("-h\"localhost\" -P 3306 ", run.Log);
            Assert.Single(Directory.GetFiles(Path.Combine(host.Backup, "DBBackup"), "tornado_db_Backup_*.sql"));
        }

        [Fact]
        public void BareOptionsMeanNoProxy()
        {
            var host = new Host("obdelia-bare");

            var run = host.Run("ObdeLia", "--proxy --ip --port");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("-h\"127.0.0.1\" -P 3306 ", run.Log);
        }

        [Fact]
        public void FailedDumpFails()
        {
            var host = new Host("obdelia-nodb");
            // The dump of a database that does not exist must fail the run with -1.
            host.Settings("{\"ConnStrProfile\":\"server=127.0.0.1;user id=root;password=x;database=no_such_db\"}");

            var run = host.Run("ObdeLia");

            Assert.Equal(-1, run.ExitCode);
            Assert.Contains("\"success\":false", host.Result("ObdeLia"));
        }

        [Fact]
        public void FreeSpaceIsCheckedOnTheBackupDrive()
        {
            var host = new Host("obdelia-drive");
            // The backup folder becomes a 1 MB tmpfs for drive D:, too small for the dump.
            host.Backup = Host.Drive('d', "1m");

            var run = host.Run("ObdeLia");

            Assert.Equal(-1, run.ExitCode);
            Assert.Contains("space is not enough", host.Result("ObdeLia"));
        }

        [Fact]
        public void MissingBackupFolderFails()
        {
            var host = new Host("obdelia-nodir");
            // This path is never created, so the backup folder does not exist.
            host.Backup = Path.Combine(host.Backup, "missing");

            var run = host.Run("ObdeLia");

            Assert.Equal(-1, run.ExitCode);
            Assert.Contains("Backup Dir not exist", host.Result("ObdeLia"));
        }
    }
}
