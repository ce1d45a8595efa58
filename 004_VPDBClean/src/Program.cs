/*
 * Drops every MySQL database whose name starts with "temp", then prunes the DBBackup folder so
 * that only the newest files, up to a version count, remain. Main reads settings and keeps its
 * built-in defaults when none are returned. It records a result and exits with 0 on success or -1
 * on any exception. Both helpers log and rethrow, so any failure reaches Main's handler.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Reference;
using Dapper;
using MySql.Data.MySqlClient;
namespace VPDBClean
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                LogManager.InitLog("VPDBClean_runlog", true);
                // Keep count used only when no settings are returned.
                int versionCount = 10;
                string connStr = "server=127.0.0.1;user id=root;password=YOUR_PASSWORD;database=tornado_db_4_4;Connect Timeout=10";
                DataServiceSetting dataServiceSetting = DataServiceSetting.GetDataServiceSetting();
                if (dataServiceSetting != null)
                {
                    versionCount = dataServiceSetting.VPDBCleanSetting.VersionCount;
                    connStr = dataServiceSetting.ConnStrProfile;
                }
                // If the database step throws, backup pruning is skipped.
                CleanTempDB(connStr);
                CleanDBBackUp(versionCount);
                ResultObject.WriteResult("VPDBClean", true, "");
                Environment.Exit(0);
                
            }
            catch (Exception ex)
            {
                LogManager.WriteLog("VPDBClean error,ex: " + ex.Message, ex);
                ResultObject.WriteResult("VPDBClean", false, ex.Message);
                Environment.Exit(-1);
            }
        }
        static void CleanDBBackUp(int versionCount)
        {
            try
            {
                string backupPath = EnvironmentVariables.CALRINOR_Backup_Dir;
                string dbBackupDir = Path.Combine(backupPath, "DBBackup");
                // Returns quietly when the folder is missing or holds no files.
                if (!Directory.Exists(dbBackupDir) || !Directory.EnumerateFiles(dbBackupDir).Any())
                    return;

                var files = new DirectoryInfo(dbBackupDir).GetFiles();
                var fileQuery =
                    files
                        .OrderByDescending(t => t.LastWriteTime);
                // Newest first, so Skip keeps the newest files: with 12 files and versionCount 10,
                // the two oldest by LastWriteTime are deleted.
                if (fileQuery.Count() > versionCount)
                {
                    foreach (var item in fileQuery.Skip(versionCount))
                    {
                        item.Delete();
                        LogManager.WriteLog("Delete DBBkFile: " + item.FullName);
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLog("VPDBClean.CleanDBBackUp Error" + ex.Message);
                throw ex;
            }
        }
        static void CleanTempDB(string connStr)
        {
            try
            {
                using (IDbConnection conn = new MySqlConnection(connStr))
                {
                    conn.Open();
                    var sql = @"SHOW DATABASES LIKE ""temp%""";
                    var dbs=conn.Query<string>(sql);
                    string cleanDbStr = null;
                    foreach (var tempDb in dbs)
                    {
                        // Backticks are doubled so each name stays one quoted identifier, and all
                        // drops are joined into one batch.
                        cleanDbStr += "DROP DATABASE IF EXISTS `"+tempDb.Replace("`", "``")+"`;";
                    }
                    // cleanDbStr stays null when no temp databases exist, so nothing is executed.
                    if (string.IsNullOrEmpty(cleanDbStr))
                        return;
                    LogManager.WriteLog("CleanTempDB, sqlStr: " + cleanDbStr);
                    conn.Execute(cleanDbStr);
                    conn.Close();
                    conn.Dispose();
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLog("VPDBClean.CleanTempDB Error" + ex.Message);
                throw ex;
            }
        }
    }
}
