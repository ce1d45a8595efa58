/*
 * Reads and builds "--proxy=", "--ip=" and "--port=" arguments, and GenArgs produces strings that
 * the three properties parse back.
 */
using System.Linq;

namespace Reference
{
    public class CommandArgs
    {
        /// <summary>
        /// Each property rescans the process arguments on every read and takes the first one with
        /// the prefix. A missing or unparsable value yields false, "" or 0.
        /// </summary>
        public static bool Proxy => bool.TryParse(System.Environment.GetCommandLineArgs()?.FirstOrDefault(t => t.StartsWith("--proxy"))?.Split('=').ElementAtOrDefault(1), out bool proxy) && proxy;
        public static string IP => System.Environment.GetCommandLineArgs()?.FirstOrDefault(t => t.StartsWith("--ip"))?.Split('=').ElementAtOrDefault(1) ?? "";
        public static int Port => int.TryParse(System.Environment.GetCommandLineArgs()?.FirstOrDefault(t => t.StartsWith("--port"))?.Split('=').ElementAtOrDefault(1), out int port) ? port : 0;

        public static string[] GenArgs(bool proxy, string ip, int port)
        {
            return new string[]
            {
                $"--proxy={proxy}",
                $"--ip={ip}",
                $"--port={port}",
            };
        }
    }
}
