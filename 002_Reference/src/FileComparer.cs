/*
 * Decides whether a file and its dated backup copy hold the same bytes. FilesAreEqual first turns
 * the backup path into its dated form by inserting the date string as a new folder after the
 * second level below SETUPS or RECIPES. It then returns false early on a length mismatch and
 * hashes both files with SHA-256 only when the lengths agree.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Linq;

public static class FileComparer
{
    // 核心方法：判断两个本地文件是否内容一致
    public static bool FilesAreEqual(string filePath1, string backupPath, string dateString)
    {
        // The comparison target is this rewritten path, not backupPath itself. A path without
        // SETUPS or RECIPES followed by two more parts throws ArgumentException here, before any
        // existence check.
        string filePath2 = InsertDateStringAfterSecondLevelFolder(backupPath, dateString);
        // 1. 先检查文件是否存在
        if (!File.Exists(filePath1) || !File.Exists(filePath2))
        {
            throw new FileNotFoundException("其中一个文件不存在。");
        }

        FileInfo file1Info = new FileInfo(filePath1);
        FileInfo file2Info = new FileInfo(filePath2);

        // 2. 检查文件大小是否相同
        if (file1Info.Length != file2Info.Length)
            return false;

        // 3. 再检查哈希值是否相同
        using (var sha256 = SHA256.Create())
        {
            // One SHA256 instance serves both files, since ComputeHash resets its state after each
            // digest.
            byte[] hash1 = GetFileHash(sha256, filePath1);
            byte[] hash2 = GetFileHash(sha256, filePath2);
            return hash1.SequenceEqual(hash2);
        }
    }

    // 计算单个文件的哈希值（公共辅助方法）
    public static byte[] GetFileHash(HashAlgorithm hashAlgorithm, string filePath)
    {
        using (var stream = File.OpenRead(filePath))
        {
            return hashAlgorithm.ComputeHash(stream);
        }
    }

    // 辅助方法：在路径的第二级文件夹名后插入一个字符串
    // path: 原始路径，例如 @"SETUPS\Tornado.API\PARM.ini" 或 @"SETUPS\Tornado.API\Folder\File.txt"
    // dateString: 要插入的日期字符串
    // 返回: 插入指定字符串后的新路径
    private static string InsertDateStringAfterSecondLevelFolder(string path, string dateString)
    {
        // 将路径按照系统目录分隔符拆分为部分
        string[] parts = path.Split(Path.DirectorySeparatorChar);

        // 找到 "SETUPS" 或 "RECIPES" 文件夹的位置，因为第二级文件夹在它们之后
        int indexOfSETUPSorRECIPES = -1;
        // Only the first matching segment counts, and the match ignores case, so "setups" also
        // qualifies.
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i].Equals("SETUPS", StringComparison.OrdinalIgnoreCase) ||
                parts[i].Equals("RECIPES", StringComparison.OrdinalIgnoreCase))
            {
                indexOfSETUPSorRECIPES = i;
                break;
            }
        }

        // 检查是否找到 "SETUPS" 或 "RECIPES"，并且其后至少有两个部分（第一级文件夹 + 第二级文件夹名加文件名）
        // 我们需要在第二级文件夹名后插入，所以需要确保 path 为 "SETUPS/第二级文件夹/..." 的形式
        // 因此，"SETUPS" 或 "RECIPES" 的索引加上二之后至少要有一到两个元素(第三部分，即文件夹名或者文件名)
        if (indexOfSETUPSorRECIPES != -1 && indexOfSETUPSorRECIPES + 2 < parts.Length)
        {
            // 将部分重新组合起来，在第二级文件夹名后插入 dateString
            return $"{string.Join(Path.DirectorySeparatorChar.ToString(), parts, 0, indexOfSETUPSorRECIPES + 2)}{Path.DirectorySeparatorChar}{dateString}{Path.DirectorySeparatorChar}{string.Join(Path.DirectorySeparatorChar.ToString(), parts, indexOfSETUPSorRECIPES + 2, parts.Length - (indexOfSETUPSorRECIPES + 2))}";
        }
        else
        {
            throw new ArgumentException("路径格式不正确，无法插入日期字符串。");
        }
    }
}
