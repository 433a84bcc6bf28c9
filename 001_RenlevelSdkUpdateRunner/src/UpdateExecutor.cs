/*
 * Performs the update. It asks the server for the package description, downloads the ZIP to a temp
 * file, optionally checks its SHA-256 and extracts it to a temp folder. It then moves the current
 * application directory aside as a timestamped backup, copies the new files in and restores
 * preserved user data from the backup. Finally it launches the new executable and deletes the
 * backup after a 30-second wait. appDir and backupDir are declared outside the try so that the
 * catch can roll back: it removes the partial install and moves the backup back into place.
 */
using System.Security.Cryptography;

namespace Renlevel.Sdk.UpdateRunner;

public static class UpdateExecutor
{
    /// <summary>
    /// One client instance is shared by the metadata request and the file download.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(10),
    };

    /// <summary>
    /// 执行更新流程
    /// </summary>
    public static async Task<bool> ExecuteAsync(UpdateArguments args)
    {
        string? appDir = null, backupDir = null;
        try
        {
            Console.WriteLine($"[Updater] 正在获取更新信息...");

            // The request always sends currentVersion=0.0.0, whatever version is installed.
            var url = $"{args.ApiUrl}/api/software/version?projectId={Uri.EscapeDataString(args.ProjectId)}&currentVersion=0.0.0";
            var response = await HttpClient.GetStringAsync(url);

            // downloadUrl is preferred; the lanzouUrl value is used only when downloadUrl is
            // missing or empty.
            var downloadUrl = ExtractJsonValue(response, "downloadUrl");
            if (string.IsNullOrEmpty(downloadUrl))
            {
                downloadUrl = ExtractJsonValue(response, "lanzouUrl");
            }

            // The hash is optional; when it is absent or empty, the integrity check below is
            // skipped.
            var fileHash = ExtractJsonValue(response, "fileHash");

            if (string.IsNullOrEmpty(downloadUrl))
            {
                Console.WriteLine("[Updater] 错误：未获取到下载链接");
                return false;
            }

            Console.WriteLine($"[Updater] 下载链接: {downloadUrl}");
            Console.WriteLine($"[Updater] 正在下载更新包...");

            // A GUID in the name keeps concurrent or leftover downloads from colliding in the temp
            // folder.
            var tempZipPath = Path.Combine(Path.GetTempPath(), $"update_{Guid.NewGuid()}.zip");
            await DownloadFileAsync(downloadUrl, tempZipPath);

            var fileInfo = new FileInfo(tempZipPath);
            // Integer division truncates, so a 900 KB file is logged as 0 MB.
            Console.WriteLine($"[Updater] 下载完成: {fileInfo.Length / 1024 / 1024} MB");

            // Anything under 1024 bytes is rejected before hashing or extraction are attempted.
            if (fileInfo.Length < 1024)
            {
                Console.WriteLine("[Updater] 错误：下载的文件过小，可能不是有效的 ZIP");
                File.Delete(tempZipPath);
                return false;
            }

            if (!string.IsNullOrEmpty(fileHash))
            {
                Console.WriteLine($"[Updater] 正在验证文件完整性...");
                var computedHash = await ComputeFileSha256Async(tempZipPath);
                // The computed hash is lowercase hex, so a case-insensitive comparison also
                // accepts an uppercase hash from the server.
                if (!string.Equals(computedHash, fileHash, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"[Updater] 错误：SHA256 不匹配");
                    Console.WriteLine($"[Updater] 预期: {fileHash}");
                    Console.WriteLine($"[Updater] 实际: {computedHash}");
                    File.Delete(tempZipPath);
                    return false;
                }
                Console.WriteLine($"[Updater] 文件完整性验证通过");
            }

            Console.WriteLine($"[Updater] 正在解压...");
            var tempExtractDir = Path.Combine(Path.GetTempPath(), $"update_extract_{Guid.NewGuid()}");
            Directory.CreateDirectory(tempExtractDir);

            try
            {
                // The ZIP is deleted whether extraction succeeds or fails, so only the extract
                // folder stays in temp.
                System.IO.Compression.ZipFile.ExtractToDirectory(tempZipPath, tempExtractDir);
                Console.WriteLine($"[Updater] 解压完成: {tempExtractDir}");
                File.Delete(tempZipPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Updater] 解压失败: {ex.Message}");
                File.Delete(tempZipPath);
                return false;
            }

            Console.WriteLine($"[Updater] 正在备份旧版本...");
            // Trailing separators are trimmed so the backup is a sibling folder, e.g. "C:\App\"
            // becomes "C:\App" with backup "C:\App_backup_<yyyyMMddHHmmss>".
            appDir = args.AppDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            backupDir = $"{appDir}_backup_{DateTime.Now:yyyyMMddHHmmss}";

            // If the app directory does not exist yet, no backup is made, and the restore and
            // rollback steps later find no backup to use.
            if (Directory.Exists(appDir))
            {
                // A move is a rename of the whole tree. Open files inside it can make the move
                // throw, which is why Program.Main closes the application first.
                Directory.Move(appDir, backupDir);
                Console.WriteLine($"[Updater] 备份完成: {backupDir}");
            }

            Console.WriteLine($"[Updater] 正在安装新版本...");

            Directory.CreateDirectory(appDir);

            // The extracted contents go directly into appDir, so the ZIP's root must mirror the
            // application's layout.
            CopyDirectoryRecursive(tempExtractDir, appDir);
            Console.WriteLine($"[Updater] 文件复制完成");

            try { Directory.Delete(tempExtractDir, true); } catch { }

            // Restoring after the copy means preserved items overwrite the package's own files at
            // the same paths.
            if (args.PreservePaths.Count > 0 && Directory.Exists(backupDir))
            {
                Console.WriteLine($"[Updater] 正在恢复用户数据...");
                var restored = UserDataPreserver.RestoreFromBackup(backupDir, appDir, args.PreservePaths);
                Console.WriteLine($"[Updater] 用户数据恢复完成: {restored} 项");
            }

            Console.WriteLine($"[Updater] 启动新版本...");
            // The returned Process is discarded. A missing executable throws
            // FileNotFoundException, and the catch below then rolls back the install.
            ProcessManager.StartProcess(args.AppExeName, appDir);

            // This is awaited, so ExecuteAsync returns only after the 30-second delay and the
            // cleanup. Cleanup errors are only logged and do not change the result.
            await Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(30000);
                    if (Directory.Exists(backupDir))
                    {
                        Directory.Delete(backupDir, true);
                        Console.WriteLine($"[Updater] 已清理备份: {backupDir}");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Updater] 清理备份失败: {ex.Message}");
                }
            });

            Console.WriteLine($"[Updater] 更新完成！");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Updater] 更新失败: {ex.Message}");
            Console.WriteLine($"[Updater] 异常类型: {ex.GetType().FullName}");
            // Rollback happens only once a backup directory exists. Failures before the backup
            // step leave appDir untouched.
            if (backupDir != null && Directory.Exists(backupDir))
            {
                try
                {
                    if (Directory.Exists(appDir)) Directory.Delete(appDir, true);
                    // appDir is non-null here because it is always assigned before backupDir.
                    Directory.Move(backupDir, appDir!);
                    Console.WriteLine($"[Updater] 已恢复旧版本: {appDir}");
                }
                catch (Exception restoreEx)
                {
                    Console.WriteLine($"[Updater] 恢复旧版本失败: {restoreEx.Message}，备份保留在: {backupDir}");
                }
            }
            return false;
        }
    }

    private static async Task DownloadFileAsync(string url, string destPath)
    {
        // ResponseHeadersRead lets the body stream to disk without buffering it in memory. A
        // non-success status throws, and the caller's catch handles it.
        using var response = await HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        await using var contentStream = await response.Content.ReadAsStreamAsync();
        // FileMode.Create truncates any existing file at the destination.
        await using var fileStream = new FileStream(destPath, FileMode.Create, FileAccess.Write);

        await contentStream.CopyToAsync(fileStream);
    }

    private static async Task<string> ComputeFileSha256Async(string filePath)
    {
        await using var stream = File.OpenRead(filePath);
        using var sha256 = SHA256.Create();
        var hashBytes = await sha256.ComputeHashAsync(stream);
        // The hash is returned as 64 lowercase hex characters.
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    /// <summary>
    /// Reads a value by plain text search, not a JSON parser. It finds the first occurrence of the
    /// quoted key anywhere in the text, then skips colons and spaces after it. Example: in
    /// {"fileHash": "ab12"}, the scan skips ": " and lands on the quote, so the result is ab12.
    /// </summary>
    private static string? ExtractJsonValue(string json, string key)
    {
        var keyPattern = $"\"{key}\"";
        var keyIndex = json.IndexOf(keyPattern, StringComparison.Ordinal);
        if (keyIndex < 0) return null;

        keyIndex += keyPattern.Length;
        while (keyIndex < json.Length && (json[keyIndex] == ':' || json[keyIndex] == ' '))
        {
            keyIndex++;
        }

        if (keyIndex >= json.Length) return null;

        if (json[keyIndex] == '"')
        {
            // A quoted value runs up to the next double-quote character.
            var valueStart = keyIndex + 1;
            var valueEnd = json.IndexOf('"', valueStart);
            if (valueEnd < 0) return null;
            return json.Substring(valueStart, valueEnd - valueStart);
        }

        // A literal null returns null, the same as a missing key.
        if (json[keyIndex] == 'n' && json.Substring(keyIndex, 4) == "null")
        {
            return null;
        }

        // An unquoted value such as a number ends at a comma, brace, space or line break, e.g.
        // "size":123} gives "123".
        var endIndex = json.IndexOfAny(new[] { ',', '}', ' ', '\n', '\r' }, keyIndex);
        if (endIndex < 0) endIndex = json.Length;
        return json.Substring(keyIndex, endIndex - keyIndex);
    }

    /// <summary>
    /// Depth-first copy that overwrites existing files and leaves files in the destination that the
    /// source lacks.
    /// </summary>
    private static void CopyDirectoryRecursive(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);

        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var destFile = Path.Combine(destDir, Path.GetFileName(file));
            File.Copy(file, destFile, overwrite: true);
        }

        foreach (var dir in Directory.GetDirectories(sourceDir))
        {
            var destSubDir = Path.Combine(destDir, Path.GetFileName(dir));
            CopyDirectoryRecursive(dir, destSubDir);
        }
    }
}
