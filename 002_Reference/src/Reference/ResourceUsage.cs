/*
 * Logs this process's CPU share and working-set memory.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Reference
{
    public class ResourceUsage
    {
        public static void PrintCurrentProcessResourceUsage()
        {
            using (Process currentProcess = Process.GetCurrentProcess())
            {
                using PerformanceCounter cpuCounter = new PerformanceCounter("Process", "% Processor Time", currentProcess.ProcessName, true);
                long memoryUsed = currentProcess.WorkingSet64;

                // The first reading is 0, so a second one 100 ms later gives the usage; dividing
                // by core count turns 200 on 4 cores into 50%.
                cpuCounter.NextValue();
                Thread.Sleep(100);

                float cpuUsage = cpuCounter.NextValue() / Environment.ProcessorCount;

                LogManager.WriteLog($"CPU Usage: {cpuUsage}%");
                LogManager.WriteLog($"Memory Usage: {memoryUsed / 1024.0 / 1024.0} MB");
            }
        }
    }

}
