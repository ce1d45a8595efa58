/*
 * Archives finished inspection tasks held in MySQL. Each task's rows are dumped by the external
 * mysqldump tool into a .sql file, deleted in id-range batches, and the task row is marked by
 * setting backup_path to "1". QueryTaskData supplies the pending tasks. BackupTaskData handles one
 * task, calling BackupSummary for NG summary rows between its dump and its delete, while
 * ClearAbnormalData dumps and deletes a whole id range without a task_id filter. Dumps take host,
 * port, user and database from the dbInfo tuple, with the password passed through the environment;
 * every query and delete opens a fresh connection from the configured connection string. Results
 * go to shared static state on Program: row counters, per-recipe dictionaries of finished tasks,
 * and the lists that UpdateTasks marks.
 */
using Dapper;
using Reference;
using SevenZip;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Policy;

namespace ZipData
{
    /// <summary>
    /// The constructor captures the settings once per instance. The Proxy branches in the dump
    /// methods overwrite dbInfo.Host and dbInfo.Port in place and never restore them, so the
    /// override lasts for the rest of the instance's life.
    /// </summary>
    public class DapperHelper
    {
        (string Host, string Database, string user, string pwd, int Port) dbInfo;
        /// <summary>
        /// Read from the ZipDataSetting section at construction and logged as a number of days.
        /// </summary>
        public int CleanCycle;
        /// <summary>
        /// Width of each delete batch in ids. With a range of 1 to 2500, the loops below run
        /// 1–1000, 1001–2000 and 2001–2500.
        /// </summary>
        const long BATCH_SIZE = 1000L; // Modify batch size as needed
        public DapperHelper()
        {
            // The settings must be loadable before any DapperHelper exists, because a failure here
            // escapes the constructor uncaught.
            CleanCycle = DataServiceSetting.GetDataServiceSetting().ZipDataSetting.CleanCycle;
            LogManager.WriteLog($"清理周期:{CleanCycle}天");
            // dbInfo (host, database, user, password, port) is used only to build mysqldump's
            // arguments and environment; the queries and deletes below ignore it and connect
            // through ConnStrProfile directly.
            dbInfo = DapperHelper.Parse(DataServiceSetting.GetDataServiceSetting().ConnStrProfile);
            LogManager.WriteLog($"数据库信息:{dbInfo.Host}:{dbInfo.Port}/{dbInfo.Database}");
        }


        /// <summary>
        /// DbConnectionStringBuilder ignores case in key lookups, so "Server" or "User Id" match
        /// too. Only these exact key names are read, so a string using a synonym such as "host" or
        /// "uid" yields null for that part. Any absent key gives null, except the port, which
        /// defaults to MySQL's standard 3306; a port that isn't an integer makes int.Parse throw.
        /// </summary>
        public static (string host,string dbname, string username, string password,int port) Parse(string connStr)
        {
            var builder = new DbConnectionStringBuilder
            {
                ConnectionString = connStr
            };

            string server = builder.ContainsKey("server") ? builder["server"].ToString() : null;
            string database = builder.ContainsKey("database") ? builder["database"].ToString() : null;
            string username = builder.ContainsKey("user id") ? builder["user id"].ToString() : null;
            string password = builder.ContainsKey("password") ? builder["password"].ToString() : null;
            int port = builder.ContainsKey("port") ? int.Parse(builder["port"].ToString()) : 3306;

            return (server, database, username, password, port);

        }

        /// <summary>
        /// 创建mysq连接
        /// </summary>
        /// <returns></returns>
        public static MySql.Data.MySqlClient.MySqlConnection MySqlConnection()
        {
            // Each call reads the setting and opens a new connection. The caller owns it and must
            // dispose it, which every method here does with a using block.
            string connStr = DataServiceSetting.GetDataServiceSetting().ConnStrProfile;
            MySql.Data.MySqlClient.MySqlConnection MySqlConn = new MySql.Data.MySqlClient.MySqlConnection(connStr);
            MySqlConn.Open();
            return MySqlConn;
        }

