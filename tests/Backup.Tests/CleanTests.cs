/*
 * Runs VPZippClean and VPDBClean once each through Host and checks folders, databases and the
 * result file. VPZippClean must remove only the date-named folders under ZippedData that are older
 * than SaveDays. It logs a missing ZippedData but still succeeds. VPDBClean must drop the temp
 * databases and keep only the newest VersionCount dumps, and it fails with -1 when the database
 * port is closed.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Backup.Tests
{
    public class VPZippCleanTests
    {
        [Fact]
        public void DeletesDatedFoldersOlderThanSaveDays()
        {
            var host = new Host("zippclean");
            host.Settings("{\"VPZippCleanSetting\":{\"SaveDays\":365}}");
            string zipped = Path.Combine(host.Backup, "ZippedData");
            // 400 days exceeds SaveDays 365, so this folder goes; the 10-day one stays.
            string old = Path.Combine(zipped, DateTime.Today.AddDays(-400).ToString("yyyy-MM-dd"));
            string recent = Path.Combine(zipped, DateTime.Today.AddDays(-10).ToString("yyyy-MM-dd"));
            // A name that does not parse as a date must be left alone whatever its age.
            string noDate = Path.Combine(zipped, "not a date");
            // Each folder holds a subfolder, so removing it takes a recursive delete.
            foreach (var dir in new[] { old, recent, noDate }) Directory.CreateDirectory(Path.Combine(dir, "sub"));

            var run = host.Run("VPZippClean");

            Assert.Equal(0, run.ExitCode);
            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(recent));
            Assert.True(Directory.Exists(noDate));
            Assert.Contains("\"success\":true", host.Result("VPZippClean"));
        }

        [Fact]
        public void MissingZippedDataIsLoggedAndStillReportsSuccess()
        {
            var host = new Host("zippclean-missing");

            var run = host.Run("VPZippClean");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("目录错误", run.Log);
            Assert.Contains("\"success\":true", host.Result("VPZippClean"));
            // The default settings it wrote name each task's settings after that task.
            Assert.Contains("\"VPDBCleanSetting\":{\"TaskName\":\"VPDBClean\"", File.ReadAllText(host.ConfigFile("BackupService.json")));
        }
    }

    public class VPDBCleanTests
    {
        [Fact]
        public void DropsTempDatabasesAndKeepsNewestBackups()
        {
            var host = new Host("dbclean");
            host.Settings("{\"VPDBCleanSetting\":{\"VersionCount\":5}}");
            // temp_one and temp2 begin with temp and keep_db does not; IF NOT EXISTS lets a rerun
            // create them again without error.
            Host.Sql("CREATE DATABASE IF NOT EXISTS temp_one; CREATE DATABASE IF NOT EXISTS temp2; CREATE DATABASE IF NOT EXISTS keep_db;");
            string dir = Path.Combine(host.Backup, "DBBackup");
            Directory.CreateDirectory(dir);
            // dumpN is N hours old, so dump1 to dump5 are the five newest, which VersionCount 5
            // keeps.
            for (int i = 1; i <= 12; i++)
            {
                string file = Path.Combine(dir, $"dump{i}.sql");
                File.WriteAllText(file, "");
                File.SetLastWriteTime(file, DateTime.Now.AddHours(-i));
            }

            var run = host.Run("VPDBClean");

            Assert.Equal(0, run.ExitCode);
            var databases = Host.Sql("SHOW DATABASES").Split('\n');
            Assert.DoesNotContain("temp_one", databases);
            Assert.DoesNotContain("temp2", databases);
            Assert.Contains("keep_db", databases);
            var left = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f).ToArray();
            Assert.Equal(new[] { "dump1.sql", "dump2.sql", "dump3.sql", "dump4.sql", "dump5.sql" }, left);
            Assert.Contains("\"success\":true", host.Result("VPDBClean"));
        }

        [Fact]
        public void ClosedDatabasePortFails()
        {
            var host = new Host("dbclean-closed");
            // Nothing listens on port 3999; Connect Timeout=5 keeps the failure short.
            host.Settings("{\"ConnStrProfile\":\"server=127.0.0.1;port=3999;user id=root;password=x;database=tornado_db;Connect Timeout=5\"}");

            var run = host.Run("VPDBClean");

            // Run turns the exit status through sbyte, so 255 reads as -1.
            Assert.Equal(-1, run.ExitCode);
            Assert.Contains("\"success\":false", host.Result("VPDBClean"));
        }
    }
}
