/*
 * Runs one backup pass over some MySQL tables, a configuration folder and the SETUPS and RECIPES
 * data trees. StartBackup fixes the call order. CheckEnvPath fills the four path fields from
 * machine environment variables, and CheckBackupPath creates the SETUPS and RECIPES backup folders
 * plus a timestamped folder for SQL and config. Only then do the dump, the config copy, the two
 * incremental tree backups and the cleanup run, all of which read those fields. A tree backup
 * copies a whole first-level folder into a new date-named folder when any of its files is new or
 * changed against the latest earlier copy.
 */
using MySql.Data.MySqlClient;
using Reference;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using VPFileBackup;

namespace VPFileBackup
{
    public class BackupHelper
    {
        private string sourceSetupPath = "";
        private string sourceRecipePath = "";
        private string backupBasePath = "";
        private string sourceConfigPath = "";

        /// <summary>
        /// Number of dated folders kept per group by CleanupOldBackups; StartBackup replaces this
        /// default of 5 with its maxFileCount argument.
        /// </summary>
        private int maxBackupFiles = 5;
        /// <summary>
        /// Set by CheckBackupPath to backupBasePath plus a dash-separated timestamp; the .sql dumps
        /// and the config copy both land in this folder.
        /// </summary>
        public string sqlAndConfigBkPath = "";


        public BackupHelper()
        {

        }
        /// <summary>
        /// 运行备份程序
        /// </summary>
        /// <param name="connectionString">SQL连接字符串</param>
        /// <param name="maxFileCount">最大备份个数</param>
        /// <param name="sourcePath">数据源路径</param>
        public void StartBackup(string connectionString, int maxFileCount, string sourcePath)
        {
            // These two calls sit outside the try, so their errors skip the log line in the catch
            // but still reach the caller.
            CheckEnvPath(sourcePath);
            CheckBackupPath();
            // Errors are logged here and passed on, so Main writes a failed result.
            try
            {
                LogManager.WriteLog($"maxFileCount={maxFileCount}");

                this.maxBackupFiles = maxFileCount;

                LogManager.WriteLog("Backup Start");
                //备份数据库
                BackupDb(connectionString, sqlAndConfigBkPath, new string[] { "plugins", "settings", "system_optical_components", "system_modules", "system_modules_relation" });
                BackupConfig(sqlAndConfigBkPath);
                // SETUPS and RECIPES are handled by separate calls, and each call takes its own
                // timestamp.
                BackupSetupAndRecipe(ParamType.SETUPS);
                BackupSetupAndRecipe(ParamType.RECIPES);
                // Cleanup runs last, so the folders created in this run already count toward the
                // number kept.
                CleanupOldBackups();
                LogManager.WriteLog("Backup Complete");
            }
            catch (Exception ex)
            {
                LogManager.WriteLog($"{ex}" + "Error during backup process.");
                throw;
            }
        }


        /// <summary>
        /// 获取系统环境变量初始化配置路径
        /// </summary>
        public void CheckEnvPath(string sourcePath)
        {
            // VIS_DATA falls back to sourcePath when it is unset, while the other two variables
            // throw. The data path gets SETUPS or RECIPES appended, and the backup root gets
            // SettingBackup appended.
            sourceSetupPath = Path.Combine(FileHelper.GetEnvironmentVariableOrThrow("VIS_DATA", sourcePath), ParamType.SETUPS.ToString());
            sourceRecipePath = Path.Combine(FileHelper.GetEnvironmentVariableOrThrow("VIS_DATA", sourcePath), ParamType.RECIPES.ToString());
            backupBasePath = Path.Combine(FileHelper.GetEnvironmentVariableOrThrow("CALRINOR_BACKUP", sourcePath), "SettingBackup");
            sourceConfigPath = FileHelper.GetEnvironmentVariableOrThrow("CALRINOR_CONFIG", sourcePath);
        }

        /// <summary>
        /// 检查备份需要的文件夹路径
        /// </summary>
        public void CheckBackupPath()
        {
            // This dash format is the one GetFolderWithDateForConfig parses; data-tree folders use
            // a semicolon format, so cleanup keeps the two kinds apart.
            string datetimeSuffix = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");

            sqlAndConfigBkPath = Path.Combine(backupBasePath, datetimeSuffix);
            string targetSetups = Path.Combine(backupBasePath, ParamType.SETUPS.ToString());
            string targetRecipes = Path.Combine(backupBasePath, ParamType.RECIPES.ToString());

            FileHelper.CreateDirectoryIfNotExists(targetSetups);
            FileHelper.CreateDirectoryIfNotExists(targetRecipes);
            FileHelper.CreateDirectoryIfNotExists(sqlAndConfigBkPath);
        }

