using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelneNia.Core.Modules;

/// <summary>
/// 从模块商店获取列表、下载并安装模块
/// </summary>
public class ModuleInstaller : IDisposable
{
    /// <summary>模块商店的默认地址，与启动器拼接图标地址所用的主机相同</summary>
    private const string DefaultStoreUrl = "https://api.modulehub.example";

    /// <summary>
    /// Web defaults read the store's camelCase fields case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Each installer owns its own client, and Dispose releases it.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly string _storeUrl;

    /// <param name="storeUrl">模块商店地址；null 表示默认地址</param>
    public ModuleInstaller(string? storeUrl = null)
    {
        _storeUrl = (storeUrl ?? DefaultStoreUrl).TrimEnd('/');
    }

    /// <summary>
    /// 获取商店的模块列表；网络或服务器错误直接抛出
    /// </summary>
    public async Task<List<ModuleStoreInfo>> GetStoreModulesAsync(CancellationToken cancellationToken = default)
    {
        // A body of JSON null gives an empty list rather than null.
        return await _httpClient.GetFromJsonAsync<List<ModuleStoreInfo>>($"{_storeUrl}/api/modules", JsonOptions, cancellationToken)
            ?? new List<ModuleStoreInfo>();
    }

    /// <summary>
    /// 安装或更新模块。调用方给出的信息可能不带 Sha256Hash，名称、版本和校验值都以商店为准。
    /// </summary>
    public Task<ModuleInstallResult> InstallModuleAsync(ModuleStoreInfo module, IProgress<(long, long, string)>? progress, CancellationToken cancellationToken)
    {
        // Only Id is used. Name, version and hash are re-read from the store.
        return InstallModuleAsync(module.Id, progress, cancellationToken);
    }

    /// <summary>
    /// 安装或更新商店中 Id 为 moduleId 的模块：下载、校验 SHA256、解压到模块目录（替换旧版本）并写入安装记录。
    /// 进度为（已接收字节, 总字节, 状态文字）。失败以 Success = false 返回，取消则抛出 OperationCanceledException。
    /// </summary>
    public async Task<ModuleInstallResult> InstallModuleAsync(string moduleId, IProgress<(long, long, string)>? progress, CancellationToken cancellationToken)
    {
        // A unique temp name keeps concurrent installs apart. The finally block always deletes the
        // file.
        var tempZipPath = Path.Combine(Path.GetTempPath(), $"module_{Guid.NewGuid():N}.zip");
        try
        {
            var modules = await GetStoreModulesAsync(cancellationToken);
            // Ids match case-sensitively. A module the store no longer lists cannot be installed
            // or updated.
            var module = modules.FirstOrDefault(m => m.Id == moduleId);
            if (module == null)
            {
                return Fail($"模块商店中没有模块 {moduleId}");
            }

            // Size is the number of bytes actually received, not the advertised length.
            var size = await DownloadAsync(module, tempZipPath, progress, cancellationToken);

            progress?.Report((size, size, "正在校验文件..."));
            string hash;
            await using (var stream = File.OpenRead(tempZipPath))
            {
                // The hash is lower-case hex. The comparison below ignores case, so an upper-case
                // store hash also passes. A null Sha256Hash never matches, so the install fails.
                hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
            }
            if (!string.Equals(hash, module.Sha256Hash, StringComparison.OrdinalIgnoreCase))
            {
                return Fail($"文件校验失败：SHA256 不匹配（预期 {module.Sha256Hash}，实际 {hash}）");
            }

            progress?.Report((size, size, "正在解压..."));
            var moduleDir = Path.Combine(ModuleRegistry.GetModulesDirectory(), module.Id);
            // Extracting into a sibling ".new" folder first means a corrupt zip throws before the
            // installed module is touched.
            var newDir = moduleDir + ".new";
            // ExtractToDirectory throws on existing files, so any leftover from an earlier failed
            // run is removed first.
            if (Directory.Exists(newDir)) Directory.Delete(newDir, true);
            ZipFile.ExtractToDirectory(tempZipPath, newDir);
            // The old folder is deleted rather than merged, so files dropped from the new version
            // disappear.
            if (Directory.Exists(moduleDir)) Directory.Delete(moduleDir, true);
            Directory.Move(newDir, moduleDir);

            // 安装记录最后写入，中途失败的目录不会被当作已安装
            var record = new ModuleInfo { Id = module.Id, Name = module.Name, Version = module.Version };
            // The write ignores the caller's token: once the folder is swapped, cancellation must
            // not leave it without a record.
            await File.WriteAllTextAsync(Path.Combine(moduleDir, ModuleRegistry.RecordFileName), JsonSerializer.Serialize(record), CancellationToken.None);

            progress?.Report((size, size, "安装完成"));
            return new ModuleInstallResult { Success = true };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // This rethrows only the caller's own cancellation. A timeout's TaskCanceledException
            // falls through and becomes a failed result.
            throw;
        }
        catch (Exception ex)
        {
            return Fail(ex.Message);
        }
        finally
        {
            // A missing file does not throw. Other delete errors are ignored so they never replace
            // the real result.
            try { File.Delete(tempZipPath); } catch { }
        }
    }

    /// <summary>
    /// 已安装且商店有更新版本的模块
    /// </summary>
    public async Task<List<(ModuleInfo Installed, ModuleStoreInfo Store)>> CheckUpdatesAsync(CancellationToken cancellationToken = default)
    {
        var storeModules = await GetStoreModulesAsync(cancellationToken);
        var updates = new List<(ModuleInfo, ModuleStoreInfo)>();
        foreach (var installed in ModuleRegistry.GetInstalledModules())
        {
            var store = storeModules.FirstOrDefault(m => m.Id == installed.Id);
            // Only strictly newer versions count. Installed modules absent from the store are
            // skipped.
            if (store != null && IsNewerVersion(store.Version, installed.Version))
            {
                updates.Add((installed, store));
            }
        }
        return updates;
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }

    private async Task<long> DownloadAsync(ModuleStoreInfo module, string destPath, IProgress<(long, long, string)>? progress, CancellationToken cancellationToken)
    {
        var url = $"{_storeUrl}/api/modules/{Uri.EscapeDataString(module.Id)}/download";
        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        // Without Content-Length the store's FileSize is the total, which can be 0 if the store
        // omits it.
        var total = response.Content.Headers.ContentLength ?? module.FileSize;
        var status = $"正在下载 {module.Name}...";
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var target = new FileStream(destPath, FileMode.Create, FileAccess.Write);

        var buffer = new byte[81920];
        long received = 0;
        int read;
        // The initial report lets a progress bar show the total before the first chunk.
        progress?.Report((0, total, status));
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            received += read;
            progress?.Report((received, total, status));
        }
        return received;
    }

    /// <summary>
    /// 按数字逐段比较，缺少的段按 0 计，所以 1.2 与 1.2.0 相同；无法解析时不算更新
    /// </summary>
    private static bool IsNewerVersion(string newVersion, string currentVersion)
    {
        // TryParse leaves missing parts at -1. Clamping them to 0 makes "1.2" equal "1.2.0", so it
        // is not newer.
        static Version? Parse(string value) => Version.TryParse(value, out var v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : null;

        var newer = Parse(newVersion);
        var current = Parse(currentVersion);
        // If either side fails to parse, the result is never an update.
        return newer != null && current != null && newer > current;
    }

    private static ModuleInstallResult Fail(string message) => new() { Success = false, ErrorMessage = message };
}
