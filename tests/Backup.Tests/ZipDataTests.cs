/*
 * Runs the ZipData job against a seeded database and checks which inspection tasks get dumped into
 * one 7z archive, deleted and marked archived. Seed resets the tables to a fixed mix of tasks, and
 * Counts and Archived read the outcome back as text. Each test builds its own Host, seeds, runs
 * the job, then compares the database and backup folder with the state before the run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Backup.Tests
{
    public class ZipDataTests
    {
        /// <summary>
        /// This is a SQL expression, not a value: tasks inserted with it are 400 days old, while
        /// recent uses NOW().
        /// </summary>
        private const string Old = "DATE_SUB(NOW(), INTERVAL 400 DAY)";

        /// <summary>
        /// Old D3 and NG tasks with rows, a recent task, an old task without an id range, an old
        /// task of an unknown recipe, an archived task and a CD main job.
        /// </summary>
        private static void Seed(string extraTask = "")
        {
            // Row ids match each task's min_id..max_id range. The nogrid rows of ng point at
            // summaries 10, 11 and NULL, leaving summary 12 unreferenced. extraTask must begin
            // with a comma because it is appended to the VALUES list.
            Host.Sql("DELETE FROM tbl_inspection_task; DELETE FROM tbl_inspection; DELETE FROM tbl_inspection_nogrid;" +
                     "DELETE FROM tbl_inspection_cd_new; DELETE FROM tbl_summary;" +
                     "INSERT INTO tbl_inspection_task (id, mainjob_type, backup_path, recipe, substrate_task_id, min_id, max_id, create_time) VALUES " +
                     $"('d3', 'AOI', NULL, 'D3', 's1', 1, 2500, {Old}), ('ng', 'AOI', '', 'NG', 's2', 1, 3, {Old})," +
                     "('recent', 'AOI', NULL, 'D3', 's3', 2501, 2510, NOW())," +
                     $"('norange', 'AOI', NULL, 'DG', 's4', NULL, NULL, {Old}), ('unknown', 'AOI', NULL, 'XYZ', 's5', 1, 2, {Old})," +
                     $"('archived', 'AOI', 'done', 'D3', 's6', 2511, 2512, {Old}), ('cdjob', 'CD', NULL, 'CD', 's7', 1, 2, {Old}){extraTask};" +
                     "INSERT INTO tbl_inspection SELECT seq, 'd3' FROM seq_1_to_2500;" +
                     "INSERT INTO tbl_inspection SELECT seq, 'recent' FROM seq_2501_to_2510;" +
                     "INSERT INTO tbl_inspection VALUES (2511, 'archived'), (2512, 'archived');" +
                     "INSERT INTO tbl_inspection_nogrid VALUES (1, 'ng', 10), (2, 'ng', 11), (3, 'ng', NULL);" +
                     "INSERT INTO tbl_inspection_cd_new VALUES (1, 'cdjob'), (2, 'cdjob');" +
                     "INSERT INTO tbl_summary VALUES (10), (11), (12);");
        }

        /// <summary>
        /// Rows come back tab-separated, one per line, so the whole string is a before/after
        /// snapshot of every table the job may delete from.
        /// </summary>
        private static string Counts() => Host.Sql(
            "SELECT task_id, COUNT(*) FROM tbl_inspection GROUP BY task_id ORDER BY task_id;" +
            "SELECT 'nogrid', COUNT(*) FROM tbl_inspection_nogrid; SELECT 'cd', COUNT(*) FROM tbl_inspection_cd_new;" +
            "SELECT 'summary', GROUP_CONCAT(id ORDER BY id) FROM tbl_summary;");

        /// <summary>
        /// The job marks a task with backup_path '1'; the seeded 'done' and '' values do not match
        /// this.
        /// </summary>
        private static string Archived() => Host.Sql("SELECT GROUP_CONCAT(id ORDER BY id) FROM tbl_inspection_task WHERE backup_path = '1'");

        [Fact]
        public void ArchivesOldTasksIntoOneArchiveThatLoadsBack()
        {
            var host = new Host("zipdata");
            // The password contains a space.
            host.Settings("{\"ConnStrProfile\":\"server=127.0.0.1;user id=root;password=two words;database=tornado_db\"}");
            Seed();
            string before = Counts();

            var run = host.Run("ZipData");

            Assert.Equal(0, run.ExitCode);
            // The 2500 rows of d3, the nogrid rows of ng and summaries 10 and 11 are gone. Summary
            // 12, the recent and archived rows and the CD job's rows stay.
            Assert.Equal("archived\t2\nrecent\t10\nnogrid\t0\ncd\t2\nsummary\t12", Counts());
            // norange and unknown are marked without producing a dump, as the extracted file list
            // below shows.
            Assert.Equal("d3,ng,norange,unknown", Archived());
            Assert.Contains("\"success\":true", host.Result("ZipData"));

            string folder = Path.Combine(host.Backup, "ZippedData", DateTime.Today.ToString("yyyy-MM-dd"));
            Assert.Empty(Directory.GetFiles(folder, "*.sql"));
            string archive = Directory.GetFiles(folder, "*.7z").Single();
            string extracted = Path.Combine(host.Backup, "extracted");
            using (var p = Process.Start("7zz", $"x -y -o{extracted} {archive}")) p.WaitForExit();
            // Ordinal ordering keeps the comparison independent of culture and of directory
            // listing order.
            var dumps = Directory.GetFiles(extracted).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal);
            Assert.Equal(new[] { "d3.sql", "ng.sql", "ng_summary.sql" }, dumps);
            // Replaying the dumps must restore exactly the deleted rows, so the snapshot matches
            // again.
            foreach (var dump in Directory.GetFiles(extracted)) Host.Sql(File.ReadAllText(dump));
            Assert.Equal(before, Counts());
        }

        [Fact]
        public void SummaryRowsStayWhileAnotherTaskOfTheSubstrateIsUnarchived()
        {
            var host = new Host("zipdata-summary");
            // ng2 is recent and shares substrate s2 with ng. The nogrid rows of ng are deleted,
            // but the summaries they reference are kept.
            Seed(", ('ng2', 'AOI', NULL, 'NG', 's2', 4, 5, NOW())");

            var run = host.Run("ZipData");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("nogrid\t0", Counts());
            Assert.Contains("summary\t10,11,12", Counts());
        }

        [Fact]
        public void UnreachableMysqldumpDeletesNothing()
        {
            // An empty WinePath leaves the job no way to start mysqldump.
            var host = new Host("zipdata-nodump") { WinePath = "" };
            Seed();
            string before = Counts();

            var run = host.Run("ZipData");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(before, Counts());
            // The job still exits with 0. It deletes nothing and marks only the tasks that need no
            // dump.
            Assert.Equal("norange,unknown", Archived());
        }

        [Fact]
        public void ProxyArgumentsSendTheDumpsToThatHostAndPort()
        {
            var host = new Host("zipdata-proxy");
            Seed();
            // A relay to the database, so that the dumps that pass through it are counted.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int relayed = 0;
            var relay = Task.Run(async () =>
            {
                // The loop runs until listener.Stop makes the pending accept throw, which ends
                // this task.
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    // The counter is incremented on a pool thread and read by the test thread,
                    // hence Interlocked.
                    Interlocked.Increment(ref relayed);
                    var server = new TcpClient("127.0.0.1", 3306);
                    // Both directions are copied without awaiting, so the loop can accept the next
                    // connection at once.
                    _ = client.GetStream().CopyToAsync(server.GetStream());
                    _ = server.GetStream().CopyToAsync(client.GetStream());
                }
            });

            var run = host.Run("ZipData", $"--proxy=True --ip=localhost --port={((IPEndPoint)listener.LocalEndpoint).Port}");
            listener.Stop();

            Assert.Equal(0, run.ExitCode);
            // There is one relayed connection per dump: d3, ng and ng_summary.
            Assert.Equal(3, relayed);
            Assert.Equal("d3,ng,norange,unknown", Archived());
        }
    }
}