        /// <summary>
        /// 指定备份方法
        /// </summary>
        /// <param name="ptype">参数类型</param>
        public void BackupSetupAndRecipe(ParamType ptype)
        {
            // Windows does not allow colons in folder names, so the time uses semicolons.
            // GetLatestTimefolder, GetFolderWithDate and the regex in CompareDirectories all parse
            // this exact format.
            string dateStr = DateTime.Now.ToString("yyyy-MM-dd HH;mm;ss");

            // Get paths to the latest backup files
            var path2Files = FileHelper.GetLatestBackupFiles(backupBasePath, ptype);

            string backupPath = Path.Combine(backupBasePath, ptype.ToString());

            // Compare directories            
            List<string> onlyInPath1;
            List<string> inBothPath;

            string sourcePath = "";
            if (ptype == ParamType.SETUPS)
            {
                sourcePath = sourceSetupPath;
            }
            else
            {
                sourcePath = sourceRecipePath;
            }
            int sourcecount = 0;
            // Both output lists hold paths relative to sourcePath. Changed files are found by
            // hashing against the newest dated copy of their first-level folder.
            FileHelper.CompareDirectories(ptype, sourcePath, path2Files, backupPath, out onlyInPath1, out inBothPath, out sourcecount);

            List<string> firstLevelFolders1 = FileHelper.GetFirstLevelFolder(onlyInPath1);
            List<string> firstLevelFolders2 = FileHelper.GetFirstLevelFolder(inBothPath);

            // Combine the lists
            List<string> combinedFirstLevelFolders = new List<string>();
            // Each list is deduplicated on its own, so a folder with both new and changed files
            // appears twice. The second FileBackup call uses the same dateStr, finds every file
            // already copied and skips it.
            combinedFirstLevelFolders.AddRange(firstLevelFolders1);
            combinedFirstLevelFolders.AddRange(firstLevelFolders2);

            if (combinedFirstLevelFolders.Any())
            {
                foreach (var item in combinedFirstLevelFolders)
                {
                    FileBackup( item, ptype, dateStr);
                }
            }
        }


        /// <summary>
        /// 备份Mysql数据库
        /// </summary>
        /// <param name="ConnectStr"></param>
        /// <param name="targetDir"></param>
        /// <param name="dbNames"></param>
        private void BackupDb(string ConnectStr, string targetDir, string[] dbNames)
        {
            // The connection is never opened here; it only parses the connection string to supply
            // DataSource and Database.
            using (MySqlConnection connection = new MySqlConnection(ConnectStr))
            {
                try
                {
                    using Process p = new Process();
                    p.StartInfo.FileName = "mysqldump";
                    p.StartInfo.UseShellExecute = false;//关闭Shell的使用
                    p.StartInfo.RedirectStandardInput = true;//重定向标准输入
                    p.StartInfo.RedirectStandardOutput = true;//重定向标准输出
                    p.StartInfo.RedirectStandardError = true;//重定向错误输出
                    p.StartInfo.CreateNoWindow = true;
                    // The password goes through the environment, so it stays out of the process list.
                    p.StartInfo.EnvironmentVariables["MYSQL_PWD"] = "<DB_PASSWORD>";

                    // Each table name gives one mysqldump run writing targetDir\<table>.sql, so
                    // five names give five files.
                    foreach (var i in dbNames)
                    {
                        //数据库备份文件路径                    
                        string dataBasePath = Path.Combine(targetDir, $"{i}" + ".sql");
                        //要执行的mysqldump参数
                        //将此工具包放到功能节点备份工具--窗口插件的output目录中
                        p.StartInfo.Arguments = "--default-character-set=utf8 --lock-table -uroot -h" + QuoteArgument(connection.DataSource) + " " + QuoteArgument(connection.Database) + " " + QuoteArgument(i) + " --result-file=" + QuoteArgument(dataBasePath);

                        // The same Process object is started once per table; each dump is awaited,
                        // and a failed one fails the backup.
                        p.Start();
                        // Standard error is read to its end before WaitForExit, so the child
                        // cannot block on a full error pipe.
                        string error = p.StandardError.ReadToEnd();
                        p.WaitForExit();
                        if (p.ExitCode != 0)
                            throw new Exception($"mysqldump {i} exit code {p.ExitCode}: {error}");
                    }

                    LogManager.WriteLog($"TO Backup Plug-in SQL, SQLFileCount: {dbNames.Count()} ");
                }
                catch (Exception ex)
                {
                    LogManager.WriteLog("执行失败！" + ex.Message + "\r\n");
                    throw;
                }
            }
        }

        /// <summary>
        /// Quotes one command-line argument. Backslashes before a quote are doubled and the quote
        /// is escaped, and trailing backslashes are doubled so they cannot escape the closing
        /// quote. For example, a"b becomes "a\"b", dir\ becomes "dir\\", and null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            string escaped = Regex.Replace(value ?? "", @"(\\*)""", "$1$1\\\"");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        public void BackupConfig(string sqlAndConfigBkPath)
        {
            LogManager.WriteLog("Backup configFile started");
            // CopyDirectory overwrites files of the same name and places the config files beside
            // the .sql dumps in the same timestamped folder.
            FileHelper.CopyDirectory(new DirectoryInfo(sourceConfigPath), new DirectoryInfo(sqlAndConfigBkPath));
            LogManager.WriteLog("Backup configFile finished");
        }


