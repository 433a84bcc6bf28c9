/*
 * Copies chosen files or folders from the old installation's backup into the new one. The paths
 * are relative to the application directory. Each entry is trimmed and its slashes normalised,
 * then copied as a single file or as a whole directory tree. Entries missing from the backup are
 * skipped without being counted. Failures are counted per entry, and a fixed set of names gets an
 * extra warning.
 */
using System.Collections.Generic;

namespace Renlevel.Sdk.UpdateRunner;

public static class UserDataPreserver
{
    /// <summary>
    /// 从备份目录恢复保留的用户数据到新目录
    /// </summary>
    public static int RestoreFromBackup(string backupDir, string newDir, List<string> preservePaths)
    {
        int successCount = 0;
        int failCount = 0;

        foreach (var preservePath in preservePaths)
        {
            var relativePath = preservePath.Trim();
            // Blank entries are skipped and counted neither as success nor as failure.
            if (string.IsNullOrEmpty(relativePath)) continue;

            // "config/app.json" and "config\app.json" both map to the same platform path.
            var normalizedPath = relativePath
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar);

            var backupPath = Path.Combine(backupDir, normalizedPath);
            var newPath = Path.Combine(newDir, normalizedPath);

            if (!File.Exists(backupPath) && !Directory.Exists(backupPath))
            {
                continue;
            }

            try
            {
                // The parent is created so nested entries such as "data/user/settings.json" work
                // even when the new package lacks that folder.
                var newParent = Path.GetDirectoryName(newPath);
                if (!string.IsNullOrEmpty(newParent))
                {
                    Directory.CreateDirectory(newParent);
                }

                if (File.Exists(backupPath))
                {
                    File.Copy(backupPath, newPath, overwrite: true);
                }
                else if (Directory.Exists(backupPath))
                {
                    CopyDirectoryWithRetry(backupPath, newPath);
                }

                // Each entry counts once, however many files its directory holds.
                successCount++;
            }
            catch (Exception ex)
            {
                failCount++;
                // The match is on the whole normalised relative path, case-insensitive, so
                // "sub/account.json" is not treated as critical.
                if (CriticalPaths.Contains(normalizedPath))
                {
                    Console.WriteLine($"[Updater] [警告] 关键用户数据恢复失败: {relativePath} - {ex.Message}");
                }
            }
        }

        if (failCount > 0)
        {
            Console.WriteLine($"[Updater] 用户数据恢复: {successCount} 成功, {failCount} 失败");
        }

        return successCount;
    }

    private static readonly HashSet<string> CriticalPaths = new(StringComparer.OrdinalIgnoreCase)
    {
        "account.json",
        "BrowserCache",
        "license.json",
    };

    /// <summary>
    /// With retries = 2, each file gets up to three attempts with 500 ms pauses. After the last
    /// failure the exception escapes and stops the rest of this entry's copy, and the caller counts
    /// it as one failure.
    /// </summary>
    private static void CopyDirectoryWithRetry(string sourceDir, string destDir, int retries = 2)
    {
        Directory.CreateDirectory(destDir);

        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var destFile = Path.Combine(destDir, Path.GetFileName(file));
            var attempt = 0;
            while (true)
            {
                try
                {
                    File.Copy(file, destFile, overwrite: true);
                    break;
                }
                catch when (attempt < retries)
                {
                    attempt++;
                    Thread.Sleep(500);
                }
            }
        }

        foreach (var dir in Directory.GetDirectories(sourceDir))
        {
            var destSubDir = Path.Combine(destDir, Path.GetFileName(dir));
            CopyDirectoryWithRetry(dir, destSubDir, retries);
        }
    }
}
