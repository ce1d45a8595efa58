/*
 * Deletes date-named subfolders of the ZippedData backup folder once they are older than a
 * retention period in days. ClearZipFile lists the folder's direct subdirectories and skips any
 * whose name does not parse as a date through IsDate. It removes each remaining folder, with its
 * contents, when the folder's age exceeds savedays. Failures caught here are written to the log
 * instead of being passed on, so the caller sees a normal return.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using VPZippClean.Exceptions;

namespace VPZippClean
{
    public static class ClearZippData
    {
        /// <summary>
        /// Read once from the machine-level environment variable, when the class is first used;
        /// only the ZippedData subfolder under it is cleaned.
        /// </summary>
        private static string ClearPath = Path.Combine(Environment.GetEnvironmentVariable("CALRINOR_BACKUP", EnvironmentVariableTarget.Machine), "ZippedData");

        public static void ClearZipFile(int savedays = 365)
        {
            try
            {
                LogManager.WriteLog("清理服务开始运行 -- Clear ZippeadData");

                // When the folder is missing, the outer catch logs it and nothing is deleted.
                if (string.IsNullOrEmpty(ClearPath) || !Directory.Exists(ClearPath))
                {
                    throw new System.IO.DirectoryNotFoundException("ClearPath 为空或目录不存在。环境变量VPTEK_BACKUP或ZippedData路径错误。");
                }

                string[] directories = Directory.GetDirectories(ClearPath);
                foreach (var subDir in directories)
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(subDir);

                    // Folders whose names are not dates are left in place.
                    if (!IsDate(directoryInfo.Name))
                    {
                        continue;
                    }

                    try
                    {
                        DateTime zdirdate = DateTime.Parse(directoryInfo.Name);
                        // The name parses to midnight, so with savedays 365 a folder dated 365
                        // days back has TotalDays of about 365.2 at 05:00 and is deleted.
                        if ((DateTime.Now - zdirdate).TotalDays > savedays)
                        {
                            directoryInfo.Delete(true);
                        }
                    }
                    catch (FormatException)
                    {
                        // This exception escapes the loop to the outer catch, so the remaining
                        // subdirectories are not processed in that run.
                        throw new InvalidDateFormatException($"日期格式无效: {directoryInfo.Name}");
                    }
                    catch (Exception ex)
                    {
                        // Other errors, such as a failed delete, are logged, and the loop moves on
                        // to the next folder.
                        LogManager.WriteLog($"处理目录 {directoryInfo.Name} 时发生错误: {ex.Message}");
                        LogManager.WriteLog($"Stack Trace: {ex.StackTrace}");
                    }
                }
            }
            catch (System.IO.DirectoryNotFoundException dirEx)
            {
                LogManager.WriteLog($"目录错误: {dirEx.Message}");
                LogManager.WriteLog($"Stack Trace: {dirEx.StackTrace}");
            }
            catch (InvalidDateFormatException dateEx)
            {
                LogManager.WriteLog($"日期格式错误: {dateEx.Message}");
                LogManager.WriteLog($"Stack Trace: {dateEx.StackTrace}");
            }
            catch (Exception ex)
            {
                LogManager.WriteLog($"未知错误: {ex.Message}");
                LogManager.WriteLog($"Stack Trace: {ex.StackTrace}");
            }
        }

        private static bool IsDate(string dateStr)
        {
            DateTime tempDate;
            // Parses with the current culture, as DateTime.Parse does above.
            return DateTime.TryParse(dateStr, out tempDate);
        }
    }
}
