/*
 * Gives each test its own folders under HOST_STATE and runs the programs of bin through
 * stubs/host.sh, passing those folders as environment variables. The static constructor runs
 * host.sh prepare once, before any test uses the type. Sql talks to the local MariaDB through the
 * mariadb client. LogLength and LogSince let a test read only what one run appended to a program's
 * log. Tests run one at a time, as the assembly attribute sets, because they share the database,
 * bin/Logs and the state folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backup.Tests
{
    /// <summary>
    /// One test's host: its own config and backup folders (the backup folder on drive E:), and
    /// the programs of bin/ started under Wine through stubs/host.sh, as BackupService starts them.
    /// </summary>
    public class Host
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Without HOST_STATE, everything goes under a fixed folder in /tmp.
        /// </summary>
        public static readonly string State = Environment.GetEnvironmentVariable("HOST_STATE") ?? "/tmp/calrinor-host";
        public readonly string Config;
        public string Backup;
        public string VisData = "";
        /// <summary>
        /// A null here leaves WINEPATH unset in Start.
        /// </summary>
        public string WinePath = null;
        /// <summary>
        /// A null here leaves HOST_BIN unset in Start.
        /// </summary>
        public string Bin = null;

        /// <summary>
        /// Static field initializers run before this body, so Root is already found when host.sh
        /// prepare runs.
        /// </summary>
        static Host()
        {
            using (var p = Process.Start("bash", $"{Root}/stubs/host.sh prepare")) p.WaitForExit();
        }

        public Host(string name)
        {
            // Deleting Config's parent clears everything an earlier run of the same test left,
            // including a copied bin.
            Config = Path.Combine(State, "tests", name, "config");
            Backup = Path.Combine(State, "e", "tests", name);
            foreach (var dir in new[] { Path.GetDirectoryName(Config), Backup })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(Path.Combine(Config, "BackupServiceConfig_4.4"));
            Directory.CreateDirectory(Backup);
        }

        /// <summary>The folder of drive letter: (State/letter), a tmpfs of the given size.</summary>
        public static string Drive(char letter, string size)
        {
            using (var p = Process.Start("bash", $"{Root}/stubs/host.sh drive {letter} {size}")) p.WaitForExit();
            return Path.Combine(State, letter.ToString());
        }

        public string ConfigFile(string name) => Path.Combine(Config, "BackupServiceConfig_4.4", name);

        /// <summary>BackupService.json; the settings it leaves out keep their defaults.</summary>
        public void Settings(string json) => File.WriteAllText(ConfigFile("BackupService.json"), json);

        public string Result(string task) => File.ReadAllText(ConfigFile(task + "Result.json"));

        public (int ExitCode, string Log) Run(string program, string args = "")
        {
            // The length is taken before the run, so LogSince returns only this run's lines.
            long logStart = LogLength(program);
            var info = Start("bash", $"{Root}/stubs/host.sh run {program} {args}");
            using (var p = Process.Start(info))
            {
                p.StandardOutput.ReadToEndAsync();
                p.StandardError.ReadToEndAsync();
                // A program that has not ended after five minutes fails the test.
                Assert.True(p.WaitForExit(300_000), program + " did not end");
                // Under bash an exit status is 0 to 255, so the sbyte cast turns 255 back into -1.
                return ((sbyte)p.ExitCode, LogSince(program, logStart));
            }
        }

        private static string LogFile(string program) => Path.Combine(Root, "bin", "Logs", program + "_runlog.log");

        /// <summary>
        /// Gives 0 before the program has ever logged, so the whole log counts as new.
        /// </summary>
        public static long LogLength(string program) => File.Exists(LogFile(program)) ? new FileInfo(LogFile(program)).Length : 0;

        /// <summary>What the program logged (in bin/Logs) since the log had the given length.</summary>
        public static string LogSince(string program, long start)
        {
            // FileShare.ReadWrite allows reading while a running program still holds the log open
            // for writing.
            using (var log = new FileStream(LogFile(program), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                log.Seek(start, SeekOrigin.Begin);
                return new StreamReader(log).ReadToEnd();
            }
        }

        public ProcessStartInfo Start(string file, string args)
        {
            var info = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true };
            info.Environment["HOST_STATE"] = State;
            info.Environment["HOST_CONFIG"] = Config;
            info.Environment["HOST_BACKUP"] = Backup;
            info.Environment["HOST_VIS_DATA"] = VisData;
            if (WinePath != null) info.Environment["WINEPATH"] = WinePath;
            if (Bin != null) info.Environment["HOST_BIN"] = Bin;
            return info;
        }

        /// <summary>Runs SQL through the mariadb client; returns its tab-separated rows.</summary>
        public static string Sql(string sql, string database = "tornado_db", int port = 3306)
        {
            var info = new ProcessStartInfo("mariadb", $"-h127.0.0.1 -P{port} -uroot -N -B {database}")
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(info))
            {
                // The SQL goes through standard input, so a string may hold several statements.
                // Closing the stream lets the client finish and exit.
                p.StandardInput.Write(sql);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd(), error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                // A nonzero exit fails the test with the client's error output as the message.
                Assert.True(p.ExitCode == 0, error);
                // Trim drops the trailing newline, so a one-value query like SELECT 42 returns
                // just "42".
                return output.Trim();
            }
        }

        private static string FindRoot()
        {
            // Walks up from the test binaries' folder until it finds the one holding Backup.sln.
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Backup.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
