/*
 * Reports free disk space and logs through LogManager. GetDriveFreeSpace tells whether one drive
 * has more than a minimum free. It returns false on a bad letter, a missing or unready drive, or
 * any exception. GetAllDrivesFreeSpace builds a text listing of the ready drives, and both methods
 * format sizes with FormatBytesToReadable.
 */
using System;
using System.IO;
using System.Linq;

namespace Reference
{
    public class DiskSpaceUtil
    {
        /// <summary>
        /// The default minSpace of 53,687,091,200 bytes prints as "50.00 GB". The final test is
        /// strictly greater, so exactly that amount returns false.
        /// </summary>
        public static bool GetDriveFreeSpace(char driveLetter = 'E', long minSpace = 53_687_091_200)
        {
            try
            {
                // 验证输入参数
                if (!char.IsLetter(driveLetter) || driveLetter < 'A' || driveLetter > 'Z')
                {
                    LogManager.WriteLog("无效的驱动器盘符，必须为A-Z之间的字母");
                    return false;
                }
                string drivePath = $"{driveLetter}:\\";
                // 检查驱动器是否存在
                if (DriveInfo.GetDrives().All(d => d.Name != drivePath))
                {
                    LogManager.WriteLog($"驱动器 {driveLetter} 不存在");
                    return false;
                }
                DriveInfo driveInfo = new DriveInfo(drivePath);
                // 检查驱动器是否可访问
                if (!driveInfo.IsReady)
                {
                    LogManager.WriteLog($"驱动器 {driveLetter} 未就绪");
                    return false;
                }
                long freeSpace = driveInfo.AvailableFreeSpace;
                string freeSpaceStr = FormatBytesToReadable(freeSpace);
                string minSpaceStr = FormatBytesToReadable(minSpace);

                LogManager.WriteLog($"驱动器 {driveLetter} 的剩余空间为: {freeSpaceStr}最少保留{minSpaceStr}");

                return freeSpace > minSpace;
            }
            catch (Exception ex)
            {
                LogManager.WriteLog("获取驱动器剩余空间时发生错误: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 将字节数转换为可读的存储大小字符串
        /// </summary>
        private static string FormatBytesToReadable(long bytes)
        {
            string[] sizeUnits = { "B", "KB", "MB", "GB", "TB" };
            int unitIndex = 0;
            double size = bytes;

            // Divides by 1024 while the value is above 1024 and the unit is below TB. So 1536
            // becomes "1.50 KB", while exactly 1024 stays "1024.00 B" because the test is strict.
            while (size > 1024 && unitIndex < sizeUnits.Length - 1)
            {
                unitIndex++;
                size /= 1024;
            }

            return $"{size:F2} {sizeUnits[unitIndex]}";
        }

        /// <summary>
        /// 获取系统中所有驱动器的剩余空间信息
        /// </summary>
        /// <returns>包含所有驱动器剩余空间信息的字符串</returns>
        public static string GetAllDrivesFreeSpace()
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            result.AppendLine("系统中所有驱动器的剩余空间信息：");
            result.AppendLine("------------------------------");

            // 获取所有驱动器
            DriveInfo[] drives = DriveInfo.GetDrives();

            foreach (DriveInfo drive in drives)
            {
                try
                {
                    // Drives that are not ready get no line at all. An error on a ready drive adds
                    // an error line, and the loop continues.
                    if (drive.IsReady)
                    {
                        long freeSpaceBytes = drive.AvailableFreeSpace;
                        string freeSpaceFormatted = FormatBytesToReadable(freeSpaceBytes);
                        result.AppendLine($"{drive.Name} - 剩余空间: {freeSpaceFormatted}");
                    }
                }
                catch (Exception ex)
                {
                    result.AppendLine($"{drive.Name} - 无法获取空间信息: {ex.Message}");
                }
            }

            return result.ToString();
        }
    }
}
