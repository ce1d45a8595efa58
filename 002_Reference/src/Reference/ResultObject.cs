/*
 * Writes a per-task result file, {taskName}Result.json, in the BackupServiceConfig_4.4 folder
 * under CALRINOR_CONFIG_Dir, recording success, an error message and the end time. The static
 * constructor creates that folder before WriteResult first runs.
 */
using Newtonsoft.Json;
using Reference;
using System;
using System.IO;

namespace Reference
{
    public class ResultObject
    {
        public Status status { get; set; }
        public Operation operation { get; set; }
        public Result result { get; set; }

        static ResultObject()
        {
            var filePath = Path.Combine(EnvironmentVariables.CALRINOR_CONFIG_Dir, "BackupServiceConfig_4.4");
            if (!Directory.Exists(filePath)) Directory.CreateDirectory(filePath);
        }
        /// <summary>
        /// Each call overwrites the task's previous result; only message, end_time and success are
        /// filled, so code, type, begin_time and the operation message are written with their
        /// defaults.
        /// </summary>
        public static void WriteResult(string taskName, bool isSuccess = true, string errMsg = "")
        {
            var path = Path.Combine(EnvironmentVariables.CALRINOR_CONFIG_Dir, "BackupServiceConfig_4.4", $"{taskName}Result.json");
            ResultObject result = new ResultObject
            {
                status = new Status()
                {
                    message = errMsg
                },
                operation = new Operation()
                {
                    end_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                },
                result = new Result()
                {
                    success = isSuccess
                }
            };
            // Unlike FileHelper.WriteAllText, this write has no retry.
            File.WriteAllText(path, JsonConvert.SerializeObject(result));
        }
    }
    public class Result
    {
        public bool success { get; set; } = false;
    }
    public class Status
    {
        public int code { get; set; }
        public string message { get; set; }
    }
    public class Operation
    {
        public string type { get; set; }
        public string begin_time { get; set; }
        public string end_time { get; set; }
        public string message { get; set; }
    }
}
