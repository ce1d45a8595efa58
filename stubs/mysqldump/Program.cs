// Host stand-in for mysqldump, not part of the suite: no Windows build of mysqldump can be had
// here, and under Wine a Windows program cannot wait for a Linux one. It takes only the options
// that ObdeLia, VPFileBackup and ZipData pass, and hands the dump on to MySqlBackup.NET.
using System;
using System.Collections.Generic;
using System.Linq;
using MySqlConnector;

class Program
{
    static int Main(string[] args)
    {
        var builder = new MySqlConnectionStringBuilder
        {
            Server = "localhost",
            Port = 3306,
            UserID = Environment.UserName,
            Password = Environment.GetEnvironmentVariable("MYSQL_PWD") ?? ""
        };
        string where = null, resultFile = null;
        bool createInfo = true;
        var names = new List<string>();
        // Unlike mysqldump, a bare -h, -u or -p takes no following value (a bare -p gives an empty
        // password instead of prompting). Long options other than the three handled, such as
        // --host= or --user=, are ignored.
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            if (arg.StartsWith("--where=")) where = arg.Substring("--where=".Length);
            else if (arg.StartsWith("--result-file=")) resultFile = arg.Substring("--result-file=".Length);
            else if (arg == "--no-create-info") createInfo = false;
            // --default-character-set, --single-transaction, --quick, --lock-table(s) and
            // --complete-insert change nothing in what this dump holds.
            else if (arg.StartsWith("--")) continue;
            else if (arg == "-r") resultFile = args[++i];
            else if (arg == "-P") builder.Port = uint.Parse(args[++i]);
            else if (arg.StartsWith("-P")) builder.Port = uint.Parse(arg.Substring(2));
            else if (arg.StartsWith("-u")) builder.UserID = arg.Substring(2);
            else if (arg.StartsWith("-p")) builder.Password = arg.Substring(2);
            else if (arg.StartsWith("-h")) builder.Server = arg.Substring(2);
            else names.Add(arg);
        }
        try
        {
            builder.Database = names[0];
            using (var conn = new MySqlConnection(builder.ConnectionString))
            using (var cmd = conn.CreateCommand())
            using (var backup = new MySqlBackup(cmd))
            {
                conn.Open();
                cmd.CommandText = "SELECT table_name FROM information_schema.tables WHERE table_schema = DATABASE() AND table_type = 'BASE TABLE'";
                var existing = new List<string>();
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read()) existing.Add(reader.GetString(0));
                var tables = names.Count > 1 ? names.Skip(1).ToList() : existing;
                var missing = tables.FirstOrDefault(t => !existing.Contains(t));
                if (missing != null)
                    throw new Exception($"Couldn't find table: \"{missing}\"");

                backup.ExportInfo.ExportTableStructure = createInfo;
                backup.ExportInfo.ExportProcedures = false;
                backup.ExportInfo.ExportFunctions = false;
                backup.ExportInfo.ExportEvents = false;
                backup.ExportInfo.TablesToBeExportedDic = tables.ToDictionary(t => t,
                    t => $"SELECT * FROM `{t}`" + (where == null ? "" : " WHERE " + where));
                backup.ExportToFile(resultFile);
                if (backup.LastError != null) throw backup.LastError;
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("mysqldump: Got error: " + ex.Message);
            return 2;
        }
    }
}