        /// <summary>
        /// 备份目录中内容
        /// </summary>
        /// <param name="sourceFolder"></param>
        /// <param name="ptype"></param>
        /// <param name="dateStr"></param>
        public void FileBackup(string sourceFolder, ParamType ptype, string dateStr)
        {
            string sourceBaseFolder = "";
            if (ptype.ToString() == "RECIPES")
            {
                sourceBaseFolder = this.sourceRecipePath;
            }            
            else if (ptype.ToString() == "SETUPS")
            {
                sourceBaseFolder = this.sourceSetupPath;
            }

            // sourceFolder is a first-level folder name from BackupSetupAndRecipe; its new copy
            // goes under backupBasePath\ptype\sourceFolder\dateStr.
            string sourceDir = Path.Combine(sourceBaseFolder, sourceFolder);

            string destinationBaseDirectory = Path.Combine(backupBasePath, ptype.ToString(), sourceFolder, dateStr);
            if (!Directory.Exists(destinationBaseDirectory))
            {
                Directory.CreateDirectory(destinationBaseDirectory);
            }

            var allFiles = FileHelper.GetAllFiles(sourceDir);
            // GetPathsAfterFourthLevel drops the first four segments of each full path. The
            // results line up with sourceDir only when sourceDir itself has exactly four segments,
            // such as a drive, two folders and the first-level folder.
            var alltargetPath = FileHelper.GetPathsAfterFourthLevel(allFiles);

            foreach (var path in alltargetPath)
            {
                string clonePath = Path.Combine(destinationBaseDirectory, path);
                string destinationDirectory = Path.GetDirectoryName(clonePath);
                if (!Directory.Exists(destinationDirectory))
                {
                    Directory.CreateDirectory(destinationDirectory);
                }

                // Existing files are skipped because File.Copy without overwrite throws on them;
                // this also makes a repeat call with the same dateStr add nothing.
                if (!File.Exists(clonePath))
                {
                    File.Copy(Path.Combine(sourceDir, path), clonePath);
                }
                Thread.Sleep(10);
            }
        }


        /// <summary>
        /// 清理过期备份文件
        /// </summary>
        public void CleanupOldBackups()
        {
            // The full delete list is built first and deleted afterwards. Any error is logged and
            // not rethrown, so a failed cleanup does not fail the backup.
            try
            {
                LogManager.WriteLog("CleanupOldBackups Start");
                var setupDirDictionary = FileHelper.GetAllDateFolders(backupBasePath, ParamType.SETUPS);
                var pathToDelete = new List<string>();

                //机种
                foreach (var des in setupDirDictionary.Keys)
                {
                    var folderPath = setupDirDictionary[des];

                    // Groups of three or fewer dated folders are never trimmed; otherwise the
                    // oldest Count - maxBackupFiles are taken. With 8 folders and a max of 5, the
                    // 3 oldest go, while 4 folders give Take(-1), which selects nothing. A max of
                    // 0 selects the whole group.
                    if (folderPath.Any() && folderPath.Count > 3)
                    {
                        var result = folderPath.OrderBy(k => k.Value).Take(folderPath.Count - maxBackupFiles);
                        foreach (var item in result)
                        {
                            pathToDelete.Add(item.Key);
                            Thread.Sleep(10);
                        }
                    }

                }
                //配方
                var recipeDirDictionary = FileHelper.GetAllDateFolders(backupBasePath, ParamType.RECIPES);
                foreach (var des in recipeDirDictionary.Keys)
                {
                    var folderPath = recipeDirDictionary[des];
                    if (folderPath.Any() && folderPath.Count > 3)
                    {
                        var result = folderPath.OrderBy(k => k.Value).Take(folderPath.Count - maxBackupFiles);
                        foreach (var item in result)
                        {
                            pathToDelete.Add(item.Key);
                            Thread.Sleep(10);
                        }
                    }
                }
                //SQL和Config
                var configDirDictionary = FileHelper.GetFolderWithDateForConfig(backupBasePath);
                // This group has no size guard. Take with a negative count selects nothing, and a
                // max of 0 selects every dash-dated folder, including the one made in this run.
                var result3 = configDirDictionary.OrderBy(s => s.Value).Take(configDirDictionary.Count - maxBackupFiles).ToList();
                pathToDelete.AddRange(result3.Select(s => s.Key));

                foreach (var folderToDelete in pathToDelete)
                {
                    // Paths already gone are skipped.
                    if (Directory.Exists(folderToDelete))
                    {
                        Directory.Delete(folderToDelete, true);
                        LogManager.WriteLog("CleanupOldBackups -- Delete Folder: " + folderToDelete + " ");
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLog($"{ex}" + "Error during cleanup process.");
            }
        }

    }
}
