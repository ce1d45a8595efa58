/*
 * Static helpers behind the backup: recursive file listing and copying, machine environment
 * variable lookup, and parsing of date-named backup folders in two formats. On the incremental
 * path, GetLatestBackupFiles collects files from the newest semicolon-dated folder of each
 * first-level folder. CompareDirectories then strips the date segment from those backup paths,
 * splits source files into new ones and same-named ones, and hashes the latter through
 * FileComparer. GetFirstLevelFolder reduces the result to folder names. Cleanup reads folder paths
 * and parsed dates from GetAllDateFolders and GetFolderWithDateForConfig, and most loops pause 10
 * ms per item.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using VPFileBackup.Exceptions;

namespace VPFileBackup.Common
{
    public static class FileHelper
    {
        public static List<string> GetAllFiles(string directoryPath)
        {
            // Returns every file below directoryPath at any depth, each path prefixed with
            // directoryPath; a missing directory makes GetFiles throw.
            return Directory.GetFiles(directoryPath, "*.*", SearchOption.AllDirectories).ToList();
        }

        public static string GetEnvironmentVariableOrThrow(string variableName, string sourcePath)
        {
            // Only the machine-level variable is read, and an empty value is treated the same as
            // an unset one.
            string value = Environment.GetEnvironmentVariable(variableName, EnvironmentVariableTarget.Machine);
            if (string.IsNullOrEmpty(value) && variableName== "VIS_DATA")
            {
                return sourcePath;
            }
            else if (string.IsNullOrEmpty(value))
            {
                throw new EnvironmentVariableNotFoundException(variableName);
            }
            return value;
        }

        public static void CreateDirectoryIfNotExists(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }


        /// <summary>
        /// 获取最近备份文件
        /// </summary>
        /// <param name="backupBasePath"></param>
        /// <param name="pType"></param>
        /// <returns></returns>
        public static List<string> GetLatestBackupFiles(string backupBasePath, ParamType pType)
        {
            var latestBackupFiles = new List<string>();

            // A missing type folder is created, and null is returned instead of an empty list;
            // CompareDirectories accepts either.
            if (!Directory.Exists(Path.Combine(backupBasePath, pType.ToString())))
            {
                Directory.CreateDirectory(Path.Combine(backupBasePath, pType.ToString()));
                return null;
            }

            string[] first = Directory.GetDirectories(Path.Combine(backupBasePath, pType.ToString()));
            foreach (var item in first)
            {
                // First-level folders without any dated subfolder contribute no files.
                var latestfolder = GetLatestTimefolder(item);
                if (latestfolder != null)
                {
                    latestBackupFiles.AddRange(GetAllFiles(latestfolder));
                }
                Thread.Sleep(10);
            }
            return latestBackupFiles;
        }

        /// <summary>
        /// 获取File中从第四层级开始的路径
        /// </summary>
        /// <param name="paths"></param>
        /// <returns></returns>
        public static List<string> GetPathsAfterFourthLevel(List<string> paths)
        {
            var result = new List<string>();
            foreach (var path in paths)
            {
                // Worked example: C:\data\SETUPS\A\sub\f.txt has six parts, and skipping four
                // leaves sub\f.txt. A path of four or fewer parts puts a message text into the
                // list in place of a relative path.
                var parts = path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

                // Check if the path has more than 4 levels
                if (parts.Length > 4)
                {
                    result.Add(string.Join("\\", parts.Skip(4))); // Combine the parts after 4 and return as one string
                }
                else
                {
                    result.Add("Path does not have more than 4 levels: " + path);
                }
                Thread.Sleep(10);
            }
            return result;
        }

        /// <summary>
        /// 获取目录下最近的日期目录
        /// </summary>
        /// <param name="basePath"></param>
        /// <returns></returns>
        public static string GetLatestTimefolder(string basePath)
        {
            // 获取所有子文件夹
            string[] subDirs = Directory.GetDirectories(basePath);

            // 过滤符合日期格式的子文件夹
            string latestDateDir = null;
            DateTime latestDate = DateTime.MinValue;
            foreach (var subDir in subDirs)
            {
                string dirName = Path.GetFileName(subDir);
                // A null provider selects the current culture, and names that do not match the
                // format exactly are ignored. Only a strictly later date replaces the current one,
                // so among equal dates the first listed folder is kept, and null comes back when
                // no name matches.
                if (DateTime.TryParseExact(dirName, "yyyy-MM-dd HH;mm;ss", null, DateTimeStyles.None, out DateTime date))
                {
                    // 检查日期是否最新
                    if (date > latestDate)
                    {
                        latestDate = date;
                        latestDateDir = subDir;
                    }
                }
                Thread.Sleep(10);
            }

            return latestDateDir;
        }

        /// <summary>
        /// 获取第二层级的文件夹
        /// </summary>
        /// <param name="files"></param>
        /// <returns></returns>
        public static List<string> GetFirstLevelFolder(List<string> files)
        {
            // Categorize the paths based on the regex match
            Regex regex = new Regex(@"([\w-]+(?:\\[\w-]+)+)");
            var categorizedPaths = new Dictionary<string, List<string>>();

            foreach (var path in files)
            {
                var matches = regex.Match(path);
                if (matches.Success)
                {
                    // The regex takes the first run of at least two word-or-hyphen segments joined
                    // by backslashes: A\sub\f.txt gives A\sub\f, and its first segment A is kept.
                    // A top-level file has no backslash, so it does not match and adds no folder.
                    string extractedPath = matches.Groups[1].Value.Replace("\\", "/");
                    string firstLevel = GetFirstLevelDirectory(extractedPath);

                    if (!string.IsNullOrEmpty(firstLevel))
                    {
                        // The dictionary keys remove duplicates, so each first-level folder is
                        // returned once per call; the paths collected under each key are not read.
                        if (!categorizedPaths.ContainsKey(firstLevel))
                        {
                            categorizedPaths[firstLevel] = new List<string>();
                        }

                        categorizedPaths[firstLevel].Add(extractedPath);
                    }
                }
                Thread.Sleep(10);
            }

            // Convert the dictionary keys to a list
            List<string> result = new List<string>();
            foreach (var key in categorizedPaths)
            {
                result.Add(key.Key);
                Thread.Sleep(10);
            }

            return result;
        }

        /// <summary>
        /// 获取备份文件夹下的第一级目录
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetFirstLevelDirectory(string path)
        {
            var parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > 0 ? parts[0] : string.Empty;
        }


        /// <summary>
        /// 获取目录下一级文件夹
        /// </summary>
        /// <param name="backupBasePath"></param>
        /// <param name="pType"></param>
        /// <returns></returns>
        public static Dictionary<string, Dictionary<string, DateTime>> GetAllDateFolders(string backupBasePath, ParamType pType)
        {
            // 获取所有子文件夹
            string[] firstLevel = Directory.GetDirectories(Path.Combine(backupBasePath, pType.ToString()));
            // Keys are full paths of first-level folders, and each value maps that folder's
            // semicolon-dated subfolder paths to their parsed dates. A missing type folder makes
            // GetDirectories throw.
            Dictionary<string, Dictionary<string, DateTime>> resultDictionary = new Dictionary<string, Dictionary<string, DateTime>>();

            foreach (var subDir in firstLevel)
            {
                var result = GetFolderWithDate(subDir);
                resultDictionary.Add(subDir, result);
                Thread.Sleep(10);
            }
            return resultDictionary;
        }

        /// <summary>
        /// 获取目录下指定日期的文件夹
        /// </summary>
        /// <param name="basePath"></param>
        /// <returns></returns>
        public static Dictionary<string, DateTime> GetFolderWithDate(string basePath)
        {
            // 获取所有子文件夹
            string[] subDirs = Directory.GetDirectories(basePath);
            Dictionary<string, DateTime> existDic = new Dictionary<string, DateTime>();

            foreach (var subDir in subDirs)
            {
                string dirName = Path.GetFileName(subDir);
                // Subfolders whose names do not parse are left out, and the paths are unique, so
                // Add cannot collide.
                if (DateTime.TryParseExact(dirName, "yyyy-MM-dd HH;mm;ss", null, DateTimeStyles.None, out DateTime date))
                {
                    existDic.Add(subDir, date);
                    Thread.Sleep(10);
                }
            }
            return existDic;
        }

        public static Dictionary<string, DateTime> GetFolderWithDateForConfig(string basePath)
        {
            // 获取所有子文件夹
            string[] subDirs = Directory.GetDirectories(basePath);
            Dictionary<string, DateTime> existDic = new Dictionary<string, DateTime>();

            foreach (var subDir in subDirs)
            {
                string dirName = Path.GetFileName(subDir);
                // Only dash-separated names parse here, so the SETUPS and RECIPES folders that sit
                // beside the timestamped folders are ignored.
                if (DateTime.TryParseExact(dirName, "yyyy-MM-dd-HH-mm-ss", null, DateTimeStyles.None, out DateTime date))
                {
                    existDic.Add(subDir, date);
                    Thread.Sleep(10);
                }
            }
            return existDic;
        }


        /// <summary>
        /// dir1 is the source root, and dir2Files are full backup paths under backupPath from
        /// GetLatestBackupFiles. Both output lists hold paths relative to dir1, and files found
        /// only in the backup are not reported.
        /// </summary>
        public static void CompareDirectories(ParamType ptype, string dir1, List<string> dir2Files, string backupPath, out List<string> onlyInSource, out List<string> contentChange, out int sourceFileCount)
        {
            var dir1Files = FileHelper.GetAllFiles(dir1);
            var dir2path = backupPath;

            var dir1Diff = new HashSet<string>();
            var dir2Diff = new Dictionary<string, string>();
            foreach (var item in dir1Files)
            {
                // This strips dir1 plus one separator, so dir1 must be given without a trailing
                // separator.
                dir1Diff.Add(item.Substring(dir1.Length + 1));
            }
            sourceFileCount = dir1Files.Count();
            //当备份中为空会造成差分
            if (dir2Files == null || !dir2Files.Any())
            {
                onlyInSource = dir1Diff.ToList();
                contentChange = new List<string>();
            }
            else
            {
                var pattern = @"\\\d{4}-\d{2}-\d{2} \d{2};\d{2};\d{2}\\";
                foreach (var item in dir2Files)
                {
                    // Worked example: backupPath\A\<date>\sub\f.txt becomes A\<date>\sub\f.txt.
                    // The regex then turns \<date>\ into a single backslash, giving A\sub\f.txt,
                    // and the matched text, backslashes included, is kept as the value.
                    var itemPath = item.Substring(dir2path.Length + 1);
                    var newPath = Regex.Replace(itemPath, pattern, "\\");
                    var match = Regex.Match(itemPath, pattern);
                    string extractedDate = match.Value;
                    // Keys stay unique because each first-level folder contributes files from one
                    // dated folder only.
                    dir2Diff.Add(newPath, extractedDate);
                }

                var onlyInSourceDic = dir1Diff.Except(dir2Diff.Keys).ToList(); // Files only in dir1
                var inBoth = dir1Diff.Intersect(dir2Diff.Keys).ToList(); // Files in both dir1 and dir2

                //文件夹中所有文件的相对路径
                LogManager.WriteLog("TO Backup " + ptype.ToString() + " Files only in " + dir1 + ":");
                foreach (var item in onlyInSourceDic)
                {
                    LogManager.WriteLog(item);
                }
                onlyInSource = onlyInSourceDic;

                LogManager.WriteLog("TO Backup " + ptype.ToString() + " Files in both but with different content:");
                contentChange = new List<string>();
                foreach (var item in inBoth)
                {
                    string path1 = Path.Combine(dir1, item);
                    string path2Item = dir2Diff[item];
                    string path2 = Path.Combine(dir2path, item);
                    // path2 still lacks the date folder. FilesAreEqual inserts path2Item after the
                    // folder that follows SETUPS or RECIPES, and it throws if either file is
                    // missing.
                    if (!FileComparer.FilesAreEqual(path1, path2, path2Item))
                    {
                        LogManager.WriteLog(item);
                        contentChange.Add(item);
                    }
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// 文件夹复制
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="destPath"></param>
        public static void CopyDirectory(DirectoryInfo sourcePath, DirectoryInfo destPath)
        {
            // Subfolders are copied depth first, and files with the same name at the destination
            // are overwritten.
            if (!destPath.Exists)
                destPath.Create();

            foreach (DirectoryInfo childDir in sourcePath.GetDirectories())
            {
                DirectoryInfo subdir = destPath.CreateSubdirectory(childDir.Name);
                CopyDirectory(childDir,subdir);
            }
            foreach (FileInfo fi in sourcePath.GetFiles())
            {
                fi.CopyTo(Path.Combine(destPath.FullName, fi.Name), true);
            }
        }
    }
}
