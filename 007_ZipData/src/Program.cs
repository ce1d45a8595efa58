/*
 * Selects the inspection tasks created more than CleanCycle days ago and sorts each one by recipe
 * through Group. A task of a known recipe with both ids set goes into a state map and is dumped by
 * DapperHelper into a date-named folder under the backup directory. Every other task goes into an
 * abnormal list. Tasks whose flag is still false after that pass go to ClearAbnormalData, and the
 * four Update calls then run. Finally any .sql dumps in the folder are packed into one .7z archive
 * and deleted. The outcome is reported through ResultObject and exit code 0 or -1.
 */
using Reference;
using SevenZip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZipData
{
    /// <summary>
    /// Archives the rows of inspection tasks older than CleanCycle days: dumps them into
    /// ZippedData\yyyy-MM-dd, deletes them, marks the tasks archived and compresses the dumps.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Main only reads these two counts, for its last log line, and they start at (0, 0).
        /// </summary>
        public static (long TotalNormalCount, long TotalAbnormalCount) ResultMsg;

        /// <summary>
        /// Task -> archived, for the tasks that went through BackupTaskData, by result table.
        /// </summary>
        public static Dictionary<TaskResultData, bool> GridDataState = new Dictionary<TaskResultData, bool>();
        public static Dictionary<TaskResultData, bool> NoGridDataState = new Dictionary<TaskResultData, bool>();
        public static Dictionary<TaskResultData, bool> CDDataState = new Dictionary<TaskResultData, bool>();

        /// <summary>
        /// Tasks without an id range, by result table, and tasks of an unknown recipe: only marked
        /// archived.
        /// </summary>
        public static List<TaskResultData> AbnormalGridTask = new List<TaskResultData>();
        public static List<TaskResultData> AbnormalNoGridTask = new List<TaskResultData>();
        public static List<TaskResultData> AbnormalCDTask = new List<TaskResultData>();
        /// <summary>
        /// Holds every task whose recipe Group does not map, whether or not its id range is set.
        /// </summary>
        public static List<TaskResultData> UnknownTask = new List<TaskResultData>();

        static void Main(string[] args)
        {
            LogManager.InitLog("ZipData_runlog", true);
            try
            {
                DapperHelper helper = new DapperHelper();
                // The age test runs in memory on what QueryTaskData returns: with CleanCycle 30, a
                // task created 31 days ago is taken and one created 29 days ago is not.
                var tasks = helper.QueryTaskData().Where(t => t.Create_Time < DateTime.Now.AddDays(-helper.CleanCycle)).ToList();
                LogManager.WriteLog($"待归档任务数: {tasks.Count}");
                // A date-named folder, which VPZippClean deletes once it is older than SaveDays.
                string path = Path.Combine(EnvironmentVariables.CALRINOR_Backup_Dir, "ZippedData", DateTime.Now.ToString("yyyy-MM-dd"));
                // CreateDirectory does nothing if the folder exists, so a second run on the same
                // day writes into the same folder.
                Directory.CreateDirectory(path);

                foreach (var task in tasks)
                {
                    var group = Group(task.EnRecipe);
                    // The recipe test comes first, so an unknown recipe lands in UnknownTask even
                    // with both ids set. A task with only one of Min_id and Max_id set is also
                    // abnormal.
                    if (group.State == null || task.Min_id == null || task.Max_id == null)
                    {
                        group.Abnormal.Add(task);
                        continue;
                    }
                    // TaskResultData does not override Equals, so the maps key on the object. Two
                    // rows with the same Id are separate entries, and the flag starts false before
                    // the backup.
                    group.State[task] = false;
                    helper.BackupTaskData(task, path);
                }

                // ToList takes a snapshot, so the three maps are not being enumerated while
                // ClearAbnormalData runs. Only tasks whose flag is still false after the backup
                // loop reach it.
                foreach (var task in GridDataState.Concat(NoGridDataState).Concat(CDDataState).Where(t => !t.Value).Select(t => t.Key).ToList())
                {
                    helper.ClearAbnormalData(task, path);
                }

                helper.UpdateAbnormalGridTask();
                helper.UpdateAbnormalNoGridTask();
                helper.UpdateAbnormalCDTask();
                helper.UpdateUnknownTask();

                // Only .sql files at the top of the folder are taken, including any left there by
                // an earlier run that day.
                var dumps = Directory.GetFiles(path, "*.sql");
                if (dumps.Any())
                {
                    // The HHmmss suffix gives each run of the day its own archive; two runs in the
                    // same second would get the same name.
                    string archive = Path.Combine(path, $"ZipData_{DateTime.Now:HHmmss}.7z");
                    new SevenZipCompressor().CompressFiles(archive, dumps);
                    // The dumps are deleted only after CompressFiles returns; if it throws, they
                    // stay and the catch reports failure.
                    foreach (var dump in dumps) File.Delete(dump);
                    LogManager.WriteLog($"压缩完成: {archive}");
                }

                LogManager.WriteLog($"归档完成，正常数据{ResultMsg.TotalNormalCount}条，异常数据{ResultMsg.TotalAbnormalCount}条");
                ResultObject.WriteResult("ZipData", true, "");
                // Environment.Exit ends the process at once, so the success path never reaches the
                // catch below.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                LogManager.WriteLog("ZipData error: " + ex.Message, ex);
                ResultObject.WriteResult("ZipData", false, ex.Message);
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// The same grouping as DapperHelper.GetTableName; an unknown recipe has no state map.
        /// </summary>
        private static (Dictionary<TaskResultData, bool> State, List<TaskResultData> Abnormal) Group(EnRecipe recipe)
        {
            // EnRecipe.Unknown and any value not listed fall to the default: (null, UnknownTask).
            switch (recipe)
            {
                case EnRecipe.D3:
                case EnRecipe.AI:
                case EnRecipe.DG:
                    return (GridDataState, AbnormalGridTask);
                case EnRecipe.DB:
                case EnRecipe.NG:
                case EnRecipe.IRIS:
                    return (NoGridDataState, AbnormalNoGridTask);
                case EnRecipe.CD:
                    return (CDDataState, AbnormalCDTask);
                default:
                    return (null, UnknownTask);
            }
        }
    }
}
