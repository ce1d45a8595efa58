/*
 * Supplies the machine-level CALRINOR_CONFIG and CALRINOR_BACKUP directories and the task-name
 * constants used by the settings classes. The static constructor logs both directories on first
 * use.
 */
using System;

namespace Reference
{
    public static class EnvironmentVariables
    {
        static EnvironmentVariables()
        {
            LogManager.WriteLog("CALRINOR_CONFIG DIR: " + CALRINOR_CONFIG_Dir);
            LogManager.WriteLog("CALRINOR_BACKUP DIR: " + CALRINOR_Backup_Dir);
        }

        public static string CALRINOR_CONFIG_Dir
        {
            get
            {
                // Each read queries machine scope afresh. When the variable is absent, it is
                // written with a default and read back. Writing machine-scope variables needs
                // administrator rights on Windows and otherwise throws a SecurityException.
                var cfg = Environment.GetEnvironmentVariable("CALRINOR_CONFIG", EnvironmentVariableTarget.Machine);
                if (cfg == null)
                {
                    Environment.SetEnvironmentVariable("CALRINOR_CONFIG", @"Z:\VPTEKCONFIG",
                        EnvironmentVariableTarget.Machine);
                    cfg = Environment.GetEnvironmentVariable("CALRINOR_CONFIG", EnvironmentVariableTarget.Machine);
                }

                return cfg;
            }
        }


        public static string CALRINOR_Backup_Dir
        {
            get
            {
                // Uses the same read-or-create pattern as the config directory, with its own
                // default.
                var backup_dir = Environment.GetEnvironmentVariable("CALRINOR_BACKUP", EnvironmentVariableTarget.Machine);
                if (backup_dir == null)
                {
                    Environment.SetEnvironmentVariable("CALRINOR_BACKUP", @"E:\VPTEKCONFIG",
                        EnvironmentVariableTarget.Machine);
                    backup_dir =
                        Environment.GetEnvironmentVariable("CALRINOR_BACKUP", EnvironmentVariableTarget.Machine);
                }

                return backup_dir;
            }
        }

        /// <summary>
        /// Because of nameof, each constant equals its own name, for example "VPDBClean".
        /// </summary>
        public const string VPDBClean = nameof(VPDBClean);

        public const string VPFileBackup = nameof(VPFileBackup);

        public const string VPZippClean = nameof(VPZippClean);

        public const string ZipData = nameof(ZipData);

        public const string ObdeLia = nameof(ObdeLia);
    }
}
