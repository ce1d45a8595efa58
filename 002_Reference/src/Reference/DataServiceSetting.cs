/*
 * Holds the backup service's JSON-stored configuration: a connection string, a data folder and one
 * schedule entry per task. GetDataServiceSetting writes a default file when none exists, reads it
 * back, and runs ValueVerify so that every task's RunDayOfWeek covers all seven days. The static
 * constructor creates the config folder before either step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Reference
{
    public class DataServiceSetting
    {
        public string ConnStrProfile { get; set; } = "server=127.0.0.1;user id=root;password=<password>;database=tornado_db;Connect Timeout=10";

        public string DataPath { get; set; } = @"Z:\Tornado4.2Data";


        /// <summary>
        /// Only this entry takes its TaskName from stored data. The subclasses below override
        /// TaskName with a fixed getter and an empty setter.
        /// </summary>
        public TaskSettingBase ObdeLia { get; set; } = new TaskSettingBase() { TaskName = EnvironmentVariables.ObdeLia };
        public VPDBCleanSetting VPDBCleanSetting { get; set; } = new VPDBCleanSetting();

        public VPFileBackupSetting VPFileBackupSetting { get; set; } = new VPFileBackupSetting();

        public ZipDataSetting ZipDataSetting { get; set; } = new ZipDataSetting();

        public VPZippCleanSetting VPZippCleanSetting { get; set; } = new VPZippCleanSetting();



        public bool ClearLastRunState { get; set; }

        public DataServiceSetting ValueVerify()
        {
            ObdeLia?.ValueVerify();
            VPDBCleanSetting?.ValueVerify();
            VPFileBackupSetting?.ValueVerify();
            ZipDataSetting?.ValueVerify();
            VPZippCleanSetting?.ValueVerify();
            return this;
        }


        public static DataServiceSetting GetDataServiceSetting()
        {
            var configPath = Path.Combine(EnvironmentVariables.CALRINOR_CONFIG_Dir, "BackupServiceConfig_4.4",
                "BackupService.json");
            if (!File.Exists(configPath))
            {
                var defaultJson = JsonConvert.SerializeObject(new DataServiceSetting());
                FileHelper.WriteAllText(configPath, defaultJson);
            }

            var json = FileHelper.ReadAllText(configPath);
            // A file holding the JSON literal null deserializes to null, so the ?? returns fresh
            // defaults. Malformed JSON throws instead.
            return JsonConvert.DeserializeObject<DataServiceSetting>(json)?.ValueVerify() ?? new DataServiceSetting();
        }

        /// <summary>
        /// Reading CALRINOR_CONFIG_Dir here runs the EnvironmentVariables static constructor, which
        /// logs both directories.
        /// </summary>
        static DataServiceSetting()
        {
            var configPath = Path.Combine(EnvironmentVariables.CALRINOR_CONFIG_Dir, "BackupServiceConfig_4.4");
            if (!System.IO.Directory.Exists(configPath))
                System.IO.Directory.CreateDirectory(configPath);
        }
    }

    public class VPDBCleanSetting : TaskSettingBase
    {
        public override string TaskName
        {
            // The empty setter lets deserialization assign the property without error while the
            // name stays fixed to the constant.
            get => EnvironmentVariables.VPDBClean; set { }
        }

        public int VersionCount { get; set; } = 10;
    }

    public class VPFileBackupSetting : TaskSettingBase
    {
        public override string TaskName { get => EnvironmentVariables.VPFileBackup; set { } }

        public int MaxBackupFiles { get; set; } = 5;
    }

    public class ZipDataSetting : TaskSettingBase
    {
        public override string TaskName { get => EnvironmentVariables.ZipData; set { } }

        public int CleanCycle { get; set; } = 180;
    }

    public class VPZippCleanSetting : TaskSettingBase
    {
        public override string TaskName { get => EnvironmentVariables.VPZippClean; set { } }

        public int SaveDays { get; set; } = 365;
    }

    public class TaskSettingBase
    {
        public virtual string TaskName { get; set; }
        public virtual Dictionary<DayOfWeek, bool> RunDayOfWeek { get; set; } = new Dictionary<DayOfWeek, bool>();
        public virtual TimeSpan TriggerTime { get; set; } = TimeSpan.FromSeconds(0);

        public virtual TaskSettingBase ValueVerify()
        {
            // Missing weekdays are added as false and existing entries are kept, so a file that
            // lists only Monday as true runs on Mondays only.
            Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>().ToList().ForEach(t =>
            {
                if (!RunDayOfWeek.ContainsKey(t))
                {
                    RunDayOfWeek[t] = false;
                }
            });
            return this;
        }
    }

}
