/*
 * Runs as a Windows service that launches one executable per task on a weekly schedule and records
 * how each run ends. The static constructor starts watching the settings folder and loads task
 * settings, and any change to BackupService.json reloads them under a lock. OnStart may open a
 * local port forwarder toward the MySQL host. It then starts a background loop that checks every
 * task about every two seconds and, when one is due, restarts its exe and waits for it. Begin and
 * finish times, a result and a capped run log are saved through ServiceInfo.Save, and OnStop ends
 * the loop, kills the processes it started and waits.
 */
using Reference;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.IO;
using System.Configuration;
using MySql.Data.MySqlClient;
using System.Threading;

namespace BackupService
{
    public class BackupService : ServiceBase
    {
        /// <summary>
        /// Replaced by each FileWatch call; the static field keeps the current watcher reachable so
        /// its Changed events keep arriving.
        /// </summary>
        private static FileSystemWatcher watcher = new FileSystemWatcher();
        /// <summary>
        /// Held while reloading task settings after a file change, so overlapping Changed events
        /// run UpdateTaskInfo one at a time.
        /// </summary>
        private static readonly object KillProcessSyncObj = new object();

        /// <summary>
        /// Shared list owned by ServiceInfo; the monitor loop, the reload and OnStop all read it,
        /// and every Save writes the whole list back.
        /// </summary>
        private static List<TaskRunningInfo> Tasks
        {
            get
            {
                return ServiceInfo.TaskRunningInfos;
            }
        }

        /// <summary>
        /// Cleared by OnStop; the monitor loop checks it before each task and before each pass.
        /// </summary>
        private bool Monitor = true;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Reads appSettings "bufferSize" for the forwarder; values below 1 become 1, and a missing
        /// or unparsable value also gives 1, so "0" gives 1, "abc" gives 1 and "8" gives 8.
        /// </summary>
        private static int BufferSize
        {
            get
            {
                try
                {
                    var b = int.Parse(ConfigurationManager.AppSettings["bufferSize"]);
                    if (b < 1) b = 1;
                    return b;
                }
                catch
                {
                    return 1;
                }
            }
        }

        /// <summary>
        /// Same rules as BufferSize but with a default of 5 when the value is missing or invalid,
        /// while "-3" still clamps to 1.
        /// </summary>
        private static int BackupSpeed
        {
            get
            {
                try
                {
                    var d = int.Parse(ConfigurationManager.AppSettings["backupSpeed"]);
                    if (d < 1) d = 1;
                    return d;
                }
                catch
                {
                    return 5;
                }
            }
        }

        /// <summary>
        /// True unless the setting parses to false, so a missing or invalid value turns proxying
        /// on; it decides both whether the forwarder starts and whether children get
        /// local-forwarder arguments.
        /// </summary>
        private static bool Proxy
        {
            get
            {
                try
                {
                    return bool.Parse(ConfigurationManager.AppSettings["proxy"]);
                }
                catch
                {
                    return true;
                }
            }
        }
        /// <summary>
        /// Runs once, before the type is first used, so watching and the first settings reload
        /// happen before any service instance starts.
        /// </summary>
        static BackupService()
        {
            FileWatch();
            UpdateTaskInfo();
        }
        /// <summary>
        /// Re-reads the current settings, lets each task apply them through Init and persists the
        /// whole list.
        /// </summary>
        private static void UpdateTaskInfo()
        {
            var setting = DataServiceSetting.GetDataServiceSetting();
            Tasks.ForEach(t =>
            {
                // Resetting LastBeginDateTime to MinValue makes the already-ran-today check in
                // RunTask false, so a task whose trigger time has passed can run again today.
                if (setting.ClearLastRunState)
                {
                    t.LastBeginDateTime = DateTime.MinValue;
                    t.LastFinishDateTime = DateTime.MinValue;
                    t.LastRunResult = "";
                }
                t.Init(setting);
            });

            ServiceInfo.Save(Tasks);
        }

        public BackupService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds a new watcher on each call and overwrites the static field.
        /// </summary>
        public static void FileWatch()
        {
            watcher = new FileSystemWatcher();
            watcher.BeginInit();
            watcher.IncludeSubdirectories = false;
            watcher.Filter = "BackupService.json";
            watcher.EnableRaisingEvents = true;
            // Only LastWrite changes to BackupService.json in the BackupServiceConfig_4.4 folder,
            // where DataServiceSetting keeps it, trigger a reload, and a single save can raise
            // more than one event.
            watcher.NotifyFilter = NotifyFilters.LastWrite;
            var configDir = Path.Combine(EnvironmentVariables.CALRINOR_CONFIG_Dir, "BackupServiceConfig_4.4");
            // The folder must exist before it is assigned to watcher.Path, since FileSystemWatcher
            // rejects a path that does not exist.
            Directory.CreateDirectory(configDir);
            watcher.Path = configDir;

            watcher.Changed += new FileSystemEventHandler(watch_changed);
            watcher.EndInit();
        }

