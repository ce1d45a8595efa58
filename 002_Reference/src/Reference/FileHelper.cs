/*
 * Static helpers for file and folder work: text reads and writes that retry, recursive copying,
 * and scanning a backup tree laid out as type folder, then location folders, then folders named by
 * timestamp. GetLatestBackupFiles picks the newest timestamp folder of each location through
 * GetLatestTimefolder and gathers every file beneath it. CompareDirectories then matches backup
 * files against a live source folder by their path with the timestamp segment cut out. No state is
 * shared between calls, and several loops pause 10 ms per item, so their run time grows with the
 * number of items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Reference
{

    public class FileHelper
    {
        /// <summary>
        /// Tries up to 10 times with a 100 ms pause after each failure, so a briefly locked file
        /// can still be read; after the tenth failure, about one second in, the last caught
        /// exception is thrown.
        /// </summary>
        public static string ReadAllText(string filePath)
        {
            // The throw below is reached only after ten caught failures, so this initial value is
            // never the one thrown.
            Exception latestException = new Exception();

            for (int i = 0; i < 10; i++)
            {
                try
                {
                    return File.ReadAllText(filePath);
                }
                catch (Exception e)
                {
                    latestException = e;
                    Thread.Sleep(100);

                }
            }
            throw latestException;

        }

        /// <summary>
        /// Same retry rule as ReadAllText: it returns on the first success, and each attempt
        /// replaces the whole file.
        /// </summary>
        public static void WriteAllText(string filePath, string text)
        {
            Exception latestException = new Exception();

            for (int i = 0; i < 10; i++)
            {
                try
                {
                    File.WriteAllText(filePath, text);

                    return;
                }

                catch (Exception e)
                {
                    latestException = e;
                    Thread.Sleep(100);
                }
            }
            throw latestException;
        }

        /// <summary>
        /// Copies subfolders first and then this level's files, overwriting files already at the
        /// destination; destination files absent from the source stay in place.
        /// </summary>
        public static void CopyDirectory(DirectoryInfo sourcePath, DirectoryInfo destPath)
        {
            if (!destPath.Exists) destPath.Create();

            foreach (DirectoryInfo sourceSubDir in sourcePath.GetDirectories())
            {
                DirectoryInfo destSubDir = destPath.CreateSubdirectory(sourceSubDir.Name);
                CopyDirectory(sourceSubDir, destSubDir);
            }

            foreach (FileInfo sourceFile in sourcePath.GetFiles())
            {
                sourceFile.CopyTo(Path.Combine(destPath.FullName, sourceFile.Name), true);
            }
        }

        /// <summary>
        /// Returns full paths at any depth, each starting with directoryPath as given;
        /// CompareDirectories strips that prefix off each entry.
        /// </summary>
        public static List<string> GetAllFiles(string directoryPath)
        {
            // 取得所有檔案，包括子目錄中的檔案
            var allFiles = Directory.GetFiles(directoryPath, "*.*", SearchOption.AllDirectories).ToList();

            return allFiles;
        }

        /// <summary>
        /// Only the machine-level scope is read, so user or process values are ignored.
        /// </summary>
        public static string GetEnvironmentVariableOrThrow(string variableName, string sourcePath)
        {
            string environmentVariable = Environment.GetEnvironmentVariable(variableName, EnvironmentVariableTarget.Machine);

            // An unset or empty VIS_DATA falls back to sourcePath; any other unset or empty name
            // throws.
            if (String.IsNullOrEmpty(environmentVariable) && variableName == "VIS_DATA")
            {
                return sourcePath;
            }

            else if (String.IsNullOrEmpty(environmentVariable))
            {
                throw new EnvironmentVariableNotFoundException(variableName);
            }
            return environmentVariable;
        }

        public static void CreateDirectoryIfNotExists(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Gathers the files of the newest timestamp folder in each location folder under
        /// backupBasePath\pType; a location with no parseable timestamp folder adds nothing.
        /// </summary>
        public static List<string> GetLatestBackupFiles(string backupBasePath, ParamType pType)
        {
            //get all backup files

            List<string> backupPaths = new List<string>();

            //backup folder not exist
            if (!Directory.Exists(Path.Combine(backupBasePath, pType.ToString())))
            {
                Directory.CreateDirectory(Path.Combine(backupBasePath, pType.ToString()));
                // Returns null, not an empty list, after creating the missing type folder;
                // CompareDirectories treats null and empty alike.
                return null;
            }

            string[] locationFolders = Directory.GetDirectories(Path.Combine(backupBasePath, pType.ToString()));

            foreach (var locationFolder in locationFolders)
            {
                string latestTimeBasedFolder = GetLatestTimefolder(locationFolder);

                if (latestTimeBasedFolder != null)
                {
                    backupPaths.AddRange(GetAllFiles(latestTimeBasedFolder));
                }

                Thread.Sleep(10);
            }

            return backupPaths;
        }

        /// <summary>
        /// Drops the first four backslash parts of each path, e.g. C:\a\b\c\d\e.txt has six parts
        /// and becomes d\e.txt; empty parts are discarded before counting. A path of four parts or
        /// fewer yields a message string in its place, so output and input keep the same length and
        /// order.
        /// </summary>
        public static List<string> GetPathsAfterFourthLevel(List<string> paths)
        {

            List<string> pathsAfterFourthLevel = new List<string>();

            foreach (var path in paths)
            {
                // Split the absolute path into components
                string[] pathComponents = path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

                // Check if the path has more than 4 components
                if (pathComponents.Length > 4)
                {
                    // Extract components after the fourth level
                    pathsAfterFourthLevel.Add(string.Join("\\", pathComponents.Skip(4)));
                }
                else
                {
                    // Path does not have more than 4 levels 
                    pathsAfterFourthLevel.Add($"Path does not have more than 4 levels: {path}");
                }
                Thread.Sleep(10);
            }

            return pathsAfterFourthLevel;
        }

        /// <summary>
        /// Returns the full path of the subfolder whose name, read as yyyy-MM-dd HH;mm;ss, is
        /// latest, or null when no name fits that format.
        /// </summary>
        public static string GetLatestTimefolder(string basePath)
        {

            // Get all subdirectories in the base path
            string[] subdirectories = Directory.GetDirectories(basePath);

            string latestTimeBasedFolder = null;
            DateTime latestDateTime = DateTime.MinValue;

            foreach (var subdirectory in subdirectories)
            {
                // Extract the directory name (without the path)
                string directoryName = Path.GetFileName(subdirectory);

                // Try parsing the directory name as a timestamp
                DateTime timestamp;
                if (DateTime.TryParseExact(directoryName, "yyyy-MM-dd HH;mm;ss", null, System.Globalization.DateTimeStyles.None, out timestamp))
                {
                    // Check if this directory has the latest timestamp
                    if (timestamp > latestDateTime)
                    {
                        // The comparison is strict, so of two names giving the same instant the
                        // one listed first is kept.
                        latestDateTime = timestamp;
                        latestTimeBasedFolder = subdirectory;
                    }
                }

                Thread.Sleep(10);
            }

            return latestTimeBasedFolder;
        }

        /// <summary>
        /// Returns the distinct top-level names found in the paths. The regex takes the first run
        /// of two or more word-or-hyphen segments joined by backslashes, so C:\data\x\y.txt skips
        /// the drive, matches data\x\y and gives data; paths with no such run are skipped.
        /// </summary>
        public static List<string> GetFirstLevelFolder(List<string> files)
        {
            Regex regex = new Regex(@"([\w-]+(?:\\[\w-]+)+)");
            Dictionary<string, List<string>> folderContents = new Dictionary<string, List<string>>();

            foreach (var path in files)
            {
                Match match = regex.Match(path);

                if (match.Success)
                {
                    string value = match.Groups[1].Value.Replace("\\", "/");

                    string firstLevelDirectory = GetFirstLevelDirectory(value);

                    if (!string.IsNullOrEmpty(firstLevelDirectory))
                    {
                        if (!folderContents.ContainsKey(firstLevelDirectory))
                        {
                            folderContents[firstLevelDirectory] = new List<string>();
                        }

                        folderContents[firstLevelDirectory].Add(value);
                    }
                }
                Thread.Sleep(10);
            }

            // Only the keys leave this method, one per distinct first-level name.
            List<string> list = new List<string>();

            foreach (var kvp in folderContents)
            {
                list.Add(kvp.Key);
                Thread.Sleep(10);
            }

            return list;
        }

        /// <summary>
        /// Gives the first non-empty part, e.g. /a/b yields a, or an empty string when there is
        /// none.
        /// </summary>
        public static string GetFirstLevelDirectory(string path)
        {
            string[] parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            return parts.Length > 0 ? parts[0] : string.Empty;
        }

        /// <summary>
        /// Maps each location folder to its timestamp folders and parsed times; unlike
        /// GetLatestBackupFiles it does not create a missing type folder, so
        /// Directory.GetDirectories throws then.
        /// </summary>
        public static Dictionary<string, Dictionary<string, DateTime>> GetAllDateFolders(string backupBasePath, ParamType pType)
        {
            //location folder=>datetime folder

            string[] locationFolders = Directory.GetDirectories(Path.Combine(backupBasePath, pType.ToString()));

            Dictionary<string, Dictionary<string, DateTime>> result = new Dictionary<string, Dictionary<string, DateTime>>();

            foreach (string locationFolder in locationFolders)
            {
                var dateFolders = GetFolderWithDate(locationFolder);

                result.Add(locationFolder, dateFolders);

                Thread.Sleep(10);
            }
            return result;
        }

        /// <summary>
        /// Keeps only subfolders named as yyyy-MM-dd HH;mm;ss, keyed by full path.
        /// </summary>
        public static Dictionary<string, DateTime> GetFolderWithDate(string basePath)
        {
            // Get subdirectories in the base path
            string[] subdirectories = Directory.GetDirectories(basePath);

            Dictionary<string, DateTime> matchingFolders = new Dictionary<string, DateTime>();

            foreach (var subdirectory in subdirectories)
            {
                // Extract the directory name (without the path)
                string directoryName = Path.GetFileName(subdirectory);

                // Try parsing the directory name as a timestamp
                if (DateTime.TryParseExact(directoryName, "yyyy-MM-dd HH;mm;ss", null, System.Globalization.DateTimeStyles.None, out var timestamp))
                {
                    // Directory name follows the format yyyy-MM-dd HH;mm;ss
                    matchingFolders.Add(subdirectory, timestamp);
                    Thread.Sleep(10);
                }
            }

            return matchingFolders;
        }

        /// <summary>
        /// Same scan but for the all-hyphen yyyy-MM-dd-HH-mm-ss format; names in the semicolon
        /// format are not picked up here.
        /// </summary>
        public static Dictionary<string, DateTime> GetFolderWithDateForConfig(string basePath)
        {
            // 取得 basePath 底下的所有子目錄
            string[] subdirectories = Directory.GetDirectories(basePath);

            Dictionary<string, DateTime> matchingFolders = new Dictionary<string, DateTime>();

            foreach (var subdirectory in subdirectories)
            {
                // 取得子目錄的最後一部分（目錄名稱）
                string directoryName = Path.GetFileName(subdirectory);

                // 嘗試將目錄名稱解析為日期時間
                if (DateTime.TryParseExact(directoryName, "yyyy-MM-dd-HH-mm-ss", null, System.Globalization.DateTimeStyles.None, out var fullDateTime))
                {
                    // 目錄名稱符合 yyyy-MM-dd-HH-mm-ss 格式
                    matchingFolders.Add(subdirectory, fullDateTime);
                    Thread.Sleep(10);
                }
            }

            // 回傳包含符合條件的路徑和日期時間信息的字典
            return matchingFolders;
        }

        /// <summary>
        /// Splits dir1's files into onlyInSource, with no backup counterpart, and contentChange,
        /// present in both but judged different by FileComparer.FilesAreEqual; both groups are
        /// logged, and sourceFileCount is the number of files under dir1.
        /// </summary>
        public static void CompareDirectories(ParamType ptype, string dir1, List<string> dir2Files, string backupPath, out List<string> onlyInSource, out List<string> contentChange, out int sourceFileCount)
        {
            List<string> dir1Files = GetAllFiles(dir1);  //需要備份的檔案集合
            string dir2FullPath = backupPath;

            var existingFilenotime = new HashSet<string>(); //用来存储不带日期的文件路径

            var dir2PathSet = new Dictionary<string, string>();  
            //key: file path without date, value: datetime 

            //获取不带日期的文件的集合
            foreach (string file in dir1Files)
            {
                // Relative path after dir1 and one separator, e.g. D:\src and D:\src\a\b.txt give
                // a\b.txt; it relies on dir1 having no trailing separator.
                existingFilenotime.Add(file.Substring(dir1.Length + 1));
            }

            sourceFileCount = dir1Files.Count();

            //備份資料夾內沒有檔案，所有檔案都需要備份
            if (dir2Files == null || !dir2Files.Any())
            {
                // With no backup files, every source file counts as new and none as changed.
                onlyInSource = existingFilenotime.ToList();
                contentChange = new List<string>();

                return;
            }

            //若備份資料夾內有檔案，比對備份過期間，檔案是否有被保留且未有異動
            string pattern = @"\\\d{4}-\d{2}-\d{2} \d{2};\d{2};\d{2}\\";

            foreach (string file in dir2Files)
            {
                // The path relative to backupPath loses its timestamp segment, e.g.
                // loc\<stamp>\b.txt becomes loc\b.txt, and that segment with its backslashes is
                // kept as the value; a path without one stays unchanged with an empty value.
                string filenotime = file.Substring(dir2FullPath.Length + 1);

                string dir2filenotime = Regex.Replace(filenotime, pattern, @"\");

                Match match = Regex.Match(filenotime, pattern);

                string dir2filewithtime = match.Value;

                // Add throws if two backup files reduce to the same relative path.
                dir2PathSet.Add(dir2filenotime, dir2filewithtime);
            }

            // Perform set operations with file paths without datetime
            var onlyinsource = existingFilenotime.Except(dir2PathSet.Keys).ToList();                                     

            var bothinfile = existingFilenotime.Intersect(dir2PathSet.Keys).ToList();

            LogManager.WriteLog("TO Backup " + ptype.ToString() + " Files only in " + dir1 + ":");
            foreach (var file in onlyinsource)
            {
                LogManager.WriteLog(file);
            }

            onlyInSource = onlyinsource;

            LogManager.WriteLog("TO Backup " + ptype.ToString() + " Files in both but with different content:");

            contentChange = new List<string>();

            //comparison content (exist,not exist but modified)
            foreach (var file in bothinfile)
            {
                // The backup side joins backupPath with the timestamp-free path; the removed
                // segment goes to FilesAreEqual separately.
                string dir1filefullpath = Path.Combine(dir1, file);   //dir1,filenotime
                string dir2filewithtime = dir2PathSet[file];
                string dir2filefullpath = Path.Combine(dir2FullPath, file);  // dir2,dir2withoutdate

                if (!FileComparer.FilesAreEqual(dir1filefullpath, dir2filefullpath, dir2filewithtime))
                {
                    LogManager.WriteLog(file);
                    contentChange.Add(file);
                }

                Thread.Sleep(10);
            }
        }
    }
}
