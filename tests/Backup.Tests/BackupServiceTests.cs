/*
 * Runs BackupService under Wine with settings that enable chosen tasks for today's weekday at
 * midnight, then polls its run log until those tasks have ended. Service starts the process and
 * stops it with a key press. WaitForRuns rereads BackupService_Runlog.json, and Task, RunLogs and
 * Ended pick entries out of it. The tests check three things: all five tasks succeed and the
 * database forwarder on port 13306 passes queries and drops sessions; rewritten settings with
 * ClearLastRunState make a task run again; a deleted exe fails only its own task.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace Backup.Tests
{
    public class BackupServiceTests
    {
        private static readonly string[] TaskNames = { "ObdeLia", "VPDBClean", "VPFileBackup", "ZipData", "VPZippClean" };

        /// <summary>BackupService.json with the given tasks enabled for today at 00:00:00.</summary>
        private static string Settings(string[] today, bool clearLastRunState = false)
        {
            // Each task's JSON names only today's weekday. On a Monday with today = {"ZipData"},
            // ZipDataSetting gets {"RunDayOfWeek":{"Monday":true},"TriggerTime":"00:00:00"} and
            // every other task "Monday":false. The ObdeLia key, unlike the others, has no Setting
            // suffix.
            string Task(string name) => $"{{\"RunDayOfWeek\":{{\"{DateTime.Now.DayOfWeek}\":{(today.Contains(name) ? "true" : "false")}}},\"TriggerTime\":\"00:00:00\"}}";
            return $"{{\"ObdeLia\":{Task("ObdeLia")},\"VPDBCleanSetting\":{Task("VPDBClean")},\"VPFileBackupSetting\":{Task("VPFileBackup")}," +
                   $"\"ZipDataSetting\":{Task("ZipData")},\"VPZippCleanSetting\":{Task("VPZippClean")},\"ClearLastRunState\":{(clearLastRunState ? "true" : "false")}}}";
        }

        /// <summary>
        /// bin/BackupService.exe under Wine in a pseudo-terminal, in console mode; a key ends it.
        /// </summary>
        private sealed class Service : IDisposable
        {
            private readonly Process process;

            public Service(Host host)
            {
                // script -qfec runs the command in a pseudo-terminal: quiet, flushing output,
                // returning the child's exit code, and writing its typescript to /dev/null.
                var info = host.Start("script", $"-qfec \"bash {Host.Root}/stubs/host.sh run BackupService\" /dev/null");
                // Standard input is redirected so that Dispose can send the key that ends console
                // mode.
                info.RedirectStandardInput = true;
                process = Process.Start(info);
                // Both streams are read in the background so the pipes stay drained and the child
                // cannot block on a full buffer; the text is not used.
                process.StandardOutput.ReadToEndAsync();
                process.StandardError.ReadToEndAsync();
            }

            public void Dispose()
            {
                process.StandardInput.Write("q");
                process.StandardInput.Flush();
                // Waits 30 seconds for the key to end the service, then kills the whole process
                // tree.
                if (!process.WaitForExit(30_000)) process.Kill(true);
            }
        }

        /// <summary>The run log's entries by task name, once every given task has ended a run.</summary>
        private static JsonElement[] WaitForRuns(Host host, Func<JsonElement[], bool> done = null)
        {
            // 240 tries of 500 ms give the tasks about two minutes.
            for (int i = 0; i < 240; i++)
            {
                try
                {
                    // A log read while it is being rewritten can fail to open or parse. Those
                    // IOException and JsonException cases are swallowed and retried.
                    var tasks = JsonDocument.Parse(File.ReadAllText(host.ConfigFile("BackupService_Runlog.json"))).RootElement.EnumerateArray().ToArray();
                    if (done(tasks)) return tasks;
                }
                catch (Exception e) when (e is IOException || e is JsonException) { }
                Thread.Sleep(500);
            }
            throw new TimeoutException("the tasks did not run");
        }

        /// <summary>
        /// Polls up to 20 times, 500 ms apart, for the number of server sessions whose current
        /// database is mysql. The query passes "" as the database, so its own session has no
        /// database and is not counted.
        /// </summary>
        private static bool Sessions(string count)
        {
            for (int i = 0; i < 20; i++, Thread.Sleep(500))
                if (Host.Sql("SELECT COUNT(*) FROM information_schema.processlist WHERE db = 'mysql'", "") == count) return true;
            return false;
        }

        private static JsonElement Task(JsonElement[] tasks, string name) => tasks.Single(t => t.GetProperty("TaskName").GetString() == name);

        private static string[] RunLogs(JsonElement task) => task.GetProperty("RunLogs").EnumerateArray().Select(l => l.GetString()).ToArray();

        /// <summary>
        /// RunLogs puts the newest entry first. A task has ended once that entry exists and does
        /// not end in "Begin"; an empty log gives null, and null == false is false.
        /// </summary>
        private static bool Ended(JsonElement[] tasks, params string[] names) =>
            names.All(n => RunLogs(Task(tasks, n)).FirstOrDefault()?.EndsWith("Begin") == false);

        [Fact]
        public void RunsEachTaskThroughTheForwarder()
        {
            var host = new Host("service");
            host.VisData = VPFileBackupTests.DataRoot("service-data");
            host.Settings(Settings(TaskNames));
            long logStart = Host.LogLength("ObdeLia");

            JsonElement[] tasks;
            using (new Service(host))
            {
                tasks = WaitForRuns(host, t => Ended(t, TaskNames));
                // A 42 back through port 13306 shows that the forwarder reaches the server.
                Assert.Equal("42", Host.Sql("SELECT 42", "", 13306));
                // A client that ends without a word through the forwarder: its session ends too.
                using (var client = Process.Start(new ProcessStartInfo("mariadb", "-h127.0.0.1 -P13306 -uroot mysql") { RedirectStandardInput = true }))
                {
                    // The client opened the mysql database, so exactly one such session should
                    // appear.
                    Assert.True(Sessions("1"));
                    client.Kill();
                }
                // After the kill the forwarded session must close, bringing the count back to 0.
                Assert.True(Sessions("0"));
            }

            foreach (var name in TaskNames)
            {
                Assert.Equal("Success", Task(tasks, name).GetProperty("LastRunResult").GetString());
                Assert.EndsWith(" Success", RunLogs(Task(tasks, name))[0]);
                Assert.Contains("\"success\":true", host.Result(name));
            }
            Assert.Contains("-h\"127.0.0.1\" -P 13306 ", Host.LogSince("ObdeLia", logStart));
            string dump = Directory.GetFiles(Path.Combine(host.Backup, "DBBackup")).Single();
            Assert.Contains("-- Dump completed", File.ReadAllText(dump));
        }

        [Fact]
        public void RewrittenSettingsRunTheTasksAgain()
        {
            var host = new Host("service-reload");
            host.Settings(Settings(new[] { "VPZippClean" }));

            using (new Service(host))
            {
                var first = Task(WaitForRuns(host, t => Ended(t, "VPZippClean")), "VPZippClean").GetProperty("LastBeginDateTime").GetDateTime();
                // The same task is enabled, but ClearLastRunState is now true. The wait below
                // needs a LastBeginDateTime later than the first run's.
                host.Settings(Settings(new[] { "VPZippClean" }, clearLastRunState: true));
                var tasks = WaitForRuns(host, t => Task(t, "VPZippClean").GetProperty("LastBeginDateTime").GetDateTime() > first && Ended(t, "VPZippClean"));

                Assert.Equal(2, RunLogs(Task(tasks, "VPZippClean")).Count(l => l.EndsWith(" Success")));
                // The other tasks were never enabled, so their run logs stay empty across both
                // runs.
                foreach (var name in TaskNames.Where(n => n != "VPZippClean"))
                    Assert.Empty(RunLogs(Task(tasks, name)));
            }
        }

        [Fact]
        public void MissingExeFailsThatTaskAlone()
        {
            var host = new Host("service-noexe");
            // A private copy of bin, passed as HOST_BIN by Start, so deleting ObdeLia.exe leaves
            // other tests alone.
            host.Bin = Path.Combine(Host.State, "tests", "service-noexe", "bin");
            // The Host constructor just deleted tests/service-noexe, so cp -a creates bin fresh
            // instead of nesting it inside an old copy.
            using (var p = Process.Start("cp", $"-a {Host.Root}/bin {host.Bin}")) p.WaitForExit();
            File.Delete(Path.Combine(host.Bin, "ObdeLia.exe"));
            host.Settings(Settings(new[] { "ObdeLia", "VPZippClean" }));

            JsonElement[] tasks;
            using (new Service(host))
                tasks = WaitForRuns(host, t => Ended(t, "ObdeLia", "VPZippClean"));

            Assert.Equal("Failed", Task(tasks, "ObdeLia").GetProperty("LastRunResult").GetString());
            Assert.EndsWith(" Exe not exist", RunLogs(Task(tasks, "ObdeLia"))[0]);
            Assert.Equal("Success", Task(tasks, "VPZippClean").GetProperty("LastRunResult").GetString());
        }
    }
}
