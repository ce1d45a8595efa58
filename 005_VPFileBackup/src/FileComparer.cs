/*
 * Checks whether a source file matches its copy in a dated backup folder. FilesAreEqual first
 * rebuilds the real backup path by inserting the date folder name after the folder that follows
 * SETUPS or RECIPES. It then compares the two file lengths and, only when they match, the SHA-256
 * hashes of both files. GetFileHash streams one file through a hash algorithm supplied by the
 * caller.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;

public static class FileComparer
{
    public static bool FilesAreEqual(string filePath1, string backupPath, string dateString)
    {
        string filePath2 = InsertDateStringAfterSecondLevelFolder(backupPath, dateString);

        // A missing file on either side throws instead of returning false, so the exception
        // reaches the caller.
        if (!File.Exists(filePath1) || !File.Exists(filePath2))
        {
            throw new FileNotFoundException("其中一个文件不存在。");
        }

        FileInfo fileInfo1 = new FileInfo(filePath1);
        FileInfo fileInfo2 = new FileInfo(filePath2);

        // Different lengths settle the answer without reading either file.
        if (fileInfo1.Length != fileInfo2.Length)
        {
            return false;
        }

        using (var sha256 = SHA256.Create())
        {
            byte[] hash1 = GetFileHash(sha256, filePath1);
            byte[] hash2 = GetFileHash(sha256, filePath2);

            // Equals on two arrays compares references, so the structural comparer is needed to
            // compare the hash bytes element by element.
            return StructuralComparisons.StructuralEqualityComparer.Equals(hash1, hash2);
        }
    }

    public static byte[] GetFileHash(HashAlgorithm hashAlgorithm, string filePath)
    {
        using (var stream = File.OpenRead(filePath))
        {
            return hashAlgorithm.ComputeHash(stream);
        }
    }

    // 实现在指定路径的第二级文件夹后插入日期字符串的逻辑
    private static string InsertDateStringAfterSecondLevelFolder(string path, string dateString)
    {
        // 使用Path.DirectorySeparatorChar以增加兼容性
        var pathParts = path.Split(Path.DirectorySeparatorChar);
        int indexOfSETUPSorRECIPES = -1;

        // 查找第二级文件夹位置
        for (int i = 0; i < pathParts.Length; i++)
        {
            if (pathParts[i].Equals("SETUPS", StringComparison.OrdinalIgnoreCase) ||
                pathParts[i].Equals("RECIPES", StringComparison.OrdinalIgnoreCase))
            {
                indexOfSETUPSorRECIPES = i;
                break;
            }
        }

        // Worked example: base\SETUPS\A\x.txt splits into four parts with SETUPS at index 1. Since
        // 1 + 2 = 3 < 4, the first three parts, then the date, then x.txt are joined, giving
        // base\SETUPS\A\<date>\x.txt. Only the first SETUPS or RECIPES part counts, and a path
        // that ends at the folder after it, such as base\SETUPS\A, throws.
        if (indexOfSETUPSorRECIPES != -1 && indexOfSETUPSorRECIPES + 2 < pathParts.Length)
        {
            return String.Join(Path.DirectorySeparatorChar.ToString(), pathParts, 0, indexOfSETUPSorRECIPES + 2)
                   + Path.DirectorySeparatorChar + dateString + Path.DirectorySeparatorChar +
                   String.Join(Path.DirectorySeparatorChar.ToString(), pathParts, indexOfSETUPSorRECIPES + 2, pathParts.Length - (indexOfSETUPSorRECIPES + 2));
        }
        else
        {
            throw new ArgumentException("路径格式不正确，无法插入日期字符串。");
        }
    }
}
