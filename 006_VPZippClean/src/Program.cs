/*
 * Entry point that reads the retention period, runs the cleanup, records a result for the run and
 * sets the exit code: 0 on success, -1 when an exception reaches Main.
 */
using Reference;
using System;

namespace VPZippClean
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                LogManager.InitLog("VPZippClean_runlog", true);
                // Stays at a year, the setting's default, when no settings are found.
                int savedays = 365;
                var dataServiceSetting = DataServiceSetting.GetDataServiceSetting();
                if (dataServiceSetting != null)
                {
                    savedays = dataServiceSetting.VPZippCleanSetting.SaveDays;
                }
                LogManager.WriteLog(string.Format("SaveDays={0}", savedays));
                // Errors that ClearZipFile catches and logs do not reach the catch below, so such
                // runs still report success.
                ClearZippData.ClearZipFile(savedays);

                ResultObject.WriteResult("VPZippClean", true, "");
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                LogManager.WriteLog("VPZippClean error", ex);
                ResultObject.WriteResult("VPZippClean", false, ex.Message);
                Environment.Exit(-1);
            }
        }
    }
}
