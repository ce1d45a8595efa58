/*
 * Appends timestamped lines to a size-rolled log file in a Logs folder beside the application, and
 * can echo them to the console. The static constructor creates the folder. InitLog sets the base
 * file name and the console flag that every later WriteLog uses. Both WriteLog overloads take the
 * same lock, choose the file through GetCurrentLogFilePath, and open, append and close it for each
 * message, so lines from different threads do not interleave.
 */
using System;
using System.IO;
using System.Threading;

public static class LogManager
{
    private static readonly string logDirectory;
    private static string logFileName = "runtime";
    private static bool consoleOutput = true;
    private static readonly long maxFileSize = 2 * 1024 * 1024; // 2MB in bytes
    private static readonly object lockObj = new object();

    static LogManager()
    {
        logDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
        if (!Directory.Exists(logDirectory))
        {
            Directory.CreateDirectory(logDirectory);
        }
    }

    /// <summary>
    /// A null or empty name leaves the earlier settings unchanged and writes nothing. Otherwise the
    /// start line drops "_runlog", so "svc_runlog" logs "svc started".
    /// </summary>
    public static void InitLog(string fileName, bool consoleOutput = true)
    {
        if (string.IsNullOrEmpty(fileName)) return;
        logFileName = fileName;
        LogManager.consoleOutput = consoleOutput;
        WriteLog(fileName.Replace("_runlog", "") + " started");
    }

    public static void WriteLog(string message)
    {
        lock (lockObj)
        {
            // The path is chosen inside the lock so that the size check and the append cannot race
            // with another thread's write.
            string logFilePath = GetCurrentLogFilePath();
            try
            {
                var now = DateTimeOffset.Now;

                string timestamp = now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz");
                int threadId = Thread.CurrentThread.ManagedThreadId;
                string logMessage = $"{timestamp} [{LogLevel.INF}] thr:{threadId}<> {message}";
                // FileShare.ReadWrite lets other handles keep the file open for reading or writing
                // during this append.
                using (StreamWriter writer = new StreamWriter(new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
                {
                    writer.WriteLine(logMessage);
                }
                if (consoleOutput)
                {
                    Console.WriteLine(logMessage);
                }
            }
            catch (IOException ex)
            {
                // Handle exceptions e.g., file not accessible
                Console.WriteLine("日志文件无法访问: " + ex.Message);
                Console.WriteLine("Stack Trace: " + ex.StackTrace);
            }
        }
    }

    public static void WriteLog(string message, Exception oriEx)
    {
        lock (lockObj)
        {
            string logFilePath = GetCurrentLogFilePath();
            try
            {
                var now = DateTimeOffset.Now;

                string timestamp = now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz");
                int threadId = Thread.CurrentThread.ManagedThreadId;
                string logMessage = $"{timestamp} [{LogLevel.ERR}] thr:{threadId}<> {message}";
                using (StreamWriter writer = new StreamWriter(new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
                {
                    writer.WriteLine(logMessage);
                    // The stack trace goes only to the file, and the console gets just the ERR
                    // line. A null exception, or one without a trace, adds nothing.
                    if (!string.IsNullOrEmpty(oriEx?.StackTrace))
                    {
                        writer.WriteLine(oriEx.StackTrace);
                    }
                }
                if (consoleOutput)
                {
                    Console.WriteLine(logMessage);
                }
            }
            catch (IOException ex)
            {
                // Handle exceptions e.g., file not accessible
                Console.WriteLine("日志文件无法访问: " + ex.Message);
                Console.WriteLine("Stack Trace: " + ex.StackTrace);
            }
        }
    }

    private static string GetCurrentLogFilePath()
    {
        string logFilePath = Path.Combine(logDirectory, $"{logFileName}.log");

        // Once the base file reaches 2,097,152 bytes, writes move to the numbered files.
        if (File.Exists(logFilePath) && new FileInfo(logFilePath).Length >= maxFileSize)
        {
            logFilePath = GetNextLogFilePath();
        }

        return logFilePath;
    }

    /// <summary>
    /// Tries runtime_01.log, runtime_02.log and so on, and returns the first that is missing or
    /// still under the limit. With _01 and _02 full and _03 absent, _03 is used. D2 pads to two
    /// digits but grows past 99, for example runtime_100.log.
    /// </summary>
    private static string GetNextLogFilePath()
    {
        int logFileIndex = 1;

        while (true)
        {
            string newLogFilePath = Path.Combine(logDirectory, $"{logFileName}_{logFileIndex:D2}.log");
            if (!File.Exists(newLogFilePath) || new FileInfo(newLogFilePath).Length < maxFileSize)
            {
                return newLogFilePath;
            }
            logFileIndex++;
        }
    }
}
