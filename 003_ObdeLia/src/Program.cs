/*
 * Backs up a MySQL database by running mysqldump into a timestamped .sql file under the backup
 * directory. Main checks free disk space, parses the configured connection string for host and
 * database name, and may replace host and port with values from CommandArgs. It then runs
 * mysqldump and waits for it to finish. Each outcome is logged, recorded through
 * ResultObject.WriteResult, and ends the process with exit code 0 or -1.
 */
using System;
using System.Diagnostics;
using System.IO;
using Reference;

namespace ObdeLia
{
    internal class Program
    {
        private const string DumpPassword = "YOUR_DB_PASSWORD";

        private static void Main(string[] args)
        {
            LogManager.InitLog("ObdeLia_runlog", true);
            try
            {
                // Requires at least 53687091200 bytes free on the backup folder's drive, which is
                // 50 GiB (50 × 1024³).
                if (!DiskSpaceUtil.GetDriveFreeSpace(Path.GetPathRoot(EnvironmentVariables.CALRINOR_Backup_Dir)[0], 53687091200L))
                    throw new Exception("Disk " + Path.GetPathRoot(EnvironmentVariables.CALRINOR_Backup_Dir) + " space is not enough");
                DataServiceSetting dataServiceSetting = DataServiceSetting.GetDataServiceSetting();
                string connStrProfile = dataServiceSetting.ConnStrProfile;
                // The connection is never opened; it only parses the connection string to get
                // DataSource and Database.
                var mySqlConnection = new MySql.Data.MySqlClient.MySqlConnection(connStrProfile);
                string dataSource = mySqlConnection.DataSource;
                string database = mySqlConnection.Database;
                string calrinorBackupDir = EnvironmentVariables.CALRINOR_Backup_Dir;
                if (!Directory.Exists(calrinorBackupDir))
                    throw new Exception("Backup Dir not exist");
                string dumpDir = Path.Combine(calrinorBackupDir, "DBBackup");
                if (!Directory.Exists(dumpDir))
                    Directory.CreateDirectory(dumpDir);
                // The name is the database name plus the local time, for example
                // shop_Backup_yyyyMMdd_HHmmss.sql with the digits filled in.
                string dumpFile = Path.Combine(dumpDir, database + string.Format("_Backup_{0:yyyyMMdd_HHmmss}", DateTime.Now) + ".sql");
                string host = dataSource;
                // The MySQL default port applies unless Proxy is set.
                int port = 3306;
                if (CommandArgs.Proxy)
                {
                    host = CommandArgs.IP;
                    port = CommandArgs.Port;
                }
                // --single-transaction dumps from one consistent snapshot, --quick streams rows
                // instead of buffering whole tables, and -r writes output straight to the file.
                string arguments = string.Format("-uroot -h{0} -P {1} --default-character-set=utf8mb4 --single-transaction --quick {2} -r {3}", QuoteArgument(host), port, QuoteArgument(database), QuoteArgument(dumpFile));
                LogManager.WriteLog("sql str : " + arguments);
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = "mysqldump",
                    Arguments = arguments,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // The password goes in through the environment, so it is absent from the argument
                // string logged above.
                processStartInfo.EnvironmentVariables["MYSQL_PWD"] = DumpPassword;
                // Blocks until mysqldump exits, so the result is written only after the dump ends,
                // and a failed dump fails the run.
                using (Process dump = Process.Start(processStartInfo))
                {
                    dump.WaitForExit();
                    if (dump.ExitCode != 0)
                        throw new Exception("mysqldump exit code " + dump.ExitCode);
                }
                LogManager.WriteLog("mysqldump finished");
                ResultObject.WriteResult("ObdeLia", true, "");
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                LogManager.WriteLog("ObdeLia error: " + ex.Message);
                ResultObject.WriteResult("ObdeLia", false, ex.Message);
                Environment.Exit(-1);
            }
        }

        private static string QuoteArgument(string value)
        {
            // Null becomes an empty quoted string, and embedded quotes are backslash-escaped, so
            // a"b becomes "a\"b".
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }
    }
}