        /// <summary>
        /// 查询任务数据
        /// </summary>
        /// <returns>任务数据列表</returns>
        public List<TaskResultData> QueryTaskData()
        {
            using (IDbConnection MySqlConn = MySqlConnection())
            {
                // Selects tasks not yet backed up, where backup_path is null or empty. Under SQL
                // comparison rules, a null mainjob_type fails the != test, so such rows are
                // excluded too.
                var str = $"select * from tbl_inspection_task where (`mainjob_type` != 'CD') and (`backup_path` is null or `backup_path` = \"\");";
                // The rows are materialized into a list before the using block disposes the
                // connection, so the result stays usable afterward.
                return MySqlConn.Query<TaskResultData>(str, buffered: true).ToList();
            }
        }

        /// <summary>
        /// 查询系统信息
        /// </summary>
        /// <returns></returns>
        public SystemInfo QuerySystemInfo()
        {
            using (IDbConnection MySqlConn = MySqlConnection())
            {

                var str = $"select db_name,version,extra_info from system_info";
                // Dapper's QueryFirst throws when system_info has no rows and takes only the first
                // row when there are several.
                return MySqlConn.QueryFirst<SystemInfo>(str);
            }
        }

        /// <summary>
        /// System.Version compares components numerically, so "1.2" against "1.10" compares 2 with
        /// 10 and returns true. If either string fails to parse, including a single number like
        /// "5", the method also returns true.
        /// </summary>
        private static bool IsVersionSmaller(string currentVersion, string targetVersion)
        {
            if (Version.TryParse(currentVersion, out Version current) &&
                Version.TryParse(targetVersion, out Version target))
                return current.CompareTo(target) < 0;// 小于0表示当前版本低于目标版本
            return true;
        }


