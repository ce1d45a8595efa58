/*
 * Entry point: starts run logging and unhandled-exception logging, then runs the service from a
 * console or under the service control manager.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace BackupService
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            LogManager.InitLog("BackupService_runlog", true);
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // When started interactively, the service runs until a key is pressed, then Main
            // returns without calling OnStop.
            if (Environment.UserInteractive)
            {
                new BackupService().StartManual();
                Console.ReadKey();
            }
            else
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                    new BackupService()
                };
                ServiceBase.Run(ServicesToRun);
            }
        }

        /// <summary>
        /// Only logs the exception message; the process still terminates as it would without the
        /// handler.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = (Exception)e.ExceptionObject;
            LogManager.WriteLog(string.Format("BackupServiceUnhandled exception:  {0} Type:{1}", ex.Message, EventLogEntryType.Error.ToString()));
        }
    }
}
