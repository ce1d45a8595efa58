/*
 * Runs VPFileBackup over a data root built by DataRoot. A run must write dumps of five tables and
 * a copy of BackupService.json into a time-stamped config folder under SettingBackup. It must also
 * copy each SETUPS model and RECIPES folder into a dated subfolder, adding a new one only when the
 * source changed. Other tests cover pruning to MaxBackupFiles, the DataPath fallback where a
 * missing RECIPES folder fails the run after the rest is backed up, and a failed dump failing the
 * run.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Backup.Tests
{
    public class VPFileBackupTests
    {
        /// <summary>
        /// Each of these tables must get its own .sql file in the config backup.
        /// </summary>
        private static readonly string[] Tables = { "plugins", "settings", "system_optical_components", "system_modules", "system_modules_relation" };

        /// <summary>
        /// A data root two levels deep (E:\name), as FileBackup expects, with SETUPS and,
        /// unless told otherwise, RECIPES.
        /// </summary>
        internal static string DataRoot(string name, bool recipes = true)
        {
            // The root lies under State/e and is rebuilt from scratch, so files from an earlier
            // run cannot count as backed up.
            string root = Path.Combine(Host.State, "e", name);
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Write(Path.Combine(root, "SETUPS", "ModelA", "PARM.ini"), "a=1");
            Write(Path.Combine(root, "SETUPS", "ModelB", "a.txt"), "b");
            if (recipes) Write(Path.Combine(root, "RECIPES", "R1", "r.rcp"), "r");
            return root;
        }

        private static void Write(string file, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        /// <summary>
        /// Returns the names of the direct subfolders in string order, which for these fixed-width
        /// date names is oldest first.
        /// </summary>
        private static string[] Dated(string dir) => Directory.GetDirectories(dir).Select(Path.GetFileName).OrderBy(d => d).ToArray();

        /// <summary>The config backup of the run.</summary>
        private static string ConfigBackup(Host host) => Directory.GetDirectories(Path.Combine(host.Backup, "SettingBackup"), "????-??-??-??-??-??").Max();

        [Fact]
        public void BacksUpTablesConfigAndChangedFolders()
        {
            var host = new Host("filebackup");
            host.VisData = DataRoot("filebackup-data");
            string settingBackup = Path.Combine(host.Backup, "SettingBackup");

            var run = host.Run("VPFileBackup");

            Assert.Equal(0, run.ExitCode);
            string config = ConfigBackup(host);
            foreach (var table in Tables) Assert.Contains("-- Dump completed", File.ReadAllText(Path.Combine(config, table + ".sql")));
            Assert.True(File.Exists(Path.Combine(config, "BackupServiceConfig_4.4", "BackupService.json")));
            string modelA = Path.Combine(settingBackup, "SETUPS", "ModelA");
            // The first run makes exactly one dated copy of each folder.
            string first = Dated(modelA).Single();
            Assert.Equal("a=1", File.ReadAllText(Path.Combine(modelA, first, "PARM.ini")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(settingBackup, "SETUPS", "ModelB", Dated(Path.Combine(settingBackup, "SETUPS", "ModelB")).Single(), "a.txt")));
            Assert.Equal("r", File.ReadAllText(Path.Combine(settingBackup, "RECIPES", "R1", Dated(Path.Combine(settingBackup, "RECIPES", "R1")).Single(), "r.rcp")));
            Assert.Contains("\"success\":true", host.Result("VPFileBackup"));

            // Dated names go down to the second, so this pause keeps the second run's names apart
            // from the first's.
            Thread.Sleep(1000);
            // Only ModelA changes before the second run.
            File.WriteAllText(Path.Combine(host.VisData, "SETUPS", "ModelA", "PARM.ini"), "a=2");
            Assert.Equal(0, host.Run("VPFileBackup").ExitCode);

            var dates = Dated(modelA);
            Assert.Equal(2, dates.Length);
            // dates[1] is the newer copy and must hold the changed text.
            Assert.Equal("a=2", File.ReadAllText(Path.Combine(modelA, dates[1], "PARM.ini")));
            // ModelB and R1 did not change, so the second run must add no copy of them.
            Assert.Single(Dated(Path.Combine(settingBackup, "SETUPS", "ModelB")));
            Assert.Single(Dated(Path.Combine(settingBackup, "RECIPES", "R1")));
        }

        [Fact]
        public void PrunesTheOldestBackupsDownToMaxBackupFiles()
        {
            var host = new Host("filebackup-prune");
            host.VisData = DataRoot("filebackup-prune-data");
            host.Settings("{\"VPFileBackupSetting\":{\"MaxBackupFiles\":4}}");
            string settingBackup = Path.Combine(host.Backup, "SettingBackup");
            // Six existing backups for 2020-01-01 to 01-06: model copies named "yyyy-MM-dd
            // HH;mm;ss" and config folders named "yyyy-MM-dd-HH-mm-ss".
            for (int day = 1; day <= 6; day++)
            {
                Write(Path.Combine(settingBackup, "SETUPS", "ModelA", $"2020-01-0{day} 00;00;00", "PARM.ini"), "a=1");
                Directory.CreateDirectory(Path.Combine(settingBackup, $"2020-01-0{day}-00-00-00"));
            }

            Assert.Equal(0, host.Run("VPFileBackup").ExitCode);

            // The PARM.ini on disk is the same "a=1" as the newest copy, so no copy is added, and
            // MaxBackupFiles 4 removes 01-01 and 01-02.
            Assert.Equal(new[] { "2020-01-03 00;00;00", "2020-01-04 00;00;00", "2020-01-05 00;00;00", "2020-01-06 00;00;00" },
                Dated(Path.Combine(settingBackup, "SETUPS", "ModelA")));
            // Six old config folders plus this run's make seven. Keeping four drops 01-01 to
            // 01-03, so 01-04 is now the oldest.
            var configs = Directory.GetDirectories(settingBackup, "????-??-??-??-??-??").Select(Path.GetFileName).OrderBy(d => d).ToArray();
            Assert.Equal(4, configs.Length);
            Assert.Equal("2020-01-04-00-00-00", configs[0]);
        }

        [Fact]
        public void FallsBackToDataPathAndLogsAMissingRecipesFolder()
        {
            var host = new Host("filebackup-datapath");
            // VisData stays "", so the program must find the data root through DataPath. This root
            // has no RECIPES folder.
            DataRoot("filebackup-datapath-data", recipes: false);
            // The C# text gives the JSON value "E:\\filebackup-datapath-data", which reads as
            // E:\filebackup-datapath-data.
            host.Settings("{\"DataPath\":\"E:\\\\filebackup-datapath-data\"}");

            var run = host.Run("VPFileBackup");

            // The missing RECIPES folder fails the run, yet the checks below show the tables,
            // config and SETUPS were still backed up.
            Assert.Equal(-1, run.ExitCode);
            Assert.Contains("Error during backup process", run.Log);
            Assert.Contains("\"success\":false", host.Result("VPFileBackup"));
            string config = ConfigBackup(host);
            foreach (var table in Tables) Assert.True(File.Exists(Path.Combine(config, table + ".sql")));
            Assert.True(File.Exists(Path.Combine(config, "BackupServiceConfig_4.4", "BackupService.json")));
            Assert.Single(Dated(Path.Combine(host.Backup, "SettingBackup", "SETUPS", "ModelA")));
            Assert.Single(Dated(Path.Combine(host.Backup, "SettingBackup", "SETUPS", "ModelB")));
        }

        [Fact]
        public void FailedDumpFailsTheBackup()
        {
            var host = new Host("filebackup-nodb");
            host.VisData = DataRoot("filebackup-nodb-data");
            // The dumps connect to a database that does not exist, so they fail.
            host.Settings("{\"ConnStrProfile\":\"server=127.0.0.1;user id=root;password=x;database=no_such_db\"}");

            var run = host.Run("VPFileBackup");

            Assert.Equal(-1, run.ExitCode);
            Assert.Contains("\"success\":false", host.Result("VPFileBackup"));
        }
    }
}