        /// <summary>
        /// Only NG tasks have summary work; every other recipe returns true without touching the
        /// database. False comes back only when the dump, the delete or a lookup fails, so
        /// BackupTaskData stops before deleting the task's own rows.
        /// </summary>
        public bool BackupSummary(TaskResultData task, string path)
        {
            try
            {
                if (task.EnRecipe != EnRecipe.NG)
                    return true;

                string tblName = "tbl_summary";

                string sqlPath = Path.Combine(path, task.Id + "_summary.sql");
                SummaryInfo info;
                using (MySql.Data.MySqlClient.MySqlConnection MySqlConn = MySqlConnection())
                {
                    // The summary ids are found indirectly: the smallest and largest sid among
                    // this task's nogrid rows in its id range bound the tbl_summary ids to dump
                    // and delete.
                    var str = "select MIN(sid) AS min_sid, MAX(sid) AS max_sid from tbl_inspection_nogrid WHERE id BETWEEN @MinId AND @MaxId AND task_id=@TaskId  AND sid IS NOT NULL;";
                    info = MySqlConn.QueryFirstOrDefault<SummaryInfo>(str, new { MinId = task.Min_id, MaxId = task.Max_id, TaskId = task.Id });

                }
                // A missing row or a sid that isn't positive skips the summary work but still
                // returns true, so a task without summary rows doesn't block its own backup.
                if (info != null && info.Max_Sid > 0 && info.Min_Sid > 0)
                {

                    //// 如果广播代理，选用规则数据库！
                    if (CommandArgs.Proxy)
                    {
                        // Under Proxy the dump reads from CommandArgs.IP and Port, while the count
                        // and delete below still use the connection string's server.
                        dbInfo.Host = CommandArgs.IP;
                        dbInfo.Port = CommandArgs.Port;
                    }
                    // The range covers every tbl_summary id from the lowest to the highest sid,
                    // including ids in between that this task's rows don't reference.
                    // --no-create-info and --complete-insert make the file a series of INSERT
                    // statements with column names and no table definition.
                    string dumpCmd = $"-u{dbInfo.user} -h{dbInfo.Host} -P{dbInfo.Port} {dbInfo.Database} {tblName} --single-transaction --no-create-info --complete-insert --where=\"id>={info.Min_Sid} and id<={info.Max_Sid}\" --result-file=\"{sqlPath}\"";
                    // The dump must succeed and produce its file before anything is deleted.
                    bool success = ExecuteCommand(dumpCmd, sqlPath);
                    if (!success)
                    {
                        LogManager.WriteLog($"BackupSummary mysqldump 操作失败");
                        return false;
                    }
                    using (MySql.Data.MySqlClient.MySqlConnection MySqlConn = MySqlConnection())
                    {
                        try
                        {
                            // The current task still has an empty backup_path here, because
                            // BackupTaskData sets it only after this method returns. A count of
                            // exactly 1 therefore means no other task with the same
                            // substrate_task_id is still waiting, and only then are the summary
                            // rows deleted; any other count keeps them and still returns true.
                            string checkSql = " SELECT COUNT(*) FROM tbl_inspection_task WHERE substrate_task_id=@SubstrateTaskId AND (backup_path IS NULL OR backup_path = '');";
                            var count = MySqlConn.ExecuteScalar<int>(checkSql, new { SubstrateTaskId = task.Substrate_Task_Id });
                            if (count == 1)
                            {
                                long totalRowsDeleted = 0;
                                long startId = info.Min_Sid;
                                long endId = info.Max_Sid;

                                string deleteSql = "delete from " + tblName + " where id >= @StartId and id <= @EndId and id <= @MaxId ;";

                                // A failure rolls back only the batches since the last
                                // intermediate commit. Batches committed earlier stay deleted, and
                                // their rows exist only in the dump file.
                                IDbTransaction transaction = MySqlConn.BeginTransaction();
                                try
                                {
                                    int txeventCount = 0; // 计数器，记录事务中操作的次数
                                    while (startId <= endId)
                                    {
                                        // Clamps the last batch: with startId 2001 and endId 2500
                                        // this gives 2500, not 3000.
                                        long currentEndId = Math.Min(startId + BATCH_SIZE - 1, endId);
                                        LogManager.WriteLog(string.Format("分批删除: {0} (StartId={1}, EndId={2})", deleteSql, startId, currentEndId));
                                        var rowsDeleted = MySqlConn.Execute(deleteSql, new { StartId = startId, EndId = currentEndId, MaxId = endId }, transaction);
                                        totalRowsDeleted += rowsDeleted;

                                        LogManager.WriteLog($"批次完成，处理了{rowsDeleted}条数据。");

                                        // 每处理5次，执行一次临时提交释放数据库资源
                                        txeventCount++;
                                        // After batches 5, 10, 15 and so on, the open transaction
                                        // is committed and replaced, so no single transaction
                                        // covers more than 5000 ids.
                                        if (txeventCount % 5 == 0)
                                        {
                                            transaction.Commit();
                                            LogManager.WriteLog("临时提交事务以释放锁");
                                            transaction.Dispose(); // 先释放旧事务

                                            transaction = MySqlConn.BeginTransaction(); // 开启新事务
                                        }
                                        startId = currentEndId + 1; // 移动到下一批次
                                    }
                                    LogManager.WriteLog(string.Format("清理完成，总共处理了{0}条数据。", totalRowsDeleted));
                                    // Commits the batches run since the last intermediate commit;
                                    // when minimum exceeds maximum the loop never runs and this
                                    // commits an empty transaction.
                                    transaction.Commit();
                                }
                                catch (Exception ex)
                                {
                                    transaction.Rollback();
                                    LogManager.WriteLog(string.Format("任务{0} 汇总数据删除错误: {1}", task.Id, ex));
                                    return false;
                                }
                                finally
                                {
                                    transaction.Dispose();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Catches failures of the count query, which runs outside the batch
                            // transaction.
                            LogManager.WriteLog(string.Format("任务{0} 汇总数据删除错误: {1}", task.Id, ex));
                            return false;
                        }
                        // Reached after a successful delete, or when the count wasn't 1.
                        return true;
                    }
                }
                else
                {
                    LogManager.WriteLog($"任务{task.Id}没有找到对应的汇总数据");
                }

                return true;
            }
            catch (Exception ez)
            {
                LogManager.WriteLog($"任务{task.Id}查询汇总数据失败" + ez.Message);
                return false;
            }
        }

        /// <summary>
        /// Archives one task in order: dump its rows, handle its summary, delete the rows in
        /// batches, then mark the task. Every failure is logged and swallowed, so callers learn of
        /// success only through Program.ResultMsg and the per-recipe state dictionaries.
        /// </summary>
        public void BackupTaskData(TaskResultData task, string path)
        {
            try
            {
                string sqlPath = Path.Combine(path, task.Id + ".sql");

                // An unknown recipe throws here and lands in the outer catch before any dump runs.
                string tblName = this.GetTableName(task.EnRecipe);

                //// 如果广播代理，选用规则数据库！
                if (CommandArgs.Proxy)
                {
                    dbInfo.Host = CommandArgs.IP;
                    dbInfo.Port = CommandArgs.Port;
                }
                // This dump also filters on task_id, quoted as a SQL string and escaped, so only
                // this task's rows within the id range are saved.
                string dumpCmd = $"-u{dbInfo.user} -h{dbInfo.Host} -P{dbInfo.Port} {dbInfo.Database} {tblName} --single-transaction --no-create-info --complete-insert --where=\"id>={task.Min_id} and id<={task.Max_id} and task_id='{EscapeWhereValue(task.Id)}' \" --result-file=\"{sqlPath}\"";
                bool success = ExecuteCommand(dumpCmd, sqlPath);
                if (!success)
                {
                    LogManager.WriteLog($"BackupTaskData mysqldump 操作失败");
                    return;
                }

                // Runs after the main dump and before the main delete. Its summary deletes commit
                // in their own transactions, so they stay done even if the delete below fails.
                bool backupSummarySuccess = BackupSummary(task, path);
                if (!backupSummarySuccess)
                {
                    LogManager.WriteLog($"BackupSummary 操作失败");
                    return;
                }
                using (MySql.Data.MySqlClient.MySqlConnection MySqlConn = MySqlConnection())
                {
                    long totalRowsDeleted = 0;
                    // A null Min_id or Max_id becomes 0 here.
                    long startId = task.Min_id.GetValueOrDefault();
                    long endId = task.Max_id.GetValueOrDefault();

                    // The delete repeats the dump's task_id filter, so rows of other tasks inside
                    // the same id range stay in place.
                    string deleteSql = "delete from " + tblName + " where id >= @StartId and id <= @EndId and id <= @MaxId and task_id = @TaskId;";

                    IDbTransaction transaction = MySqlConn.BeginTransaction();
                    try
                    {
                        int txeventCount = 0; // 计数器，记录事务中操作的次数
                        while (startId <= endId)
                        {
                            long currentEndId = Math.Min(startId + BATCH_SIZE - 1, endId); // 计算此批次的结束ID
                            LogManager.WriteLog(string.Format("分批删除: {0} (StartId={1}, EndId={2})", deleteSql, startId, currentEndId));
                            var rowsDeleted = MySqlConn.Execute(deleteSql, new { StartId = startId, EndId = currentEndId, MaxId = endId, TaskId = task.Id }, transaction);
                            totalRowsDeleted += rowsDeleted;

                            // 输出当前批次的处理信息
                            LogManager.WriteLog($"批次完成，处理了{rowsDeleted}条数据。");

                            // 每处理5次，执行一次临时提交释放数据库资源
                            txeventCount++;
                            if (txeventCount % 5 == 0)
                            {
                                transaction.Commit();
                                LogManager.WriteLog("临时提交事务以释放锁");
                                transaction.Dispose(); // 先释放旧事务

                                transaction = MySqlConn.BeginTransaction(); // 开启新事务
                            }

                            startId = currentEndId + 1; // 移动到下一批次
                        }
                        LogManager.WriteLog(string.Format("清理完成，总共处理了{0}条数据。", totalRowsDeleted));
                        // 更新任务状态
                        var updateTaskStatus = "update tbl_inspection_task set backup_path = @BackupPath where id = @TaskId";
                        LogManager.WriteLog(updateTaskStatus);
                        MySqlConn.Execute(updateTaskStatus, new { BackupPath = "1", TaskId = task.Id }, transaction);
                        transaction.Commit();
                        // Counted only after the final commit; on failure nothing is added, even
                        // though batches committed earlier were removed.
                        Program.ResultMsg.TotalNormalCount += totalRowsDeleted;
                        LogManager.WriteLog("任务" + task.Id + " 备份成功!");
                        // Records the finished task in the Program dictionary matching the same
                        // recipe grouping that GetTableName uses to pick the table.
                        if (task.EnRecipe == EnRecipe.D3 || task.EnRecipe == EnRecipe.AI || task.EnRecipe == EnRecipe.DG)
                            Program.GridDataState[task] = true;
                        else if (task.EnRecipe == EnRecipe.DB || task.EnRecipe == EnRecipe.NG || task.EnRecipe == EnRecipe.IRIS)
                            Program.NoGridDataState[task] = true;
                        else if (task.EnRecipe == EnRecipe.CD)
                            Program.CDDataState[task] = true;
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        LogManager.WriteLog(string.Format("任务{0} 数据库备份错误: {1}", task.Id, ex));
                    }
                    finally
                    {
                        transaction.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLog("备份数据异常：" + ex.Message);
            }
        }

        /// <summary>
        /// Dumps and deletes every row of the recipe's table in the task's id range, whatever its
        /// task_id, then marks the task. Returns true only when the dump, all deletes, the mark and
        /// the final commit succeed.
        /// </summary>
        public bool ClearAbnormalData(TaskResultData task, string savePath)
        {
            bool clearAbnormal = false;
            try
            {
                DateTime date = DateTime.Now;
                // Local time to the second goes into the name, so clearing the same task again
                // later writes a new file rather than reusing the earlier name.
                string dateNow = date.ToString("yyyyMMdd_HHmmss");
                // The task id in the name keeps one dump per task, however many are cleared in the
                // same second.
                string sqlPath = Path.Combine(savePath, task.Id + "_" + dateNow + ".sql");

                string tblName = this.GetTableName(task.EnRecipe);


                //// 如果广播代理，选用规则数据库！
                if (CommandArgs.Proxy)
                {
                    dbInfo.Host = CommandArgs.IP;
                    dbInfo.Port = CommandArgs.Port;
                }
                // The --where holds only the id range, so rows of any task in that range are saved
                // here and deleted below.
                string dumpCmd = $"-u{dbInfo.user} -h{dbInfo.Host} -P{dbInfo.Port} {dbInfo.Database} {tblName} --single-transaction --no-create-info --complete-insert --where=\"id>={task.Min_id} and id<={task.Max_id}\" --result-file=\"{sqlPath}\"";
                bool success = ExecuteCommand(dumpCmd, sqlPath);
                if (!success)
                {
                    LogManager.WriteLog($"ClearAbnormalData mysqldump 操作失败");
                    return false;
                }

                using (MySql.Data.MySqlClient.MySqlConnection MySqlConn = MySqlConnection())
                {
                    long totalRowsDeleted = 0;
                    long startId = task.Min_id.GetValueOrDefault();
                    long endId = task.Max_id.GetValueOrDefault();

                    // Same batched delete as in BackupTaskData, but without the task_id condition.
                    string deleteSql = "delete from " + tblName + " where id >= @StartId and id <= @EndId and id <= @MaxId ;";

                    IDbTransaction transaction = MySqlConn.BeginTransaction();
                    try
                    {
                        int txeventCount = 0; // 计数器，记录事务中操作的次数
                        while (startId <= endId)
                        {
                            long currentEndId = Math.Min(startId + BATCH_SIZE - 1, endId); // 计算此批次的结束ID

                            LogManager.WriteLog(string.Format("分批删除: {0} (StartId={1}, EndId={2})", deleteSql, startId, currentEndId));
                            var rowsDeleted = MySqlConn.Execute(deleteSql, new { StartId = startId, EndId = currentEndId, MaxId = endId }, transaction);
                            totalRowsDeleted += rowsDeleted;

                            // 输出当前批次的处理信息
                            LogManager.WriteLog($"批次完成，处理了{rowsDeleted}条异常数据。");

                            // 每处理5次，执行一次临时提交释放数据库资源
                            txeventCount++;
                            if (txeventCount % 5 == 0)
                            {
                                transaction.Commit();
                                LogManager.WriteLog("临时提交事务以释放锁");
                                transaction.Dispose(); // 先释放旧事务

                                transaction = MySqlConn.BeginTransaction(); // 开启新事务
                            }

                            startId = currentEndId + 1; // 移动到下一批次
                        }
                        LogManager.WriteLog(string.Format("清理完成，总共处理了{0}条异常数据。", totalRowsDeleted));
                        // 更新任务状态
                        var updateTaskStatus = "update tbl_inspection_task set backup_path = @BackupPath where id = @TaskId";
                        LogManager.WriteLog(updateTaskStatus);
                        // As in BackupTaskData, the mark shares the final transaction, so a failed
                        // run leaves the task unmarked.
                        MySqlConn.Execute(updateTaskStatus, new { BackupPath = "1", TaskId = task.Id }, transaction);
                        transaction.Commit();
                        Program.ResultMsg.TotalAbnormalCount += totalRowsDeleted;
                        clearAbnormal = true;
                    }
                    catch (Exception ex)
                    {
                        // Reset so the log in finally reports 0 after a failure, although batches
                        // committed earlier were removed.
                        totalRowsDeleted = 0;
                        transaction.Rollback();
                        LogManager.WriteLog(string.Format("数据库清理异常数据异常: {0}", ex));
                    }
                    finally
                    {
                        transaction.Dispose();
                        LogManager.WriteLog($"清理完成，处理了{totalRowsDeleted}条异常数据。");
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLog("清理异常数据异常：" + ex.Message);
            }

            // False when the dump failed, an exception was caught, or the delete rolled back.
            return clearAbnormal;
        }


        /// <summary>
        /// Maps each recipe group to its table, and an unlisted value throws ArgumentException.
        /// BackupTaskData uses the same three groups to choose which Program dictionary to update.
        /// </summary>
        private string GetTableName(EnRecipe recipe)// 通过 recipe 判断数据库目标表
        {
            if (recipe == EnRecipe.D3 || recipe == EnRecipe.AI || recipe == EnRecipe.DG)
            {
                return "tbl_inspection";
            }
            else if (recipe == EnRecipe.DB || recipe == EnRecipe.NG || recipe == EnRecipe.IRIS)
            {
                return "tbl_inspection_nogrid";
            }
            else if (recipe == EnRecipe.CD)
            {
                return "tbl_inspection_cd_new";
            }
            else
            {
                throw new ArgumentException(string.Format("未知的配方类型: {0}", recipe), "recipe");
            }
        }
        /// <summary>
        /// Marks every task's backup_path as "1" in one transaction, so either all rows are marked
        /// or none are. Null or empty input returns before a connection is opened.
        /// </summary>
        public void UpdateTasks(IEnumerable<TaskResultData> tasks)
        {
            if (tasks == null || !tasks.Any()) return;
            using (MySql.Data.MySqlClient.MySqlConnection MySqlConn = MySqlConnection())
            {
                using (MySql.Data.MySqlClient.MySqlTransaction trans = MySqlConn.BeginTransaction())
                {
                    try
                    {
                        string sql = "update tbl_inspection_task set backup_path = @BackupPath where id = @TaskId";
                        foreach (var task in tasks)
                        {
                            MySqlConn.Execute(sql, new { BackupPath = "1", TaskId = task.Id }, trans);
                        }
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        // After a failed update, a list passed in, such as one of the Program
                        // lists, is emptied before the rollback; a sequence that isn't an
                        // ICollection is left as it is.
                        if (tasks is ICollection<TaskResultData> list)
                        {
                            list.Clear();
                        }
                        // 异常回滚
                        trans.Rollback();
                        LogManager.WriteLog($"更新状态异常: {ex}");
                    }
                }
            }
        }
        /// <summary>
        /// Marks the tasks gathered in Program.AbnormalGridTask; the three methods below do the
        /// same for the other lists. Each goes through UpdateTasks, so a failed update empties that
        /// list.
        /// </summary>
        public void UpdateAbnormalGridTask()
        {
            UpdateTasks(Program.AbnormalGridTask);
        }
        public void UpdateAbnormalNoGridTask()
        {
            UpdateTasks(Program.AbnormalNoGridTask);
        }

        public void UpdateAbnormalCDTask()
        {
            UpdateTasks(Program.AbnormalCDTask);
        }

        public void UpdateUnknownTask()
        {
            UpdateTasks(Program.UnknownTask);
        }

        /// <summary>
        /// 转义 --where 条件中的字符串值
        /// </summary>
        private static string EscapeWhereValue(string value)
        {
            // Null and empty both give an empty string, which makes the dump's condition
            // task_id=''.
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            // Backslashes are doubled first so the backslashes added before quotes aren't doubled
            // again; ab'c becomes ab\'c. The single quote is escaped for the SQL literal, and the
            // double quote because the whole --where value sits inside double quotes in the
            // argument string.
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");
        }

        /// <summary>
        /// 执行 mysqldump 并检查结果
        /// </summary>
        /// <param name="command">mysqldump 参数</param>
        /// <param name="expectedOutputFile">预期生成的输出文件路径（可选）</param>
        /// <returns>命令是否执行成功</returns>
        private bool ExecuteCommand(string command, string expectedOutputFile = null)
        {
            // mysqldump is started by its bare name, so it must be found through the working
            // directory or the search path. A launch failure throws, and the catch below turns it
            // into false.
            bool result = false;

            try
            {
                LogManager.WriteLog("开始执行dump");
                using (Process process = new Process())
                {
                    // Both streams are redirected so mysqldump's messages can be captured and
                    // logged without showing a console window.
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = "mysqldump",
                        Arguments = command,
                        UseShellExecute = false, 
                        RedirectStandardOutput = true, 
                        RedirectStandardError = true, 
                        CreateNoWindow = true 
                    };
                    // The password is added after this assignment, but StartInfo holds the same
                    // object, so the variable still reaches the child process at Start.
                    process.StartInfo = startInfo;
                    // The password goes to mysqldump through its environment, so it stays out of
                    // the process list and no space in it can split the arguments.
                    startInfo.EnvironmentVariables["MYSQL_PWD"] = dbInfo.pwd;

                    process.Start();

                    // 读取输出和错误流，先于等待，以免管道写满时 mysqldump 阻塞
                    var outputTask = process.StandardOutput.ReadToEndAsync();
                    string error = process.StandardError.ReadToEnd();

                    // 等待进程完成
                    process.WaitForExit();
                    // With --result-file the dump goes to the file, so standard output is normally
                    // empty and standard error carries mysqldump's messages.
                    string output = outputTask.Result;
                    int exitCode = process.ExitCode;

                    // 记录命令执行信息
                    LogManager.WriteLog($"命令退出代码: {exitCode}");
                    if (!string.IsNullOrWhiteSpace(output))
                    {
                        LogManager.WriteLog("命令输出: " + output);
                    }

                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        LogManager.WriteLog("命令错误: " + error);
                    }

                    // Success means exit code 0 and, when a path was given, that the file exists;
                    // the file's contents are not checked.
                    result = exitCode == 0;

                    // 如果指定了预期输出文件，检查文件是否存在
                    if (result && !string.IsNullOrEmpty(expectedOutputFile))
                    {
                        // Catches a zero exit code that still left no file behind.
                        if (!File.Exists(expectedOutputFile))
                        {
                            LogManager.WriteLog("错误: 预期的输出文件不存在");
                            result = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, without the stack trace.
                LogManager.WriteLog("执行命令异常: " + ex.Message);

                result = false;
            }

            return result;
        }
    }
}