        private static void watch_changed(object sender, FileSystemEventArgs e)
        {
            lock (KillProcessSyncObj)
            {
                UpdateTaskInfo();
            }
        }

        /// <summary>
        /// The background loop started by OnStart; OnStop waits on it.
        /// </summary>
        public Task MonitorTask { get; private set; }

        /// <summary>
        /// Lets console mode reach the protected OnStart, passing no arguments.
        /// </summary>
        internal void StartManual()
        {
            this.OnStart(null);
        }
        protected override void OnStart(string[] args)
        {
            try
            {
                EventLog.WriteEntry("BackupService", "Service Starting", EventLogEntryType.Information);
                CreatePortServer();
                MonitorTask = Task.Run(() =>
                {
                    while (Monitor)
                    {
                        foreach (var task in Tasks)
                        {
                            // Checked per task so a stop request prevents the next task from
                            // starting, though a task already running still blocks until its
                            // process exits.
                            if (!Monitor)
                            {
                                break;
                            }
                            try
                            {
                                RunTask(task);
                            }
                            catch (Exception ex)
                            {
                                LogManager.WriteLog($"{task.TaskName} Run Error, msg: {ex.Message} \r\n {ex.StackTrace}");
                            }
                        }
                        // With the time-of-day test in RunTask, a task starts on the first pass
                        // after its trigger time, roughly within two seconds.
                        Thread.Sleep(2000);
                    }
                });
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("BackupService", $"Service start failed: {e.Message} \r\n{e.StackTrace}", EventLogEntryType.Error);
                // Rethrown so the start counts as failed once the entry is written to the event
                // log.
                throw e;
            }
        }

        /// <summary>
        /// Takes the host from the profile connection string; with Proxy on, local port 13306 is
        /// forwarded to port 3306 on that host, and the started forwarder task is not awaited.
        /// </summary>
        private void CreatePortServer()
        {
            var setting = DataServiceSetting.GetDataServiceSetting();
            string connStr = setting.ConnStrProfile;

            var conn = new MySqlConnection(connStr);
            var server = conn.DataSource;
            if (Proxy)
            {
                var listenport = 13306;
                var bufferSize = BufferSize;
                var backupSpeed = BackupSpeed;
                var targetPort = 3306;

                var forwarder = new AsyncPortForwarder(listenport, server, targetPort, bufferSize, backupSpeed);
                var t = forwarder.StartAsync();
            }
        }

