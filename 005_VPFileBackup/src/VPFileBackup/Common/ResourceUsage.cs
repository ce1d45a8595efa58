/*
 * Logs the current process's CPU share and its working-set memory in MB. The rate counter needs
 * two reads: the first sets a baseline, and the 100 ms pause gives it an interval to measure. The
 * second reading is divided by the processor count because the process counter adds up time across
 * all cores.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;

namespace VPFileBackup.Common
{
    public class ResourceUsage
    {
        public static void PrintCurrentProcessResourceUsage()
        {
            // 使用using关键字确保资源被正确释放
            using (Process currentProcess = Process.GetCurrentProcess())
            {
                // 创建性能计数器来跟踪CPU使用情况
                using PerformanceCounter cpuCounter = new PerformanceCounter(
                    categoryName: "Process",
                    counterName: "% Processor Time",
                    instanceName: currentProcess.ProcessName,
                    readOnly: true);

                // 获取内存使用情况
                long memoryUsage = currentProcess.WorkingSet64;

                cpuCounter.NextValue(); // 初始化性能计数器
                System.Threading.Thread.Sleep(100); // 等待片刻以确保数据准确性
                float cpuUsage = cpuCounter.NextValue() / Environment.ProcessorCount;

                // 打印CPU和内存使用情况
                LogManager.WriteLog($"CPU Usage: {cpuUsage}%");
                LogManager.WriteLog($"Memory Usage: {memoryUsage / 1024.0 / 1024.0} MB");
            }
        }
    }
}
