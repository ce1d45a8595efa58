using Reference;
using System;
using System.IO;

namespace VPFileBackup
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {

                // 53687091200 bytes is 50 GiB. The backup folder's drive is checked before logging
                // starts, so this failure appears only in the result file.
                if (!DiskSpaceUtil.GetDriveFreeSpace(Path.GetPathRoot(EnvironmentVariables.CALRINOR_Backup_Dir)[0], 53687091200))
                {
                    throw new Exception(Path.GetPathRoot(EnvironmentVariables.CALRINOR_Backup_Dir) + "盘符空间不足或异常");
                }

                LogManager.InitLog("VPFileBackup_runlog", true);
               
                int maxcount = 0;
                string connectStr = "";
                string sourcePath = "";
                // With no settings, count 0 and empty strings go on. The empty source path fails
                // only if VIS_DATA is also unset.
                DataServiceSetting dset = Reference.DataServiceSetting.GetDataServiceSetting();
                if (dset != null)
                {
                    maxcount = dset.VPFileBackupSetting.MaxBackupFiles;
                    connectStr = dset.ConnStrProfile;
                    sourcePath = dset.DataPath;
                }

                BackupHelper backupHelper = new BackupHelper();
                backupHelper.StartBackup(connectStr, maxcount, sourcePath);
                // Runs only when StartBackup ended without an error; it logs and passes on its own.
                Reference.ResultObject.WriteResult("VPFileBackup", true, "");
                // Exit code 0 is success and -1 is failure.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                LogManager.WriteLog("VPFileBackup error", ex);
                Reference.ResultObject.WriteResult("VPFileBackup", false, ex.Message);
                Environment.Exit(-1);
            }
        }
    }
}