        private static void RunTask(TaskRunningInfo task)
        {
            // Example: with Tuesday enabled and a trigger of 02:00, a pass at 02:00:02 on Tuesday
            // runs the task if it last began on Monday; later passes that day see hasrun true and
            // return.
            bool todayRun = task.RunDayOfWeek[DateTime.Now.DayOfWeek];
            bool timeRun = DateTime.Now.TimeOfDay > task.TriggerTime;
            bool hasrun = task.LastBeginDateTime.Date == DateTime.Today;
            if (!todayRun || !timeRun || hasrun) return;

            try
            {
                // Stamped and saved before launching, so even a missing exe or failed start counts
                // as today's run and is not retried until the next enabled day.
                task.LastBeginDateTime = DateTime.Now;
                task.RunLogs.Insert(0, GenRunLog($"Begin"));
                //keep 20 logs only
                task.RunLogs = task.RunLogs.Take(20).ToList();
                LogManager.WriteLog($"{task.TaskName} started");
                ServiceInfo.Save(Tasks);
                // The exe is expected beside the service binary and named after TaskName.
                string processPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"{task.TaskName}.exe");
                if (!File.Exists(processPath))
                {
                    LogManager.WriteLog($"{task.TaskName} run error, exe not exist, path: {processPath}");
                    task.RunLogs.Insert(0, GenRunLog($"Exe not exist"));
                    //keep 20 logs only
                    task.RunLogs = task.RunLogs.Take(20).ToList();
                    task.LastRunResult = "Failed";
                    ServiceInfo.Save(Tasks);
                    return;
                }

                Process p = null;
                try
                {
                    p = ReStartProcess(processPath);
                }
                catch (Exception ex)
                {
                    LogManager.WriteLog($"{task.TaskName} process start error, ex: {ex.Message}", ex);
                    task.RunLogs.Insert(0, GenRunLog($"Process start failed"));
                    //keep 20 logs only
                    task.RunLogs = task.RunLogs.Take(20).ToList();
                    task.LastRunResult = "Failed";
                    ServiceInfo.Save(Tasks);
                    return;
                }

                bool exited = p.WaitForExit(1000 * 60 * 60 * 24 * 2); // 2 days timeout
                if (exited == false)
                {
                    LogManager.WriteLog($"Wait {task.TaskName} run time out");
                    // The killed run is recorded as a time-out rather than a failure with an exit
                    // code.
                    p.Kill();
                    task.LastRunResult = "Failed";
                    task.RunLogs.Insert(0, GenRunLog($"Time Out"));
                    //keep 20 logs only
                    task.RunLogs = task.RunLogs.Take(20).ToList();
                    ServiceInfo.Save(Tasks);
                }
                else
                {
                    int exitCode = p.ExitCode;
                    // Exit code 0 is success; any other code is logged and stored in the run log,
                    // such as "Failed(3)".
                    if (exitCode == 0)
                    {
                        LogManager.WriteLog($"{task.TaskName} finished");
                        task.LastRunResult = "Success";
                        task.RunLogs.Insert(0, GenRunLog($"Success"));
                        //keep 20 logs only
                        task.RunLogs = task.RunLogs.Take(20).ToList();
                        ServiceInfo.Save(Tasks);
                    }
                    else
                    {
                        LogManager.WriteLog($"{task.TaskName} finished with error code: {exitCode}");
                        task.LastRunResult = "Failed";
                        task.RunLogs.Insert(0, GenRunLog($"Failed({exitCode})"));
                        //keep 20 logs only
                        task.RunLogs = task.RunLogs.Take(20).ToList();
                        ServiceInfo.Save(Tasks);
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLog($"{task.TaskName} error :" + ex.Message);
                LogManager.WriteLog(ex.StackTrace);
                task.LastRunResult = "Failed";
                task.RunLogs.Insert(0, GenRunLog($"Failed({ex.Message})"));
                //keep 20 logs only
                task.RunLogs = task.RunLogs.Take(20).ToList();
                ServiceInfo.Save(Tasks);
            }
            finally
            {
                // The finally block also runs after the early returns above, so every attempt gets
                // a finish time and one more save.
                task.LastFinishDateTime = DateTime.Now;
                ServiceInfo.Save(Tasks);
            }
        }
        private static string GenRunLog(string msg)
        {
            // Entries look like "yyyy-MM-dd HH:mm:ss" in local time, a space, then the message.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg;
        }

        /// <summary>
        /// 重启exe
        /// </summary>
        /// <param name="FileName"></param>
        public static Process ReStartProcess(string FileName)
        {
            // The process name is the file name with ".exe" removed. Any previous instance started
            // under that name is killed and its Process disposed, then a new one starts with no
            // window and is recorded for the next restart or for OnStop.
            FileInfo file = new FileInfo(FileName);
            var processName = file.Name.Replace(".exe", "");
            CloseProcessByName(processName);
            RaisedPIDDic.GetValueOrDefault(processName)?.Dispose();
            ProcessStartInfo processStartInfo = new ProcessStartInfo()
            {
                FileName = FileName,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            if (Proxy)
            {
                processStartInfo.Arguments = string.Join(" ", CommandArgs.GenArgs(Proxy, "127.0.0.1", 13306));
            }
            Process p = Process.Start(processStartInfo);
            RaisedPIDDic[processName] = p;

            return p;
        }

        /// <summary>
        /// Maps a process name to the last Process this service started, so CloseProcessByName only
        /// acts on processes launched here.
        /// </summary>
        private static Dictionary<string, Process> RaisedPIDDic = new Dictionary<string, Process>();
        /// <summary>
        /// 根据进程名结束进程
        /// </summary>
        /// <param name="processName"></param>
        private static void CloseProcessByName(string processName)
        {
            // Unknown names are ignored and processes that have already exited are left alone; a
            // kill failure is only logged.
            if (RaisedPIDDic.TryGetValue(processName, out var p))
            {
                if (!p.HasExited)
                {
                    try
                    {
                        p.Kill();
                        LogManager.WriteLog($"Process {processName} (ID: {p.Id}) has been killed.");
                    }
                    catch (Exception ex)
                    {
                        LogManager.WriteLog($"Unable to kill process {processName} (ID: {p.Id}): {ex.Message}", ex);
                    }
                }
            }
        }

        protected override void OnStop()
        {
            try
            {
                // Cleared first so the loop starts no new task; killing tracked processes then
                // lets a RunTask blocked in WaitForExit return, so the Wait below can finish.
                Monitor = false;
                LogManager.WriteLog("BackupService stopping " + EventLogEntryType.Information.ToString());

                foreach (var task in Tasks)
                {
                    CloseProcessByName(task.TaskName);
                }

                MonitorTask?.Wait();
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("BackupService", "Error on stop: " + e.Message, EventLogEntryType.Error);
            }

            LogManager.WriteLog("BackupService Stopped.");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Releases the base ServiceBase resources after the components container.
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "BackupService";
        }
    }
}
