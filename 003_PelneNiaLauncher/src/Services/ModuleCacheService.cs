using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using PelneNia.Core.Modules;

namespace PelneNia.Launcher.Services;

/// <summary>
/// 模块缓存服务 - 将模块列表在本地缓存以支持离线显示
/// </summary>
public class ModuleCacheService
{
    /// <summary>
    /// 缓存文件保存路径：%LocalAppData%/PelneNia/module-cache.json
    /// </summary>
    private static readonly string CacheFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PelneNia", "module-cache.json");

    /// <summary>
    /// 线程同步锁，确保并发安全
    /// </summary>
    private static readonly object _lock = new();

    /// <summary>
    /// 当前缓存格式的 Schema 版本号
    /// 当工具箱的模块字段发生变更时应同步更新此值，
    /// 读取端将据此判断缓存是否需要更新。
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// 从本地文件读取缓存
    /// </summary>
    /// <returns>缓存数据，文件不存在或解析失败则返回 null</returns>
    public CachedModuleList? ReadCache()
    {
        // Any failure, including a locked file or malformed JSON, yields null, so callers treat a
        // broken cache exactly like a missing one.
        try
        {
            // The lock is static, so every instance shares it, and SaveCacheAsync writes under it,
            // so a read never overlaps a write.
            lock (_lock)
            {
                if (!File.Exists(CacheFilePath))
                    return null;

                var json = File.ReadAllText(CacheFilePath);
                // A file written without a SchemaVersion field reads as version 0, so
                // GetCachedOrEmpty treats it as stale.
                return JsonSerializer.Deserialize<CachedModuleList>(json);
            }
        }
        catch (Exception) // 缓存读取异常时静默返回 null，不影响主流程
        {
            return null;
        }
    }

    /// <summary>
    /// 将模块列表保存到本地缓存
    /// </summary>
    /// <param name="data">待缓存的数据</param>
    public async Task SaveCacheAsync(CachedModuleList data)
    {
        // Write failures are swallowed; the only sign of a lost cache is a later ReadCache
        // returning null.
        try
        {
            // 确保目录存在
            var dir = Path.GetDirectoryName(CacheFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            // The file is overwritten in place, so a crash mid-write leaves truncated JSON that
            // ReadCache turns into null.
            await Task.Run(() => { lock (_lock) File.WriteAllText(CacheFilePath, json); });
        }
        catch (Exception) // 缓存写入异常时静默忽略
        {
            // 缓存写入失败不影响主流程
        }
    }

    /// <summary>
    /// 将 ModuleStoreInfo 列表转换为缓存格式
    /// </summary>
    public static CachedModuleList FromStoreModules(List<ModuleStoreInfo> modules)
    {
        // CachedAt uses local time, so comparisons across a time zone change shift by the offset.
        return new CachedModuleList
        {
            CachedAt = DateTime.Now,
            SchemaVersion = CurrentSchemaVersion,
            Modules = modules.Select(m => new CachedModuleInfo
            {
                Id = m.Id,
                Name = m.Name,
                Description = m.Description ?? "",
                Version = m.Version,
                FileSize = m.FileSize,
                RequiresLicense = m.RequiresLicense,
                Sha256Hash = m.Sha256Hash,
                IconUrl = m.IconUrl,
                ChangeLog = m.ChangeLog,
            }).ToList(),
        };
    }

    /// <summary>
    /// 将缓存的模块列表转换为 ModuleStoreInfo
    /// </summary>
    public static List<ModuleStoreInfo> ToStoreInfos(CachedModuleList cached)
    {
        // A null Modules list in the file would throw here; GetCachedOrEmpty does not catch that.
        return cached.Modules.Select(m => new ModuleStoreInfo
        {
            Id = m.Id,
            Name = m.Name,
            Description = m.Description,
            Version = m.Version,
            FileSize = m.FileSize,
            RequiresLicense = m.RequiresLicense,
            Sha256Hash = m.Sha256Hash,
            IconUrl = m.IconUrl,
            ChangeLog = m.ChangeLog,
        }).ToList();
    }

    /// <summary>
    /// 获取缓存数据（非阻塞）
    /// 如果缓存的 SchemaVersion 与当前版本不匹配则视为无效
    /// </summary>
    public List<ModuleStoreInfo> GetCachedOrEmpty()
    {
        var data = ReadCache();
        // A version mismatch gives an empty list rather than null, so callers cannot tell a stale
        // cache from no cache.
        if (data != null && data.SchemaVersion == CurrentSchemaVersion)
            return ToStoreInfos(data);
        return new List<ModuleStoreInfo>();
    }

    /// <summary>
    /// 缓存列表封装类，包含时间戳和模块信息
    /// </summary>
    public class CachedModuleList
    {
        /// <summary>缓存时间</summary>
        public DateTime CachedAt { get; set; }

        /// <summary>
        /// 缓存格式版本
        /// 若与 CurrentSchemaVersion 不匹配则视为无效缓存
        /// </summary>
        public int SchemaVersion { get; set; }

        /// <summary>缓存的模块信息列表</summary>
        public List<CachedModuleInfo> Modules { get; set; } = new();
    }

    /// <summary>
    /// 缓存模块信息，与 ModuleStoreInfo 结构类似
    /// </summary>
    public class CachedModuleInfo
    {
        /// <summary>模块唯一标识</summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>模块显示名称</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>模块描述</summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>模块版本号</summary>
        public string Version { get; set; } = "1.0.0";

        /// <summary>模块安装包大小（字节）</summary>
        public long FileSize { get; set; }

        /// <summary>是否需要激活码</summary>
        public bool RequiresLicense { get; set; }

        /// <summary>SHA256 哈希值</summary>
        public string? Sha256Hash { get; set; }

        /// <summary>模块图标 URL</summary>
        public string? IconUrl { get; set; }

        /// <summary>更新日志（Markdown 格式，可选）</summary>
        public string? ChangeLog { get; set; }
    }
}
