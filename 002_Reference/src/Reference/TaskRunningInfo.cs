/*
 * Run state and schedule of one task: last begin and finish times, last result text, log lines,
 * and the days and time of day it runs. Times start at DateTime.MinValue and the result at "---"
 * until set; the schedule comes from Init.
 */
using System;
using System.Collections.Generic;

namespace Reference
{
    public class TaskRunningInfo
    {
        public TaskRunningInfo(string taskName)
        {
            this.TaskName = taskName;
        }

        public string TaskName { get; set; }
        public DateTime LastBeginDateTime { get; set; } = DateTime.MinValue;
        public DateTime LastFinishDateTime { get; set; } = DateTime.MinValue;
        public string LastRunResult { get; set; } = "---";
        /// <summary>
        /// Set only through Init within this class; null until Init matches the task name.
        /// </summary>
        public Dictionary<DayOfWeek, bool> RunDayOfWeek { get; private set; }
        public TimeSpan TriggerTime { get; private set; }

        public List<string> RunLogs { get; set; } = new List<string>();

        /// <summary>
        /// Copies days and trigger time from the setting block matching TaskName; an unknown name
        /// leaves them unchanged, i.e. null and TimeSpan.Zero on a fresh object.
        /// </summary>
        public void Init(DataServiceSetting setting)
        {
            switch (TaskName)
            {
                case "ObdeLia":
                    RunDayOfWeek = setting.ObdeLia.RunDayOfWeek;
                    TriggerTime = setting.ObdeLia.TriggerTime;
                    break;
                case "VPDBClean":
                    RunDayOfWeek = setting.VPDBCleanSetting.RunDayOfWeek;
                    TriggerTime = setting.VPDBCleanSetting.TriggerTime;
                    break;
                case "VPFileBackup":
                    RunDayOfWeek = setting.VPFileBackupSetting.RunDayOfWeek;
                    TriggerTime = setting.VPFileBackupSetting.TriggerTime;
                    break;
                case "ZipData":
                    RunDayOfWeek = setting.ZipDataSetting.RunDayOfWeek;
                    TriggerTime = setting.ZipDataSetting.TriggerTime;
                    break;
                case "VPZippClean":
                    RunDayOfWeek = setting.VPZippCleanSetting.RunDayOfWeek;
                    TriggerTime = setting.VPZippCleanSetting.TriggerTime;
                    break;
            }
        }
    }
}
