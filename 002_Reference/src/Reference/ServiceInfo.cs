/*
 * Keeps the run state of five named tasks in BackupService_Runlog.json and loads it once into a
 * cached list. The first read of TaskRunningInfos creates the file with default entries if absent,
 * then loads it and adds any of the five task names it lacks. Save writes a list back, and reads
 * and writes of the file share one lock.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Reference;

namespace Reference
{
    public static class ServiceInfo
    {
        static ServiceInfo()
        {
            var filePath = Path.Combine(EnvironmentVariables.CALRINOR_CONFIG_Dir, "BackupServiceConfig_4.4");
            if (!Directory.Exists(filePath)) Directory.CreateDirectory(filePath);
        }

        /// <summary>
        /// Null until TaskRunningInfos is first read; later reads return the same list, so changes
        /// reach the file only through Save.
        /// </summary>
        private static List<TaskRunningInfo> infos = null;

        public static List<TaskRunningInfo> TaskRunningInfos
        {
            get
            {
                if (infos == null) infos = GetLocalData();
                return infos;

            }

        }

        private static string FilePath
        {
            get => Path.Combine(EnvironmentVariables.CALRINOR_CONFIG_Dir, "BackupServiceConfig_4.4", "BackupService_Runlog.json");
        }

        private static readonly object FileSyncObj = new object();

        /// <summary>
        /// Extension method called as list.Save(); the whole list replaces the file contents.
        /// </summary>
        public static void Save(this List<TaskRunningInfo> infos)
        {
            lock (FileSyncObj)
            {
                FileHelper.WriteAllText(FilePath, JsonConvert.SerializeObject(infos));
            }
        }

        private static List<TaskRunningInfo> GetLocalData()
        {
            lock (FileSyncObj)
            {
                if (!File.Exists(FilePath)) FileHelper.WriteAllText(FilePath, JsonConvert.SerializeObject(InitRunningInfo()));
                return Verify(JsonConvert.DeserializeObject<List<TaskRunningInfo>>(FileHelper.ReadAllText(FilePath)));
            }
        }

        /// <summary>
        /// Entries added here exist only in memory until the next Save.
        /// </summary>
        private static List<TaskRunningInfo> Verify(List<TaskRunningInfo> infos)
        {
            if (!infos.Any(t => t.TaskName == "VPDBClean")) infos.Add(new TaskRunningInfo("VPDBClean"));
            if (!infos.Any(t => t.TaskName == "VPFileBackup")) infos.Add(new TaskRunningInfo("VPFileBackup"));
            if (!infos.Any(t => t.TaskName == "VPZippClean")) infos.Add(new TaskRunningInfo("VPZippClean"));
            if (!infos.Any(t => t.TaskName == "ZipData")) infos.Add(new TaskRunningInfo("ZipData"));
            if (!infos.Any(t => t.TaskName == "ObdeLia")) infos.Add(new TaskRunningInfo("ObdeLia"));

            return infos;
        }

        /// <summary>
        /// Default content: one entry per task, with default times and result.
        /// </summary>
        private static List<TaskRunningInfo> InitRunningInfo()
        {
            List<TaskRunningInfo> infos = new List<TaskRunningInfo>()
            {
                new TaskRunningInfo("VPDBClean"),
                new TaskRunningInfo("VPFileBackup"),
                new TaskRunningInfo("VPZippClean"),
                new TaskRunningInfo("ZipData"),
                new TaskRunningInfo("ObdeLia"),
            };

            return infos;
        }
    }
}
